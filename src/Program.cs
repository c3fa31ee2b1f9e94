using System;
using System.Windows.Forms;

namespace ChronicleLauncher
{
    internal static class Program
    {
        /// <summary>
        /// No arguments open the window; --preview, --verify and --update FILE run headless and
        /// exit 1 with the message on stderr when they fail.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length == 0)
            {
                Application.Run(new LauncherForm());
                return 0;
            }
            try
            {
                using (LauncherForm form = new LauncherForm())
                {
                    if (args.Length == 2 && args[0] == "--preview") form.RenderPreview(args[1]);
                    else if (args.Length == 2 && args[0] == "--verify") form.VerifyTo(args[1]);
                    else if (args.Length == 2 && args[0] == "--update") form.UpdateTo(args[1]);
                    else throw new ArgumentException("Usage: ChronicleLauncher.exe [--preview FILE | --verify FILE | --update FILE]");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
