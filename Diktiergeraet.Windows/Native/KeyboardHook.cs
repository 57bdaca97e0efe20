using System.Runtime.InteropServices;
using Diktiergeraet.Core.Session;

namespace Diktiergeraet.Windows.Native;

/// <summary>
/// The low-level keyboard hook behind hold-to-talk. It runs on its own thread with its own message
/// loop, so a busy UI thread never delays the keyboard; every key goes through the push-to-talk
/// machine, which decides whether the key is swallowed and what the dictation does.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x100;
    private const int WM_KEYUP = 0x101;
    private const int WM_SYSKEYDOWN = 0x104;
    private const int WM_SYSKEYUP = 0x105;
    private const uint WM_QUIT = 0x12;
    /// <summary>Keys this program or another one sent with SendInput; only the user's own keys count.</summary>
    private const uint LLKHF_INJECTED = 0x10;

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public NativeMethods.POINT pt;
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll")] private static extern nint SetWindowsHookExW(int hookId, HookProc callback, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG message, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint threadId, uint message, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);

    private readonly PushToTalkStateMachine _machine;
    private readonly Action<PushToTalkResult> _callback;
    /// <summary>Held in a field: Windows calls it for as long as the hook is installed.</summary>
    private readonly HookProc _proc;
    private Thread? _thread;
    private uint _threadId;
    private nint _hook;

    public KeyboardHook(PushToTalkStateMachine machine, Action<PushToTalkResult> callback)
    {
        _machine = machine;
        _callback = callback;
        _proc = OnKey;
    }

    public bool IsInstalled => _thread is not null;

    /// <summary>Starts the hook thread and reports whether Windows accepted the hook.</summary>
    public bool Install()
    {
        if (_thread is not null)
        {
            return true;
        }
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "Diktiergeraet.Tastenhook" };
        thread.Start();
        ready.Wait();
        if (_hook == 0)
        {
            thread.Join();
            return false;
        }
        _thread = thread;
        return true;
    }

    private void Run(ManualResetEventSlim ready)
    {
        _threadId = NativeMethods.GetCurrentThreadId();
        _hook = SetWindowsHookExW(WH_KEYBOARD_LL, _proc, GetModuleHandleW(null), 0);
        ready.Set();
        if (_hook == 0)
        {
            return;
        }
        // The hook is called from this loop; it ends when Remove posts WM_QUIT.
        while (GetMessageW(out _, 0, 0, 0) > 0)
        {
        }
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    public void Remove()
    {
        var thread = _thread;
        if (thread is null)
        {
            return;
        }
        _thread = null;
        PostThreadMessageW(_threadId, WM_QUIT, 0, 0);
        thread.Join(TimeSpan.FromSeconds(2));
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var message = (int)wParam;
            var down = message is WM_KEYDOWN or WM_SYSKEYDOWN;
            if ((data.flags & LLKHF_INJECTED) == 0 && (down || message is WM_KEYUP or WM_SYSKEYUP))
            {
                var key = PushToTalkKeys.FromVirtualKey((int)data.vkCode);
                if (key is not (PushToTalkKey.LeftControl or PushToTalkKey.RightControl
                    or PushToTalkKey.LeftWindows or PushToTalkKey.RightWindows))
                {
                    // Key-ups lost on the lock screen or a UAC prompt would leave Ctrl or Win held
                    // for good; on any other key the real state of both is known and is taken over.
                    Report(_machine.Resync(NativeMethods.IsKeyDown(NativeMethods.VK_CONTROL),
                        NativeMethods.IsKeyDown(NativeMethods.VK_LWIN) || NativeMethods.IsKeyDown(NativeMethods.VK_RWIN)));
                }
                var result = down ? _machine.KeyDown(key) : _machine.KeyUp(key);
                Report(result);
                if (result.Swallow)
                {
                    return 1;
                }
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private void Report(PushToTalkResult result)
    {
        if (result.Command != PushToTalkCommand.None)
        {
            _callback(result);
        }
    }

    public void Dispose() => Remove();
}
