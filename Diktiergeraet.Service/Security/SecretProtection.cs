using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Diktiergeraet.Service.Security;

/// <summary>Verschlüsselt geheime Einträge, bevor sie auf die Festplatte kommen.</summary>
public interface ISecretProtector
{
    /// <summary>Ob der Schlüssel-Speicher des Systems hier zur Verfügung steht.</summary>
    bool CanProtect { get; }

    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] stored);
}

/// <summary>Verschlüsselt mit der Windows-Datenschutz-API (DPAPI) für das aktuelle Benutzerkonto.</summary>
/// <remarks>So kann nur dasselbe Benutzerkonto die Daten wieder lesen.</remarks>
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    /// <remarks>Zusätzliche, für diese Anwendung feste Entropie.</remarks>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Diktiergeraet.v1");

    /// <summary>
    /// DPAPI with CurrentUser scope: another account, or a copy on another machine, cannot decrypt
    /// the data.
    /// </summary>
    public bool CanProtect => true;

    public byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] stored) =>
        ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser);
}

/// <summary>Ohne Schlüssel-Speicher. Der Schlüssel darf dann nicht in der Datei stehen.</summary>
public sealed class PassThroughProtector : ISecretProtector
{
    /// <summary>
    /// Reports false so that KeyVault refuses to store anything and never writes a plaintext key.
    /// </summary>
    public bool CanProtect => false;

    public byte[] Protect(byte[] plain) => plain;

    public byte[] Unprotect(byte[] stored) => stored;
}
