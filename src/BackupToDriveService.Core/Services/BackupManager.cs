/*
 * Runs one backup for a configured job. It checks the source folders and targets, stops any listed
 * services, and zips the reachable folders into a ".tmp" file that takes its final name only once
 * it is complete. It then restarts the services, copies the zip to a local folder and uploads it
 * to Google Drive, pruning old backups on each side. RunBackupAsync drives this whole path and
 * reports each phase through ProgressChanged. CreateZipFilePath supplies the path it uses, and
 * FinalizeLocalBackup removes the temporary zip afterwards. Calling again with the same path after
 * a failure reuses a finished zip.
 */
using System.IO.Compression;
using BackupToDriveService.Core.Interop;
using BackupToDriveService.Core.Models;
using Microsoft.Extensions.Logging;

namespace BackupToDriveService.Core.Services;

public class BackupManager
{
    private readonly ILogger<BackupManager> _logger;
    /// <summary>
    /// The job's settings drive every step; apart from SkippedSourceFolders, no per-run state is
    /// kept between calls.
    /// </summary>
    private readonly BackupJob _job;
    private readonly GoogleDriveService _driveService;
    private readonly SqlServiceController _sqlServiceController;

    public BackupManager(
        ILogger<BackupManager> logger,
        BackupJob job,
        GoogleDriveService driveService,
        SqlServiceController sqlServiceController)
    {
        _logger = logger;
        _job = job;
        _driveService = driveService;
        _sqlServiceController = sqlServiceController;
    }

    // Faz ilerlemesi: percent 0..100; yüzdesi bilinmeyen fazlarda (hazırlık, sıkıştırma, saklama) -1.
    public event Action<BackupPhase, int>? ProgressChanged;

    // Son çalıştırmada erişilemediği için atlanan kaynak klasörler. Boş = sorun yok.
    public IReadOnlyList<string> SkippedSourceFolders { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Handlers run on the thread that calls Report. During upload the calls come through a
    /// Progress&lt;int&gt;, which posts to the SynchronizationContext captured when it was created,
    /// or to the thread pool if there is none.
    /// </summary>
    private void Report(BackupPhase phase, int percent) => ProgressChanged?.Invoke(phase, percent);

    /// <summary>
    /// Builds "{BackupFilePrefix}_yyyy-MM-dd_HH-mm-ss.zip" in TempFolder from local time, so two
    /// calls within the same second return the same path. The local retention pattern
    /// "{prefix}_*.zip" matches this naming.
    /// </summary>
    public string CreateZipFilePath()
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

        string zipFileName = $"{_job.BackupFilePrefix}_{timestamp}.zip";
        return Path.Combine(_job.TempFolder, zipFileName);
    }

