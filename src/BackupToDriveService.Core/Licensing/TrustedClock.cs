using System;
using System.IO;
using System.Text.Json;
using BackupToDriveService.Core.Config;

namespace BackupToDriveService.Core.Licensing
{
    /// <summary>
    /// Geri alınmış bir sistem saatine karşı lisans saati. Görülen en geç an
    /// <see cref="AppPaths.TimeAnchorFile"/> dosyasında tutulur; saat bunun gerisine alınırsa etkin
    /// zaman o andan geri gitmez ve durum <see cref="ClockLooksRolledBack"/> ile bildirilir.
    /// </summary>
    public class TrustedClock
    {
        /// <summary>
        /// Saat ayarı ve dosya yazım gecikmeleri bu kadarlık geri gidişi olağan sayar.
        /// </summary>
        public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(10);

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private readonly object _lock = new();

        /// <summary>Sistem saati ile görülen en geç anın büyüğü.</summary>
        public DateTimeOffset EffectiveUtcNow
        {
            get
            {
                lock (_lock)
                {
                    var now = DateTimeOffset.UtcNow;
                    var anchor = LoadAnchor();
                    if (anchor is null || now > anchor.Value)
                    {
                        SaveAnchor(now);
                        return now;
                    }
                    return anchor.Value;
                }
            }
        }

        /// <summary>Sistem saati, görülen en geç anın tolerans ötesinde gerisindeyse true.</summary>
        public bool ClockLooksRolledBack
        {
            get
            {
                lock (_lock)
                {
                    var anchor = LoadAnchor();
                    return anchor.HasValue && DateTimeOffset.UtcNow < anchor.Value - Tolerance;
                }
            }
        }

        private static DateTimeOffset? LoadAnchor()
        {
            try
            {
                if (!File.Exists(AppPaths.TimeAnchorFile))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<TimeAnchor>(File.ReadAllText(AppPaths.TimeAnchorFile), JsonOptions)?.LatestSeenUtc;
            }
            catch
            {
                return null;
            }
        }

        private static void SaveAnchor(DateTimeOffset value)
        {
            try
            {
                AppPaths.EnsureDirectories();
                var tempPath = AppPaths.TimeAnchorFile + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(new TimeAnchor { LatestSeenUtc = value }, JsonOptions));
                File.Move(tempPath, AppPaths.TimeAnchorFile, overwrite: true);
            }
            catch
            {
                // Yazılamazsa bir sonraki okumada yeniden denenir.
            }
        }

        private class TimeAnchor
        {
            public DateTimeOffset LatestSeenUtc { get; set; }
        }
    }
}
