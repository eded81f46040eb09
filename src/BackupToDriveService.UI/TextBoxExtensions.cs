/*
 * Adds a PlaceholderText property to WinForms TextBox through a C# 14 extension block: the text is
 * kept in AccessibleDescription so the getter can return it, and on Windows it is also sent to the
 * control as a cue banner.
 */
using System.Runtime.InteropServices;

namespace BackupToDriveService.UI
{
    /// <summary>
    /// net48'de olmayan TextBox.PlaceholderText: Windows'ta kutu boşken gösterilen ipucu metni
    /// (EM_SETCUEBANNER); metin AccessibleDescription'da da saklanır.
    /// </summary>
    internal static class TextBoxExtensions
    {
        private const int EmSetCueBanner = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => box.AccessibleDescription ?? string.Empty;
                set
                {
                    box.AccessibleDescription = value;
                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
                    // Without a window handle the message has nowhere to go, so it is sent once
                    // HandleCreated fires.
                    if (box.IsHandleCreated) SendMessage(box.Handle, EmSetCueBanner, IntPtr.Zero, value);
                    else box.HandleCreated += (_, _) => SendMessage(box.Handle, EmSetCueBanner, IntPtr.Zero, value);
                }
            }
        }
    }
}
