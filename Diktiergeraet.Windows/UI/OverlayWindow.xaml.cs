using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Windows.Native;

namespace Diktiergeraet.Windows.UI;

/// <summary>
/// A frameless capsule that shows what the client is doing. It has three parts. On the left is a button that cancels.
/// In the middle is the waveform with the elapsed time while recording, or the busy dots with a text while processing.
/// On the right is the button that confirms. Above the capsule a notice line can appear, and clicking it can run an action.
///
/// The window is never activated by clicks. The application the text will be inserted into keeps its focus and selection.
/// It is placed in the work area of the monitor that the target window is on.
///
/// Everything in it happens on the UI thread. Only the level is handed over from the audio thread and read by a timer.
/// </summary>
public partial class OverlayWindow : Window
{
    // Diameter of the recording dot in device-independent pixels; it is centered in the inner padding.
    private const double RecordDotSize = 6;

    // Latest level written by the audio thread; the UI timer reads it instead of having every sample posted to the dispatcher.
    private double _level;

    // The window the text will be inserted into; decides the monitor the capsule is placed on.
    private nint _anchorWindow;

    // What the notice bar does next when it is clicked. Set by ShowNotice, cleared by HideNotice.
    private Action? _noticeAction;

    /// <summary>
    /// Drives the waveform and the elapsed time while recording; every 50 ms means 20 bars a
    /// second, so the 96-bar ring holds about 4.8 seconds.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Interval is set anew by each ShowNotice, so the hide time always belongs to the latest
    /// notice.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new();
    private readonly Stopwatch _recordingTime = new();

    public OverlayWindow()
    {
        InitializeComponent();
        SetSize(BarSize.Normal);

        _tick.Tick += (_, _) => OnTick();
        _noticeTimer.Tick += (_, _) => HideNotice();

        // Deferred to Loaded priority so the new size has reached the native window before
        // GetWindowRect reads it in Reposition.
        SizeChanged += (_, _) => Dispatcher.BeginInvoke(Reposition, DispatcherPriority.Loaded);
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(Reposition, DispatcherPriority.Loaded);
    }

    /// <summary>The x on the left was clicked: discard what was recorded.</summary>
    public event Action? CancelRequested;

    /// <summary>The button on the right was clicked while recording: hand the recording over.</summary>
    public event Action? ConfirmRequested;

