using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ChronicleLauncherUpdater
{
    /// <summary>
    /// Started by the launcher with its process id, its own path and the staged new launcher: waits
    /// for the launcher to exit, puts the staged file in its place and starts it again.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int processId = int.Parse(args[0]);
            // Polled rather than Process.WaitForExit, which can return at once under Mono for a
            // process that is not this one's child.
            while (IsRunning(processId)) Thread.Sleep(200);
            File.Copy(args[2], args[1], true);
            File.Delete(args[2]);
            Process.Start(new ProcessStartInfo(args[1]) { WorkingDirectory = Path.GetDirectoryName(args[1]), UseShellExecute = true });
        }
        private static bool IsRunning(int processId)
        {
            try { return !Process.GetProcessById(processId).HasExited; }
            catch (ArgumentException) { return false; }
        }
    }
}
