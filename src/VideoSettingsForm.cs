/*
 * Reads the client's resolution and full-screen keys, offers them in a list and a check box, and
 * writes the chosen values back into the same settings file. The constructor reads the file once
 * to fill the controls. Each save button reads the file again, rewrites only the three keys
 * through SetValue, creates the folder if needed and writes every line back. FindKey alone decides
 * which lines belong to the [Video] section, so ReadInt and SetValue always agree on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ChronicleLauncher
{
    /// <summary>
    /// Edits the client's resolution and full-screen setting in element\userdata\SystemSettings.ini,
    /// section [Video]; every other line of the file is kept as it was.
    /// </summary>
    internal sealed class VideoSettingsForm : Form
    {
        /// <summary>
        /// The list index and the combo box item index stay parallel, so a save takes
        /// resolutions[SelectedIndex] instead of parsing the item text.
        /// </summary>
        private readonly List<Size> resolutions = new List<Size> { new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(1280, 1024), new Size(1366, 768), new Size(1600, 900), new Size(1920, 1080) };
        private readonly string path;
        private readonly ComboBox resolutionBox;
        private readonly CheckBox fullScreenBox;

        public VideoSettingsForm(string root)
        {
            path = Path.Combine(root, "element", "userdata", "SystemSettings.ini");
            Text = "Настройки экрана";
            ClientSize = new Size(380, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(28, 17, 9);
            ForeColor = Color.FromArgb(240, 208, 129);
            Font = new Font("Georgia", 9f);

            // A missing file or key reads as 800×600 in a window, the same values as safe mode.
            List<string> lines = ReadLines();
            // Missing or non-numeric keys fall back to 800 and 600 separately.
            Size current = new Size(ReadInt(lines, "RenderWid", 800), ReadInt(lines, "RenderHei", 600));
            // Size compares by width and height, so a resolution not in the list is appended. For
            // example, 2560×1440 becomes the last item, and SelectedIndex below is never -1.
            if (!resolutions.Contains(current)) resolutions.Add(current);
            resolutionBox = new ComboBox { Location = new Point(20, 42), Size = new Size(340, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (Size size in resolutions) resolutionBox.Items.Add(size.Width + " × " + size.Height);
            resolutionBox.SelectedIndex = resolutions.IndexOf(current);
            // Only the value 1 checks the box; 0, any other number or a missing key leaves it
            // unchecked.
            fullScreenBox = new CheckBox { Text = "Полноэкранный режим", Location = new Point(20, 76), Size = new Size(340, 24), Checked = ReadInt(lines, "FullScreen", 0) == 1 };
            Label label = new Label { Text = "Разрешение экрана", Location = new Point(20, 16), Size = new Size(340, 20) };

            ChronicleButton saveButton = new ChronicleButton { Text = "Сохранить", Location = new Point(20, 120), Size = new Size(100, 32) };
            saveButton.Click += delegate { Save(resolutions[resolutionBox.SelectedIndex], fullScreenBox.Checked); };
            ChronicleButton safeButton = new ChronicleButton { Text = "Безопасный режим", Location = new Point(126, 120), Size = new Size(150, 32) };
            // Safe mode ignores both controls and always writes 800×600 windowed.
            safeButton.Click += delegate { Save(new Size(800, 600), false); };
            ChronicleButton cancelButton = new ChronicleButton { Text = "Отмена", Location = new Point(282, 120), Size = new Size(78, 32), DialogResult = DialogResult.Cancel };
            // Esc triggers the cancel button, whose DialogResult closes a modal dialog without
            // saving.
            CancelButton = cancelButton;
            Controls.AddRange(new Control[] { label, resolutionBox, fullScreenBox, saveButton, safeButton, cancelButton });
        }
        /// <summary>
        /// A missing file gives an empty list, which FindKey treats as having no [Video] section.
        /// </summary>
        private List<string> ReadLines()
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }
        private void Save(Size resolution, bool fullScreen)
        {
            try
            {
                // The file is read again at save time, so the constructor's lines are not reused
                // and the three keys are applied to the file's current contents.
                List<string> lines = ReadLines();
                SetValue(lines, "RenderWid", resolution.Width);
                SetValue(lines, "RenderHei", resolution.Height);
                SetValue(lines, "FullScreen", fullScreen ? 1 : 0);
                // The folder may not exist yet when the file was missing, and WriteAllLines would
                // fail without it.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with its DialogResult unchanged, so the user
                // can retry or cancel.
                MessageBox.Show(this, ex.Message, "Не удалось сохранить настройки", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        private static int ReadInt(List<string> lines, string key, int fallback)
        {
            int end;
            int index = FindKey(lines, key, out end);
            int value;
            // The value is the trimmed text after the first '=': "RenderWid = 1024 " gives 1024.
            return index >= 0 && int.TryParse(lines[index].Substring(lines[index].IndexOf('=') + 1).Trim(), out value) ? value : fallback;
        }
        private static void SetValue(List<string> lines, string key, int value)
        {
            int end;
            int index = FindKey(lines, key, out end);
            // A found key is rewritten as "key=value" with no spaces, whatever spacing it had
            // before.
            if (index >= 0) lines[index] = key + "=" + value;
            else if (end >= 0) lines.Insert(end, key + "=" + value);
            else lines.AddRange(new[] { "[Video]", key + "=" + value });
        }
        /// <summary>
        /// Returns the line of key in [Video], or -1; end is where a missing key goes (after the
        /// section's last non-blank line), or -1 when there is no [Video] section.
        /// </summary>
        private static int FindKey(List<string> lines, string key, out int end)
        {
            end = -1;
            bool inVideo = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    // Any other header ends the section, and a later [Video] header starts it
                    // again. end therefore tracks the last [Video] section in the file.
                    inVideo = line.Equals("[Video]", StringComparison.OrdinalIgnoreCase);
                    if (inVideo) end = i + 1;
                    continue;
                }
                // Blank lines do not move end, so a new key goes after the section's last entry
                // and before any blank line that separates it from the next section.
                if (!inVideo || line.Length == 0) continue;
                end = i + 1;
                int separator = line.IndexOf('=');
                // Keys compare without regard to case, and the first match wins. A line without
                // '=' inside the section only moves end.
                if (separator > 0 && line.Substring(0, separator).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}
