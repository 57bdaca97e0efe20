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
        // The temporary file is created anew with owner-only rights, so it is never readable by
        // others, not even before its content is written.
        File.Delete(temp);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, options))
            stream.Write(content);
        // The replacement through a temporary file means readers see either the old content or the
        // new, never a half-written file.
        File.Move(temp, path, overwrite: true);
    }
}
