using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;
using Diktiergeraet.Windows.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Diktiergeraet.Windows.UI;

/// <summary>
/// The always-visible access surface for the quick-access flow: a small round icon carrying a glyph for
/// the current state, which starts a dictation on a left-click, offers the menu on a right-click, and can
/// be dragged to a spot that is remembered per monitor layout.
/// </summary>
/// <remarks>
/// <para>
/// Every state is told by both a colour and a glyph, so it holds for colour-blind users.
/// </para>
/// <para>
/// The window never takes focus: posting the transcript into the page must not displace the caret.
/// </para>
/// </remarks>
public partial class FloatingIconWindow : Window
{
    // Beyond a small dead zone the gesture is a drag and not a tap. A drag must never also start a
    // dictation, no matter how long the press was held.
    private const double DragThresholdDip = 4;

    // The resting position is relative to the monitor outside of any taskbar, so the icon does not sit
    // under the tray on a machine that leaves it visible.
    private const double EdgeMarginDip = 16;

    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    private const uint MoveFlags = NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE;

    private readonly Func<string> _loadPositions;
    private readonly Action<string> _savePositions;
    private QuickAccessState? _state;

    // The cursor is read in screen pixels throughout. Across monitors of different DPIs, dip
    // coordinates and SetWindowPos's screen pixels are not the same space.
    private bool _pressed;
    private bool _dragging;
    private NativeMethods.POINT _pressCursor;
    private NativeMethods.RECT _pressRect;

    private static readonly Geometry Microphone = Parse(
        "M 9,6 A 3,3 0 0 1 15,6 V 11 A 3,3 0 0 1 9,11 Z M 5.5,11 A 6.5,6.5 0 0 0 18.5,11 M 12,17.5 V 20.5 M 8.5,20.5 H 15.5");
    private static readonly Geometry MicrophoneOff = Parse(
        "M 9,6 A 3,3 0 0 1 15,6 V 11 A 3,3 0 0 1 9,11 Z M 5.5,11 A 6.5,6.5 0 0 0 18.5,11 M 12,17.5 V 20.5 M 8.5,20.5 H 15.5 M 4,3.5 L 20,20.5");
    // Used when the window under the cursor is not a text field.
    private static readonly Geometry NoField = Parse("M 6,7 H 3 V 17 H 6 M 18,7 H 21 V 17 H 18 M 8.5,17 L 15.5,7");
    private static readonly Geometry RecordDot = Parse(
        "M 6,12 A 6,6 0 1 1 18,12 A 6,6 0 1 1 6,12 Z");
    private static readonly Geometry LockShackle = Parse("M 8.5,11 V 8 A 3.5,3.5 0 0 1 15.5,8 V 11");
    private static readonly Geometry LockBody = Parse("M 6,11 H 18 V 20 H 6 Z");
    private static readonly Geometry BusyDots = Parse(
        "M 4.2,12 A 1.8,1.8 0 1 1 7.8,12 A 1.8,1.8 0 1 1 4.2,12 Z M 10.2,12 A 1.8,1.8 0 1 1 13.8,12 A 1.8,1.8 0 1 1 10.2,12 Z M 16.2,12 A 1.8,1.8 0 1 1 19.8,12 A 1.8,1.8 0 1 1 16.2,12 Z");
    private static readonly Geometry WarningFrame = Parse("M 12,4 L 21,20 H 3 Z M 12,10 V 14.5");
    private static readonly Geometry WarningDot = Parse(
        "M 10.9,17.3 A 1.1,1.1 0 1 1 13.1,17.3 A 1.1,1.1 0 1 1 10.9,17.3 Z");

    public FloatingIconWindow(Func<string> loadPositions, Action<string> savePositions)
    {
        _loadPositions = loadPositions;
        _savePositions = savePositions;

        InitializeComponent();
        SetState(QuickAccessState.Aus);
    }

    /// <summary>A left-click on the icon that was not a drag.</summary>
    public event Action? Clicked;

    /// <summary>A right-click on the icon, meaning open the pop-up menu there.</summary>
    public event Action? MenuRequested;

    /// <summary>
    /// Frozen geometries can be shared by every window and thread and need no change tracking.
    /// </summary>
    private static Geometry Parse(string data)
    {
        var geometry = Geometry.Parse(data);
        geometry.Freeze();
        return geometry;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;

        // No taskbar button and no alt-tab entry, and no window activation on a click, which would pull
        // focus out of the very field the dictation is to land in.
        var style = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE,
            style | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE);

