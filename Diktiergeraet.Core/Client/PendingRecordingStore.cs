using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// Local storage for dictation that is held until its transcription can arrive (ADR 0003). The public
/// ttp API has no client-submitted identifier and no idempotency handling for audio, so every attempt
/// after the first bills the caller again — never to be resubmitted on startup and never on a guess.
/// </summary>
/// <remarks>
/// One recording is three files sharing a client-chosen identifier:
/// <list type="bullet">
/// <item><c>{id}.meta</c> — DPAPI-protected JSON metadata ending in an atomic rename. Its presence with
/// a matching audio file is the commit marker; a meta without audio is a partial write.</item>
/// <item><c>{id}.pcm</c> — the raw 16 kHz audio, DPAPI-protected; deleted only once <c>text</c> exists.</item>
/// <item><c>{id}.txt</c> — the finished transcript, DPAPI-protected; the elapsed-time limit of a
/// session-bound attempt is unknown, so a completed result is preserved rather than discarded.</item>
/// </list>
/// The store stays out of the model dictionary and out of the statistics sidecar (their integrity
/// checks treat a foreign file as corruption).
/// </remarks>
public sealed class PendingRecordingStore
{
    public const string DirectoryName = "ausstehend";

    private const string MetaExtension = ".meta";
    private const string AudioExtension = ".pcm";
    private const string TextExtension = ".txt";

    private readonly Lock _files = new();
    private string _directory;
    private Func<byte[], byte[]> _protect;
    private Func<byte[], byte[]> _unprotect;

    /// <param name="directory">Full path of the protected storage directory.</param>
    /// <param name="protect">DPAPI protection of a whole file, bound to the entropy of the calling user.</param>
    /// <param name="unprotect">Matching unprotection.</param>
    public PendingRecordingStore(string directory, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _directory = directory;
        _protect = protect;
        _unprotect = unprotect;
    }

