using System.Runtime.InteropServices;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Windows.Native;

/// <summary>
/// The global hotkeys: the combination that starts and ends a dictation, and a bare Escape that
/// is only taken while a dictation runs.
/// </summary>
internal sealed class HotkeyManager : IDisposable
{
    private const int ToggleId = 1;
    private const int CancelId = 2;
    /// <summary>A held combination fires once, not with the keyboard's repeat rate.</summary>
    private const uint MOD_NOREPEAT = 0x4000;

    private readonly MessageWindow _window;
    private Hotkey? _toggle;
    private bool _cancel;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hwnd, int id);

    public HotkeyManager(MessageWindow window)
    {
        _window = window;
        _window.AddHook(WndProc);
    }

    public event Action? TogglePressed;
    public event Action? CancelPressed;

    /// <summary>
    /// Replaces the toggle combination. If Windows refuses the new one, the previous one is taken
    /// again, so a failed change leaves everything as it was.
    /// </summary>
    public bool RegisterToggle(Hotkey hotkey)
    {
        var previous = _toggle;
        UnregisterToggle();
        if (Register(ToggleId, hotkey))
        {
            _toggle = hotkey;
            return true;
        }
        if (previous is { } old && Register(ToggleId, old))
        {
            _toggle = old;
        }
        return false;
    }

    public void UnregisterToggle()
    {
        if (_toggle is not null)
        {
            UnregisterHotKey(_window.Handle, ToggleId);
            _toggle = null;
        }
    }

    /// <summary>
    /// Escape belongs to other programs except while recording or processing; taking it for good
    /// would break every dialog's cancel key.
    /// </summary>
    public void SetCancelKey(bool active)
    {
        if (active == _cancel)
        {
            return;
        }
        if (active)
        {
            _cancel = RegisterHotKey(_window.Handle, CancelId, MOD_NOREPEAT, NativeMethods.VK_ESCAPE);
            return;
        }
        UnregisterHotKey(_window.Handle, CancelId);
        _cancel = false;
    }

    private bool Register(int id, Hotkey hotkey) =>
        RegisterHotKey(_window.Handle, id, (uint)hotkey.Modifiers | MOD_NOREPEAT, (uint)hotkey.VirtualKey);

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WM_HOTKEY)
        {
            handled = true;
            switch ((int)wParam)
            {
                case ToggleId:
                    TogglePressed?.Invoke();
                    break;
                case CancelId:
                    CancelPressed?.Invoke();
                    break;
            }
        }
        return 0;
    }

    public void Dispose()
    {
        UnregisterToggle();
        SetCancelKey(false);
    }
}
