/*
 * Reads key-value settings from a launcher.ini file next to the executable and builds a fixed-size
 * launcher window. The window supports three jobs: starting the game, swapping in a newer
 * launcher, and checking or repairing client files against a manifest. Each manifest entry is
 * checked by comparing the local file's size and uppercase hex SHA-256 with the listed values.
 * During an update, each mismatched file is downloaded to a temporary name, checked, and then
 * swapped in. Button-driven checks run on a BackgroundWorker, and the buttons stay disabled from
 * StartWorker until WorkerCompleted; VerifyTo and UpdateTo run the same checks synchronously and
 * write counts to a text file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ChronicleLauncher
{
    internal sealed class LauncherForm : Form
    {
        private readonly LauncherConfig config;
        private readonly Label statusLabel;
        private readonly Label versionLabel;
        private readonly ProgressBar progress;
        private readonly ChronicleButton playButton;
        private readonly ChronicleButton updateButton;
        private readonly ChronicleButton verifyButton;
        private readonly ChronicleButton siteButton;
        private readonly ChronicleButton settingsButton;
        private readonly ChronicleButton forumButton;
        private readonly BackgroundWorker worker;
        /// <summary>
        /// Every relative path in the form is resolved against this folder, not against the process
        /// working directory: config, manifest, staged launcher, updater and game executable.
        /// </summary>
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;

        public LauncherForm()
        {
            // Settings are loaded before any control is built, because the version label and all
            // button handlers read from this config.
            config = LauncherConfig.Load(Path.Combine(root, "launcher.ini"));
            Text = "Perfect World: Chronicle — Launcher";
            ClientSize = new Size(960, 640);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(17, 12, 8);
            DoubleBuffered = true;
            // The embedded background image is optional; when the resource is missing, only the
            // solid back colour is shown.
            Stream resourceStream = typeof(LauncherForm).Assembly.GetManifestResourceStream("ChronicleClassicBackground");
            if (resourceStream != null)
                BackgroundImage = Image.FromStream(resourceStream);
            BackgroundImageLayout = ImageLayout.Stretch;

            // Drawn 3 px right and below title in semi-transparent black, so it shows as a drop
            // shadow; title is added before it, which puts it in front.
            Label titleShadow = CreateLabel("Perfect World", new Point(358, 37), new Size(360, 56), Color.FromArgb(160, 0, 0, 0), 34, FontStyle.Bold | FontStyle.Italic, ContentAlignment.MiddleLeft);
            Label title = CreateLabel("Perfect World", new Point(355, 34), new Size(360, 56), Color.FromArgb(255, 231, 189, 84), 34, FontStyle.Bold | FontStyle.Italic, ContentAlignment.MiddleLeft);
            Label subtitle = CreateLabel("C H R O N I C L E", new Point(410, 88), new Size(260, 25), Color.FromArgb(255, 248, 226, 163), 12, FontStyle.Bold, ContentAlignment.MiddleLeft);

            Panel panel = new Panel { Location = new Point(27, 320), Size = new Size(226, 250), BackColor = Color.FromArgb(220, 28, 17, 9) };
            // DrawRectangle covers width plus one pixel, so the minus one keeps the right and
            // bottom border edges inside the panel.
            panel.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Color.FromArgb(220, 190, 139, 49))) e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1);
            };

            statusLabel = CreateLabel("Готово к запуску", new Point(12, 12), new Size(202, 18), Color.FromArgb(255, 240, 208, 129), 8.5f, FontStyle.Bold, ContentAlignment.MiddleLeft);
            progress = new ProgressBar { Location = new Point(12, 36), Size = new Size(202, 15), Style = ProgressBarStyle.Continuous };
            versionLabel = CreateLabel("Версия игры: " + config.Get("client_version", "1.5.5") + "  •  Launcher 1.1", new Point(12, 60), new Size(202, 18), Color.FromArgb(220, 218, 190, 124), 8f, FontStyle.Regular, ContentAlignment.MiddleLeft);
            playButton = MakeButton("ИГРАТЬ", new Point(12, 88), new Size(202, 42), PlayClicked);
            playButton.Font = new Font("Georgia", 13, FontStyle.Bold);
            updateButton = MakeButton("ОБНОВИТЬ", new Point(12, 137), new Size(98, 34), UpdateClicked);
            verifyButton = MakeButton("ПРОВЕРКА", new Point(116, 137), new Size(98, 34), VerifyClicked);
            siteButton = MakeButton("САЙТ", new Point(12, 177), new Size(98, 34), SiteClicked);
            forumButton = MakeButton("ФОРУМ", new Point(116, 177), new Size(98, 34), ForumClicked);
            settingsButton = MakeButton("НАСТРОЙКИ ЭКРАНА", new Point(12, 217), new Size(202, 27), SettingsClicked);
            panel.Controls.AddRange(new Control[] { statusLabel, progress, versionLabel, playButton, updateButton, verifyButton, siteButton, forumButton, settingsButton });

            Label welcome = CreateLabel("PERFECT WORLD: CHRONICLE", new Point(320, 345), new Size(550, 38), Color.FromArgb(112, 59, 27), 18, FontStyle.Bold, ContentAlignment.MiddleCenter);
            Label body = CreateLabel("Добро пожаловать в Perfect World: Chronicle!\r\n\r\nМир открыт. Перед входом используйте «Обновить». Если после изменения разрешения появился чёрный экран — выберите безопасный режим в настройках экрана.", new Point(325, 398), new Size(540, 115), Color.FromArgb(82, 47, 25), 11f, FontStyle.Regular, ContentAlignment.TopLeft);
            Label footer = CreateLabel("Perfect World: Chronicle — возвращение к истокам Идеального мира", new Point(80, 594), new Size(800, 20), Color.FromArgb(244, 218, 143), 8.5f, FontStyle.Regular, ContentAlignment.MiddleCenter);

            Controls.AddRange(new Control[] { title, titleShadow, subtitle, panel, welcome, body, footer });

            // ReportProgress throws unless WorkerReportsProgress is true, and WorkerDoWork calls
            // it for every entry.
            worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += WorkerDoWork;
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                // ProgressBar.Value throws outside its default 0 to 100 range, so reported
                // percentages are clamped first.
                progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                if (e.UserState != null) statusLabel.Text = e.UserState.ToString();
            };
            worker.RunWorkerCompleted += WorkerCompleted;
        }
        private static Label CreateLabel(string text, Point point, Size size, Color color, float fontSize, FontStyle style, ContentAlignment align)
        {
            return new Label { Text = text, Location = point, Size = size, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Georgia", fontSize, style), TextAlign = align };
        }
        private ChronicleButton MakeButton(string text, Point point, Size size, EventHandler click)
        {
            ChronicleButton button = new ChronicleButton { Text = text, Location = point, Size = size };
            button.Click += click;
            return button;
        }
        private void PlayClicked(object sender, EventArgs e)
        {
            try
            {
                // A relative game_exe is taken from the launcher folder, and an absolute one is
                // used as given; a missing file is reported through ShowFailure and nothing is
                // started.
                string exe = ResolveLocalPath(config.Get("game_exe", "element\\elementclient.exe"));
                if (!File.Exists(exe)) throw new FileNotFoundException("Не найден файл запуска игры.", exe);
                // The working directory is the executable's own folder, so the client starts as if
                // launched from there.
                ProcessStartInfo info = new ProcessStartInfo { FileName = exe, Arguments = config.Get("game_args", "startbypatcher"), WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true };
                Process.Start(info);
                statusLabel.Text = "Игра запущена";
                // close_after_play defaults to true, so the launcher closes after a successful
                // start unless the setting turns it off.
                if (config.GetBool("close_after_play", true)) Close();
            }
            catch (Exception ex) { ShowFailure("Не удалось запустить игру", ex); }
        }
        private void SiteClicked(object sender, EventArgs e) { OpenUrl(config.Get("site_url", ""), "сайт"); }
        private void ForumClicked(object sender, EventArgs e) { OpenUrl(config.Get("forum_url", "https://forum.game-portal.example/"), "форум"); }
        private void OpenUrl(string url, string name)
        {
            try
            {
                // An empty address, which is the default for site_url, is reported as a failure
                // instead of being handed to the shell.
                if (url.Length == 0) throw new InvalidOperationException("Адрес не настроен.");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { ShowFailure("Не удалось открыть " + name, ex); }
        }
        private void SettingsClicked(object sender, EventArgs e)
        {
            using (VideoSettingsForm form = new VideoSettingsForm(root)) form.ShowDialog(this);
        }
        private void VerifyClicked(object sender, EventArgs e) { StartWorker("verify"); }
        /// <summary>
        /// The launcher self-update is tried first. If it starts, the form is closing and the file
        /// update is skipped. If the check throws, the file update is skipped too. If no URL is set
        /// or no newer version exists, the file update runs.
        /// </summary>
        private void UpdateClicked(object sender, EventArgs e)
        {
            try
            {
                if (TryStartLauncherUpdate()) return;
            }
            catch (Exception ex)
            {
                ShowFailure("Не удалось проверить обновление launcher", ex);
                return;
            }
            StartWorker("update");
        }
        private bool TryStartLauncherUpdate()
        {
            // With no launcher_version_url configured, the method returns false and UpdateClicked
            // falls through to the file update.
            string versionUrl = config.Get("launcher_version_url", "");
            if (versionUrl.Length == 0) return false;
            EnsureHttpUrl(versionUrl);
            string manifest;
            using (WebClient client = NewClient()) manifest = client.DownloadString(versionUrl).Trim();
            string[] parts = manifest.Split('|');
            long expectedSize;
            Version latest;
            if (parts.Length != 3 || !Version.TryParse(parts[0], out latest) || parts[1].Length != 64 || !long.TryParse(parts[2], out expectedSize))
                throw new InvalidDataException("Сервер вернул некорректное описание версии launcher.");
            Version current = Assembly.GetExecutingAssembly().GetName().Version;
            // An equal or older version returns false, so the client file update still runs.
            if (latest <= current) return false;

            Uri baseUri = new Uri(versionUrl);
            // A relative reference replaces the last path segment, so the executable is fetched
            // from the same folder as the version document.
            Uri downloadUri = new Uri(baseUri, "ChronicleLauncher.exe");
            string staged = Path.Combine(root, "ChronicleLauncher.new.exe");
            using (WebClient downloader = NewClient()) downloader.DownloadFile(downloadUri, staged);
            // Hash returns uppercase hex, so the expected hash is uppercased before comparing; a
            // size mismatch fails before hashing, and either failure deletes the staged file.
            if (new FileInfo(staged).Length != expectedSize || Hash(staged) != parts[1].ToUpperInvariant())
            {
                File.Delete(staged);
                throw new InvalidDataException("Проверка нового launcher не пройдена.");
            }

            string updater = Path.Combine(root, "ChronicleLauncherUpdater.exe");
            if (!File.Exists(updater)) throw new FileNotFoundException("Не найден модуль обновления launcher.", updater);
            string currentPath = Assembly.GetExecutingAssembly().Location;
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = updater,
                Arguments = Process.GetCurrentProcess().Id + " \"" + currentPath + "\" \"" + staged + "\"",
                WorkingDirectory = root,
                UseShellExecute = true
            };
            Process.Start(info);
            statusLabel.Text = "Устанавливается новый launcher...";
            Close();
            // Returning true tells UpdateClicked not to start the file update after the form has
            // been closed.
            return true;
        }

        private void StartWorker(string action)
        {
            // A second click while a run is active is ignored instead of queuing another run.
            if (worker.IsBusy) return;
            SetButtons(false);
            progress.Value = 0;
            statusLabel.Text = action == "verify" ? "Получение списка файлов..." : "Подготовка обновления...";
            // The action string becomes e.Argument. Only "update" downloads; "verify" and any
            // other value only count mismatches.
            worker.RunWorkerAsync(action);
        }
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            string action = (string)e.Argument;
            List<ManifestEntry> entries = LoadManifest();
            int changed = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                ManifestEntry entry = entries[i];
                // Progress is reported before entry i is checked, using integer division; with
                // three entries it shows 0, 33 and 66, and then 100 after the loop.
                worker.ReportProgress(entries.Count == 0 ? 100 : i * 100 / entries.Count, "Проверка: " + entry.RelativePath);
                string local = ResolveManifestPath(entry.RelativePath);
                // The checks short-circuit: a missing file skips the size read, and a size
                // mismatch skips hashing.
                bool valid = File.Exists(local) && new FileInfo(local).Length == entry.Size && Hash(local) == entry.Sha256;
                if (!valid)
                {
                    changed++;
                    // A download failure propagates out of DoWork and arrives in WorkerCompleted
                    // as e.Error; files already replaced earlier in the loop stay replaced.
                    if (action == "update") DownloadEntry(entry, local);
                }
            }
            worker.ReportProgress(100, action == "update" ? "Обновление завершено" : "Проверка завершена");
            // WorkerCompleted reads this array by position, so the order of action, changed and
            // total must match.
            e.Result = new object[] { action, changed, entries.Count };
        }
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SetButtons(true);
            // Reading e.Result after the worker threw would rethrow, so the error branch returns
            // before the result is unpacked.
            if (e.Error != null) { progress.Value = 0; ShowFailure("Операция не завершена", e.Error); return; }
            object[] result = (object[])e.Result;
            string action = (string)result[0];
            int changed = (int)result[1];
            int total = (int)result[2];
            statusLabel.Text = action == "verify"
                ? (changed == 0 ? "Все файлы исправны" : "Нужно обновить файлов: " + changed)
                : "Обновлено файлов: " + changed;
            versionLabel.Text = "Версия игры: " + config.Get("client_version", "1.5.5") + "  •  файлов: " + total;
        }
        /// <summary>
        /// A non-empty manifest_url is downloaded after the HTTPS check; otherwise manifest.txt in
        /// the launcher folder is read. Lines have the form "sha256|size|relative path", and blank
        /// lines and lines starting with # are skipped.
        /// </summary>
        private List<ManifestEntry> LoadManifest()
        {
            string manifestUrl = config.Get("manifest_url", "");
            string content;
            if (manifestUrl.Length > 0)
            {
                EnsureHttpUrl(manifestUrl);
                using (WebClient client = NewClient()) content = client.DownloadString(manifestUrl);
            }
            else
            {
                string local = Path.Combine(root, "manifest.txt");
                if (!File.Exists(local)) throw new InvalidOperationException("Сервер обновлений не настроен.");
                content = File.ReadAllText(local, Encoding.UTF8);
            }
            List<ManifestEntry> result = new List<ManifestEntry>();
            // Removing carriage returns lets CRLF and LF manifests split the same way, with no
            // stray characters at the ends of paths.
            content = content.Replace("\r", "");
            foreach (string raw in content.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('|');
                long size;
                // One malformed line aborts the whole load, so no partial list is ever checked or
                // downloaded.
                if (parts.Length != 3 || !long.TryParse(parts[1], out size) || parts[0].Length != 64)
                    throw new InvalidDataException("Некорректная строка манифеста: " + line);
                // The hash is uppercased to match Hash output, and surrounding spaces are trimmed
                // from the path.
                result.Add(new ManifestEntry { Sha256 = parts[0].ToUpperInvariant(), Size = size, RelativePath = parts[2].Trim() });
            }
            return result;
        }
        private void DownloadEntry(ManifestEntry entry, string destination)
        {
            string baseUrl = config.Get("update_base_url", "");
            if (baseUrl.Length == 0) throw new InvalidOperationException("Не задан update_base_url.");
            EnsureHttpUrl(baseUrl);
            // Without the trailing slash, a relative reference would replace the base's last
            // segment instead of being appended to it.
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            // Backslashes in manifest paths become forward slashes so they form URL path segments.
            Uri source = new Uri(new Uri(baseUrl), entry.RelativePath.Replace('\\', '/'));
            // The destination folder is created first, so entries in new subfolders can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The download goes to a sibling temporary name, and a leftover file from an earlier
            // run is removed first.
            string temp = destination + ".chronicle-download";
            if (File.Exists(temp)) File.Delete(temp);
            try
            {
                using (WebClient client = NewClient()) client.DownloadFile(source, temp);
                if (new FileInfo(temp).Length != entry.Size || Hash(temp) != entry.Sha256)
                    throw new InvalidDataException("Контрольная сумма не совпала: " + entry.RelativePath);
                // File.Replace needs an existing destination, so new files are moved into place
                // instead.
                if (File.Exists(destination)) File.Replace(temp, destination, null);
                else File.Move(temp, destination);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Each request gets a fresh WebClient with the launcher's user agent, and callers dispose
        /// it after one call.
        /// </summary>
        private static WebClient NewClient()
        {
            WebClient client = new WebClient();
            client.Headers[HttpRequestHeader.UserAgent] = "Perfect World Chronicle Launcher/1.1";
            return client;
        }
        private string ResolveManifestPath(string relative)
        {
            // Rooted paths and paths with invalid characters are rejected before combining, so the
            // manifest cannot name an absolute location.
            if (relative.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.IsPathRooted(relative))
                throw new InvalidDataException("Недопустимый путь в манифесте.");
            // GetFullPath collapses ".." segments; for example "..\\other\\x.dll" resolves outside
            // the root and fails the prefix check below.
            string full = Path.GetFullPath(Path.Combine(root, relative));
            // The trailing separator stops a sibling folder whose name starts with the root's name
            // from passing the prefix test; the comparison ignores case.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь выходит за пределы папки клиента.");
            return full;
        }
        private string ResolveLocalPath(string relative)
        {
            // Absolute paths are only normalized, and relative ones are joined to the launcher
            // folder first.
            return Path.IsPathRooted(relative) ? Path.GetFullPath(relative) : Path.GetFullPath(Path.Combine(root, relative));
        }
        /// <summary>
        /// The result is 64 uppercase hex characters, two per byte through the X2 format, which
        /// matches the uppercased manifest and version hashes.
        /// </summary>
        private static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] data = sha.ComputeHash(stream);
                StringBuilder result = new StringBuilder(64);
                foreach (byte item in data) result.Append(item.ToString("X2"));
                return result.ToString();
            }
        }
        private static void EnsureHttpUrl(string url)
        {
            Uri parsed;
            // Only HTTPS is accepted, plus plain HTTP when the host is loopback; an unparsable or
            // relative URL also throws.
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || (parsed.Scheme != Uri.UriSchemeHttps && !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback)))
                throw new InvalidOperationException("Обновления разрешены только через HTTPS.");
        }
        /// <summary>
        /// All six buttons are toggled together, so nothing can start the game or open another job
        /// while the worker runs.
        /// </summary>
        private void SetButtons(bool enabled)
        {
            playButton.Enabled = enabled;
            updateButton.Enabled = enabled;
            verifyButton.Enabled = enabled;
            siteButton.Enabled = enabled;
            settingsButton.Enabled = enabled;
            forumButton.Enabled = enabled;
        }
        /// <summary>
        /// The exception message goes into a modal warning owned by this form, and the title also
        /// replaces the status text.
        /// </summary>
        private void ShowFailure(string title, Exception ex)
        {
            statusLabel.Text = title;
            MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The whole form, including its border and caption, is drawn into a bitmap of the form's
        /// outer size and saved as PNG.
        /// </summary>
        public void RenderPreview(string path)
        {
            using (Bitmap bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        /// <summary>
        /// This runs the same checks as a verify run, but synchronously on the calling thread with
        /// no progress display, and writes "files=" and "invalid=" lines.
        /// </summary>
        public void VerifyTo(string path)
        {
            List<ManifestEntry> entries = LoadManifest();
            int changed = 0;
            foreach (ManifestEntry entry in entries)
            {
                string local = ResolveManifestPath(entry.RelativePath);
                if (!File.Exists(local) || new FileInfo(local).Length != entry.Size || Hash(local) != entry.Sha256) changed++;
            }
            File.WriteAllText(path, "files=" + entries.Count + Environment.NewLine + "invalid=" + changed + Environment.NewLine, Encoding.UTF8);
        }
        /// <summary>
        /// Each mismatched entry is downloaded and then counted; the first failure propagates, so
        /// no report file is written for that run.
        /// </summary>
        public void UpdateTo(string path)
        {
            List<ManifestEntry> entries = LoadManifest();
            int changed = 0;
            foreach (ManifestEntry entry in entries)
            {
                string local = ResolveManifestPath(entry.RelativePath);
                bool valid = File.Exists(local) && new FileInfo(local).Length == entry.Size && Hash(local) == entry.Sha256;
                if (!valid) { DownloadEntry(entry, local); changed++; }
            }
            File.WriteAllText(path, "files=" + entries.Count + Environment.NewLine + "updated=" + changed + Environment.NewLine, Encoding.UTF8);
        }
    }
}