        // A mouse activation over the icon is swallowed rather than left for the default handling to
        // activate on, on top of the extended style above.
        HwndSource.FromHwnd(handle).AddHook(WndProc);
    }

    private static nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == NativeMethods.WM_MOUSEACTIVATE)
        {
            handled = true;
            return NativeMethods.MA_NOACTIVATE;
        }

        // Other messages are left unhandled so WPF's own processing still runs.
        return 0;
    }

    public void SetState(QuickAccessState state)
    {
        // Repeating the same state returns early, which keeps a running pulse from restarting and
        // flickering.
        if (_state == state)
        {
            return;
        }

        _state = state;
        var text = QuickAccess.Text(state);
        Root.ToolTip = text;
        AutomationProperties.SetName(this, "Soter: " + text);

        var (line, solid, brush) = state switch
        {
            QuickAccessState.Aus => (MicrophoneOff, null as Geometry, "BarMuted"),
            QuickAccessState.KeinTextfeld => (NoField, null as Geometry, "BarMuted"),
            QuickAccessState.Bereit => (Microphone, null as Geometry, "Accent"),
            QuickAccessState.Aufnahme => (null as Geometry, RecordDot, "Danger"),
            QuickAccessState.Eingerastet => (LockShackle, LockBody, "Danger"),
            QuickAccessState.Verarbeitung => (null as Geometry, BusyDots, "Accent"),
            QuickAccessState.Fehler => (WarningFrame, WarningDot, "Warning"),
            _ => throw new ArgumentOutOfRangeException(nameof(state)),
        };

        GlyphLine.Data = line;
        // A resource reference rather than a fixed brush lets the glyph follow a theme change
        // while the state stays the same.
        GlyphLine.SetResourceReference(Shape.StrokeProperty, brush);
        GlyphSolid.Data = solid;
        GlyphSolid.SetResourceReference(Shape.FillProperty, brush);

        var pulsing = state is QuickAccessState.Aufnahme or QuickAccessState.Eingerastet;
        // Clearing the animation first is needed before Opacity can be set; while an animation
        // holds the property, a plain local value would not show.
        Ring.BeginAnimation(OpacityProperty, null);
        Ring.Opacity = 1;
        Ring.Visibility = pulsing ? Visibility.Visible : Visibility.Collapsed;

        if (pulsing && SystemParameters.ClientAreaAnimation)
        {
            // The platform's client-area animation switch gates the pulse; without it the caption and
            // the glyph carry the state rather than movement.
            Ring.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(0.9))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    /// <summary>Shows the icon without taking focus and puts it at its remembered, otherwise default, spot.</summary>
    public void ShowIcon()
    {
        new WindowInteropHelper(this).EnsureHandle();
        Place();
        Show();

        // Placed again after the first layout pass, once the window's size is final.
        Dispatcher.BeginInvoke(new Action(Place), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Repositions onto a visible monitor, against the virtual desktop rather than the primary only.</summary>
    public void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // A press in progress blocks repositioning, so a display-change or deferred Place call
        // cannot yank the icon out from under the cursor mid-drag; before the handle exists or if
        // the rect cannot be read, nothing moves.
        if (handle == nint.Zero || _pressed || !NativeMethods.GetWindowRect(handle, out var rect))
        {
            return;
        }

        var monitors = NativeMethods.Monitors();
        if (monitors.Count == 0)
        {
            return;
        }

        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        var workAreas = monitors.Select(monitor => ToScreenRect(monitor.rcWork)).ToList();

        // A stored spot is looked up under the current arrangement of whole monitor rectangles, so
        // a position saved with a second screen attached is not reused when that screen is gone.
        if (!FloatingIconPlacement.TryGet(_loadPositions(), LayoutKey(monitors), out var x, out var y))
        {
            // The point (0,0) always lies on the primary monitor, so this picks the primary as the
            // default home rather than whichever monitor happens to be listed first.
            var monitor = NativeMethods.MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY);
            var info = new NativeMethods.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            var work = NativeMethods.GetMonitorInfo(monitor, ref info) ? ToScreenRect(info.rcWork) : workAreas[0];

            // The margin is scaled by that monitor's own DPI, since SetWindowPos works in screen
            // pixels: at 144 DPI the 16 dip margin becomes (int)(16 × 1.5) = 24 pixels. If the DPI
            // query fails, a scale of 1.0 is used.
            var dpi = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 ? dpiX / 96.0 : 1.0;
            (x, y) = FloatingIconPlacement.DefaultPosition(work, width, height, (int)(EdgeMarginDip * dpi));
        }

        (x, y) = FloatingIconPlacement.EnsureVisible(x, y, width, height, workAreas);

        // Skipping an unchanged position avoids a redundant native move on every call.
        if (x != rect.Left || y != rect.Top)
        {
            NativeMethods.SetWindowPos(handle, 0, x, y, 0, 0, MoveFlags);
        }
    }

    private static string LayoutKey(List<NativeMethods.MONITORINFO> monitors)
        => FloatingIconPlacement.LayoutKey(monitors.Select(monitor => ToScreenRect(monitor.rcMonitor)));

    private static ScreenRect ToScreenRect(NativeMethods.RECT rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    private void OnPress(object sender, MouseButtonEventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // If either native read fails, the press is not armed at all, so the release that follows
        // does not invoke Clicked either.
        if (!NativeMethods.GetCursorPos(out _pressCursor) || !NativeMethods.GetWindowRect(handle, out _pressRect))
        {
            return;
        }

        _pressed = true;
        _dragging = false;
        // Capture keeps move and release events arriving once the cursor leaves the 36 dip grid,
        // which happens on almost any drag.
        Root.CaptureMouse();
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_pressed || !NativeMethods.GetCursorPos(out var cursor))
        {
            return;
        }

        // Offsets are measured from the cursor at press time, not from the previous move, so
        // rounding or dropped move messages never accumulate into drift.
        var dx = cursor.X - _pressCursor.X;
        var dy = cursor.Y - _pressCursor.Y;

        if (!_dragging)
        {
            // The threshold is in this window's dips and turned into pixels here, since a DIP-space
            // distance is smaller than a screen-pixel one on a scaled display.
            var threshold = DragThresholdDip * VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Both axes must stay under the threshold for the press to remain a tap; crossing it
            // on either axis turns it into a drag for the rest of the gesture, even if the cursor
            // comes back.
            if (Math.Abs(dx) < threshold && Math.Abs(dy) < threshold)
            {
                return;
            }

            _dragging = true;
        }

        FollowCursor(cursor);
    }

    /// <summary>
    /// Moves the window so it stays where the cursor grabbed it, in screen pixels throughout, which is
    /// what holds across monitors of different DPIs.
    /// </summary>
    private void FollowCursor(NativeMethods.POINT cursor)
    {
        var handle = new WindowInteropHelper(this).Handle;
        NativeMethods.SetWindowPos(handle, 0,
            _pressRect.Left + (cursor.X - _pressCursor.X),
            _pressRect.Top + (cursor.Y - _pressCursor.Y),
            0, 0,
            MoveFlags);
    }

    private void OnRelease(object sender, MouseButtonEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }

        var wasDragging = _dragging;

        // The release is where the final cursor position is known, so the window is last moved here
        // rather than trusting the last mouse-move message.
        if (wasDragging && NativeMethods.GetCursorPos(out var cursor))
        {
            FollowCursor(cursor);
        }

        // The flags are cleared before capture is released, because releasing raises
        // LostMouseCapture; with _pressed already false that handler returns early and does not
        // settle a second time.
        _pressed = false;
        _dragging = false;
        Root.ReleaseMouseCapture();
        e.Handled = true;

        if (wasDragging)
        {
            SettleAfterDrag();
            return;
        }

        Clicked?.Invoke();
    }

    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        // The right button is marked handled even mid-drag, but the menu is only offered when no
        // left press is in progress.
        e.Handled = true;
        if (!_pressed)
        {
            MenuRequested?.Invoke();
        }
    }

    /// <summary>
    /// Capture taken away by the system or another window ends the gesture without a click, so an
    /// interrupted tap never starts a dictation; an interrupted drag is still settled and saved.
    /// </summary>
    private void OnCaptureLost(object sender, MouseEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }

        var wasDragging = _dragging;
        _pressed = false;
        _dragging = false;

        if (wasDragging)
        {
            SettleAfterDrag();
        }
    }

    /// <summary>
    /// Re-settles a dropped icon onto the nearest monitor that is still there and remembers the
    /// position, so the icon is never stranded off screen and a movement survives a restart.
    /// </summary>
    private void SettleAfterDrag()
    {
        var handle = new WindowInteropHelper(this).Handle;
        var monitors = NativeMethods.Monitors();
        if (monitors.Count == 0 || !NativeMethods.GetWindowRect(handle, out var rect))
        {
            return;
        }

        var workAreas = monitors.Select(monitor => ToScreenRect(monitor.rcWork)).ToList();
        var (x, y) = FloatingIconPlacement.EnsureVisible(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, workAreas);

        if (x != rect.Left || y != rect.Top)
        {
            NativeMethods.SetWindowPos(handle, 0, x, y, 0, 0, MoveFlags);
        }

        // The stored positions are reloaded just before writing, and only the entry for the
        // current layout is replaced, so spots remembered for other layouts are kept.
        _savePositions(FloatingIconPlacement.With(_loadPositions(), LayoutKey(monitors), x, y));
    }
}
