/*
 * Shows the Windows shell file-open dialog set up to pick several folders and returns the
 * file-system paths of the chosen folders. Pick creates the dialog from FileOpenDialogRcw, adds
 * the folder, multi-select and must-exist flags to its existing options, shows it over the owner
 * window, and then reads the result array item by item. Cancel gives an empty array, any other
 * failing HRESULT from Show throws, and each COM object is released with Marshal.ReleaseComObject.
 * The private interfaces describe native vtables, so their members must keep the native order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BackupToDriveService.UI.Interop
{
    /// <summary>
    /// Birden fazla klasör seçimi için Win32 IFileOpenDialog (FOS_PICKFOLDERS + FOS_ALLOWMULTISELECT).
    /// .NET 8 FolderBrowserDialog çok seçimi desteklemez.
    /// </summary>
    internal static partial class MultiFolderPicker
    {
        /// <summary>
        /// Option bits ORed into the dialog's existing flags; SIGDN_FILESYSPATH asks GetDisplayName
        /// for a plain file-system path.
        /// </summary>
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_ALLOWMULTISELECT = 0x00000200;
        private const uint FOS_FILEMUSTEXIST = 0x00001000;
        private const uint SIGDN_FILESYSPATH = 0x80058000;
        /// <summary>
        /// The HRESULT form of the Win32 cancel error, which Show returns when the user closes the
        /// dialog without choosing anything.
        /// </summary>
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7); // 1223

        /// <summary>
        /// owner is the native handle of the parent window and is passed straight to Show.
        /// </summary>
        public static string[] Pick(nint owner, string title)
        {
            var dialog = (IFileOpenDialog)new FileOpenDialogRcw();
            try
            {
                // Reading the options first keeps the dialog's default flags and only adds the
                // three bits.
                dialog.GetOptions(out uint options);
                dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_ALLOWMULTISELECT | FOS_FILEMUSTEXIST);
                // A blank title leaves the dialog's default caption.
                if (!string.IsNullOrWhiteSpace(title)) dialog.SetTitle(title);

                int hr = dialog.Show(owner);
                // Cancel must be checked before ThrowExceptionForHR, which would turn it into an
                // exception; success codes pass through without a throw.
                if (hr == ERROR_CANCELLED) return Array.Empty<string>();
                Marshal.ThrowExceptionForHR(hr);

                dialog.GetResults(out IShellItemArray results);
                results.GetCount(out uint count);
                // The count only sets the list's capacity; the result can be shorter because some
                // items are skipped.
                var paths = new List<string>((int)count);
                for (uint i = 0; i < count; i++)
                {
                    results.GetItemAt(i, out IShellItem item);
                    // The finally releases each item whether or not its path is kept.
                    try
                    {
                        // Items with no file-system path (virtual shell folders) return a failing
                        // HRESULT and are skipped, as are blank paths.
                        if (item.GetDisplayName(SIGDN_FILESYSPATH, out string path) == 0 && !string.IsNullOrWhiteSpace(path)) paths.Add(path);
                    }
                    finally { Marshal.ReleaseComObject(item); }
                }
                Marshal.ReleaseComObject(results);
                return paths.ToArray();
            }
            finally
            {
                // The dialog is released even when Show or reading the results throws.
                Marshal.ReleaseComObject(dialog);
            }
        }

        /// <summary>
        /// COM calls go by vtable slot, so unused members can't be removed or reordered. Only Show
        /// returns its raw HRESULT, which lets cancel arrive as an int; the other members throw on
        /// failure.
        /// </summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(nint parent);
            void SetFileTypes(uint fileTypes, nint filterSpec);
            void SetFileTypeIndex(uint fileType);
            void GetFileTypeIndex(out uint fileType);
            void Advise(nint events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem folder);
            void SetFolder(IShellItem folder);
            void GetFolder(out IShellItem folder);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem place, int order);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close(int result);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(nint filter);
            void GetResults(out IShellItemArray items);
            void GetSelectedItems(out IShellItemArray items);
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(nint bindCtx, ref Guid bhid, ref Guid riid, out nint ppv);
            void GetParent(out IShellItem parent);
            [PreserveSig] int GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Only GetCount and GetItemAt are called; the members before them hold their vtable slots.
        /// </summary>
        [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemArray
        {
            void BindToHandler(nint bindCtx, ref Guid bhid, ref Guid riid, out nint ppv);
            void GetPropertyStore(uint flags, ref Guid riid, out nint ppv);
            void GetPropertyDescriptionList(nint keyType, ref Guid riid, out nint ppv);
            void GetAttributes(uint attribFlags, uint mask, out uint attributes);
            void GetCount(out uint count);
            void GetItemAt(uint index, out IShellItem item);
            void EnumItems(out nint enumShellItems);
        }
    }
}
