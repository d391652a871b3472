/*
 * Prepares the UDP data plane for peer-to-peer traffic and reads the peer's candidate addresses.
 * PrepareAsync binds one IPv4 socket on an OS-chosen port and asks the STUN servers for its public
 * mapping through that same socket. It optionally opens a separate IPv6-only socket, then builds
 * the local candidate list in the order lan6, lan, srflx, upnp. LocalV6Addresses and
 * LocalAddresses enumerate the interface addresses behind those candidates. ParseCandidates
 * handles the peer's signaled candidates: it filters them by uid, removes duplicates, caps each
 * address family and puts IPv6 first.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LORVARA.Multiplayer.P2P;

/// <summary>
/// 数据面套接字的装配。
/// </summary>
/// <param name="Socket">数据面套接字（IPv4，绑定随机端口）。</param>
/// <param name="LocalPort">本地绑定端口。</param>
/// <param name="Nat">NAT 类型（未传入缓存时为 Unknown）。</param>
/// <param name="Mapped">STUN 观测到的公网映射。</param>
/// <param name="Candidates">本机候选端点（本机直连优先：LAN/STUN/UPnP）。</param>
public sealed record P2pSetup(Socket Socket, int LocalPort, NatProfile Nat,
    IPEndPoint? Mapped, IReadOnlyList<(string Kind, string Addr)> Candidates,
    Socket? V6 = null, int V6Port = 0);

/// <summary>
/// 数据面装配：绑定套接字、学习公网映射并收集候选端点。
/// </summary>
public static class P2pEngine
{
    /// <summary>
    /// 每种地址族各自的候选上限。
    /// </summary>
    private const int MaxV4Candidates = 8;
    private const int MaxV6Candidates = 8;

    /// <summary>
    /// 绑定 UDP 套接字并完成 STUN 映射学习，返回就绪的 <see cref="P2pSetup"/>。
    /// </summary>
    /// <remarks>
    /// 网卡候选 + STUN 映射 + UPnP；NAT 类型取自传入的缓存，未命中时为 Unknown。
    /// </remarks>
    public static async Task<P2pSetup> PrepareAsync(IReadOnlyList<string> stunServers,
        NatProfile? cached, UpnpMapper? upnp, TimeSpan stunTimeout, CancellationToken ct)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Any exception below disposes the IPv4 socket and rethrows, so the caller never receives
        // that socket from a failed call.
        try
        {
            // 屏蔽 Windows 的 WSAECONNRESET 回弹（ICMP port unreachable）
            try { socket.IOControl(unchecked((int)0x9800000C), new byte[4], null); }
            catch { /* 非 Windows 忽略 */ }
            // 绑定随机临时端口：发送、NAT 映射、打洞探测走同一 socket
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            // Binding to port 0 lets the OS pick the port, so it can only be read after Bind; the
            // same port is reused in the lan and upnp candidates.
            var port = ((IPEndPoint)socket.LocalEndPoint!).Port;

            // 公网映射：逐个试 STUN 直至命中
            IPEndPoint? mapped = null;
            // Servers are tried in list order and the first answer wins. Unparsable entries are
            // skipped. An empty list, or no server answering, leaves mapped null, and then no
            // srflx candidate is added.
            foreach (var ep in stunServers)
            {
                if (!Endpoint.TryParse(ep, out var endpoint))
                    continue;
                // With changeIp and changePort both false, this is a plain binding request: the
                // server replies from the address it was sent to.
                var observation = await StunClient.QueryAsync(socket, endpoint.ToIPEndPoint(),
                    changeIp: false, changePort: false, stunTimeout, ct).ConfigureAwait(false);
                if (observation is not null)
                {
                    mapped = observation.Mapped;
                    break;
                }
            }

            // 候选：本机直连优先 → 公网映射 → UPnP 外网直达。
            // 宿主侧候选走 IPv4 与 IPv6 两个套接字。
            var candidates = new List<(string Kind, string Addr)>();
            // The IPv6 socket has its own port, v6Port. Its addresses are added first and are not
            // capped here; MaxV6Candidates only limits parsed peer candidates.
            var v6Sock = TryOpenV6Socket(out var v6Port, out var v6Addrs);
            if (v6Sock is not null)
                foreach (var a in v6Addrs)
                    candidates.Add(("lan6", new Endpoint(a, v6Port).ToString()));
            foreach (var addr in LocalAddresses().Take(MaxV4Candidates))
                candidates.Add(("lan", new Endpoint(addr, port).ToString()));
            if (mapped is not null)
                candidates.Add(("srflx", Endpoint.From(mapped).ToString()));
            // The UPnP candidate pairs the router's external address with the local port, not with
            // any separate external port.
            if (upnp is { Mapped: true, ExternalAddress: { } external })
                candidates.Add(("upnp", new Endpoint(external, port).ToString()));
            Core.Log.Write($"数据面端口 {port}，公网映射 {mapped?.ToString() ?? "未知"}，候选 {candidates.Count} 个"
                + (v6Sock is null ? "" : $"（含 IPv6 {v6Addrs.Count} 个）"));
            // No NAT probing happens here; the NAT type is the cached profile or Unknown.
            return new P2pSetup(socket, port, cached ?? NatProfile.Unknown, mapped, candidates,
                v6Sock, v6Port);
        }
        catch
        {
            try { socket.Dispose(); } catch { /* 忽略 */ }
            throw;
        }
    }

    /// <summary>
    /// 尝试打开 IPv6 套接字（本机若有非链路本地单播 v6）；不可用返回 null。
    /// </summary>
    private static Socket? TryOpenV6Socket(out int port, out List<IPAddress> addresses)
    {
        port = 0;
        // The address list is filled before the socket is opened, so an empty list means no IPv6
        // socket is attempted.
        addresses = LocalV6Addresses();
        if (addresses.Count == 0)
            return null;
        Socket? sock = null;
        try
        {
            // DualMode false keeps this socket IPv6-only, so IPv4 traffic stays on the IPv4
            // socket.
            sock = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp)
            {
                DualMode = false,
            };
            sock.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
            port = ((IPEndPoint)sock.LocalEndPoint!).Port;
            return sock;
        }
        catch
        {
            try { sock?.Dispose(); } catch { /* 忽略 */ }
            // Clearing the list on failure keeps it consistent with the null socket, so no lan6
            // candidates are advertised for a port that does not exist.
            addresses.Clear();
            return null;
        }
    }

    /// <summary>
    /// 枚举本机可用的非链路本地单播 IPv6 地址（host 候选）。
    /// </summary>
    public static List<IPAddress> LocalV6Addresses()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down and loopback adapters are skipped.
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var ipProps = nic.GetIPProperties();
                foreach (var unicast in ipProps.UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetworkV6) continue;
                    if (IPAddress.IsLoopback(address)) continue;
                    // Link-local and multicast addresses are excluded. The Contains check drops an
                    // address that appears on more than one interface.
                    if (address.IsIPv6LinkLocal || address.IsIPv6Multicast) continue;
                    if (!list.Contains(address)) list.Add(address);
                }
            }
        }
        catch { /* 枚举失败则无 v6 host 候选 */ }
        return list;
    }

    /// <summary>
    /// 枚举本机可用的 IPv4 地址；无可用地址时返回回环地址。
    /// </summary>
    public static IEnumerable<IPAddress> LocalAddresses()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var ipProps = nic.GetIPProperties();
                foreach (var unicast in ipProps.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    if (IPAddress.IsLoopback(unicast.Address))
                        continue;
                    list.Add(unicast.Address);
                }
            }
        }
        catch { /* 枚举失败则无 host 候选 */ }
        // If enumeration fails or finds nothing, loopback is returned, so the result is never
        // empty.
        if (list.Count == 0)
            list.Add(IPAddress.Loopback);
        return list;
    }

    /// <summary>
    /// 把指定 UID 的候选（或 UID 为 0 的候选）解析成端点列表。
    /// </summary>
    /// <remarks>
    /// 双栈候选全部保留并去重，IPv4 / IPv6 上限各 8 个；IPv6 端点排在前面。
    /// </remarks>
    public static IReadOnlyList<IPEndPoint> ParseCandidates(
        IEnumerable<Signaling.Candidate> candidates, long peerUid)
    {
        var v4 = new List<IPEndPoint>();
        var v6 = new List<IPEndPoint>();
        var seen = new HashSet<string>();
        foreach (var c in candidates)
        {
            // A candidate with uid 0 applies to every peer; one with another peer's uid is
            // ignored.
            if (c.Uid != 0 && c.Uid != peerUid)
                continue;
            if (!Endpoint.TryParse(c.Addr, out var endpoint))
                continue;
            var ip = endpoint.ToIPEndPoint();
            // Duplicates are matched on the "address:port" text before the caps are applied, so a
            // repeated candidate never takes a slot.
            if (!seen.Add(ip.ToString()))
                continue;
            // Candidates beyond 8 in a family are dropped without notice, and addresses of any
            // other family are ignored.
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (v6.Count < MaxV6Candidates) v6.Add(ip);
            }
            else if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                if (v4.Count < MaxV4Candidates) v4.Add(ip);
            }
        }
        // For example, 10 unique IPv4 and 2 IPv6 candidates give the 2 IPv6 endpoints, then the
        // first 8 IPv4 ones: 10 in total.
        var all = new List<IPEndPoint>(v6.Count + v4.Count);
        all.AddRange(v6);
        all.AddRange(v4);
        return all;
    }
}