    public async Task RunBackupAsync(string zipFilePath, CancellationToken cancellationToken)
    {
        // An empty list fails before anything is touched; folders that are merely missing are
        // handled below.
        if (_job.SourceFolders.Count == 0)
            throw new InvalidOperationException("Bu görev için hiç kaynak klasör tanımlı değil.");

        // Sources are split by Directory.Exists at this moment, and only the reachable ones are
        // zipped. For example, with three sources of which one is on an unreachable share, two are
        // zipped and one is recorded as skipped.
        List<string> accessibleSourceFolders = _job.SourceFolders.Where(Directory.Exists).ToList();
        List<string> skippedSourceFolders = _job.SourceFolders.Where(f => !Directory.Exists(f)).ToList();

        // This is set before any of the throws below, so callers can read the skipped list even
        // when the run fails.
        SkippedSourceFolders = skippedSourceFolders;

        // Hiçbir kaynak klasöre erişilemiyorsa hata; yalnızca bir kısmına erişilemiyorsa
        // yedek kalan klasörlerle alınır.
        if (accessibleSourceFolders.Count == 0)
            throw new DirectoryNotFoundException($"Hiçbir kaynak klasöre erişilemedi: {string.Join(", ", _job.SourceFolders)}");
        if (skippedSourceFolders.Count > 0)
            _logger.LogWarning("Şu kaynak klasörlere erişilemedi, ATLANDI ({Count} adet): {Folders}. Yedek kalan klasörlerle alınıyor.",
                skippedSourceFolders.Count, string.Join(", ", skippedSourceFolders));

        // Drive klasör kimliği boşsa Drive'a yüklenmez; Drive hedefi ile lokal yedek klasöründen
        // en az biri tanımlı olmalıdır.
        bool driveEnabled = !string.IsNullOrWhiteSpace(_job.DriveFolderId);
        if (!driveEnabled && string.IsNullOrWhiteSpace(_job.LocalBackupFolder))
            throw new InvalidOperationException(
                "Bu görev için ne Google Drive hedef klasörü ne de lokal yedek klasörü tanımlı. En az biri girilmelidir.");

        // The folder is created before the disk-space check, because that check reads the drive
        // holding this folder.
        Directory.CreateDirectory(_job.TempFolder);

        List<string> stoppedServices = new List<string>();
        // A file at the final path can only come from a finished earlier zip, since CreateZip
        // writes to ".tmp" and the rename happens only after it completes. When such a file is
        // present, the disk check, the service stop and the zipping are all skipped. Reuse depends
        // on the caller passing the same path as the failed attempt.
        bool reuseExistingZip = File.Exists(zipFilePath);

        try
        {
            if (!reuseExistingZip)
            {
                Report(BackupPhase.Preparing, -1);

                // Disk space is checked before services are stopped, so a full disk fails without
                // touching them.
                CheckDiskSpace(_job.TempFolder, _job.MinimumFreeDiskSpaceGB);

                if (_job.SqlServiceNames.Count > 0)
                {
                    _logger.LogInformation("Yedekleme öncesi servisler durduruluyor: {Services}", string.Join(", ", _job.SqlServiceNames));
                    foreach (string serviceName in _job.SqlServiceNames)
                    {
                        _sqlServiceController.StopService(serviceName, _job.ServiceControlTimeoutSeconds);
                        // A service is added only after StopService returns. If stopping one
                        // fails, the finally block restarts just the services stopped before it.
                        stoppedServices.Add(serviceName);
                    }
                }

                _logger.LogInformation("Yedek zip dosyası oluşturuluyor: {ZipFilePath}", zipFilePath);
                Report(BackupPhase.Zipping, -1);
                string tempZipPath = zipFilePath + ".tmp";
                // Normalde .tmp artığı kalmamalı; kalmışsa (ör. çöküş) sil ki CreateNew başarılı olsun.
                if (File.Exists(tempZipPath))
                    File.Delete(tempZipPath);

                _logger.LogInformation("Yedek okuma ayrıcalığı: {Status}", BackupFileAccess.PrivilegeStatus);

                // Zip önce .tmp'ye yazılır ve ancak tamamlanınca asıl ada taşınır; böylece yarım kalmış
                // bir zip sonraki denemede geçerli sanılıp yüklenmez.
                try
                {
                    // CreateZip opens the file with FileMode.CreateNew, which throws if the file
                    // exists; that is why the leftover is deleted above.
                    CreateZip(accessibleSourceFolders, tempZipPath, cancellationToken);
                }
                catch
                {
                    // On any failure, including cancellation, the partial ".tmp" is removed and
                    // the original exception is rethrown. The services are restarted later by the
                    // finally block, because stoppedServices is still filled.
                    TryDeleteLeftover(tempZipPath);
                    throw;
                }
                // The archive is disposed when CreateZip returns, so the zip's central directory
                // is already written before the file takes its final name.
                File.Move(tempZipPath, zipFilePath);

                // KRİTİK: Servisler zip AŞAMA bitince HEMEN tekrar başlatılır — Google Drive yükleme uzun sürebilir, servis hiç beklenmez.
                if (stoppedServices.Count > 0)
                {
                    _logger.LogInformation("Zip tamamlandı, servisler tekrar başlatılıyor: {Services}", string.Join(", ", stoppedServices));
                    RestartStoppedServices(stoppedServices, _job.ServiceControlTimeoutSeconds);
                    // Clearing the list tells the finally block there is nothing left to restart.
                    // If the restart above throws, the list stays filled and the finally block
                    // tries all of them again.
                    stoppedServices.Clear();
                }
            }
            else
            {
                _logger.LogInformation("Önceki denemeden kalan geçerli bir zip dosyası bulundu, tekrar sıkıştırma yapılmadan doğrudan yükleniyor: {ZipFilePath}", zipFilePath);
            }

            // Paralel lokal yedek
            await CopyToLocalBackupFolderIfConfiguredAsync(zipFilePath, cancellationToken);

            if (driveEnabled)
            {
                _logger.LogInformation("Google Drive'a yükleniyor...");
                // Progress starts at 0 and then follows the percentages that UploadFileAsync
                // reports through the Progress<int> callback.
                Report(BackupPhase.Uploading, 0);
                await _driveService.UploadFileAsync(
                    zipFilePath,
                    Path.GetFileName(zipFilePath),
                    _job.DriveFolderId,
                    new Progress<int>(percent => Report(BackupPhase.Uploading, percent)),
                    cancellationToken);

                _logger.LogInformation("Saklama süresi geçmiş yedekler kontrol ediliyor (limit: {RetentionCount})...", _job.RetentionCount);
                Report(BackupPhase.Retention, -1);
                // Drive retention runs only after the upload has completed without throwing, using
                // the prefix, count and trash flag from the job.
                await _driveService.EnforceRetentionAsync(
                    _job.DriveFolderId,
                    _job.RetentionCount,
                    _job.BackupFilePrefix,
                    _job.MoveDeletedBackupsToTrash,
                    cancellationToken);
            }
            else
            {
                _logger.LogInformation("Bu görevde Google Drive hedefi tanımlı değil, sadece lokal yedek alındı: {Folder}", _job.LocalBackupFolder);
            }

            _logger.LogInformation("Yedekleme başarıyla tamamlandı: {ZipFileName}", Path.GetFileName(zipFilePath));
        }
        catch (Exception ex)
        {
            // Every failure is logged here once and rethrown unchanged; the finally block still
            // runs afterwards.
            _logger.LogError(ex, "Yedekleme sırasında hata oluştu.");
            throw;
        }
        finally
        {
            // The list is non-empty only if the run failed somewhere between stopping the services
            // and restarting them after zipping.
            if (stoppedServices.Count > 0)
            {
                try
                {
                    _logger.LogWarning("Hata sonrası güvenlik amacıyla servisler tekrar başlatılıyor: {Services}", string.Join(", ", stoppedServices));
                    RestartStoppedServices(stoppedServices, _job.ServiceControlTimeoutSeconds);
                }
                catch (Exception ex)
                {
                    // A restart failure is logged as critical and swallowed, so it does not
                    // replace the exception already being rethrown from the catch.
                    _logger.LogCritical(ex, "KRİTİK: Servisler tekrar başlatılamadı! Elle kontrol edin: {Services}", string.Join(", ", stoppedServices));
                }
            }
        }
    }

