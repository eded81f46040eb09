/*
 * Saves each form's normal size, position and maximized flag to one JSON file, keyed by a string
 * the caller chooses, and puts them back when the form is attached. Attach applies the stored
 * placement at once and hooks FormClosing to save it again. Every key lives in one dictionary that
 * Load reads from disk once and then keeps in memory, and Load and Save share a single lock. Each
 * failure, from a missing or corrupt file to a WinForms error, is swallowed, so window state never
 * stops the UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using BackupToDriveService.Core.Config;

namespace BackupToDriveService.UI
{
    /// <summary>
    /// Form boyut/konumlarını kalıcılar ve yeniden açılışta geri yükler.
    /// Konum, kullanıcı seçerse (RememberLocation) ve ekranda görünürse geri yüklenir.
    /// Boyut her zaman hatırlanır.
    /// </summary>
    public static class FormStateStore
    {
        private static readonly string StateFile = Path.Combine(AppPaths.DataRoot, "ui-window-state.json");
        private static readonly object Lock = new();
        /// <summary>
        /// Null until the first Load and never null after it, because a failed read also stores an
        /// empty dictionary, so the file is read at most once per process.
        /// </summary>
        private static Dictionary<string, WindowPlacement>? _cache;

        public sealed class WindowPlacement
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public bool Maximized { get; set; }
            /// <summary>
            /// Records whether the saving call asked to remember the location; Apply ignores X and
            /// Y when this is false.
            /// </summary>
            public bool HasLocation { get; set; }
        }

        /// <summary>
        /// The same rememberLocation flag is used for saving, so a form attached with false stores
        /// HasLocation false and later gets back only its size.
        /// </summary>
        public static void Attach(Form form, string key, bool rememberLocation)
        {
            Apply(form, key, rememberLocation);
            form.FormClosing += (_, _) => Save(form, key, rememberLocation);
        }

        private static void Apply(Form form, string key, bool rememberLocation)
        {
            try
            {
                var all = Load();
                // A missing key or a non-positive size leaves the form at its designer defaults.
                if (!all.TryGetValue(key, out var p) || p.Width <= 0 || p.Height <= 0) return;

                var bounds = new Rectangle(p.X, p.Y, p.Width, p.Height);
                // The saved position is used only if it overlaps some screen's working area by at
                // least 120 by 60 pixels. Otherwise only the size is applied, measured against the
                // primary screen, and the form's own StartPosition decides where it appears.
                bool useSavedLocation = rememberLocation && p.HasLocation && KonumGorunurMu(bounds);

                var screen = useSavedLocation
                    ? Screen.FromRectangle(bounds)
                    : (Screen.PrimaryScreen ?? Screen.AllScreens[0]);
                var wa = screen.WorkingArea;

                // The size is capped to the chosen working area: a saved 2400x1400 window on a
                // 1920x1040 working area becomes 1920x1040.
                int width = Math.Min(p.Width, wa.Width);
                int height = Math.Min(p.Height, wa.Height);
                if (useSavedLocation)
                {
                    form.StartPosition = FormStartPosition.Manual;
                    // Clamp keeps the whole window inside the working area, and Math.Max stops the
                    // upper bound from falling below Left or Top when the width fills the area.
                    // For example, with a working area from 0 to 1920 and a width of 800, a saved
                    // X of 1500 becomes 1120.
                    form.Bounds = new Rectangle(
                        Math.Clamp(p.X, wa.Left, Math.Max(wa.Left, wa.Right - width)),
                        Math.Clamp(p.Y, wa.Top, Math.Max(wa.Top, wa.Bottom - height)),
                        width, height);
                }
                else
                {
                    form.Size = new Size(width, height);
                }

                // Maximize is applied last, on top of the normal bounds set above.
                if (p.Maximized) form.WindowState = FormWindowState.Maximized;
            }
            catch { /* pencere durumu kritik değil */ }
        }

        /// <summary>
        /// Returns true as soon as one screen's working area overlaps the rectangle by at least 120
        /// pixels wide and 60 high; a window whose only overlap is a thin strip fails.
        /// </summary>
        private static bool KonumGorunurMu(Rectangle hedef)
        {
            foreach (var screen in Screen.AllScreens)
            {
                var kesisim = Rectangle.Intersect(screen.WorkingArea, hedef);
                if (kesisim.Width >= 120 &&
                    kesisim.Height >= 60) return true;
            }
            return false;
        }

        private static void Save(Form form, string key, bool rememberLocation)
        {
            try
            {
                // While the form is maximized or minimized, Bounds is not the normal rectangle, so
                // RestoreBounds supplies the normal-state rectangle that Apply needs.
                var normal = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                // Nothing is saved rather than storing an empty rectangle that Apply would reject
                // anyway.
                if (normal.Width <= 0 || normal.Height <= 0) return;

                var placement = new WindowPlacement
                {
                    X = normal.X,
                    Y = normal.Y,
                    Width = normal.Width,
                    Height = normal.Height,
                    Maximized = form.WindowState == FormWindowState.Maximized,
                    HasLocation = rememberLocation
                };

                // Load takes the same lock again, which works because a C# lock is reentrant on
                // the same thread.
                lock (Lock)
                {
                    var all = Load();
                    all[key] = placement;
                    Directory.CreateDirectory(AppPaths.DataRoot);
                    // The whole dictionary is written back, so entries for other forms survive
                    // each save.
                    File.WriteAllText(StateFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                    _cache = all;
                }
            }
            catch { }
        }

        private static Dictionary<string, WindowPlacement> Load()
        {
            lock (Lock)
            {
                if (_cache != null) return _cache;
                try
                {
                    // A file holding JSON null becomes an empty dictionary; a parse or IO error
                    // also gives an empty one, and the next Save overwrites the bad file.
                    _cache = File.Exists(StateFile)
                        ? JsonSerializer.Deserialize<Dictionary<string, WindowPlacement>>(File.ReadAllText(StateFile)) ?? new()
                        : new();
                }
                catch { _cache = new(); }
                return _cache;
            }
        }
    }
}
