using System.Runtime.InteropServices;
using System.Text;
using static Diktiergeraet.Windows.Native.NativeMethods;

namespace Diktiergeraet.Windows.Native;

/// <summary>Opening the clipboard and putting raw data on it.</summary>
internal static class ClipboardAccess
{
    /// <summary>Marks the contents as not for clipboard monitors (history tools, paste managers).</summary>
    public static readonly uint ExcludeFromMonitors = RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");

    /// <summary>With DWORD 0: not kept in the Windows clipboard history.</summary>
    public static readonly uint CanIncludeInHistory = RegisterClipboardFormatW("CanIncludeInClipboardHistory");

    /// <summary>With DWORD 0: not synced to other devices.</summary>
    public static readonly uint CanUploadToCloud = RegisterClipboardFormatW("CanUploadToCloudClipboard");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string name);
    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);

    /// <summary>
    /// Another program may hold the clipboard for a moment; a few short tries, about 100 ms in
    /// all, ride that out.
    /// </summary>
    public static bool Open(nint owner)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(owner))
            {
                return true;
            }
            Thread.Sleep(10);
        }
        return false;
    }

    /// <summary>
    /// Copies the bytes into a movable global block and hands it to the open clipboard, which
    /// owns it from then on; the block is freed here if the clipboard refuses it.
    /// </summary>
    public static void SetBytes(uint format, byte[] data)
    {
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
        if (handle == 0)
        {
            return;
        }
        var pointer = GlobalLock(handle);
        if (pointer == 0)
        {
            GlobalFree(handle);
            return;
        }
        Marshal.Copy(data, 0, pointer, data.Length);
        GlobalUnlock(handle);
        if (SetClipboardData(format, handle) == 0)
        {
            GlobalFree(handle);
        }
    }

    /// <summary>
    /// Text as CF_UNICODETEXT with its terminating NUL. The clipboard must already be open: during
    /// WM_RENDERFORMAT the requesting program holds it.
    /// </summary>
    public static void SetText(string text) => SetBytes(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + '\0'));
}
