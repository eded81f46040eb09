using System.Text.Json;
using System.Text.Json.Serialization;
using BackupToDriveService.Core.Models;

namespace BackupToDriveService.Core.Config;

/// <summary>
/// JSON tabanlı kalıcı ayar deposu. Tüm görevler tek dosyada (jobs.json), genel ayarlar global-settings.json'da,
/// görev geçmişleri görev başına ayrı dosyada tutulur. Yazmalar geçici dosya üzerinden atomik yapılır.
/// </summary>
public class ConfigStore
{
    /// <summary>
    /// Enums are written as names rather than numbers, so reordering enum members does not change
    /// stored files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// One lock per instance, so two ConfigStore objects do not serialise each other's file access.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// global-settings.json bu şema sürümünün altındaysa eski varsayılan değerler güncellenir ve dosya
    /// yeni şekliyle yeniden yazılır. Kullanıcının değiştirdiği değerlere dokunulmaz.
    /// </summary>
    private const int CurrentSettingsVersion = 1;

    /// <summary>
    /// A missing file yields defaults without writing them; the file is only created by a save or a
    /// migration.
    /// </summary>
    public GlobalSettings LoadGlobalSettings()
    {
        AppPaths.EnsureDirectories();
        lock (_lock)
        {
            if (!File.Exists(AppPaths.GlobalSettingsFile))
            {
                return new GlobalSettings();
            }

            var json = File.ReadAllText(AppPaths.GlobalSettingsFile);
            // A literal JSON null deserialises to null and falls back to defaults; malformed JSON
            // throws to the caller.
            var loaded = JsonSerializer.Deserialize<GlobalSettings>(json, JsonOptions) ?? new GlobalSettings();
            // Migration rewrites the file while still holding the lock, so a concurrent save
            // cannot interleave.
            if (MigrateGlobalSettings(loaded))
            {
                AtomicWrite(AppPaths.GlobalSettingsFile, JsonSerializer.Serialize(loaded, JsonOptions));
            }

            return loaded;
        }
    }

    /// <summary>true dönerse değer değiştirildi ve diskteki dosya yeniden yazılmalıdır.</summary>
    private static bool MigrateGlobalSettings(GlobalSettings settings)
    {
        // Files already at or above the current version are left untouched, including ones written
        // by a newer build.
        if (settings.SettingsVersion >= CurrentSettingsVersion)
        {
            return false;
        }

        // Eski sürüm varsayılanı 24 saatti; yeni varsayılan 4 saat - yalnız eski varsayılan değerindeyse
        // güncellenir, özelleştirilmiş saatler korunur.
        if (settings.SettingsVersion < 1 && settings.Update.CheckIntervalHours == 24)
        {
            settings.Update.CheckIntervalHours = 4;
        }
        settings.SettingsVersion = CurrentSettingsVersion;
        return true;
    }

    public void SaveGlobalSettings(GlobalSettings settings)
    {
        AppPaths.EnsureDirectories();
        lock (_lock)
        {
            AtomicWrite(AppPaths.GlobalSettingsFile, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }

    public List<BackupJob> LoadJobs()
    {
        AppPaths.EnsureDirectories();
        lock (_lock)
        {
            if (!File.Exists(AppPaths.JobsFile))
            {
                return new List<BackupJob>();
            }

            var json = File.ReadAllText(AppPaths.JobsFile);
            // Every loaded job is normalised before it is returned, so callers never see raw
            // deserialised state.
            var jobs = JsonSerializer.Deserialize<List<BackupJob>>(json, JsonOptions) ?? new List<BackupJob>();
            foreach (var job in jobs)
            {
                job.NormalizeAfterLoad();
            }
            return jobs;
        }
    }

    public void SaveJobs(List<BackupJob> jobs)
    {
        AppPaths.EnsureDirectories();
        lock (_lock)
        {
            AtomicWrite(AppPaths.JobsFile, JsonSerializer.Serialize(jobs, JsonOptions));
        }
    }

    /// <summary>Belirli bir görevin kalıcı çalıştırma geçmişi. Dosya yoksa boş liste döner.</summary>
    public List<RunHistoryEntry> LoadHistory(Guid jobId)
    {
        // Unlike the other loads this does not create directories; a missing history folder simply
        // means no file.
        var path = AppPaths.HistoryFile(jobId);
        lock (_lock)
        {
            if (!File.Exists(path))
            {
                return new List<RunHistoryEntry>();
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<RunHistoryEntry>>(json, JsonOptions) ?? new List<RunHistoryEntry>();
        }
    }

    /// <summary>
    /// Bir kayıt ekler; <paramref name="maxEntries"/> sınırını aşarsa en eski kayıtlar silinir.
    /// </summary>
    public void AppendHistory(Guid jobId, RunHistoryEntry entry, int maxEntries = 200)
    {
        AppPaths.EnsureDirectories();
        lock (_lock)
        {
            var path = AppPaths.HistoryFile(jobId);
            var list = File.Exists(path)
                ? (JsonSerializer.Deserialize<List<RunHistoryEntry>>(File.ReadAllText(path), JsonOptions) ?? new List<RunHistoryEntry>())
                : new List<RunHistoryEntry>();

            list.Add(entry);
            // With 205 entries and a limit of 200, the first 5 (oldest) are skipped. A maxEntries
            // of zero or less empties the list.
            if (list.Count > maxEntries)
            {
                list = list.Skip(list.Count - maxEntries).ToList();
            }

            AtomicWrite(path, JsonSerializer.Serialize(list, JsonOptions));
        }
    }

    /// <summary>
    /// Readers see either the old or the new file, never a half-written one. A leftover .tmp from a
    /// crash is overwritten on the next write.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, content);
        File.Move(tempPath, path, overwrite: true);
    }
}
