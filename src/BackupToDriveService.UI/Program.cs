/*
 * Starts the WinForms UI. It loads the optional appsettings.json from the executable's folder,
 * builds the per-installation SecretProtector, migrates old secrets when legacy key settings
 * exist, creates the pipe client, and runs MainForm with everything bundled in AppServices. The
 * protector must exist before the migration, which re-encrypts with it.
 */
using System;
using System.Windows.Forms;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Ipc;
using BackupToDriveService.UI.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupToDriveService.UI
{
    static class Program
    {
        /// <summary>
        /// WinForms and shell COM dialogs such as MultiFolderPicker need a single-threaded
        /// apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .Build();

            // Makine başına şifreleme anahtarı
            SecretProtector protector;
            try
            {
                var installKey = InstallationKeyStore.GetOrCreate();
                protector = new SecretProtector(installKey.KeyBase64, installKey.IvBase64);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Şifreleme Anahtarı Hatası",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Without the key, protected settings can't be read or written, so Main ends after
                // showing the error.
                return;
            }
            var configStore = new ConfigStore();

            // Eski (sabit anahtarlı) şifreli değerleri göç et
            var encryptionConfig = configuration.GetSection("EncryptionSettings");
            var defaultKey = encryptionConfig["DefaultKeyBase64"];
            var defaultIv = encryptionConfig["DefaultIvBase64"];
            // Migration runs only when both the legacy key and the IV are set; if either is
            // missing, stored values are left as they are.
            if (!string.IsNullOrWhiteSpace(defaultKey) && !string.IsNullOrWhiteSpace(defaultIv))
            {
                var legacyProtector = new SecretProtector(defaultKey, defaultIv);
                LegacySecretMigrator.MigrateIfNeeded(
                    configStore, legacyProtector, protector, NullLogger.Instance);
            }
            // Falls back to a fixed pipe name when the setting is absent.
            var pipeName = configuration["IpcSettings:PipeName"] ?? "BackupToDriveService.Pipe";
            var pipeClient = new PipeClient(pipeName);

            Application.Run(new MainForm(new AppServices(configStore, protector, pipeClient)));
        }
    }
}