    /// <summary>
    /// The extended styles can only be changed once the native handle exists, which is the earliest
    /// point here.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        var hwnd = new WindowInteropHelper(this).Handle;
        var styles = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
        // Tool window keeps the capsule out of Alt+Tab; no-activate keeps the foreground window
        // from changing when the capsule is shown or clicked.
        NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE,
            styles | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);

        // Clicks must not take the focus away from the application the text goes into.
        HwndSource.FromHwnd(hwnd)!.AddHook(WndProc);
    }

    /// <summary>
    /// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets the click reach the buttons without
    /// activating this window; every other message passes on unhandled.
    /// </summary>
    private static nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WM_MOUSEACTIVATE)
        {
            handled = true;
            return NativeMethods.MA_NOACTIVATE;
        }
        return nint.Zero;
    }

    public void SetSize(BarSize size)
    {
        var metrics = BarLayout.For(size);

        Bar.Width = metrics.Width;
        Bar.Height = metrics.Height;
        // Half the height as corner radius makes the ends fully round.
        BarFrame.CornerRadius = new CornerRadius(metrics.Height / 2);

        foreach (var button in new[] { CancelButton, ConfirmButton })
        {
            button.Width = metrics.HitBox;
            button.Height = metrics.HitBox;
            button.Padding = new Thickness(metrics.CirclePadding);
        }

        var glyphScale = new ScaleTransform(metrics.GlyphScale, metrics.GlyphScale);
        // Frozen so one transform instance can be shared by both glyphs.
        glyphScale.Freeze();
        CancelGlyph.LayoutTransform = glyphScale;
        ConfirmGlyph.LayoutTransform = glyphScale;

        // The middle keeps a fixed width, so the buttons do not move when its content changes.
        Middle.Width = metrics.PillWidth;
        Middle.Height = metrics.PillHeight;
        Middle.Margin = new Thickness(metrics.Gap, 0, metrics.Gap, 0);
        RecordingContent.Margin = new Thickness(metrics.InnerPadding, 0, metrics.InnerPadding, 0);

        // Centers the 6-pixel dot inside the left padding, e.g. padding 16 gives a left margin of
        // 5.
        RecordDot.Margin = new Thickness((metrics.InnerPadding - RecordDotSize) / 2, 0, 0, 0);
        TimerPanel.MinWidth = metrics.TimerWidth;
        TimeText.FontSize = metrics.TimerFontSize;
        BusyText.FontSize = metrics.TextFontSize;
    }

    /// <summary>While recording with the toggle shortcut: the lock glyph shows that the hotkey no longer has to be held.</summary>
    public void SetLatched(bool latched) => LockGlyph.Visibility = latched ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Called by the client on its audio thread: store the signal level, the UI reads it every 50 ms.</summary>
    public void PushLevel(double level) => Volatile.Write(ref _level, level);

    /// <summary>
    /// Starts a fresh recording view: a notice from before, the lock state, the old bars and the
    /// old time are all cleared. A null badge hides the badge.
    /// </summary>
    public void ShowRecording(nint targetWindow, string? badge)
    {
        _anchorWindow = targetWindow;
        HideNotice();
        SetLatched(false);

        Waveform.Reset();
        // Resets the handed-over level too, so the first tick does not draw a bar from the
        // previous recording.
        Volatile.Write(ref _level, 0);
        _recordingTime.Restart();
        TimeText.Text = BarLayout.FormatElapsed(TimeSpan.Zero);

        RecordingPanel.Visibility = Visibility.Visible;
        BusyPanel.Visibility = Visibility.Collapsed;
        BusyDots.IsActive = false;
        ConfirmButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
        TestBadge.Text = badge ?? "";
        TestBadge.Visibility = badge == null ? Visibility.Collapsed : Visibility.Visible;
        Bar.Visibility = Visibility.Visible;

        _tick.Start();
        EnsureVisible();
    }

    /// <summary>
    /// Stops the clock but keeps its value; confirm is always disabled while busy, cancel only when
    /// the caller allows it.
    /// </summary>
    public void ShowBusy(string text, bool canCancel)
    {
        _tick.Stop();
        _recordingTime.Stop();
        SetLatched(false);

        BusyText.Text = text;
        RecordingPanel.Visibility = Visibility.Collapsed;
        BusyPanel.Visibility = Visibility.Visible;
        BusyDots.IsActive = true;
        ConfirmButton.IsEnabled = false;
        CancelButton.IsEnabled = canCancel;

        Bar.Visibility = Visibility.Visible;
        EnsureVisible();
    }

    public void SetBusyText(string text) => BusyText.Text = text;

    /// <summary>
    /// Reset rather than Stop, so the next recording starts at zero even if ShowRecording is not
    /// the next call.
    /// </summary>
    public void HideBar()
    {
        _tick.Stop();
        _recordingTime.Reset();
        SetLatched(false);
        BusyDots.IsActive = false;
        Bar.Visibility = Visibility.Collapsed;
        TestBadge.Visibility = Visibility.Collapsed;
        // The window stays up while a notice is still showing.
        HideIfEmpty();
    }

    public void ShowNotice(NoticeKind kind, string message, TimeSpan? duration = null, string? actionLabel = null, Action? action = null)
    {
        NoticeText.Text = message;

        // Without an action the bar ignores clicks; with one, the label appears and the whole bar runs it.
        _noticeAction = string.IsNullOrEmpty(actionLabel) ? null : action;
        // An empty label drops the action as well, so a bar with no visible label never reacts to
        // clicks.
        NoticeActionText.Text = _noticeAction == null ? "" : actionLabel;
        NoticeActionText.Visibility = _noticeAction == null ? Visibility.Collapsed : Visibility.Visible;

        NoticeDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, kind switch
        {
            NoticeKind.Warning => "Warning",
            NoticeKind.Error => "Danger",
            _ => "Accent"
        });
        NoticeBox.Visibility = Visibility.Visible;
        _noticeTimer.Stop();
        // Without a duration: 3 s plus 1 s per 25 characters, plus 5 s with an action, clamped to
        // 3.5–14 s. A 50-character notice with an action stays 10 s; 300 characters without one
        // stay 14 s.
        _noticeTimer.Interval = duration ?? TimeSpan.FromSeconds(Math.Clamp(3 + message.Length / 25.0 + (_noticeAction == null ? 0 : 5), 3.5, 14));
        _noticeTimer.Start();
        EnsureVisible();
    }

    private void HideNotice()
    {
        _noticeTimer.Stop();
        _noticeAction = null;
        NoticeBox.Visibility = Visibility.Collapsed;
        HideIfEmpty();
    }

    /// <summary>Nothing left to show: take the capsule away.</summary>
    private void HideIfEmpty()
    {
        // Hide only when both the bar and the notice are gone, since either may still be showing.
        if (Bar.Visibility != Visibility.Visible && NoticeBox.Visibility != Visibility.Visible)
        {
            Hide();
        }
    }

    /// <summary>`Show`, then place it once the size has been established.</summary>
    private void EnsureVisible()
    {
        if (!IsVisible) Show();
        // Placement is deferred for the same reason as the size handler: the size must be known
        // first.
        Dispatcher.BeginInvoke(Reposition, DispatcherPriority.Loaded);
    }

    private void OnTick()
    {
        Waveform.Push(Volatile.Read(ref _level));
        TimeText.Text = BarLayout.FormatElapsed(_recordingTime.Elapsed);
    }

    /// <summary>Places the window in the work area of the monitor the target window is on, or the mouse pointer when there is none. Window coordinates are physical pixels.</summary>
    private void Reposition()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Also runs from the size handlers before Show; without a handle or while hidden there is
        // nothing to place.
        if (hwnd == nint.Zero || !IsVisible) return;

        nint monitor;
        // The target may have closed since recording began; a stale handle falls back to the
        // cursor's monitor.
        if (_anchorWindow != nint.Zero && NativeMethods.IsWindow(_anchorWindow))
        {
            monitor = NativeMethods.MonitorFromWindow(_anchorWindow, NativeMethods.MONITOR_DEFAULTTONEAREST);
        }
        else
        {
            NativeMethods.GetCursorPos(out var cursor);
            monitor = NativeMethods.MonitorFromPoint(cursor, NativeMethods.MONITOR_DEFAULTTONEAREST);
        }

        var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        // Leaves the window where it is if either the monitor or the window rectangle cannot be
        // read.
        if (!NativeMethods.GetMonitorInfo(monitor, ref info) || !NativeMethods.GetWindowRect(hwnd, out var window)) return;

        // The margin is given in device-independent pixels but the work area is in physical
        // pixels; on failure 1:1 is assumed. At 144 DPI the 56 becomes 84 pixels.
        double scale = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpi, out _) == 0
            ? dpi / 96.0
            : 1;

        const double MarginDips = 56;
        var (left, top) = BarLayout.Position(
            new ScreenRect(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom),
            window.Right - window.Left,
            window.Bottom - window.Top,
            (int)(MarginDips * scale));

        // Skips SetWindowPos when nothing moved, since the size handlers call this repeatedly.
        if (left != window.Left || top != window.Top)
        {
            NativeMethods.SetWindowPos(hwnd, nint.Zero, left, top, 0, 0,
                NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();

    private void OnConfirmClick(object sender, RoutedEventArgs e) => ConfirmRequested?.Invoke();

    private void OnNoticeClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Captured and hidden first: the action may show a notice of its own.
        var action = _noticeAction;
        // The notice is hidden before the action runs, so a notice the action shows is not cleared
        // right after.
        HideNotice();
        action?.Invoke();
    }
}