    /// <summary>
    /// Geçici zip'i siler. Yedek hedeflere ulaştıktan SONRA çağrılmalıdır; aksi halde sonraki
    /// denemede yeniden kullanılacak zip kaybolur. Görevin lokal yedek klasöründe duran zip, lokal
    /// kopyanın kendisidir ve silinmez.
    /// </summary>
    public void FinalizeLocalBackup(string zipFilePath)
    {
        try
        {
            // This is true when TempFolder and LocalBackupFolder resolve to the same folder. For
            // example, "D:\Bk" and "D:\Bk\" both give the same full zip path, so the file is kept
            // as the local backup. The full paths are compared as exact strings.
            bool isLocalCopy = !string.IsNullOrWhiteSpace(_job.LocalBackupFolder) &&
                Path.GetFullPath(Path.Combine(_job.LocalBackupFolder, Path.GetFileName(zipFilePath))) == Path.GetFullPath(zipFilePath);
            if (File.Exists(zipFilePath) && !isLocalCopy)
            {
                File.Delete(zipFilePath);
                _logger.LogInformation("Geçici zip silindi: {ZipFilePath}", zipFilePath);
            }
        }
        catch (Exception ex)
        {
            // Deletion errors are only logged. A zip left at this path would be reused by a later
            // run given the same path.
            _logger.LogWarning(ex, "Geçici zip silinemedi: {ZipFilePath}", zipFilePath);
        }
    }

