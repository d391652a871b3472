/*
 * Holds an IP address and port and turns it to text, putting brackets around IPv6 addresses.
 * TryParse reads the same bracketed form back, and From and ToIPEndPoint convert to and from
 * IPEndPoint.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace LORVARA.Multiplayer.P2P;

public readonly record struct Endpoint(IPAddress Address, int Port)
{
    public override string ToString() => Address.AddressFamily == AddressFamily.InterNetworkV6
        ? $"[{Address}]:{Port}" : $"{Address}:{Port}";

    public IPEndPoint ToIPEndPoint() => new(Address, Port);

    public static bool TryParse(string? text, out Endpoint endpoint)
    {
        endpoint = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string t = text.Trim();
        // The last colon separates the port, so "[fe80::1]:25565" gives port 25565 and host
        // "fe80::1". A missing or leading colon, or a port outside 1–65535, fails.
        int colon = t.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(t[(colon + 1)..], out int port) || port is <= 0 or > 65535)
            return false;

        string host = t[..colon].Trim().Trim('[', ']');
        if (!IPAddress.TryParse(host, out var ip)) return false;

        endpoint = new Endpoint(ip, port);
        return true;
    }

    public static Endpoint From(IPEndPoint ep) => new(ep.Address, ep.Port);
}
