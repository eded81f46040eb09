/*
 * Keeps DataGridView column sizes and the row-header width for each grid key in a JSON file and
 * restores them on attach. Attach applies the saved sizes, then saves again 800 ms after the last
 * column or row-header resize, and once more when the grid's handle is destroyed. Fill columns are
 * stored by FillWeight and other columns by pixel width, each under the column's Name in an inner
 * dictionary. The file is read once into a cache that Load and Save share under one lock, and
 * every error is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using BackupToDriveService.Core.Config;

namespace BackupToDriveService.UI
{
    /// <summary>
    /// DataGridView kolon genişliklerini pencere başına kalıcılar.
    /// Dolgu (Fill) kolonlar için FillWeight oranı, diğerleri için piksel genişliği saklanır.
    /// </summary>
    public static class GridStateStore
    {
        private static readonly string StateFile = Path.Combine(AppPaths.DataRoot, "ui-grid-state.json");
        private static readonly object Lock = new();
        private static Dictionary<string, Dictionary<string, double>>? _cache;
        /// <summary>
        /// Stored beside the column names, in the same inner dictionary for the grid.
        /// </summary>
        private const string RowHeaderKey = "__rowHeaderWidth";

        public static void Attach(DataGridView grid, string key)
        {
            Apply(grid, key);
            // Each resize restarts the timer, so a drag that fires many width events leads to a
            // single Save after 800 ms without further resizing.
            var debounce = new System.Windows.Forms.Timer { Interval = 800 };
            debounce.Tick += (_, _) => { debounce.Stop(); Save(grid, key); };
            grid.ColumnWidthChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
            // Satır numarası (başlık) kolonu da boyutlandırılınca debounce tetiklenir
            grid.RowHeadersWidthChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
            // Grid yok edilirken bekleyen zamanlayıcı temizlenir ve son durum kaydedilir.
            grid.HandleDestroyed += (_, _) => { debounce.Stop(); debounce.Dispose(); Save(grid, key); };
        }

        /// <summary>
        /// Only saved columns that still exist are changed; columns added since keep their widths,
        /// and stored names with no matching column are ignored.
        /// </summary>
        private static void Apply(DataGridView grid, string key)
        {
            try
            {
                var all = Load();
                if (!all.TryGetValue(key, out var widths)) return;

                foreach (DataGridViewColumn col in grid.Columns)
                {
                    // Unnamed columns can't be matched between runs, so they are neither restored
                    // nor saved.
                    if (string.IsNullOrEmpty(col.Name)) continue;
                    if (!widths.TryGetValue(col.Name, out var v)) continue;
                    SetSize(col, v);
                }

                // Restored only when the grid lets the user resize row headers, and clamped to
                // 4..500, so a stored 900 becomes 500.
                if (widths.TryGetValue(RowHeaderKey, out var rhw) &&
                    grid.RowHeadersWidthSizeMode == DataGridViewRowHeadersWidthSizeMode.EnableResizing)
                    grid.RowHeadersWidth = (int)Math.Clamp(rhw, 4, 500);
            }
            catch { }
        }

        private static void Save(DataGridView grid, string key)
        {
            try
            {
                // A timer Tick or handle teardown can reach here after the grid is disposed; such
                // a call does nothing.
                if (grid.IsDisposed) return;
                var widths = new Dictionary<string, double>();
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    if (string.IsNullOrEmpty(col.Name)) continue;
                    widths[col.Name] = GetSize(col);
                }
                // Saved even when row-header resizing is off, though Apply restores it only when
                // resizing is on.
                widths[RowHeaderKey] = grid.RowHeadersWidth;
                lock (Lock)
                {
                    var all = Load();
                    all[key] = widths;
                    Directory.CreateDirectory(AppPaths.DataRoot);
                    File.WriteAllText(StateFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                    _cache = all;
                }
            }
            catch { }
        }

        private static Dictionary<string, Dictionary<string, double>> Load()
        {
            lock (Lock)
            {
                if (_cache != null) return _cache;
                try
                {
                    // An unreadable file gives an empty cache, and the next Save overwrites it.
                    _cache = File.Exists(StateFile)
                        ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(StateFile)) ?? new()
                        : new();
                }
                catch { _cache = new(); }
                return _cache;
            }
        }

        private static bool IsFillColumn(DataGridViewColumn column) =>
            column.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill;

        /// <summary>
        /// FillWeight is a relative share, not pixels: weights of 100 and 300 split the free width
        /// 1:3.
        /// </summary>
        private static double GetSize(DataGridViewColumn column) =>
            IsFillColumn(column) ? column.FillWeight : column.Width;

        private static void SetSize(DataGridViewColumn column, double size)
        {
            // Floors protect against bad stored values: FillWeight is at least 1, and pixel width
            // is at least 5.
            if (IsFillColumn(column)) column.FillWeight = (float)Math.Max(1, size);
            else column.Width = (int)Math.Max(5, size);
        }
    }
}
