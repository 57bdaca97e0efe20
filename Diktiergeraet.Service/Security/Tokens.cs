using System.Security.Cryptography;
using System.Text;

namespace Diktiergeraet.Service.Security;

/// <summary>Erzeugung und Fingerabdrücke von Kennwörtern.</summary>
/// <remarks>Im Speicher gehalten wird nur der Fingerabdruck. Beim Vergleich wird der Fingerabdruck der Gegenprobe gebildet, nie das Kennwort selbst verglichen.</remarks>
internal static class Tokens
{
    /// <summary>
    /// 32 random bytes give 43 Base64Url characters without padding, which passes the 32-character
    /// minimum.
    /// </summary>
    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// URL-safe alphabet without '=' padding, so the token fits in headers and file names without
    /// escaping.
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Sha256Hex(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
