namespace BackupToDriveService.Core.Transfer;

/// <summary>İçe aktarılan görevler mevcutlara eklenir ya da hepsinin yerine geçer.</summary>
public enum ImportMode
{
    Append,
    Replace
}
