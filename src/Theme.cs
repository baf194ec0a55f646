/*
 * The dark colour scheme of all windows, the flat button style and the owner-drawn dark list
 * views. AttachDarkListViewDraw paints the header row, the selection and, for check box lists, the
 * check boxes itself; one column is drawn bold as the accent and one in sky blue as the path.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ForgeRegistryCleanerPRO
{
    public static class Theme
    {
        public static readonly Color BlackBg = Color.FromArgb(14, 15, 19);
        public static readonly Color BlackConsole = Color.FromArgb(6, 7, 10);
        public static readonly Color PanelDark = Color.FromArgb(22, 24, 31);
        public static readonly Color CardDark = Color.FromArgb(34, 37, 47);
        public static readonly Color BlueDeep = Color.FromArgb(16, 44, 92);
        public static readonly Color BluePrimary = Color.FromArgb(28, 98, 196);
        public static readonly Color BlueSky = Color.FromArgb(110, 180, 255);
        public static readonly Color OrangeAction = Color.FromArgb(196, 88, 12);
        public static readonly Color OrangeBright = Color.FromArgb(255, 140, 32);
        public static readonly Color YellowGold = Color.FromArgb(255, 200, 40);
        public static readonly Color YellowSoft = Color.FromArgb(255, 228, 140);
        public static readonly Color TextWhite = Color.FromArgb(236, 238, 243);
        public static readonly Color TextMuted = Color.FromArgb(140, 146, 158);

        /// <summary>
        /// Flat button with the given back colour, text colour and one-pixel border colour. The
        /// back colour lightens while the mouse is over the button.
        /// </summary>
        public static void StyleButton(Button button, Color back, Color fore, Color border)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = back;
            button.ForeColor = fore;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, 0.3f);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Switches the list view to owner drawing. Every cell keeps its column's alignment and the
        /// item's text colour, except the path column, which is drawn in sky blue; the accent
        /// column is drawn bold.
        /// </summary>
        public static void AttachDarkListViewDraw(ListView listView, int accentColumn, int pathColumn)
        {
            Font bold = new Font(listView.Font, FontStyle.Bold);
            listView.OwnerDraw = true;
            listView.DrawColumnHeader += (sender, e) => {
                using (SolidBrush b = new SolidBrush(CardDark))
                    e.Graphics.FillRectangle(b, e.Bounds);
                using (Pen p = new Pen(BlueDeep, 1f))
                    e.Graphics.DrawRectangle(p, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                TextRenderer.DrawText(e.Graphics, e.Header.Text, bold, e.Bounds, YellowGold, AlignFlags(e.Header.TextAlign));
            };
            // The cells are painted one by one in DrawSubItem.
            listView.DrawItem += (sender, e) => { e.DrawDefault = false; };
            listView.DrawSubItem += (sender, e) => {
                Rectangle r = e.Bounds;
                using (SolidBrush b = new SolidBrush(e.Item.Selected ? BlueDeep : BlackBg))
                    e.Graphics.FillRectangle(b, r);
                if (e.ColumnIndex == 0 && listView.CheckBoxes)
                {
                    CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(r.X + 4, r.Y + (r.Height - 13) / 2),
                        e.Item.Checked ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal);
                    r = new Rectangle(r.X + 22, r.Y, r.Width - 22, r.Height);
                }
                TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.ColumnIndex == accentColumn ? bold : listView.Font, r,
                    e.ColumnIndex == pathColumn ? BlueSky : e.Item.ForeColor, AlignFlags(e.Header.TextAlign));
            };
        }

        private static TextFormatFlags AlignFlags(HorizontalAlignment align)
        {
            TextFormatFlags f = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            if (align == HorizontalAlignment.Right) return f | TextFormatFlags.Right;
            if (align == HorizontalAlignment.Center) return f | TextFormatFlags.HorizontalCenter;
            return f | TextFormatFlags.Left;
        }
    }
}
