/*
 * Gives each launcher button the same flat look with a hand cursor. The constructor sets the
 * border, back and fore colours and a bold Georgia font, so callers set only text, place and size.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ChronicleLauncher
{
    /// <summary>
    /// The launcher's flat button in the window's gold-on-brown colours.
    /// </summary>
    internal sealed class ChronicleButton : Button
    {
        public ChronicleButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = Color.FromArgb(190, 139, 49);
            BackColor = Color.FromArgb(74, 42, 18);
            ForeColor = Color.FromArgb(248, 226, 163);
            Font = new Font("Georgia", 9, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }
    }
}
