/*
 * Exercises configuration storage and its secrets inside a sandboxed data root: ConfigStore round
 * trips of jobs, global settings and run history, the SecretProtector, two migrators that rewrite
 * older settings and secrets, and ConfigPackageService export and import across machines. Each
 * test builds its own store and protectors, and the cross-protector assertions rely on two
 * Repo.NewProtector results being unable to read each other's cipher text.
 */
using System.Security.Cryptography;
using BackupToDriveService.Core.Config;
using BackupToDriveService.Core.Models;
using BackupToDriveService.Core.Scheduling;
using BackupToDriveService.Core.Transfer;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupToDriveService.Tests;

public class ConfigTests
{
    [Fact]
    public void ConfigStore_RoundTripsJobs_MigratesLegacyField_AndOldUpdateInterval()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        var job = new BackupJob { Name = "Gece", Triggers = [new TriggerDefinition { Kind = TriggerKind.Weekly, DayOfWeek = DayOfWeek.Friday }] };
        store.SaveJobs([job]);

        var loaded = store.LoadJobs().Single();
        Assert.Equal((job.Id, "Gece", TriggerKind.Weekly, DayOfWeek.Friday), (loaded.Id, loaded.Name, loaded.Triggers[0].Kind, loaded.Triggers[0].DayOfWeek));
        // Enums are stored by name, so the file holds the text Weekly rather than a number.
        Assert.Contains("\"Weekly\"", File.ReadAllText(AppPaths.JobsFile));

        // An older file with a single SourceFolder padded with spaces: loading moves it, trimmed,
        // into SourceFolders and clears the old field.
        File.WriteAllText(AppPaths.JobsFile, "[{\"Name\":\"Eski\",\"SourceFolder\":\" C:\\\\Veri \"}]");
        var legacy = store.LoadJobs().Single();
        Assert.Equal(["C:\\Veri"], legacy.SourceFolders);
        Assert.Null(legacy.SourceFolder);

