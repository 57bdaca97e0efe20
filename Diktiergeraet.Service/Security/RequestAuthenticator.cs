using System.Security.Cryptography;

using Diktiergeraet.Contracts;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Diktiergeraet.Service.Security;

/// <summary>Entscheidet, wer eine Anfrage stellen darf.</summary>
/// <remarks>Drei Fallunterscheidungen: ein unbekannter Mensch versucht es (er sieht nichts), ein bekanntes Gerät meldet sich (signierte Anfrage) oder der lokale Anzeiger kommt auf dem Gerät selbst vorbei.</remarks>
public sealed class RequestAuthenticator
{
    /// <summary>Größte Abweichung zwischen Gerätezeit und Rechnerzeit, die noch angenommen wird.</summary>
    public const int MaxClockSkewSeconds = 300;

    private readonly LocalClientToken _localToken;
    private readonly DeviceRegistry _devices;
    private readonly NonceCache _nonces;
    private readonly TimeProvider _time;

    public RequestAuthenticator(LocalClientToken localToken, DeviceRegistry devices, NonceCache nonces,
                                TimeProvider time)
    {
        _localToken = localToken;
        _devices = devices;
        _nonces = nonces;
        _time = time;
    }

    /// <summary>Prüft, ob die Anfrage auf diesem Gerät selbst gestellt wurde.</summary>
    public static bool IsLoopback(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        return remote is not null && System.Net.IPAddress.IsLoopback(remote);
    }

    /// <summary>Bestimmt den Absender, oder gibt null, wenn die Anfrage abgewiesen wird.</summary>
    /// <remarks>Der lokale Anzeiger und ein Gerät kommen beide über loopback. Trägt eine Anfrage eine Geräte-Kennung, wird sie deshalb immer als Geräteanfrage geprüft.</remarks>
    public Caller? Authenticate(HttpContext context)
    {
        // A missing or malformed Authorization header rejects the request before any other check,
        // so every caller, local or device, must send a bearer value.
        var bearer = ReadBearer(context.Request);
        if (bearer is null) return null;

        // Devices also arrive over loopback, so the mere presence of the device header decides the
        // path; a request carrying it never falls back to the local token check.
        if (context.Request.Headers.ContainsKey("X-Device-Id"))
            return AuthenticateDevice(context.Request, bearer);

        // The local token alone is not enough: it is accepted only over loopback.
        return IsLoopback(context) && _localToken.Matches(bearer)
            ? new Caller(CallerKind.Local, "local", "")
            : null;
    }

    /// <summary>Gibt sicher an, ob die Anfrage vom auf diesem Rechner installierten Anzeiger kommt.</summary>
    public bool IsLocalCaller(HttpContext context)
    {
        // Mirrors the local branch of Authenticate, so both methods agree on who counts as the
        // local viewer.
        return IsLoopback(context)
            && !context.Request.Headers.ContainsKey("X-Device-Id")
            && ReadBearer(context.Request) is { } bearer
            && _localToken.Matches(bearer);
    }

    private Caller? AuthenticateDevice(HttpRequest request, string bearer)
    {
        var deviceId = request.Headers["X-Device-Id"].ToString();
        var timestamp = request.Headers["X-Timestamp"].ToString();
        var nonce = request.Headers["X-Nonce"].ToString();
        var signature = request.Headers["X-Signature"].ToString();

        // Gesetzte Werte werden geprüft, bevor anderes berührt wird.
        if (deviceId.Length is 0 or > 64
         || timestamp.Length is 0 or > 20
         || signature.Length is 0 or > 200
         || nonce.Length is < 22 or > 128
         || !nonce.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return null;

        var device = _devices.Find(deviceId);
        var now = _time.GetUtcNow();
        // A revoked or expired device is refused even if its token and signature are correct.
        if (device is null || device.Revoked || device.ExpiresAt <= now) return null;

        // Both sides are lowercase hex of SHA-256, so equal lengths are expected and the
        // comparison time does not depend on where they differ.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(device.TokenHash),
                System.Text.Encoding.ASCII.GetBytes(Tokens.Sha256Hex(bearer))))
            return null;

        // NumberStyles.None rejects signs, spaces and decimals. With a skew of 300, a request
        // stamped 1000 is accepted between 700 and 1300 in server time.
        if (!long.TryParse(timestamp, System.Globalization.NumberStyles.None,
                           System.Globalization.CultureInfo.InvariantCulture, out var sentAt)
            || Math.Abs(now.ToUnixTimeSeconds() - sentAt) > MaxClockSkewSeconds)
            return null;

        // Method and path are signed together with the headers, so a signature cannot be reused
        // for a different endpoint.
        var signed = DeviceAuthHeaders.BuildSigningString(deviceId, timestamp, nonce, request.Method,
                                                          request.Path.Value ?? "");
        if (!VerifySignature(device.PublicKey, signed, signature)) return null;

        // Erst nach bestandener Prüfung einen Platz belegen, damit sich niemand
        // unberechtigt den bereits verwendeten Wert für den nächsten Aufruf sichert.
        if (!_nonces.TryRegister(deviceId, nonce, now)) return null;

        // Only reached after every check has passed.
        _devices.Touch(deviceId);
        return new Caller(CallerKind.Device, deviceId, "");
    }

    /// <summary>Prüft die Unterschrift eines Geräts.</summary>
    public static bool VerifySignature(string publicKeyBase64, string signedText, string signatureBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(signedText),
                                    Convert.FromBase64String(signatureBase64),
                                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Falsch zusammengesetzte Unterschrift und falscher Schlüssel kommen als Nein an.
            return false;
        }
    }

    /// <summary>Prüft, ob ein mitgeschickter öffentlicher Schlüssel benutzbar ist.</summary>
    public static bool IsValidDevicePublicKey(string publicKeyBase64)
    {
        try
        {
            // Caps the input before decoding so that a huge value is not Base64-decoded.
            if (publicKeyBase64.Length is 0 or > 400) return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out var read);
            // Requires a 256-bit key, which matches the P-256 curve used on the server side.
            return ecdsa.KeySize == 256 && read > 0;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Liest das Kennwort aus der Authorization-Kopfzeile.</summary>
    internal static string? ReadBearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        // The limit reuses the skew constant 300 as a maximum header length; "Bearer " alone (7
        // characters) yields null.
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && header.Length is > 7 and <= MaxClockSkewSeconds
                ? header["Bearer ".Length..].Trim() : null;
    }
}
