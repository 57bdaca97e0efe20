namespace Diktiergeraet.Contracts;

using System.Text.Json.Serialization;

/// <summary>Response to starting a device pairing: pairing code with
/// expiry, certificate fingerprint and the server addresses.</summary>
public sealed record PairingStartResponse(
    [property: JsonPropertyName("pairing_code")] string PairingCode,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("cert_sha256")] string CertSha256,
    [property: JsonPropertyName("server_urls")] IReadOnlyList<string> ServerUrls,
    [property: JsonPropertyName("pairing_uri")] string PairingUri);