        // A settings file without SettingsVersion and a 24-hour check interval loads as 4 hours
        // and is written back stamped with version 1.
        File.WriteAllText(AppPaths.GlobalSettingsFile, "{\"Update\":{\"CheckIntervalHours\":24}}");
        Assert.Equal(4, store.LoadGlobalSettings().Update.CheckIntervalHours);
        Assert.Contains("\"SettingsVersion\": 1", File.ReadAllText(AppPaths.GlobalSettingsFile));
        // An unversioned 12 stays 12, so the rewrite targets the value 24 rather than every old
        // file.
        File.WriteAllText(AppPaths.GlobalSettingsFile, "{\"Update\":{\"CheckIntervalHours\":12}}");
        Assert.Equal(12, store.LoadGlobalSettings().Update.CheckIntervalHours);
    }

    [Fact]
    public void ConfigStore_HistoryKeepsOnlyTheNewestEntries()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        var id = sandbox.Track(Guid.NewGuid());
        for (var i = 0; i < 5; i++)
        {
            // Five appends with a cap of 3 leave attempts 2, 3 and 4: the oldest are dropped
            // first.
            store.AppendHistory(id, new RunHistoryEntry { AttemptCount = i, Result = RunResult.Success }, maxEntries: 3);
        }

        Assert.Equal([2, 3, 4], store.LoadHistory(id).Select(h => h.AttemptCount));
        // A job with no history gives an empty list, not an error.
        Assert.Empty(store.LoadHistory(Guid.NewGuid()));
    }

    [Fact]
    public void SecretProtector_RoundTrips_AndGivesEmptyForForeignOrPlainValues()
    {
        var protector = Repo.NewProtector();
        var cipher = protector.Encrypt("gizli şifre");

        Assert.NotEqual("gizli şifre", cipher);
        Assert.True(protector.IsEncrypted(cipher));
        Assert.Equal("gizli şifre", protector.Decrypt(cipher));
        // A protector with another key cannot read the cipher text and gives an empty string
        // instead of throwing; plain text does the same.
        Assert.Equal(string.Empty, Repo.NewProtector().Decrypt(cipher));
        Assert.Equal(string.Empty, protector.Decrypt("düz metin"));
        Assert.False(protector.IsEncrypted("düz metin"));
        // Empty input stays empty rather than becoming cipher text.
        Assert.Equal(string.Empty, protector.Encrypt(string.Empty));
    }

    [Fact]
    public void LegacySecretMigrator_MovesLegacySecretsToTheCurrentKey_AndLeavesCurrentOnes()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        var legacy = Repo.NewProtector();
        var current = Repo.NewProtector();
        var settings = new GlobalSettings();
        settings.Email.Password = legacy.Encrypt("smtp-eski");
        settings.Sms.TwilioAuthToken = current.Encrypt("twilio-yeni");
        store.SaveGlobalSettings(settings);
        var job = new BackupJob { EmailOverride = new EmailSettingsData { Password = legacy.Encrypt("görev-şifresi") } };
        store.SaveJobs([job]);

        // Two secrets were written under the legacy key, the global SMTP password and the job's
        // override password; the Twilio token already uses the current key and is not counted.
        Assert.Equal(2, LegacySecretMigrator.MigrateIfNeeded(store, legacy, current, NullLogger.Instance));

        var migrated = store.LoadGlobalSettings();
        Assert.Equal("smtp-eski", current.Decrypt(migrated.Email.Password));
        Assert.Equal("twilio-yeni", current.Decrypt(migrated.Sms.TwilioAuthToken));
        Assert.Equal("görev-şifresi", current.Decrypt(store.LoadJobs().Single().EmailOverride!.Password));
        // A second pass finds nothing left to move, so repeating it changes nothing.
        Assert.Equal(0, LegacySecretMigrator.MigrateIfNeeded(store, legacy, current, NullLogger.Instance));
    }

    [Fact]
    public void LegacyConfigMigrator_TurnsAppSettingsIntoAJobAndGlobalSettings_WithEncryptedSecrets()
    {
        using var sandbox = new DataRootSandbox();
        var store = new ConfigStore();
        var protector = Repo.NewProtector();
        var appSettings = Path.Combine(sandbox.TempDir, "appsettings.json");
        // Several values are of the wrong type or invalid, and the assertions show what survives:
        // the string 587 becomes a port, the number 5 and the empty name leave the SQL names, 7
        // leaves the addresses, and the schedule entry with an unknown day is left out, giving one
        // Monday 03:30 trigger.
        File.WriteAllText(appSettings, """
            {
              "BackupSettings": { "SourceFolder": "C:\\Veri", "TempFolder": "C:\\Temp", "LocalRetentionCount": 3, "RetentionCount": "60", "SqlServiceNames": ["MSSQLSERVER", "", 5],
                                  "Schedule": [ { "DayOfWeek": "Monday", "Time": "03:30" }, { "DayOfWeek": "Gün", "Time": "04:00" } ], "RunTime": "05:00" },
              "GoogleDriveSettings": { "OAuthClientId": "istemci", "OAuthClientSecret": "drive-sırrı", "DriveFolderId": "klasor1" },
              "EmailSettings": { "SmtpHost": "smtp.example", "SmtpPort": "587", "Password": "smtp-şifre", "ToAddresses": ["a@example.com", 7], "NotifyOnSuccess": false }
            }
            """);

        Assert.True(new LegacyConfigMigrator(protector, store).MigrateIfNeeded(appSettings));

        var job = store.LoadJobs().Single();
        Assert.Equal(["C:\\Veri"], job.SourceFolders);
        Assert.Equal("C:\\Temp", job.LocalBackupFolder);
        Assert.Equal(["MSSQLSERVER"], job.SqlServiceNames);
        // The string RetentionCount of 60 comes out as 10.
        Assert.Equal(10, job.RetentionCount);
        Assert.Equal("klasor1", job.DriveFolderId);
        Assert.False(job.NotifyOnSuccess);
        var trigger = Assert.Single(job.Triggers);
        Assert.Equal((TriggerKind.Weekly, DayOfWeek.Monday, new TimeSpan(3, 30, 0)), (trigger.Kind, trigger.DayOfWeek, trigger.TimeOfDay));

        var settings = store.LoadGlobalSettings();
        Assert.Equal("drive-sırrı", protector.Decrypt(settings.GoogleDrive.OAuthClientSecret));
        Assert.Equal("smtp-şifre", protector.Decrypt(settings.Email.Password));
        // Secrets are stored encrypted with the given protector, not as the plain text from
        // appsettings.
        Assert.NotEqual("smtp-şifre", settings.Email.Password);
        Assert.Equal(587, settings.Email.SmtpPort);
        Assert.Equal(["a@example.com"], settings.Email.ToAddresses);
        // Once migrated, calling again with the same file returns false.
        Assert.False(new LegacyConfigMigrator(protector, store).MigrateIfNeeded(appSettings));
    }

    [Fact]
    public void ConfigPackage_WithSecretsAndPassphrase_OpensOnAnotherMachine_AndRefusesAWrongPassphrase()
    {
        using var sandbox = new DataRootSandbox();
        var source = Repo.NewProtector();
        var target = Repo.NewProtector();
        var settings = new GlobalSettings();
        settings.Email.Password = source.Encrypt("smtp-şifre");
        var jobs = new List<BackupJob> { new() { Name = "A", EmailOverride = new EmailSettingsData { Password = source.Encrypt("görev") } } };
        var path = Path.Combine(sandbox.TempDir, "paket.btdpkg");

        new ConfigPackageService(source).Export(path, jobs, settings, includeSecrets: true, passphrase: "parola");

        // With a passphrase the secret never appears in the package file as plain text.
        Assert.DoesNotContain("smtp-şifre", File.ReadAllText(path));
        var envelope = ConfigPackageService.ReadEnvelope(path);
        Assert.True(envelope.Encrypted && envelope.IncludesSecrets && envelope.IncludesGlobalSettings);
        Assert.Equal(1, envelope.JobCount);
        // Exporting leaves the caller's settings unchanged; comparing with a fresh Encrypt result
        // only works if that protector gives the same output for the same input.
        Assert.Equal(source.Encrypt("smtp-şifre"), settings.Email.Password);

        // The target protector has a different key, so secrets must be re-encrypted under it on
        // open; decrypting with target proves that.
        var payload = new ConfigPackageService(target).Open(envelope, "parola");
        Assert.Equal("smtp-şifre", target.Decrypt(payload.GlobalSettings!.Email.Password));
        Assert.Equal("görev", target.Decrypt(payload.Jobs!.Single().EmailOverride!.Password));

        Assert.ThrowsAny<CryptographicException>(() => new ConfigPackageService(target).Open(envelope, "yanlış"));
        // Wrong and empty passphrases are both rejected with a CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => new ConfigPackageService(target).Open(envelope, ""));
    }

    [Fact]
    public void ConfigPackage_WithoutSecrets_BlanksThem_AndSecretsNeedAPassphrase()
    {
        using var sandbox = new DataRootSandbox();
        var protector = Repo.NewProtector();
        var settings = new GlobalSettings();
        settings.Email.Password = protector.Encrypt("smtp-şifre");
        var path = Path.Combine(sandbox.TempDir, "paket.btdpkg");

        // Including secrets without a passphrase is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => new ConfigPackageService(protector).Export(path, [], settings, includeSecrets: true, passphrase: ""));

        new ConfigPackageService(protector).Export(path, [new BackupJob { Name = "B" }], settings, includeSecrets: false, passphrase: "");
        var envelope = ConfigPackageService.ReadEnvelope(path);
        Assert.False(envelope.Encrypted || envelope.IncludesSecrets);
        var payload = new ConfigPackageService(protector).Open(envelope, "");
        Assert.Equal("B", payload.Jobs!.Single().Name);
        // Without secrets the package carries the password blanked, so it decrypts to an empty
        // string.
        Assert.Equal(string.Empty, protector.Decrypt(payload.GlobalSettings!.Email.Password));

        // A hand-written envelope claiming FormatVersion 2 is rejected by ReadEnvelope.
        File.WriteAllText(path, "{\"FormatVersion\":2,\"PayloadBase64\":\"e30=\"}");
        Assert.Throws<InvalidDataException>(() => ConfigPackageService.ReadEnvelope(path));
    }
}
