namespace Diktiergeraet.Core.Client;

/// <summary>The user's persistent compatibility list (spec §15), stored as a pipe-separated process-name string.</summary>
public static class CompatibleApps
{
    public const int MaxEntries = 20;
    public const int MaxNameLength = 80;
    private const char Separator = '|';

    /// <summary>Trim, lower-case one entry. Empty, overlong, control-character or terminal names normalise to "".</summary>
    public static string NormalizeName(string? processName)
    {
        // Null becomes "" before trimming, so callers may pass a missing process name; case is
        // folded so "Code" and "code" are one entry.
        var name = (processName ?? "").Trim().ToLowerInvariant();
        // A name containing the separator would split into two entries on the next parse, so it is
        // rejected rather than stored.
        if (name.Length > MaxNameLength || name.Length == 0 || name.Contains(Separator) || name.Any(char.IsControl))
            return "";
        return SourceAppHints.IsTerminal(name) ? "" : name; // terminals are never allowed (§22)
    }

    /// <summary>Entries, normalised, distinct, capped — the list as written on disk is always this clean.</summary>
    public static IReadOnlyList<string> Parse(string? list)
    {
        var names = new List<string>();
        foreach (var raw in (list ?? "").Split(Separator, StringSplitOptions.RemoveEmptyEntries))
        {
            var name = NormalizeName(raw);
            // Duplicates and anything past MaxEntries are dropped in input order, so the first 20
            // distinct valid names win.
            if (name.Length > 0 && !names.Contains(name) && names.Count < MaxEntries)
                names.Add(name);
        }
        return names;
    }

    public static string Sanitize(string? list) => string.Join(Separator, Parse(list));

    public static bool Contains(string? list, string? processName)
    {
        var name = NormalizeName(processName);
        return name.Length > 0 && Parse(list).Contains(name);
    }

    public static string Add(string? list, string? processName)
    {
        var name = NormalizeName(processName);
        // Appending then sanitising means adding an existing name or adding to a full list leaves
        // the list unchanged.
        return Sanitize(name.Length == 0 ? list : $"{list}{Separator}{name}");
    }

    public static string Remove(string? list, string? processName)
    {
        var name = NormalizeName(processName);
        // An unusable name normalises to "", which matches no entry, so the list comes back only
        // sanitised.
        return string.Join(Separator, Parse(list).Where(entry => entry != name));
    }
}
