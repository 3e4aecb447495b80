/*
 * Flat button whose colours depend on whether it is primary, whether it is enabled and whether
 * high contrast is on, and which reapplies them when its enabled state or the system colours
 * change. A disabled button is painted by hand with a dashed border and centred, wrapped text in
 * the palette's ForeColor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelvoTix
{
    internal class LauncherButton : Button
    {
        private readonly bool primary;

        /// <summary>
        /// Virtual so a subclass can supply the value; the base reads
        /// SystemInformation.HighContrast on every call.
        /// </summary>
        internal virtual bool HighContrastEnabled {
            get { return SystemInformation.HighContrast; }
        }

        internal LauncherButton(bool primary)
        {
            this.primary = primary;
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            FlatAppearance.BorderSize = 1;
            RefreshPalette();
        }

        /// <summary>
        /// In high contrast only an enabled primary button gets the highlight pair and everything
        /// else gets control colours. Hover and pressed colours equal BackColor there, so they show
        /// no change. Otherwise fixed RGB values are used, with separate disabled, primary and
        /// secondary sets, and Invalidate repaints with the new colours.
        /// </summary>
        internal void RefreshPalette()
        {
            if (HighContrastEnabled) {
                BackColor = Enabled && primary ? SystemColors.Highlight : SystemColors.Control;
                ForeColor = Enabled && primary ? SystemColors.HighlightText : SystemColors.ControlText;
                FlatAppearance.BorderColor = SystemColors.ControlText;
                FlatAppearance.MouseOverBackColor = BackColor;
                FlatAppearance.MouseDownBackColor = BackColor;
            } else {
                BackColor = !Enabled ? Color.FromArgb(39, 33, 48) :
                    primary ? Color.FromArgb(121, 67, 188) : Color.FromArgb(19, 17, 27);
                ForeColor = !Enabled ? Color.FromArgb(180, 184, 195) :
                    primary ? Color.White : Color.FromArgb(255, 224, 155);
                FlatAppearance.BorderColor = !Enabled ? Color.FromArgb(115, 105, 130) :
                    primary ? Color.FromArgb(180, 139, 229) : Color.FromArgb(150, 119, 170);
                FlatAppearance.MouseOverBackColor = primary ?
                    Color.FromArgb(132, 73, 196) : Color.FromArgb(46, 34, 61);
                FlatAppearance.MouseDownBackColor = primary ?
                    Color.FromArgb(93, 45, 153) : Color.FromArgb(64, 43, 83);
            }
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            RefreshPalette();
        }

        protected override void OnSystemColorsChanged(EventArgs e)
        {
            base.OnSystemColorsChanged(e);
            RefreshPalette();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Enabled buttons keep the standard flat painting.
            if (Enabled) { base.OnPaint(e); return; }
            e.Graphics.Clear(BackColor);
            using (var border = new Pen(FlatAppearance.BorderColor)) {
                border.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Math.Max keeps the rectangle non-negative for a zero-sized button.
                e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            }
            var bounds = Rectangle.Inflate(ClientRectangle, -4, -3);
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.WordBreak;
            // With mnemonics off an ampersand is drawn literally; with mnemonics on but keyboard
            // cues hidden, the prefix is consumed without an underline.
            if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
            if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(e.Graphics, Text, Font, bounds, ForeColor, flags);
        }
    }
}
