/*
 * Runs the launcher inside the test process. Window tests create LauncherForm, click its buttons
 * by caption and read its private labels through reflection, while headless tests call
 * Program.Main and capture stderr. All tests share the output folder Root, so the constructor
 * clears what earlier tests left there, each test writes its own launcher.ini through Ini, and
 * parallel runs are turned off. Files to download sit in a per-test temp folder that a background
 * thread serves from a loopback HttpListener on a free port. Started programs are observed through
 * the started.txt that the copied elementclient.exe writes, which Record waits for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChronicleLauncher.Tests
{
    /// <summary>
    /// Drives the launcher as Main joins it. The launcher's folder is the test output folder, where
    /// each test writes its launcher.ini; update files are served from a loopback HttpListener.
    /// </summary>
    public sealed class LauncherTests : IDisposable
    {
        /// <summary>
        /// The launcher reads launcher.ini and manifest.txt here and puts data, element and the
        /// staged launcher here.
        /// </summary>
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// good matches its local copy, wrong differs from it and missing has none. That gives the
        /// counts of 3 files with 2 to update that the tests expect.
        /// </summary>
        private static readonly string[] GameFileNames = { "good", "wrong", "missing" };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temp folder.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string served;
        private readonly string url;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Collects everything Run sends to stderr during one test, in order.
        /// </summary>
        private readonly StringWriter errors = new StringWriter();

        public LauncherTests()
        {
            // Leftovers from earlier tests in the shared folder would change counts and records,
            // so they are removed first. File.Delete on an absent file does nothing.
            foreach (string folder in new[] { "data", "element" }) if (Directory.Exists(Path.Combine(Root, folder))) Directory.Delete(Path.Combine(Root, folder), true);
            foreach (string file in new[] { "manifest.txt", "started.txt", "ChronicleLauncher.new.exe" }) File.Delete(Path.Combine(Root, file));
            served = Path.Combine(temp, "served");
            Directory.CreateDirectory(served);
            // Binding port 0 lets the system pick a free port. The probe is stopped again so that
            // HttpListener can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            // As a background thread, Serve does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }
        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the Serve loop.
            listener.Close();
            Directory.Delete(temp, true);
        }

        [Fact]
        public void WindowShowsStatusVersionFromIniAndItsButtons()
        {
            // The comment, the section header and the spaces around key and value are all dropped
            // by LauncherConfig, so the label shows exactly "2.0.1".
            Ini("# comment", "[launcher]", "  client_version = 2.0.1  ");
            using (LauncherForm form = Open())
            {
                Assert.Equal("Готово к запуску", Label(form, "statusLabel"));
                Assert.Equal("Версия игры: 2.0.1  •  Launcher 1.1", Label(form, "versionLabel"));
                Assert.Contains(All(form), control => control.Text == "C H R O N I C L E");
                // This order comes from the depth-first walk in All over the form's control tree.
                Assert.Equal(new[] { "ИГРАТЬ", "ОБНОВИТЬ", "ПРОВЕРКА", "САЙТ", "ФОРУМ", "НАСТРОЙКИ ЭКРАНА" }, All(form).OfType<ChronicleButton>().Select(button => button.Text));
            }
        }
        [Fact]
        public void PlayStartsClientWithItsArgumentsInItsFolderAndCloses()
        {
            Ini("close_after_play = true");
            string client = PlaceClient();
            // There is no using here: playing with close_after_play closes and disposes the form,
            // which is asserted below.
            LauncherForm form = Open();
            Click(form, "ИГРАТЬ");
            // The first line holds the arguments and the second the working folder, which must be
            // the client's own folder.
            Assert.Equal(new[] { "startbypatcher", Path.GetDirectoryName(client) }, Record(Path.GetDirectoryName(client)));
            Assert.Equal("Игра запущена", Label(form, "statusLabel"));
            Assert.True(form.IsDisposed);
        }
        [Fact]
        public void SiteButtonHandsAddressToShell()
        {
            // The stand-in client as the address: the shell starts it, which shows the address was
            // handed on (Mono cannot hand a web address to a browser).
            string client = PlaceClient();
            // Any path works as site_url here; starting it through the shell runs the copied
            // client, and its record proves the address was passed on.
            Ini("site_url = " + client);
            using (LauncherForm form = Open())
            {
                Click(form, "САЙТ");
                // The empty argument line shows the client was started with no arguments.
                Assert.Equal("", Record(Path.GetDirectoryName(client))[0]);
            }
        }
        [Fact]
        public void VerifyButtonCountsMissingAndWrongFiles()
        {
            File.WriteAllText(Path.Combine(Root, "manifest.txt"), GameFiles());
            Ini("client_version = 2.0.1");
            using (LauncherForm form = Open())
            {
                Click(form, "ПРОВЕРКА");
                // Verification runs off the UI thread, so the status label is polled until it
                // reports the two files that differ.
                WaitFor(() => Label(form, "statusLabel") == "Нужно обновить файлов: 2");
                Assert.Equal("Версия игры: 2.0.1  •  файлов: 3", Label(form, "versionLabel"));
            }
            // Checking only counts files and never rewrites them.
            Assert.Equal("old", File.ReadAllText(Path.Combine(Root, "data", "wrong.txt")));
        }
        [Fact]
        public void UpdateButtonWithCurrentLauncherVersionDownloadsGameFiles()
        {
            File.WriteAllText(Path.Combine(served, "manifest.txt"), GameFiles());
            // The version line is not newer than the running launcher, so the update goes straight
            // on to the game files from manifest_url.
            File.WriteAllText(Path.Combine(served, "version.txt"), "1.1.0.0|" + new string('0', 64) + "|1");
            Ini("manifest_url = " + url + "manifest.txt", "update_base_url = " + url, "launcher_version_url = " + url + "version.txt");
            using (LauncherForm form = Open())
            {
                Click(form, "ОБНОВИТЬ");
                // Two files are replaced, and good.txt is left alone because it already matches.
                WaitFor(() => Label(form, "statusLabel") == "Обновлено файлов: 2");
            }
            AssertGameFilesServed();
        }
        [Fact]
        public void UpdateButtonHandsNewerLauncherToUpdaterAndCloses()
        {
            byte[] build = Encoding.UTF8.GetBytes("new launcher build");
            File.WriteAllBytes(Path.Combine(served, "ChronicleLauncher.exe"), build);
            File.WriteAllText(Path.Combine(served, "version.txt"), "1.2.0.0|" + Sha(build) + "|" + build.Length);
            Ini("launcher_version_url = " + url + "version.txt");
            // The stand-in client takes the updater's place and records what it is handed; the
            // real updater is put back afterwards.
            string updater = Path.Combine(Root, "ChronicleLauncherUpdater.exe");
            byte[] realUpdater = File.ReadAllBytes(updater);
            File.Delete(updater);
            // With the copied client in the updater's place, the arguments the launcher passes
            // land in Root's started.txt.
            File.Copy(Path.Combine(Root, "elementclient.exe"), updater);
            try
            {
                LauncherForm form = Open();
                Click(form, "ОБНОВИТЬ");
                string staged = Path.Combine(Root, "ChronicleLauncher.new.exe");
                // The updater gets the launcher's process id (the test process, since the form
                // runs here), the launcher's own path and the staged file's path.
                Assert.Equal(Process.GetCurrentProcess().Id + " " + typeof(LauncherForm).Assembly.Location + " " + staged, Record(Root)[0]);
                Assert.Equal(build, File.ReadAllBytes(staged));
                Assert.True(form.IsDisposed);
            }
            finally
            {
                // The real updater is restored even when an assertion fails, since later tests
                // start it.
                File.Delete(updater);
                File.WriteAllBytes(updater, realUpdater);
            }
        }
        [Fact]
        public void NewerLauncherWithWrongHashIsDeletedAndRefused()
        {
            File.WriteAllText(Path.Combine(served, "ChronicleLauncher.exe"), "tampered");
            // The size 8 matches "tampered", so only the hash check can reject the file.
            File.WriteAllText(Path.Combine(served, "version.txt"), "1.2.0.0|" + new string('a', 64) + "|8");
            Ini("launcher_version_url = " + url + "version.txt");
            using (LauncherForm form = new LauncherForm())
            {
                MethodInfo check = typeof(LauncherForm).GetMethod("TryStartLauncherUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
                // Reflection wraps what the method throws in TargetInvocationException, so the
                // inner exception is the one checked.
                Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => check.Invoke(form, null)).InnerException);
            }
            // The rejected download must not be left behind as a staged launcher.
            Assert.False(File.Exists(Path.Combine(Root, "ChronicleLauncher.new.exe")));
        }
        [Fact]
        public void UpdaterReplacesLauncherOnceItHasExitedAndStartsIt()
        {
            string target = Path.Combine(temp, "ChronicleLauncher.exe");
            string staged = Path.Combine(temp, "ChronicleLauncher.new.exe");
            File.WriteAllText(target, "old launcher");
            File.Copy(Path.Combine(Root, "elementclient.exe"), staged);
            // A sleep process that runs for three seconds is the process the updater waits for.
            Process launcher = Process.Start("sleep", "3");
            Process.Start(Path.Combine(Root, "ChronicleLauncherUpdater.exe"), launcher.Id + " \"" + target + "\" \"" + staged + "\"");
            Thread.Sleep(1000);
            // One second in, sleep is still running, so the updater must not have touched the
            // target yet.
            Assert.Equal("old launcher", File.ReadAllText(target));
            // Record waits up to 20 seconds. The copied client, now at the target's place, was
            // started with no arguments in the target's own folder.
            Assert.Equal(new[] { "", temp }, Record(temp));
            Assert.True(launcher.HasExited);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "elementclient.exe")), File.ReadAllBytes(target));
            // The staged file is removed once it has been copied over the target.
            Assert.False(File.Exists(staged));
        }
        [Fact]
        public void SettingsDialogSavesChoiceAndSafeModeKeepingOtherLines()
        {
            string file = Path.Combine(temp, "element", "userdata", "SystemSettings.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, new[] { "[Audio]", "Volume=80", "[Video]", "RenderWid=1024", "RenderHei=768", "Gamma=5", "", "[Other]", "Key=1" });
            using (VideoSettingsForm dialog = new VideoSettingsForm(temp))
            {
                dialog.Show();
                ComboBox resolution = All(dialog).OfType<ComboBox>().Single();
                // The dialog selects the resolution it read from the file.
                Assert.Equal("1024 × 768", resolution.Text);
                // Setting SelectedItem matches the item's text, so the string must match the "W ×
                // H" format exactly.
                resolution.SelectedItem = "1920 × 1080";
                All(dialog).OfType<CheckBox>().Single().Checked = true;
                // The dialog is shown first because PerformClick only raises Click on a visible,
                // enabled button.
                Click(dialog, "Сохранить");
            }
            // FullScreen was missing, so it goes in after Gamma, the section's last non-blank
            // line, and before the blank line. Every other line keeps its place.
            Assert.Equal(new[] { "[Audio]", "Volume=80", "[Video]", "RenderWid=1920", "RenderHei=1080", "Gamma=5", "FullScreen=1", "", "[Other]", "Key=1" }, File.ReadAllLines(file));
            using (VideoSettingsForm dialog = new VideoSettingsForm(temp))
            {
                dialog.Show();
                Assert.True(All(dialog).OfType<CheckBox>().Single().Checked);
                Click(dialog, "Безопасный режим");
            }
            // All three keys exist now, so safe mode rewrites them in place.
            Assert.Equal(new[] { "[Audio]", "Volume=80", "[Video]", "RenderWid=800", "RenderHei=600", "Gamma=5", "FullScreen=0", "", "[Other]", "Key=1" }, File.ReadAllLines(file));
            // Without the file, safe mode creates its folder and a [Video] section.
            Directory.Delete(Path.Combine(temp, "element"), true);
            using (VideoSettingsForm dialog = new VideoSettingsForm(temp))
            {
                dialog.Show();
                Click(dialog, "Безопасный режим");
            }
            // Starting from no lines, RenderWid creates the section, and RenderHei and FullScreen
            // then go in after the section's last entry.
            Assert.Equal(new[] { "[Video]", "RenderWid=800", "RenderHei=600", "FullScreen=0" }, File.ReadAllLines(file));
        }
        [Fact]
        public void PreviewWritesPng()
        {
            string png = Path.Combine(temp, "preview.png");
            Assert.Equal(0, Run("--preview", png));
            // These are the first four bytes of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
        }
        [Fact]
        public void HeadlessVerifyAndUpdateWriteCountsAndPutFilesInPlace()
        {
            File.WriteAllText(Path.Combine(Root, "manifest.txt"), GameFiles());
            Ini("update_base_url = " + url);
            string result = Path.Combine(temp, "result.txt");
            Assert.Equal(0, Run("--verify", result));
            // The result file holds the count of manifest entries and the count of files that need
            // updating.
            Assert.Equal(new[] { "files=3", "invalid=2" }, File.ReadAllLines(result));
            Assert.Equal(0, Run("--update", result));
            // Run with --update overwrites the same result file; the two differing files are
            // downloaded.
            Assert.Equal(new[] { "files=3", "updated=2" }, File.ReadAllLines(result));
            AssertGameFilesServed();
        }
        [Fact]
        public void DownloadWithWrongHashFailsAndKeepsOldFile()
        {
            File.WriteAllText(Path.Combine(Root, "manifest.txt"), GameFiles());
            // The served bytes no longer match the manifest hash for wrong.txt.
            File.WriteAllText(Path.Combine(served, "data", "wrong.txt"), "WRONG CONTENT");
            Ini("update_base_url = " + url);
            Assert.Equal(1, Run("--update", Path.Combine(temp, "result.txt")));
            Assert.Contains("Контрольная сумма не совпала", errors.ToString());
            // The old file is replaced only after a hash match, and the temporary download beside
            // it is removed after a mismatch.
            Assert.Equal("old", File.ReadAllText(Path.Combine(Root, "data", "wrong.txt")));
            Assert.False(File.Exists(Path.Combine(Root, "data", "wrong.txt.chronicle-download")));
        }
        [Fact]
        public void MalformedLineOutsidePathAndPlainHttpAreRefused()
        {
            string result = Path.Combine(temp, "result.txt");
            Ini();
            // This line has no '|' fields, so parsing it fails.
            File.WriteAllText(Path.Combine(Root, "manifest.txt"), "not a manifest line\n");
            Assert.Equal(1, Run("--verify", result));
            // The hash and size are well-formed, but the path climbs out of the client folder.
            File.WriteAllText(Path.Combine(Root, "manifest.txt"), new string('a', 64) + "|1|..\\outside.txt\n");
            Assert.Equal(1, Run("--verify", result));
            // A plain http address is refused before any download starts.
            Ini("manifest_url = http://updates.example/manifest.txt");
            Assert.Equal(1, Run("--verify", result));
            // Each failing run writes exactly one message line to the shared error writer, in run
            // order.
            Assert.Equal(new[] { "Некорректная строка манифеста: not a manifest line", "Путь выходит за пределы папки клиента.", "Обновления разрешены только через HTTPS." }, errors.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            // A failing run never writes its result file.
            Assert.False(File.Exists(result));
        }

        /// <summary>
        /// Calling Ini with no arguments writes an empty launcher.ini, so every setting takes its
        /// fallback.
        /// </summary>
        private static void Ini(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Root, "launcher.ini"), lines);
        }
        private int Run(params string[] args)
        {
            // stderr stays pointed at errors after the call; each test builds its own writer.
            Console.SetError(errors);
            return Program.Main(args);
        }
        /// <summary>
        /// Shows the form before returning so that its buttons respond to PerformClick.
        /// </summary>
        private static LauncherForm Open()
        {
            // The worker reports back through the window's message loop, which WaitFor pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            LauncherForm form = new LauncherForm();
            form.Show();
            return form;
        }
        /// <summary>
        /// Walks the tree depth first, yielding each control before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control inner in All(control)) yield return inner;
            }
        }
        private static void Click(Control parent, string text)
        {
            // Single throws when no button, or more than one, has this caption.
            All(parent).OfType<Button>().Single(button => button.Text == text).PerformClick();
        }
        private static string Label(LauncherForm form, string field)
        {
            // GetField returns null for a renamed field, so this fails with a
            // NullReferenceException rather than a wrong value.
            return ((Label)typeof(LauncherForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
        }
        private static void WaitFor(Func<bool> done)
        {
            // It polls up to 400 times at 50 ms, about 20 seconds. DoEvents runs the callbacks the
            // worker posted, which is what changes the labels.
            for (int i = 0; i < 400 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(done());
        }
        /// <summary>
        /// Copies the stand-in client to element/elementclient.exe, the default game_exe.
        /// </summary>
        private static string PlaceClient()
        {
            string client = Path.Combine(Root, "element", "elementclient.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(client));
            // File.Copy does not overwrite, which is why the constructor deletes element first.
            File.Copy(Path.Combine(Root, "elementclient.exe"), client);
            return client;
        }
        /// <summary>
        /// The arguments and working folder that the stand-in client wrote in folder.
        /// </summary>
        private static string[] Record(string folder)
        {
            string record = Path.Combine(folder, "started.txt");
            // The client writes its record in one call ending with a newline, so waiting for that
            // newline avoids reading a partial file.
            WaitFor(() => File.Exists(record) && File.ReadAllText(record).EndsWith(Environment.NewLine));
            return File.ReadAllLines(record);
        }
        /// <summary>
        /// Serves data/good.txt, data/wrong.txt and data/missing.txt; locally good.txt is right,
        /// wrong.txt holds old bytes and missing.txt is absent. Returns their manifest.
        /// </summary>
        private string GameFiles()
        {
            // The leading comment line and the CRLF endings exercise the launcher's manifest
            // parsing.
            StringBuilder manifest = new StringBuilder("# game files\r\n");
            Directory.CreateDirectory(Path.Combine(served, "data"));
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            foreach (string name in GameFileNames)
            {
                byte[] data = Encoding.UTF8.GetBytes(name + " content");
                File.WriteAllBytes(Path.Combine(served, "data", name + ".txt"), data);
                // Paths use backslashes. For example, "good content" is 12 bytes, so its line
                // reads hash|12|data\good.txt.
                manifest.Append(Sha(data) + "|" + data.Length + "|data\\" + name + ".txt\r\n");
            }
            File.WriteAllText(Path.Combine(Root, "data", "good.txt"), "good content");
            // "old" differs from "wrong content" in both size and hash.
            File.WriteAllText(Path.Combine(Root, "data", "wrong.txt"), "old");
            return manifest.ToString();
        }
        private void AssertGameFilesServed()
        {
            foreach (string name in GameFileNames)
                Assert.Equal(File.ReadAllBytes(Path.Combine(served, "data", name + ".txt")), File.ReadAllBytes(Path.Combine(Root, "data", name + ".txt")));
        }
        private static string Sha(byte[] data)
        {
            // Lower case: the launcher takes manifest hashes in either case.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // The listener throws here once Dispose closes it, which ends the thread.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // The URL path maps onto the served folder, so /data/good.txt serves
                // served/data/good.txt.
                string file = Path.Combine(served, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else context.Response.StatusCode = 404;
                // Closing the response sends it, including the 404 with an empty body.
                context.Response.Close();
            }
        }
    }
}
