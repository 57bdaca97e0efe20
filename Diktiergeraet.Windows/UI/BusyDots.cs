using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Diktiergeraet.Windows.UI;

/// <summary>
/// Three dots that pulse one after another while the client is busy. They are redrawn about every 60 ms while active.
/// When client area animations are turned off, they stand still.
/// </summary>
public sealed class BusyDots : FrameworkElement
{
    /// <summary>
    /// Redraws only; the dot sizes come from the stopwatch, not from counting ticks.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(60) }; // ~16 fps, smooth enough
    private readonly System.Diagnostics.Stopwatch _watch = new();

    public BusyDots()
    {
        _timer.Tick += (_, _) => InvalidateVisual();
    }

    public bool IsActive
    {
        get => _timer.IsEnabled;
        set
        {
            // The stopwatch restarts so each busy phase begins with the same pulse.
            if (value) { _watch.Restart(); _timer.Start(); }
            else _timer.Stop();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var accent = TryFindResource("Accent") as Brush ?? Brushes.SeaGreen;
        var animate = SystemParameters.ClientAreaAnimation;
        var spacing = ActualWidth / 3;
        // Four radians per second is a full pulse about every 1.6 s; each dot lags the one before
        // by 0.9 radians.
        var phase = _watch.Elapsed.TotalSeconds * 4;

        for (var i = 0; i < 3; i++)
        {
            // Without client area animations the dots keep one size; otherwise each follows a sine, a little behind the one before it.
            var wave = animate ? 0.5 + 0.5 * Math.Sin(phase - i * 0.9) : 0.6;

            // Radius runs from 1.6 to 3.6 and opacity from 0.45 to 1 as the wave goes from 0 to 1.
            var radius = 1.6 + 2 * wave;
            drawingContext.PushOpacity(0.45 + 0.55 * wave);
            drawingContext.DrawEllipse(accent, null, new Point(i * spacing + spacing / 2, ActualHeight / 2), radius, radius);
            drawingContext.Pop();
        }
    }
}
