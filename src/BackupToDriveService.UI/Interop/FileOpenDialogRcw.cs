using System.Runtime.InteropServices;

namespace BackupToDriveService.UI.Interop
{
    internal static partial class MultiFolderPicker
    {
        /// <summary>
        /// Windows dosya açma iletişim kutusunun COM sınıfı (CLSID_FileOpenDialog). COM olmayan
        /// yerlerde oluşturulamaz; çağıran tek klasörlük standart iletişim kutusuna düşer.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialogRcw
        {
        }
    }
}
