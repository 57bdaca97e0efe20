namespace Diktiergeraet.Service.Security;

/// <summary>Schreibt eine Datei so, dass ein Nachbarkonto sie nicht lesen kann.</summary>
internal static class SecureFile
{
    /// <summary>Schreibt die Datei über eine Zwischendatei. Unter Linux darf nur der Besitzer sie lesen und schreiben.</summary>
    public static void WriteAllBytes(string path, byte[] content)
    {
        // The path must contain a directory part; the null-forgiving operator assumes this.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, content);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // The replacement through a temporary file means readers see either the old content or the
        // new, never a half-written file.
        File.Move(temp, path, overwrite: true);
    }
}
