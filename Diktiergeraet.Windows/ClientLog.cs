using System.Globalization;
using System.IO;

namespace Diktiergeraet.Windows;

/// <summary>
/// A small local diagnostic log that outlasts a closed terminal window. The Client
/// already records failures in the audit log (<see cref="Core.RecorderAuditLog"/>), but
/// that carries only a code and a duration, and the terminal forwards just a level tag
/// and a message. A run made through Diktionsassistent therefore used to end with its
/// diagnostics still on screen, vanish when the window closed and leave nothing to look
/// at afterwards. FAILURE_ON_PC §4: the record stays on this PC and nothing leaves it.
/// </summary>
internal sealed class ClientLog
{
    /// <summary>What the file is called inside the data directory.</summary>
    public const string FileName = "client.log";

    /// <summary>
    /// Grown past this size, the log is moved aside and restarted, so it never becomes
    /// the problem that fills the user's disk. A shift rather than a delete, so the last
    /// run's record is still there to read.
    /// </summary>
    private const long MaxBytes = 256 * 1024;

    private readonly string _path;
    private readonly Lock _gate = new();

    public ClientLog(string dataDirectory) => _path = Path.Combine(dataDirectory, FileName);

    /// <summary>
    /// Appends one line. Never throws: a full or locked disk must not be what takes the
    /// terminal down, and the diagnostic is useful precisely when everything else fails.
    /// The caller never waits for it.
    /// </summary>
    public void Write(string message)
    {
        // The timestamp is built before taking the lock, so only the file work is serialised. The
        // invariant culture keeps the format fixed whatever the user's regional settings, and
        // collapsing line endings keeps each entry on exactly one line.
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + " " + message.ReplaceLineEndings(" ") + Environment.NewLine;
        // The size check, the move and the append run as one step for this instance, so two
        // threads cannot both rotate or write into a file that is being moved.
        using (_gate.EnterScope())
        {
            try
            {
                FileInfo file = new(_path);
                // Rotation happens only once the file is already over 262,144 bytes, so the live
                // file can overshoot by one line. Overwriting the old ".1" keeps at most two
                // files, roughly 512 KiB in total.
                if (file.Exists && file.Length > MaxBytes) File.Move(_path, _path + ".1", overwrite: true);
                // This creates the file when it is missing, so the first write after a move starts
                // a fresh log.
                File.AppendAllText(_path, line);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Records an unexpected failure by its location. The Terminal's diagnostics already
    /// carry the same three parts, so the file explains the run that left it behind.
    /// </summary>
    public void Error(string where, Exception exception) => Write(
        $"FEHLER {where}: {exception.GetType().Name} in "
        + $"{exception.TargetSite?.DeclaringType?.Name}.{exception.TargetSite?.Name}");
}
