/*
 * Opens files for reading during backup, first trying once per process to enable the backup
 * privilege on the process token. When that succeeds, OpenRead goes through CreateFile with backup
 * semantics and wraps the raw handle in a FileStream. Otherwise it uses a normal FileStream with
 * read, write and delete sharing. The outcome of the privilege attempt is kept as a status text
 * for logging.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BackupToDriveService.Core.Interop;

/// <summary>
/// Yedeklenecek dosyaları okur. Windows'ta süreç SeBackupPrivilege ayrıcalığını alabiliyorsa dosya
/// FILE_FLAG_BACKUP_SEMANTICS ile açılır (erişim listesi engellese de okunur); alamıyorsa ya da
/// Windows dışında düz, paylaşımlı okuma yapılır.
/// </summary>
public static class BackupFileAccess
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_SHARE_ALL = 0x00000007;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300;

    /// <summary>
    /// Lazy runs EnableBackupPrivilege at most once, on first use of OpenRead or PrivilegeStatus,
    /// and caches both the flag and the message; later changes to the token are not seen.
    /// </summary>
    private static readonly Lazy<(bool Enabled, string Status)> Privilege = new(EnableBackupPrivilege);

    /// <summary>Günlüğe yazılacak ayrıcalık durumu.</summary>
    public static string PrivilegeStatus => Privilege.Value.Status;

    public static FileStream OpenRead(string path, int bufferSize)
    {
        if (Privilege.Value.Enabled)
        {
            // Sharing all modes lets files that other processes hold open for writing or deleting
            // still be read.
            var handle = CreateFile(path, GENERIC_READ, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                // GetLastWin32Error is meaningful here because CreateFile is declared with
                // SetLastError and nothing else runs between that call and this read.
                throw new IOException($"Dosya yedek ayrıcalığıyla açılamadı: {path}", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            // The FileStream takes ownership of the handle and closes it when disposed.
            return new FileStream(handle, FileAccess.Read, bufferSize);
        }

        // On the fallback path, ReadWrite and Delete sharing still allows reading files that
        // another process is writing to or deleting.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize);
    }

    private static (bool, string) EnableBackupPrivilege()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return (false, "Windows dışı sistem: dosyalar normal paylaşımlı okuma ile açılıyor.");
        }

        try
        {
            if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            {
                return (false, "İşlem belirteci açılamadı; normal okuma kullanılıyor.");
            }

            try
            {
                var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                // AdjustTokenPrivileges returns true even when the token does not hold the
                // privilege and reports that case only through ERROR_NOT_ALL_ASSIGNED, so the last
                // error must be checked after a successful call.
                if (!LookupPrivilegeValue(null, "SeBackupPrivilege", out privileges.Luid) ||
                    !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero) ||
                    Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                {
                    return (false, "SeBackupPrivilege alınamadı; normal okuma kullanılıyor.");
                }
                return (true, "SeBackupPrivilege etkin (kilitli/izinsiz dosyalar da okunabilir).");
            }
            finally
            {
                // The token handle is closed on both success and failure; closing it does not undo
                // a privilege already enabled on the process token.
                CloseHandle(token);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing native entry point, falls back to normal reading
            // instead of throwing out of the Lazy, which would cache and rethrow the exception on
            // every use.
            return (false, "SeBackupPrivilege alınamadı (" + ex.Message + "); normal okuma kullanılıyor.");
        }
    }

    /// <summary>Tek LUID_AND_ATTRIBUTES girdili TOKEN_PRIVILEGES: LUID 4 bayta hizalıdır, Luid 4. bayttan başlar.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
