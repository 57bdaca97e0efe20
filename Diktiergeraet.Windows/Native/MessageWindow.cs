using System.Windows.Interop;

namespace Diktiergeraet.Windows.Native;

/// <summary>
/// An invisible message-only window. It owns the clipboard while dictated text is offered and
/// receives the global hotkeys.
/// </summary>
internal sealed class MessageWindow : IDisposable
{
    private const int HWND_MESSAGE = -3;
    private readonly HwndSource _source = new(new HwndSourceParameters("Diktiergeraet.Nachrichten")
    {
        ParentWindow = HWND_MESSAGE,
        WindowStyle = 0,
    });

    /// <summary>The window keeps every hook alive as long as itself.</summary>
    private readonly List<HwndSourceHook> _hooks = [];

    public nint Handle => _source.Handle;

    public void AddHook(HwndSourceHook hook)
    {
        _hooks.Add(hook);
        _source.AddHook(hook);
    }

    public void Dispose()
    {
        foreach (var hook in _hooks)
        {
            _source.RemoveHook(hook);
        }
        _hooks.Clear();
        _source.Dispose();
    }
}
