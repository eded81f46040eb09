/*
 * Bundles the config store, secret protector and pipe client built at startup, so forms get all
 * three through one constructor argument and read-only properties.
 */
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Ipc;

namespace BackupToDriveService.UI
{
    public class AppServices
    {
        public ConfigStore ConfigStore { get; }
        public SecretProtector Protector { get; }
        public PipeClient PipeClient { get; }

        public AppServices(ConfigStore configStore, SecretProtector protector, PipeClient pipeClient)
        {
            ConfigStore = configStore;
            Protector = protector;
            PipeClient = pipeClient;
        }
    }
}
