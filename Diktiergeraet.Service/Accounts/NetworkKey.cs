using System.Net;
using System.Net.Sockets;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Schlüssel für netzwerkbezogene Begrenzungen: IPv4 je Adresse, IPv6 auf das /64-Netz gekürzt.
/// </summary>
internal static class NetworkKey
{
    /// <summary>Netzadresse in den Begrenzungsschlüssel umgerechnet; was keine IP-Adresse ist, bleibt unverändert.</summary>
    public static string Of(string clientAddress)
    {
        if (!IPAddress.TryParse(clientAddress, out var address))
        {
            return clientAddress;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            return address.ToString();
        }

        var bytes = address.GetAddressBytes();
        // Zeroes the interface identifier (last 8 bytes): "2001:db8::1" and "2001:db8::2" both
        // give "2001:db8::/64".
        Array.Clear(bytes, 8, 8);
        return new IPAddress(bytes) + "/64";
    }
}
