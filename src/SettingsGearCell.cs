using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelvoTix
{
    /// <summary>
    /// The mod settings column's cell: draws its value, the gear, as plain centred text the way
    /// NexusUpdateCell draws its plain states, and only the backdrop for an empty cell.
    /// </summary>
    internal sealed class SettingsGearCell : DataGridViewButtonCell
    {
        protected override void Paint(Graphics g, Rectangle clip, Rectangle bounds, int row,
            DataGridViewElementStates state, object value, object formatted, string error,
            DataGridViewCellStyle style, DataGridViewAdvancedBorderStyle border, DataGridViewPaintParts parts)
        {
            using (SolidBrush backdrop = new SolidBrush((state & DataGridViewElementStates.Selected) != 0 ? style.SelectionBackColor : style.BackColor))
                g.FillRectangle(backdrop, bounds);
            PaintBorder(g, clip, bounds, style, border);
            string text = Convert.ToString(formatted);
            if (text.Length != 0)
                TextRenderer.DrawText(g, text, style.Font, bounds, Color.FromArgb(180, 184, 195), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
