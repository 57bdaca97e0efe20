/*
 * Gives the rest of the client direct access to Win32 through P/Invoke declarations, the
 * structures they fill and the message, style and flag values they take, plus a few wrappers that
 * hide buffer handling and pointer size. The class holds no state: each wrapper makes its own
 * buffer and returns a plain value, with an empty string standing for failure in the name and
 * title readers. Monitors gathers the callback results of EnumDisplayMonitors into a local list.
 * KeyInput and UnicodeInput build INPUT records for SendInput.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Diktiergeraet.Windows.Native;

/// <summary>
/// The Win32 functions, structures and constants the client calls: windows and monitors, focus,
/// keyboard input, the clipboard and the GDI objects it may hold.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Index for GetWindowLongPtr and SetWindowLongPtr to read or change a window's extended style
    /// bits, such as the two that follow.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// A window that answers WM_MOUSEACTIVATE with MA_NOACTIVATE is clicked without being
    /// activated, so the foreground window keeps its focus.
    /// </summary>
    public const int WM_MOUSEACTIVATE = 0x21;
    public const int MA_NOACTIVATE = 3;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const int MDT_EFFECTIVE_DPI = 0;
    public const uint SWP_NOSIZE = 0x1;
    public const uint SWP_NOZORDER = 0x4;
    public const uint SWP_NOACTIVATE = 0x10;
    /// <summary>
    /// Edit-control messages. Through SendMessageTimeout they cannot block the caller for longer
    /// than the timeout if the owning program hangs.
    /// </summary>
    public const int EM_GETSEL = 0xB0;
    public const int EM_GETPASSWORDCHAR = 0xD2;
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_ESCAPE = 0x1B;
    public const int VK_V = 0x56;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;
    public const int WM_HOTKEY = 0x312;
    public const int WM_RENDERFORMAT = 0x305;
    public const int WM_DESTROYCLIPBOARD = 0x307;
    public const uint CF_UNICODETEXT = 13;
    public const uint GMEM_MOVEABLE = 0x2;

    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x2;
    private const uint KEYEVENTF_UNICODE = 0x4;

    /// <summary>
    /// Screen coordinates in pixels, as GetCursorPos and MonitorFromPoint use them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// By the Win32 convention Right and Bottom lie just outside the area, so width is Right minus
    /// Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// cbSize must hold the structure's size before GetMonitorInfo, as Monitors sets it; otherwise
    /// the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// GetGUIThreadInfo also needs cbSize set first. It reports the focused window and the caret of
    /// another thread, which GetFocus cannot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public RECT rcCaret;
    }

    /// <summary>
    /// Laid out as GetObject fills it for a bitmap handle; bmWidthBytes is the stride of one scan
    /// line.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    /// <summary>
    /// hMF is a handle to an old-style metafile, read and rebuilt with GetMetaFileBitsEx and
    /// SetMetaFileBitsEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct METAFILEPICT
    {
        public int mm;
        public int xExt;
        public int yExt;
        public nint hMF;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// With KEYEVENTF_UNICODE, wVk stays 0 and wScan carries the UTF-16 unit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>The union is as large as MOUSEINPUT, so the structure has 40 bytes on x64 as SendInput expects.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    /// <summary>
    /// type chooses which member of the union SendInput reads; INPUT_KEYBOARD selects ki.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    /// <summary>
    /// Returns the window's thread id; the process id comes through the out parameter.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint threadId, ref GUITHREADINFO info);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT rect);
    /// <summary>
    /// Returns an HRESULT, 0 on success.
    /// </summary>
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] public static extern bool BringWindowToTop(nint hwnd);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] public static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);
    /// <summary>
    /// Returns 0 if the message failed or the timeout ran out; the window's answer is in result.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    public static extern nint SendMessageTimeout(nint hwnd, int message, nint wParam, nint lParam, uint flags, uint timeout, out nint result);
    /// <summary>
    /// size must be the size of one INPUT. The return value counts the events actually inserted, so
    /// fewer than count means part of the input was blocked.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// The two pairs below are chosen by pointer size in the public wrappers.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr64(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong32(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr64(nint hwnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong32(nint hwnd, int index, int value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RealGetWindowClassW(nint hwnd, StringBuilder name, uint max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern int GetWindowTextLengthW(nint hwnd);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    /// <summary>
    /// Returning true from the callback continues the enumeration; false stops it.
    /// </summary>
    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    /// <summary>
    /// Called with 0 it returns the first format on the open clipboard, then the next after each
    /// given one, and 0 at the end.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll")] public static extern bool CloseClipboard();
    [DllImport("user32.dll")] public static extern bool EmptyClipboard();
    [DllImport("user32.dll")] public static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] public static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll")] public static extern nint GetClipboardOwner();
    [DllImport("user32.dll")] public static extern nint GetOpenClipboardWindow();
    [DllImport("kernel32.dll")] public static extern nuint GlobalSize(nint memory);
    [DllImport("kernel32.dll")] public static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] public static extern bool GlobalUnlock(nint memory);
    /// <summary>
    /// GMEM_MOVEABLE memory must be locked with GlobalLock to get a pointer and unlocked
    /// afterwards; the clipboard takes only this kind.
    /// </summary>
    [DllImport("kernel32.dll")] public static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] public static extern nint GlobalFree(nint memory);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")] public static extern int GetObject(nint gdiObject, int size, out BITMAP bitmap);
    [DllImport("user32.dll")] public static extern nint CopyImage(nint image, uint type, int cx, int cy, uint flags);
    /// <summary>
    /// The Get...Bits calls, given size 0 and null data, return the byte count needed, so callers
    /// can ask first and then pass an array of that size.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern uint GetEnhMetaFileBits(nint metafile, uint size, byte[]? data);
    [DllImport("gdi32.dll")] public static extern nint SetEnhMetaFileBits(uint size, byte[] data);
    [DllImport("gdi32.dll")] public static extern bool DeleteEnhMetaFile(nint metafile);
    [DllImport("gdi32.dll")] public static extern uint GetMetaFileBitsEx(nint metafile, uint size, byte[]? data);
    [DllImport("gdi32.dll")] public static extern nint SetMetaFileBitsEx(uint size, byte[] data);
    [DllImport("gdi32.dll")] public static extern bool DeleteMetaFile(nint metafile);

    /// <summary>32-bit Windows has no ...LongPtr entry points; there the plain ones are the same call.</summary>
    public static nint GetWindowLongPtr(nint hwnd, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, index) : GetWindowLong32(hwnd, index);

    /// <summary>
    /// On 32-bit Windows a pointer fits in an int, so the cast loses nothing there.
    /// </summary>
    public static nint SetWindowLongPtr(nint hwnd, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(hwnd, index, value) : SetWindowLong32(hwnd, index, (int)value);

    /// <summary>Every monitor of the virtual desktop, with its whole and its work area.</summary>
    public static List<MONITORINFO> Monitors()
    {
        var monitors = new List<MONITORINFO>();
        // EnumDisplayMonitors calls the lambda synchronously for each monitor before it returns,
        // so the list is complete at return. A monitor whose info cannot be read is left out.
        EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref RECT _, nint _) =>
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                monitors.Add(info);
            }
            return true;
        }, 0);
        return monitors;
    }

    public static string GetWindowClass(nint hwnd)
    {
        var name = new StringBuilder(256);
        // Class names longer than 255 characters come back cut short; a failed call or a gone
        // window gives an empty string.
        return GetClassNameW(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    /// <summary>The class a subclassed window is based on, such as Edit for a superclassed edit field.</summary>
    public static string GetRealWindowClass(nint hwnd)
    {
        var name = new StringBuilder(256);
        return RealGetWindowClassW(hwnd, name, (uint)name.Capacity) > 0 ? name.ToString() : "";
    }

    public static string GetWindowTitle(nint hwnd)
    {
        // Zero is returned both for an empty title and on failure; either way there is nothing to
        // read.
        var length = GetWindowTextLengthW(hwnd);
        if (length <= 0)
        {
            return "";
        }
        // One extra place for the terminating NUL. If the title grew since the length was read,
        // GetWindowTextW cuts it to fit.
        var text = new StringBuilder(length + 1);
        return GetWindowTextW(hwnd, text, text.Capacity) > 0 ? text.ToString() : "";
    }

    /// <summary>Whether the key is physically down right now.</summary>
    public static bool IsKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// A virtual-key event means whatever the active keyboard layout makes of that key, unlike
    /// UnicodeInput.
    /// </summary>
    public static INPUT KeyInput(ushort virtualKey, bool release) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = virtualKey, dwFlags = release ? KEYEVENTF_KEYUP : 0 } },
    };

    /// <summary>One UTF-16 unit typed as itself, whatever the keyboard layout.</summary>
    public static INPUT UnicodeInput(char character, bool release) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion
        {
            ki = new KEYBDINPUT { wScan = character, dwFlags = KEYEVENTF_UNICODE | (release ? KEYEVENTF_KEYUP : 0) },
        },
    };

    /// <summary>The process owning a window; 0 when the window is gone.</summary>
    public static uint ProcessOf(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var processId);
        return processId;
    }
}
