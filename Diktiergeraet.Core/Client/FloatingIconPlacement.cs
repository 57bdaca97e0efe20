using System.Globalization;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// Where the floating icon rests, remembered per monitor layout in one settings string:
/// <c>layout=x,y</c> entries joined by ';', the layout being the monitor rectangles.
/// </summary>
public static class FloatingIconPlacement
{
    public const int MaxLayouts = 8;

    /// <summary>Well-formed entries only, one per layout, the newest <see cref="MaxLayouts"/>.</summary>
    public static string Sanitize(string? positions) =>
        string.Join(';', Parse(positions).TakeLast(MaxLayouts).Select(e => $"{e.Layout}={e.X},{e.Y}"));

    public static bool TryGet(string? positions, string layoutKey, out int x, out int y)
    {
        var entry = Parse(positions).LastOrDefault(e => e.Layout == layoutKey);
        (x, y) = (entry.X, entry.Y);
        return entry.Layout is not null;
    }

    /// <summary>The positions with this layout's spot replaced; the other layouts stay.</summary>
    public static string With(string? positions, string layoutKey, int x, int y) =>
        Sanitize($"{positions};{layoutKey}={x},{y}");

    /// <summary>The monitor rectangles in a fixed order, so the same arrangement gives the same key.</summary>
    public static string LayoutKey(IEnumerable<ScreenRect> monitors) =>
        string.Join('|', monitors.OrderBy(m => m.Left).ThenBy(m => m.Top)
            .Select(m => string.Create(CultureInfo.InvariantCulture, $"{m.Left},{m.Top},{m.Right},{m.Bottom}")));

    /// <summary>The home spot: the bottom right corner of the work area, inset by the margin.</summary>
    public static (int X, int Y) DefaultPosition(ScreenRect work, int width, int height, int margin) =>
        (work.Right - margin - width, work.Bottom - margin - height);

    /// <summary>Moves the window fully onto the work area nearest to its centre.</summary>
    public static (int X, int Y) EnsureVisible(int x, int y, int width, int height, IReadOnlyList<ScreenRect> workAreas)
    {
        if (workAreas.Count == 0) return (x, y);
        var (cx, cy) = (x + width / 2, y + height / 2);
        var area = workAreas.MinBy(a => Distance(cx, a.Left, a.Right) + Distance(cy, a.Top, a.Bottom));
        return (Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - width)),
            Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - height)));
    }

    private static long Distance(int value, int low, int high) => value < low ? low - value : value >= high ? value - high + 1 : 0;

    private static List<(string Layout, int X, int Y)> Parse(string? positions)
    {
        var entries = new List<(string Layout, int X, int Y)>();
        foreach (var raw in (positions ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = raw.Split('=');
            var point = parts.Length == 2 ? parts[1].Split(',') : [];
            if (parts[0].Length == 0 || point.Length != 2
                || !int.TryParse(point[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x)
                || !int.TryParse(point[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var y))
                continue;
            // A later entry for the same layout replaces the earlier one and moves to the end.
            entries.RemoveAll(e => e.Layout == parts[0]);
            entries.Add((parts[0], x, y));
        }
        return entries;
    }
}