    private async Task CopyToLocalBackupFolderIfConfiguredAsync(string zipFilePath, CancellationToken cancellationToken)
    {
        // With no local folder configured, nothing is copied and no local pruning happens.
        if (string.IsNullOrWhiteSpace(_job.LocalBackupFolder))
            return;

        try
        {
            Directory.CreateDirectory(_job.LocalBackupFolder);
            // When the local folder is the temp folder, destPath equals zipFilePath and already
            // exists, so the copy is skipped.
            string destPath = Path.Combine(_job.LocalBackupFolder, Path.GetFileName(zipFilePath));
            // Yeniden denemede aynı zip zaten kopyalanmışsa tekrar kopyalanmaz.
            if (!File.Exists(destPath))
            {
                await CopyWithProgressAsync(zipFilePath, destPath, cancellationToken);
                _logger.LogInformation("Paralel lokal yedek kopyalandı: {DestPath}", destPath);
            }

            // A LocalRetentionCount of zero or less turns local pruning off.
            if (_job.LocalRetentionCount > 0)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(_job.LocalBackupFolder);
                // Files are matched by "{prefix}_*.zip" and sorted oldest first by creation time;
                // the zip just copied counts toward the limit.
                var localBackups = dirInfo.GetFiles($"{_job.BackupFilePrefix}_*.zip")
                                          .OrderBy(f => f.CreationTime)
                                          .ToList();

                if (localBackups.Count > _job.LocalRetentionCount)
                {
                    // For example, seven matching files with a limit of five delete the two
                    // oldest.
                    var filesToDelete = localBackups.Take(localBackups.Count - _job.LocalRetentionCount);
                    foreach (var file in filesToDelete)
                    {
                        _logger.LogInformation("Lokal yedek klasöründe en eski dosya siliniyor: {FileName}", file.Name);
                        file.Delete();
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so the whole run stops; every other error in this method is
            // downgraded to a warning.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Paralel lokal yedek klasörüne kopyalama başarısız oldu (Drive yüklemesi bundan etkilenmez): {Folder}", _job.LocalBackupFolder);
        }
    }

    /// <summary>
    /// Dosyayı yedek klasörüne parça parça kopyalar — "Lokal yedek kopyalanıyor" aşamasının yüzdesini üretir
    /// (File.Copy bu bilgiyi vermiyor). Tamamlanmış kopya `.tmp` üzerinde yapılıp taşındığı için yarım
    /// kalan kopya hiçbir zaman gerçek ad'lı dosya olarak durmaz. Hata/iptalde `.tmp` kalıntısı silinir.
    /// </summary>
    private async Task CopyWithProgressAsync(string sourcePath, string destPath, CancellationToken cancellationToken)
    {
        string tempPath = destPath + ".tmp";
        // A ".tmp" left from an earlier attempt is removed before copying starts.
        if (File.Exists(tempPath)) File.Delete(tempPath);
        try
        {
            using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
            // FileShare.None keeps other processes from opening the partial copy while it is being
            // written.
            using var destination = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
            long total = source.Length;
            byte[] buffer = new byte[1024 * 1024];
            long copied = 0;
            Report(BackupPhase.LocalCopy, 0);
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                copied += read;
                // The percentage uses long arithmetic before the int cast. For example, 512 MB
                // copied of 2048 MB gives 512*100/2048 = 25. The check on total avoids dividing by
                // zero.
                Report(BackupPhase.LocalCopy, total > 0 ? (int)Math.Clamp(copied * 100 / total, 0, 100) : 100);
            }
            // Akışlar taşımadan önce kapatılır; dosya ancak tamamen yazıldıktan sonra asıl adını alır.
            await destination.DisposeAsync();
            await source.DisposeAsync();
            // The move does not overwrite, which is safe here because the caller reaches this only
            // when destPath did not exist.
            File.Move(tempPath, destPath);
        }
        catch
        {
            // The using streams are declared inside the try, so they are already closed when this
            // delete runs, including after a cancellation thrown by ReadAsync or WriteAsync.
            TryDeleteLeftover(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Best-effort delete for failure paths: errors are logged, never thrown, so the original
    /// exception keeps propagating.
    /// </summary>
    private void TryDeleteLeftover(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Yarım kalan geçici dosya silinemedi: {Path}", path);
        }
    }

    private void RestartStoppedServices(IReadOnlyList<string> stoppedServices, int timeoutSeconds)
    {
        // Services start in the reverse of their stop order: if A was stopped before B, B is
        // started before A.
        for (int i = stoppedServices.Count - 1; i >= 0; i--)
        {
            _sqlServiceController.StartService(stoppedServices[i], timeoutSeconds);
        }
    }

    /// <summary>
    /// One ZipArchive in Create mode writes entries one after another into the file. Cancellation
    /// is checked for each source, each directory and each file.
    /// </summary>
    private void CreateZip(IReadOnlyList<string> sources, string tempZipPath, CancellationToken cancellationToken)
    {
        using FileStream fileStream = new FileStream(tempZipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Create);

        foreach (string source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var root = new DirectoryInfo(Path.GetFullPath(source));
            // Tek kaynakta önek klasör adıdır; çok kaynakta her klasör tam yolundan türetilen önekle ayrılır.
            string prefix = sources.Count == 1 ? SingleSourcePrefix(root) : ZipPrefixFor(root.FullName);
            _logger.LogInformation("Zip'e ekleniyor: {Source} -> {Prefix}/", root.FullName, prefix);
            // The root's full name is passed down so every entry name is computed relative to this
            // source's root.
            AddDirectoryTree(archive, root, root.FullName, prefix, cancellationToken);
        }
    }

    /// <summary>
    /// Tek kaynak klasörü için zip girdi öneki: klasörün adı; kaynak bir sürücü kökü ise önek boştur.
    /// </summary>
    private static string SingleSourcePrefix(DirectoryInfo root) =>
        root.Parent is null ? string.Empty : root.Name;

    /// <summary>
    /// This is a recursive, depth-first walk. A directory that cannot be listed aborts the whole
    /// zip with an IOException naming its path, instead of being skipped.
    /// </summary>
    private void AddDirectoryTree(ZipArchive archive, DirectoryInfo directory, string root, string prefix, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        FileSystemInfo[] entries;
        try
        {
            entries = directory.GetFileSystemInfos();
        }
        catch (Exception ex)
        {
            throw new IOException($"Klasör içeriği listelenemedi: {directory.FullName} ({ex.Message})", ex);
        }

        if (entries.Length == 0)
        {
            // Empty subdirectories get an explicit entry ending in "/" so they survive extraction.
            // An empty source root gets no entry, because its path relative to itself is ".".
            if (!PathsEqual(directory.FullName, root))
                archive.CreateEntry(EntryName(prefix, root, directory.FullName) + "/");
            return;
        }

        foreach (FileSystemInfo entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            switch (entry)
            {
                case DirectoryInfo subDirectory:
                    AddDirectoryTree(archive, subDirectory, root, prefix, cancellationToken);
                    break;
                case FileInfo file:
                    AddFileEntry(archive, file, EntryName(prefix, root, file.FullName));
                    break;
            }
        }
    }

    private static void AddFileEntry(ZipArchive archive, FileInfo file, string entryName)
    {
        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        DateTime lastWrite = file.LastWriteTime;
        // Zip entry timestamps use the DOS date range of 1980 to 2107. Dates outside that range
        // are replaced with the earliest value it can represent.
        if (lastWrite.Year < 1980 || lastWrite.Year > 2107)
            lastWrite = new DateTime(1980, 1, 1, 0, 0, 0);
        entry.LastWriteTime = new DateTimeOffset(lastWrite);

        using FileStream source = BackupFileAccess.OpenRead(file.FullName, 81920);
        using Stream destination = entry.Open();
        // A file that cannot be opened or read throws, which aborts the zip, and the caller then
        // deletes the ".tmp".
        source.CopyTo(destination);
    }

    private static string EntryName(string prefix, string root, string path)
    {
        string relative = RelativeEntryName(root, path);
        // For example, prefix "Data", root "C:\Data" and path "C:\Data\sub\a.txt" give
        // "Data/sub/a.txt". A drive-root source has an empty prefix and gives just "sub/a.txt".
        return prefix.Length == 0 ? relative : $"{prefix}/{relative}";
    }

    /// <summary>
    /// The comparison ignores case and trailing separators, so "C:\Data\" and "c:\data" are equal.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(a.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      b.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    private static string ZipPrefixFor(string fullPath)
    {
        string normalized = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // UNC yolu (örn. \\server\backups\db) baştaki iki ayrıcı olmadan yazılır.
        if (normalized.StartsWith(@"\\", StringComparison.Ordinal))
            normalized = normalized[2..];
        // Every colon is removed and backslashes become forward slashes, so "C:\Data\Db\" becomes
        // "C/Data/Db".
        return normalized.Replace(":", string.Empty).Replace('\\', '/');
    }

    /// <summary>
    /// GetRelativePath uses the platform separator; it is converted to "/", as zip entry names use.
    /// </summary>
    private static string RelativeEntryName(string root, string path) =>
        Path.GetRelativePath(root, path).Replace('\\', '/');

    private void CheckDiskSpace(string tempFolder, int minimumFreeSpaceGb)
    {
        // Free space is measured only on the volume that holds TempFolder.
        string? driveRoot = Path.GetPathRoot(Path.GetFullPath(tempFolder));
        if (string.IsNullOrEmpty(driveRoot))
        {
            _logger.LogWarning("TempFolder için sürücü kökü belirlenemedi, disk alanı kontrolü atlanıyor: {TempFolder}", tempFolder);
            return;
        }

        DriveInfo drive = new DriveInfo(driveRoot);
        // Bytes are divided by 1024 three times. For example, 10,737,418,240 bytes is 10 GB, and a
        // minimum of 20 then throws InsufficientDiskSpaceException.
        double freeGb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;

        _logger.LogInformation("Disk boş alan kontrolü: {Drive} sürücüsünde {FreeGb:0.##} GB boş alan var (minimum: {MinGb} GB).",
            drive.Name, freeGb, minimumFreeSpaceGb);

        if (freeGb < minimumFreeSpaceGb)
            throw new InsufficientDiskSpaceException(drive.Name, freeGb, minimumFreeSpaceGb);
    }
}
