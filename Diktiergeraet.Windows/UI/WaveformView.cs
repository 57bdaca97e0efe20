using System;
using System.Windows;
using System.Windows.Media;

namespace Diktiergeraet.Windows.UI;

/// <summary>
/// A rolling bar graph of the recent levels. Each push adds one bar and the newest bar is on the right.
/// Bars are centered on the horizontal middle, and their heights follow the square root of the level.
/// </summary>
public sealed class WaveformView : FrameworkElement
{
    private const double BarWidth = 3;
    private const double Gap = 3;

    /// <summary>
    /// Index of the slot the next push writes, which is also the oldest value.
    /// </summary>
    private int _next;

    public void Reset()
    {
        Array.Clear(_levels);
        _next = 0;
        InvalidateVisual();
    }

    public void Push(double level)
    {
        // The square root lifts quiet speech: level 0.01 gives 0.24, level 0.17 and above fills
        // the full height. Negative levels count as 0.
        _levels[_next] = Math.Clamp(Math.Sqrt(Math.Max(level, 0)) * 2.4, 0, 1);
        _next = (_next + 1) % _levels.Length;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        var quiet = TryFindResource("WaveQuiet") as Brush ?? Brushes.Gray;
        var loud = TryFindResource("Accent") as Brush ?? Brushes.SeaGreen;

        // Only as many bars as fit, e.g. width 93 gives (93+3)/6 = 16, never more than the buffer
        // holds.
        var visible = Math.Min(_levels.Length, (int)((ActualWidth + Gap) / (BarWidth + Gap)));
        var center = ActualHeight / 2;
        for (var i = 0; i < visible; i++)
        {
            // Starts visible slots before _next so the newest value lands on the right; adding
            // 2×length keeps the index non-negative before the modulo.
            var level = _levels[(_next - visible + i + 2 * _levels.Length) % _levels.Length];
            // Never thinner than the bar width, so silence still draws a round dot.
            var height = Math.Max(BarWidth, level * ActualHeight);
            var bar = new Rect(i * (BarWidth + Gap), center - height / 2, BarWidth, height);
            context.DrawRoundedRectangle(level > 0.08 ? loud : quiet, null, bar, BarWidth / 2, BarWidth / 2);
        }
    }

    /// <summary>Ring buffer of the pushed levels, written at `_next`.</summary>
    private readonly double[] _levels = new double[96];
}
