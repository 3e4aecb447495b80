using System.Drawing;
using System.Windows.Forms;

namespace BelvoTix
{
    /// <summary>
    /// The ZIP drop area on Your mods: a LauncherButton with its own prompt. While a ZIP is dragged
    /// over the window it is outlined in gold and asks to be released.
    /// </summary>
    internal sealed class ZipDropButton : LauncherButton
    {
        private const string Prompt = "Drop a mod ZIP here, or click to choose one";
        private const string Release = "Release to install this mod ZIP";

        internal ZipDropButton() : base(false)
        {
            Text = Prompt;
            AccessibleName = "Install mod ZIP";
            Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10, FontStyle.Bold);
        }

        internal void SetDragHighlight(bool active)
        {
            Text = active ? Release : Prompt;
            FlatAppearance.BorderSize = active ? 3 : 1;
            // Clearing goes back through the palette, so Enabled and high contrast keep their look.
            RefreshPalette();
            if (active) { BackColor = Color.FromArgb(46, 34, 61); FlatAppearance.BorderColor = Color.FromArgb(255, 224, 155); }
        }
    }
}
