using System.Security.Cryptography;
using System.Text;

namespace Diktiergeraet.Service.Security;

/// <summary>Das Kennwort, mit dem sich der lokale Anzeiger anmeldet. Es liegt im Datenverzeichnis des Dienstes; im Speicher wird nur sein Fingerabdruck gehalten.</summary>
public sealed class LocalClientToken
{
    public const string FileName = "local-client.token";
    private readonly byte[] _hash;

    public LocalClientToken(ServiceSettings settings)
    {
        var path = Path.Combine(settings.DataDirectory, FileName);
        // A file with fewer than 32 characters after trimming, or a missing file, is replaced by a
        // new random token; the viewer must read the new file.
        var existing = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        if (existing.Length < 32)
        {
            existing = Tokens.NewToken();
            SecureFile.WriteAllBytes(path, Encoding.ASCII.GetBytes(existing));
        }
        // Only the hash is kept; comparison hashes the candidate, so inputs of different length
        // still compare in fixed time.
        _hash = SHA256.HashData(Encoding.UTF8.GetBytes(existing));
    }

    public bool Matches(string candidate)
    {
        return CryptographicOperations.FixedTimeEquals(_hash, SHA256.HashData(Encoding.UTF8.GetBytes(candidate)));
    }
}
