using System.Security.Cryptography;
using System.Text;

namespace Diktiergeraet.Service.Security;

/// <summary>Die einzige Stelle, an der der OpenAI-Schlüssel gehandhabt wird.</summary>
/// <remarks>Der Schlüssel lebt im Speicher und in einer geschützt abgelegten Datei.</remarks>
public sealed class KeyVault
{
    private readonly ServiceSettings _settings;
    private readonly ISecretProtector _protector;
    private readonly string _path;
    private readonly Lock _gate = new();
    private string? _cached;
    private bool _loaded;

    public KeyVault(ServiceSettings settings, ISecretProtector protector)
    {
        _settings = settings;
        _protector = protector;
        _path = Path.Combine(settings.DataDirectory, "openai-key.bin");
    }

    /// <summary>Ob ein Schlüssel hinterlegt werden kann.</summary>
    public bool CanStore => _protector.CanProtect;

    /// <summary>Der aktuelle Schlüssel, oder null, wenn keiner hinterlegt ist.</summary>
    public string? GetKey()
    {
        // A key from the environment takes precedence over the stored one and is never cached or
        // written.
        if (_settings.OpenAiApiKeyFromEnvironment is { Length: > 0 } fromEnvironment)
            return fromEnvironment;

        lock (_gate)
        {
            // The file is read once; after that, Store and Delete keep the cache in sync under the
            // same lock.
            if (!_loaded)
            {
                _cached = ReadStored();
                _loaded = true;
            }
            return _cached;
        }
    }

    /// <summary>Gibt an, ob ein Schlüssel vorhanden ist.</summary>
    public bool IsConfigured => GetKey() is not null;

    /// <summary>Prüft grob, ob etwas wie ein OpenAI-Schlüssel aussieht.</summary>
    public static bool LooksLikeApiKey(string value)
    {
        // Leerzeichen und Steuerzeichen ließen die Anfrage später scheitern, und der Fehler träfe auf den gesamten Aufruf.
        return value.Length is >= 20 and <= 400 && value.All(c => c > ' ' && c < 127);
    }

    /// <summary>Hinterlegt den im Portal eingetragenen Schlüssel.</summary>
    public void Store(string apiKey)
    {
        if (!_protector.CanProtect)
            throw new InvalidOperationException("Auf diesem System kann der Schlüssel nicht verschlüsselt gespeichert werden.");

        // Die Klartext-Bytes werden danach überschrieben.
        var plain = Encoding.UTF8.GetBytes(apiKey);
        try
        {
            lock (_gate)
            {
                SecureFile.WriteAllBytes(_path, _protector.Protect(plain));
                _cached = apiKey;
                _loaded = true;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Löscht den hinterlegten Schlüssel.</summary>
    public void Delete()
    {
        lock (_gate)
        {
            File.Delete(_path);
            _cached = null;
            // Marked as loaded so that the deleted key is not read again from disk.
            _loaded = true;
        }
    }

    private string? ReadStored()
    {
        // Without protection a file is never read, because its content would be plaintext.
        if (!_protector.CanProtect || !File.Exists(_path)) return null;
        try
        {
            var plain = _protector.Unprotect(File.ReadAllBytes(_path));
            var key = Encoding.UTF8.GetString(plain);
            CryptographicOperations.ZeroMemory(plain);
            // An empty decrypted value counts as no key.
            return key.Length > 0 ? key : null;
        }
        catch (CryptographicException)
        {
            // Unlesbar geworden; der Schlüssel kann neu hinterlegt werden.
            return null;
        }
    }
}
