using System.Runtime.InteropServices;

namespace Diktiergeraet.Windows.Native;

/// <summary>
/// Follows which window has the foreground and remembers the last one that belongs to another
/// program, so the tray can send a dictation or the last text back there.
/// </summary>
internal sealed class ForegroundTracker : IDisposable
{
    private const uint EVENT_SYSTEM_FOREGROUND = 3;
    private const uint WINEVENT_OUTOFCONTEXT = 0;

    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow",
    };

    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] private static extern nint GetShellWindow();

    /// <summary>Held in a field: the hook calls it for as long as it is installed.</summary>
    private readonly WinEventProc _callback;
    private readonly nint _hook;

    /// <summary>Created on the UI thread, whose message loop delivers the events.</summary>
    public ForegroundTracker()
    {
        _callback = OnForeground;
        _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, 0, _callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        Remember(NativeMethods.GetForegroundWindow());
    }

    public event Action? ForegroundChanged;

    /// <summary>The last foreground window of another program that is not the desktop or taskbar; 0 while there is none.</summary>
    public nint LastWindow { get; private set; }

    /// <summary>The desktop, the taskbar and their overflow windows: nothing to type into.</summary>
    public static bool IsShellWindow(nint hwnd) =>
        hwnd == GetShellWindow() || ShellClasses.Contains(NativeMethods.GetWindowClass(hwnd));

    private void OnForeground(nint hook, uint eventType, nint hwnd, int objectId, int childId, uint thread, uint time)
    {
        Remember(hwnd);
        ForegroundChanged?.Invoke();
    }

    private void Remember(nint hwnd)
    {
        if (hwnd != 0 && NativeMethods.ProcessOf(hwnd) != Environment.ProcessId && !IsShellWindow(hwnd))
        {
            LastWindow = hwnd;
        }
    }

    public void Dispose()
    {
        if (_hook != 0)
        {
            UnhookWinEvent(_hook);
        }
    }
}