    /// <summary>
    /// Writes a new recording before any network access is attempted, so an identifier that cannot be
    /// spent is never sent under a second name. Returns <see langword="false"/> when the store is not
    /// writable; the caller then keeps the recording in memory or reports that it could not be kept.
    /// </summary>
    public bool TrySave(PendingMeta meta, byte[] pcm)
    {
        if (!IsValidId(meta.ClientSessionId))
        {
            return false;
        }
        lock (_files)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // Audio is written before the meta, so a meta on disk always has its audio beside
                // it; a crash between the two leaves only an audio file, which no meta refers to.
                WriteProtected(AudioPath(meta.ClientSessionId), pcm);
                WriteMeta(meta);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or NotSupportedException)
            {
                // Clears whatever part of the three files and their temporaries got written, so a
                // failed save leaves no half recording behind.
                Delete(meta.ClientSessionId);
                return false;
            }
        }
    }

    /// <summary>Rewrites the metadata (new attempt number or a changed override). False if the file is gone.</summary>
    public bool TryUpdate(PendingMeta meta)
    {
        lock (_files)
        {
            try
            {
                // A finished recording has no audio left, so its transcript stands in as proof
                // that the recording still exists.
                if (!IsValidId(meta.ClientSessionId)
                    || !File.Exists(meta.Done ? TextPath(meta.ClientSessionId) : AudioPath(meta.ClientSessionId)))
                {
                    return false;
                }
                WriteMeta(meta);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or NotSupportedException)
            {
                return false;
            }
        }
    }

    /// <summary>Unprotected audio from disk, or <see langword="null"/> when the file or key cannot be read.</summary>
    public byte[]? LoadPcm(PendingMeta meta)
    {
        byte[]? plain = null;
        try
        {
            if (!IsValidId(meta.ClientSessionId))
            {
                return null;
            }
            plain = _unprotect(File.ReadAllBytes(AudioPath(meta.ClientSessionId)));
            // Length and hash must both match the meta; a file altered or truncated since saving
            // is treated as unreadable rather than returned.
            if (plain.Length == meta.PcmBytes && Fingerprint(plain) == meta.PcmSha256)
            {
                return plain;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or NotSupportedException)
        {
        }
        // Plaintext audio that failed the check is wiped before returning, so unverified audio
        // never stays in memory longer than needed.
        if (plain is not null)
        {
            Array.Clear(plain);
        }
        return null;
    }

    /// <summary>
    /// Records a finished transcript under the unchanged identifier and deletes the audio only after
    /// the transcript is durable. Returns the updated meta, or <see langword="null"/> when it could not
    /// be saved — the caller keeps the audio until then.
    /// </summary>
    public PendingMeta? TryFinish(PendingMeta meta, string text)
    {
        var id = meta.ClientSessionId;
        if (!IsValidId(id))
        {
            return null;
        }
        // The identifier is stored as the first line of the transcript, so a text file renamed or
        // copied under another identifier is rejected on reading.
        var bytes = Encoding.UTF8.GetBytes(id + "\n" + text);
        lock (_files)
        {
            try
            {
                WriteProtected(TextPath(id), bytes);
                // Sign-in is no longer needed once the transcript is kept, so the flag is cleared
                // together with marking it done.
                var updated = meta with {Done = true, NeedsSignIn = false};
                WriteMeta(updated);
                // Audio goes only after both the transcript and the updated meta are written; a
                // failure before this point keeps the audio.
                TryDelete(AudioPath(id));
                return updated;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or NotSupportedException)
            {
                // Removes a transcript that was written before a later step failed, so no text
                // exists while the meta still says not done.
                TryDelete(TextPath(id));
                TryDelete(TextPath(id) + ".tmp");
                return null;
            }
            finally
            {
                // The plaintext transcript bytes are wiped whether or not the write succeeded.
                Array.Clear(bytes);
            }
        }
    }

    /// <summary>The saved transcript, or <see langword="null"/> when it cannot be read.</summary>
    public string? LoadText(PendingMeta meta)
    {
        byte[]? plain = null;
        try
        {
            if (!IsValidId(meta.ClientSessionId) || !meta.Done)
            {
                return null;
            }
            plain = _unprotect(File.ReadAllBytes(TextPath(meta.ClientSessionId)));
            var text = Encoding.UTF8.GetString(plain);
            // The leading line guards against a transcript being shown under the wrong identifier.
            var prefix = meta.ClientSessionId + "\n";
            // A transcript that is empty after the identifier line is treated as unreadable, like
            // one with a wrong prefix.
            return text.StartsWith(prefix, StringComparison.Ordinal) && text.Length > prefix.Length
                ? text[prefix.Length..]
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            if (plain is not null)
            {
                Array.Clear(plain);
            }
        }
    }

    /// <summary>
    /// The committed recordings: every readable meta whose audio — or, once done, whose text — is
    /// still beside it. A meta without it is a partial write and is left out.
    /// </summary>
    public IReadOnlyList<PendingMeta> List()
    {
        lock (_files)
        {
            try
            {
                if (!Directory.Exists(_directory)) return [];
                return [.. Directory.GetFiles(_directory, "*" + MetaExtension)
                    .Select(path => ReadMeta(Path.GetFileNameWithoutExtension(path)))
                    .OfType<PendingMeta>()
                    .Where(meta => File.Exists(meta.Done ? TextPath(meta.ClientSessionId) : AudioPath(meta.ClientSessionId)))];
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    /// <summary>Removes a recording and anything else named with its identifier.</summary>
    public void Delete(string id)
    {
        if (!IsValidId(id))
        {
            return;
        }
        lock (_files)
        {
            // Temporaries are removed too, since an interrupted atomic write leaves a file with
            // the .tmp suffix.
            foreach (var path in new[] {MetaPath(id), AudioPath(id), TextPath(id)})
            {
                TryDelete(path);
                TryDelete(path + ".tmp");
            }
        }
    }

    /// <summary>Removes the whole directory (account data erasure). Unlike the statistics sidecar, the
    /// store is account bound and is not written under another token.</summary>
    public void DeleteAll()
    {
        lock (_files)
        {
            try
            {
                if (Directory.Exists(_directory))
                {
                    // Only files directly in the directory are deleted; the directory itself and
                    // any subdirectories stay.
                    foreach (var file in Directory.GetFiles(_directory))
                    {
                        TryDelete(file);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>SHA-256 of raw 16 kHz audio, used to notice a file that changed between save and read.</summary>
    public static string Fingerprint(byte[] pcm) => Convert.ToHexStringLower(SHA256.HashData(pcm));

    /// <summary>
    /// True for a file-name-safe identifier, so an identifier taken from another file's metadata (where
    /// only the hash proves origin) can never escape the directory.
    /// </summary>
    public static bool IsValidId(string id) =>
        id.Length is > 0 and <= 64 && id.All(static c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private string MetaPath(string id) => Path.Combine(_directory, id + MetaExtension);
    private string AudioPath(string id) => Path.Combine(_directory, id + AudioExtension);
    private string TextPath(string id) => Path.Combine(_directory, id + TextExtension);

    private PendingMeta? ReadMeta(string id)
    {
        byte[]? plain = null;
        try
        {
            if (!IsValidId(id))
            {
                return null;
            }
            plain = _unprotect(File.ReadAllBytes(MetaPath(id)));
            var meta = ContractJson.TryDeserialize<PendingMeta>(Encoding.UTF8.GetString(plain));
            // The identifier inside the meta must equal the file name, and a meta claiming zero or
            // negative audio length is rejected.
            return meta is not null && meta.ClientSessionId == id && meta.PcmBytes > 0 ? meta : null;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
        finally
        {
            if (plain is not null)
            {
                Array.Clear(plain);
            }
        }
    }

    private void WriteMeta(PendingMeta meta) =>
        WriteProtected(MetaPath(meta.ClientSessionId), Encoding.UTF8.GetBytes(ContractJson.Serialize(meta)));

    /// <summary>Writes a protected file to a companion and renames it into place, so a reader never sees half a write.</summary>
    private void WriteProtected(string path, byte[] plain)
    {
        // The temporary is in the same directory, so the move is a rename on the same volume and
        // replaces the target in one step.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, _protect(plain));
        // overwrite lets a rewrite of an existing meta replace it; without it, every update after
        // the first would throw.
        File.Move(temp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
