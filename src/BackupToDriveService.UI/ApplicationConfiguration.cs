namespace BackupToDriveService.UI
{
    /// <summary>
    /// .NET 8'in WinForms projeleri için ürettiği başlangıç ayarlarının net48 karşılığı.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
