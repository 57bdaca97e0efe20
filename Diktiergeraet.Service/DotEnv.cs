namespace Diktiergeraet.Service;

/// <summary>
/// Minimal .env loader.
/// </summary>
public static class DotEnv
{
    /// <summary>Which .env to load: the explicit DICTATION_ENV_FILE if set, else the first hit of
    /// the app directory, the data directory, or a walk up to the enclosing repository.</summary>
    public static string? FindFile(string dataDirectory)
    {
        // An explicit path wins outright: if it names a missing file, no other location is tried
        // and null comes back.
        var explicitFile = Environment.GetEnvironmentVariable("DICTATION_ENV_FILE");
        if (!string.IsNullOrEmpty(explicitFile))
        {
            return File.Exists(explicitFile) ? explicitFile : null;
        }
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, ".env"),
            Path.Combine(dataDirectory, ".env"),
        };
        // Repo convention is ONE .env at the repository root, not one per app. From a dev build the
        // app runs deep inside bin/, so walk up until the solution file beside it to find it.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // At most eight levels up, so a build outside any checkout stops at the filesystem root or
        // depth limit without finding the repository .env.
        for (var depth = 0; depth < 8 && directory is not null; depth++, directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "Diktiergeraet.slnx")))
            {
                candidates.Add(Path.Combine(directory.FullName, ".env"));
                break;
            }
        }
        // The first existing candidate wins, in order: app directory, data directory, repository
        // root.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Returns an empty dictionary for a null path; a later duplicate key overwrites an earlier
    /// one.
    /// </summary>
    public static Dictionary<string, string> Load(string? path)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (path is null)
        {
            return values;
        }
        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            if (line.StartsWith("export ", StringComparison.Ordinal))
            {
                line = line[7..].TrimStart();
            }
            var separator = line.IndexOf('=');
            // Lines without '=' or with an empty key ("=x") are skipped rather than rejected.
            if (separator <= 0)
            {
                continue;
            }
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            // Only one matching pair of outer quotes is stripped, with no escape handling, so
            // "a'b" keeps its inner quote.
            if (value.Length >= 2 && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
            {
                value = value[1..^1];
            }
            values[key] = value;
        }
        return values;
    }
}
