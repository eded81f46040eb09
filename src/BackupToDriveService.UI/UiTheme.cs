/*
 * Holds the shared palette, applies one common grid style, and offers helpers for DPI scaling and
 * for lightening or darkening colors. ApplyGridTheme sets the header, selection, zebra-row and
 * padding styles and turns on row-header resizing, which GridStateStore needs before it restores a
 * saved row-header width. Scale turns 96-DPI design values into values for the control's monitor,
 * and Dpi falls back to 96 where DeviceDpi is missing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BackupToDriveService.UI
{
    /// <summary>
    /// Masaüstü arayüzün ortak renk paleti ve grid stili.
    /// </summary>
    public static class UiTheme
    {
        // Ana palet
        public static readonly Color Navy = Color.FromArgb(15, 23, 42);
        public static readonly Color PrimaryBlue = Color.FromArgb(30, 58, 138);
        public static readonly Color Teal = Color.FromArgb(13, 148, 136);
        public static readonly Color Violet = Color.FromArgb(124, 58, 237);
        public static readonly Color Orange = Color.FromArgb(234, 88, 12);
        public static readonly Color Red = Color.FromArgb(220, 38, 38);
        public static readonly Color Green = Color.FromArgb(5, 150, 105);
        public static readonly Color BrightGreen = Color.FromArgb(34, 197, 94);
        public static readonly Color BgLight = Color.FromArgb(240, 242, 245);
        public static readonly Color BorderGray = Color.FromArgb(226, 232, 240);
        public static readonly Color ZebraRow = Color.FromArgb(248, 250, 252);
        public static readonly Color SidebarText = Color.FromArgb(148, 163, 184);
        public static readonly Color MutedText = Color.FromArgb(71, 85, 105);
        public static readonly Color StatusBar = Color.FromArgb(30, 41, 59);

        public static void ApplyGridTheme(DataGridView grid)
        {
            // Custom column-header colors only take effect when header visual styles are off.
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = BorderGray;
            grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.EnableResizing;
            grid.RowHeadersWidth = 28;
            grid.RowHeadersDefaultCellStyle.BackColor = BgLight;
            grid.RowHeadersDefaultCellStyle.SelectionBackColor = PrimaryBlue;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Navy;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Navy;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.White;
            // A bold copy of the grid's current font, so headers follow the grid's font size.
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6);
            // The header height grows to fit the bold font plus the 6-pixel padding.
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.AlternatingRowsDefaultCellStyle.BackColor = ZebraRow;
            grid.DefaultCellStyle.SelectionBackColor = PrimaryBlue;
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.DefaultCellStyle.Padding = new Padding(6, 4, 6, 4);
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            // Mono does not grow auto-sized rows by the cell padding and clips the text away, so rows
            // start tall enough for it; Windows sizes them from the content as before.
            grid.RowTemplate.Height = Scale(grid, 30);
        }

        /// <summary>96 DPI temel değerini mevcut monitör DPI'sına ölçekler.</summary>
        public static int Scale(System.Windows.Forms.Control control, int value96Dpi)
            => (int)System.Math.Round(value96Dpi * Dpi(control) / 96.0);

        /// <summary>
        /// Mono'nun WinForms'unda Control.DeviceDpi yoktur; orada ölçek 96 DPI sayılır.
        /// </summary>
        private static int Dpi(System.Windows.Forms.Control control)
        {
            // At 144 DPI, Scale(control, 30) gives round(30 * 144 / 96) = 45; where DeviceDpi is
            // missing, the value stays 30.
            try { return DeviceDpi(control); }
            catch (System.MissingMethodException) { return 96; }
        }

        /// <summary>
        /// NoInlining keeps the DeviceDpi reference in its own method, so a missing member fails
        /// when this method is compiled at the call in Dpi, and Dpi's catch can handle it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int DeviceDpi(System.Windows.Forms.Control control) => control.DeviceDpi;

        /// <summary>
        /// amount is a fraction: Lighten moves each color channel toward 255 and Darken toward 0,
        /// and alpha is kept. For example, lightening a channel of 30 by 0.5 gives 30 + 225 * 0.5 =
        /// 142, truncated from 142.5.
        /// </summary>
        public static Color Lighten(Color c, double amount) => Blend(c, amount, lighten: true);
        public static Color Darken(Color c, double amount) => Blend(c, amount, lighten: false);

        private static Color Blend(Color c, double amount, bool lighten)
        {
            int Channel(int v) => lighten
                ? (int)(v + (255 - v) * amount)
                : (int)(v * (1 - amount));
            // Clamping keeps the channels valid for amounts outside 0..1: darkening by 1.5 makes
            // every channel negative, and each becomes 0.
            return Color.FromArgb(c.A,
                System.Math.Clamp(Channel(c.R), 0, 255),
                System.Math.Clamp(Channel(c.G), 0, 255),
                System.Math.Clamp(Channel(c.B), 0, 255));
        }
    }
}
