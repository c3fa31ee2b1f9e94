// Stand-in for the game client (element\elementclient.exe), which this project does not ship:
// it writes the arguments and the working folder it was started with to started.txt beside
// itself and exits.
using System;
using System.IO;

internal static class ElementClient
{
    private static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), string.Join(" ", args) + Environment.NewLine + Environment.CurrentDirectory + Environment.NewLine);
    }
}
