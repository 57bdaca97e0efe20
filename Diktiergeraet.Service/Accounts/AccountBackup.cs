using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Handsicherung der Kontodatenbank:
/// `Diktiergeraet.Service --backup &lt;Datei&gt;`.
/// </summary>
/// <remarks>
/// Die Sicherung läuft über SQLites Sicherungs-Schnittstelle, nie als Kopie der
/// geöffneten Datei.
/// </remarks>
public static class AccountBackup
{
    public const string Argument = "--backup";

    /// <summary>Gibt die Prozessergebnisnummer zurück: 0 gesichert, 1 fehlgeschlagen, 2 Aufruf falsch.</summary>
    public static int Run(string dataDirectory, string? target, TextWriter output)
    {
        var source = Path.Combine(dataDirectory, AccountDatabase.FileName);
        // Code 2 means bad usage or a missing source, as opposed to 1 for a failed backup.
        if (string.IsNullOrWhiteSpace(target))
        {
            output.WriteLine("Aufruf: Diktiergeraet.Service --backup <Zieldatei>");
            return 2;
        }
        if (!File.Exists(source))
        {
            output.WriteLine("Keine Kontodatenbank vorhanden (Einzelplatzbetrieb oder noch nie im Serverbetrieb gestartet).");
            return 2;
        }

        // An existing target is refused, never overwritten. The check and the later create are not
        // atomic.
        target = Path.GetFullPath(target);
        if (File.Exists(target))
        {
            output.WriteLine("Die Zieldatei gibt es schon. Es wird nichts überschrieben.");
            return 2;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // The source is opened read-write, not read-only, since a WAL database may need write
            // access to be read consistently.
            using (var src = Open(source, SqliteOpenMode.ReadWrite))
            using (var dst = Open(target, SqliteOpenMode.ReadWriteCreate))
            {
                // Die Sicherung enthält Kontodaten: nur der Eigentümer darf sie lesen.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // Permissions are tightened before data is written, so the file never holds
                // account data while readable by others.
                src.BackupDatabase(dst);
                // Die Sicherung soll als einzelne Datei ohne WAL-Begleitdateien vorliegen.
                using var mode = dst.CreateCommand();
                // Switching journal mode folds any WAL content into the main file, leaving the
                // backup as one self-contained file.
                mode.CommandText = "PRAGMA journal_mode=DELETE;";
                mode.ExecuteScalar();
            }

            // Die fertige Sicherung wird schreibgeschützt neu geöffnet und geprüft.
            using var probe = Open(target, SqliteOpenMode.ReadOnly);
            using var check = probe.CreateCommand();
            check.CommandText = "PRAGMA integrity_check;";
            // integrity_check returns the single row "ok" only when clean; anything else,
            // including null, counts as failure.
            if (check.ExecuteScalar() as string != "ok")
            {
                output.WriteLine("Die Sicherung hat die Prüfung nicht bestanden.");
                return 1;
            }

            output.WriteLine($"Gesichert und geprüft: {new FileInfo(target).Length} Bytes.");
            return 0;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Only the exception type is printed, so no paths or data from the message reach the
            // output.
            output.WriteLine("Sicherung fehlgeschlagen: " + ex.GetType().Name + ".");
            return 1;
        }

        static SqliteConnection Open(string path, SqliteOpenMode mode)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = mode,
                Pooling = false,
            }.ToString());
            connection.Open();
            // Bei einer gesperrten Datenbank bis zu fünf Sekunden warten, statt sofort
            // abzubrechen.
            using var execution = connection.CreateCommand();
            execution.CommandText = "PRAGMA busy_timeout=5000;";
            execution.ExecuteNonQuery();
            return connection;
        }
    }
}
