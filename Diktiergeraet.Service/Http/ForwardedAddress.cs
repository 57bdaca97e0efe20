using System.Net;
using Microsoft.AspNetCore.Http;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Die echte Client-Adresse hinter einem Reverse-Proxy. <c>X-Forwarded-For</c> wird
/// nur ausgewertet, wenn die Verbindung von einem vertrauten Proxy kommt; ohne
/// konfigurierte Liste gilt nur die Loopback-Adresse als vertraut.
/// </summary>
internal static class ForwardedAddress
{
    public const string Header = "X-Forwarded-For";

    const int MaxHeaderLength = 500;

    public static IReadOnlyList<IPAddress> ParseTrusted(IReadOnlyList<string> configured)
    {
        var trusted = new List<IPAddress>();
        foreach (var text in configured)
        {
            if (!IPAddress.TryParse(text, out var address))
                throw new InvalidOperationException(
                    "DICTATION_TRUSTED_PROXIES enthält keine gültige Netzadresse: " +
                    "Erwartet werden Adressen, mit Komma getrennt.");
            trusted.Add(Normalize(address));
        }

        return trusted;
    }

    public static void Apply(HttpContext context, IReadOnlyList<IPAddress> trusted)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null || !IsTrusted(Normalize(remote), trusted))
            return;

        var value = context.Request.Headers[Header].ToString();
        // Empty or oversized headers leave the connection address unchanged; only the final entry
        // is trusted, since earlier ones come from the client.
        if (value.Length > MaxHeaderLength || value.Length == 0)
            return;

        // Der letzte Eintrag ist der vom vertrauten Proxy angehängte.
        var last = value[(value.LastIndexOf(',') + 1)..].Trim();
        // An unparsable last entry also leaves the address unchanged, so a bad header never
        // replaces the real peer.
        if (IPAddress.TryParse(last, out var forwarded))
            context.Connection.RemoteIpAddress = Normalize(forwarded);
    }

    /// <summary>
    /// With an empty list only loopback counts as a proxy, which suits a reverse proxy on the same
    /// host.
    /// </summary>
    static bool IsTrusted(IPAddress remote, IReadOnlyList<IPAddress> trusted) =>
        trusted.Count == 0 ? IPAddress.IsLoopback(remote) : trusted.Contains(remote);

    static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
}
