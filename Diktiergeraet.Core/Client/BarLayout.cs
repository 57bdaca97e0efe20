namespace Diktiergeraet.Core.Client;

/// <summary>
/// Sizes of the dictation bar in device-independent pixels: two round buttons with the pill for
/// the waveform or the busy text between them.
/// </summary>
public sealed record BarMetrics(
    double Height,
    double HitBox,
    double CirclePadding,
    double GlyphScale,
    double PillWidth,
    double PillHeight,
    double Gap,
    double InnerPadding,
    double TimerWidth,
    double TimerFontSize,
    double TextFontSize)
{
    /// <summary>
    /// The buttons sit concentric with the rounded ends, so each end adds half of what the bar is
    /// taller than a button.
    /// </summary>
    public double Width => PillWidth + 2 * Gap + 2 * HitBox + (Height - HitBox);
}

/// <summary>Layout of the dictation bar: its sizes, its clock text and where it stands on screen.</summary>
public static class BarLayout
{
    private static readonly BarMetrics Compact = new(36, 28, 8, 1.0, 150, 28, 4, 14, 40, 12, 12);
    private static readonly BarMetrics Normal = new(44, 36, 10, 1.25, 200, 34, 6, 16, 46, 13, 13);

    public static BarMetrics For(BarSize size) => size == BarSize.Compact ? Compact : Normal;

    /// <summary>Minutes and seconds, such as "0:07" or "12:34"; minutes are not wrapped at an hour.</summary>
    public static string FormatElapsed(TimeSpan elapsed)
    {
        var seconds = Math.Max(0, (long)elapsed.TotalSeconds);
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// Centred horizontally in the work area, with <paramref name="margin"/> pixels between the bar
    /// and the bottom of the work area; never above its top.
    /// </summary>
    public static (int Left, int Top) Position(ScreenRect work, int width, int height, int margin) =>
        (work.Left + (work.Width - width) / 2, Math.Max(work.Top, work.Bottom - margin - height));
}
