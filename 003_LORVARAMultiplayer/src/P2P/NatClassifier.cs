/*
 * Classifies the local UDP NAT by sending STUN Binding Requests from one bound socket and
 * comparing the replies, and separately asks a UPnP gateway for a UDP port mapping. DetectAsync
 * drives the tests: QueryAsync sends a request built by BuildRequest and resends it until TryParse
 * accepts a reply with the matching transaction ID, with ParseAddress undoing the XOR encoding of
 * addresses. The first server that answers becomes the primary target. A server with another IP
 * tests mapping, and change requests sent to the primary test filtering. UpnpMapper keeps its
 * device and mapping from TryMapAsync until RemoveAsync.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.P2P;

/// <summary>
/// NAT 探测结果。
/// </summary>
public sealed record NatProfile(NatType Type, IPEndPoint? Public, bool MappingIndependent, bool FilteringIndependent, bool Upnp)
{
    /// <summary>
    /// DetectAsync returns this when no server string parses, the socket cannot bind, or no server
    /// answers.
    /// </summary>
    public static readonly NatProfile Unknown = new(NatType.Unknown, null, false, false, false);

    /// <summary>中文标签。</summary>
    public string Label => Type switch
    {
        NatType.FullCone => "全锥形",
        NatType.Restricted => "受限锥形",
        NatType.PortRestricted => "端口受限锥形",
        NatType.Symmetric => "对称型",
        _ => "未知",
    };

    /// <summary>
    /// 路由器指纹。同一路由器出口 IP 变化但外部行为相同时，这个指纹不变。
    /// </summary>
    public string RouterSignature => $"{(int)Type}-{(MappingIndependent ? 1 : 0)}{(FilteringIndependent ? 1 : 0)}";
}

/// <summary>
/// 最小化的 RFC5780 STUN 客户端，只产出分类结果。
/// </summary>
public static class StunClient
{
    /// <summary>
    /// Message types and attribute codes are written and compared as big-endian 16-bit values;
    /// MagicCookie is also the XOR key for mapped ports and addresses.
    /// </summary>
    const ushort BindingRequest = 0x0001;
    const ushort BindingSuccess = 0x0101;
    const uint MagicCookie = 0x2112A442;
    const ushort AttrChangeRequest = 0x0003;
    const ushort AttrXorMapped = 0x0020;
    const ushort AttrResponseOrigin = 0x802B;
    const ushort AttrOtherAddress = 0x802C;

    /// <summary>
    /// Builds a fixed 28-byte Binding Request, a 20-byte header plus one CHANGE-REQUEST attribute.
    /// transactionId must hold at least 12 bytes, and only its first 12 are copied; a shorter array
    /// makes AsSpan throw.
    /// </summary>
    public static byte[] BuildRequest(byte[] transactionId, bool changeIp, bool changePort)
    {
        var msg = new byte[28];
        BinaryPrimitives.WriteUInt16BigEndian(msg, BindingRequest);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), 8); // 长度：属性头 4 + 值 4
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), MagicCookie);
        transactionId.AsSpan(0, 12).CopyTo(msg.AsSpan(8));
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(20), AttrChangeRequest);
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(22), 4);
        msg[24] = 0;
        msg[25] = 0;
        msg[26] = 0;
        // Both flags sit in the value's last byte: 0x04 change IP, 0x02 change port.
        msg[27] = (byte)((changeIp ? 0x04 : 0x00) | (changePort ? 0x02 : 0x00));
        return msg;
    }

    /// <summary>
    /// Accepts only a Binding Success whose cookie and 12-byte transaction ID match, then walks its
    /// attributes. It returns false with a null observation on any mismatch or truncation, or when
    /// no XOR-MAPPED-ADDRESS is found.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, ReadOnlySpan<byte> transactionId, out StunObservation? observation)
    {
        observation = null;
        if (data.Length < 20) return false;
        if (BinaryPrimitives.ReadUInt16BigEndian(data) != BindingSuccess) return false;
        if (BinaryPrimitives.ReadUInt32BigEndian(data[4..]) != MagicCookie) return false;
        if (!data[8..20].SequenceEqual(transactionId)) return false; // 事务 ID 对不上的响应直接丢弃

        var len = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
        // The declared body length must fit in the received bytes; any bytes past it are ignored.
        if (data.Length < 20 + len) return false;

        IPEndPoint? mapped = null, changed = null, other = null;
        var pos = 20;
        var end = 20 + len;
        while (pos + 4 <= end)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(data[pos..]);
            var vlen = BinaryPrimitives.ReadUInt16BigEndian(data[(pos + 2)..]);
            var vstart = pos + 4;
            // An attribute whose value runs past the body ends the walk, but attributes already
            // read still count.
            if (vstart + vlen > end) break;
            var value = data.Slice(vstart, vlen);
            // Unknown attribute types are skipped, and a repeated type overwrites the earlier
            // value.
            switch (type)
            {
                case AttrXorMapped: mapped = ParseAddress(value, xor: true, transactionId); break;
                case AttrResponseOrigin: changed = ParseAddress(value, xor: false, transactionId); break;
                case AttrOtherAddress: other = ParseAddress(value, xor: false, transactionId); break;
            }
            // Example: a 5-byte value advances pos by (5 + 3) & ~3 = 8 bytes past the value start.
            pos = vstart + ((vlen + 3) & ~3); // 属性按 4 字节对齐
        }
        if (mapped == null) return false;
        // Without RESPONSE-ORIGIN the origin falls back to the mapped endpoint, and OTHER-ADDRESS
        // may stay null.
        observation = new StunObservation(mapped, changed ?? mapped, other);
        return true;
    }

    /// <summary>
    /// Byte 1 of the value is the family, bytes 2-3 are the port, and then come 4 or 16 address
    /// bytes; an unknown family or a value too short for its family yields null.
    /// </summary>
    static IPEndPoint? ParseAddress(ReadOnlySpan<byte> value, bool xor, ReadOnlySpan<byte> tid)
    {
        if (value.Length < 4) return null;
        var family = value[1];
        var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
        // The port XOR key is the cookie's top 16 bits, 0x2112; for example, wire port 0x3A13
        // decodes to 0x1B01.
        if (xor) port ^= (ushort)(MagicCookie >> 16);
        if (family == 0x01) // IPv4
        {
            if (value.Length < 8) return null;
            Span<byte> addr = stackalloc byte[4];
            value.Slice(4, 4).CopyTo(addr);
            if (xor)
            {
                addr[0] ^= (byte)(MagicCookie >> 24);
                addr[1] ^= (byte)((MagicCookie >> 16) & 0xFF);
                addr[2] ^= (byte)((MagicCookie >> 8) & 0xFF);
                addr[3] ^= (byte)(MagicCookie & 0xFF);
            }
            return new IPEndPoint(new IPAddress(addr), port);
        }
        if (family == 0x02) // IPv6
        {
            if (value.Length < 20) return null;
            Span<byte> addr = stackalloc byte[16];
            value.Slice(4, 16).CopyTo(addr);
            if (xor)
            {
                // The IPv6 key is the four cookie bytes followed by the 12 transaction ID bytes;
                // tid has exactly 12 bytes here because TryParse already matched it against a
                // 12-byte slice.
                for (var i = 0; i < 16; i++) addr[i] ^= i < 4 ? (byte)((MagicCookie >> (8 * (3 - i))) & 0xFF) : tid[i - 4];
            }
            return new IPEndPoint(new IPAddress(addr), port);
        }
        return null;
    }

    /// <summary>向一个 STUN 服务器发起一次查询，超时/丢包会重发。</summary>
    public static async Task<StunObservation?> QueryAsync(Socket socket, IPEndPoint server, bool changeIp, bool changePort, TimeSpan timeout, CancellationToken ct)
    {
        // A fresh random ID per query lets TryParse discard late replies to earlier queries on the
        // same socket.
        var tid = RandomNumberGenerator.GetBytes(12);
        var request = BuildRequest(tid, changeIp, changePort);
        var deadline = DateTimeOffset.UtcNow + timeout;
        var buffer = new byte[1024];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        // Each pass resends the request and waits briefly, so a lost request or reply is retried
        // until the overall deadline; after that, or on cancellation, the method returns null.
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            try { await socket.SendToAsync(request, SocketFlags.None, server, ct).ConfigureAwait(false); }
            catch (Exception exc) when (exc is SocketException or OperationCanceledException)
            {
                // A send failure not caused by cancellation is ignored, and the pass still waits
                // for a reply.
                if (ct.IsCancellationRequested) return null;
            }
            // Linked to ct so outer cancellation also ends the wait; expiry of this short step
            // alone is caught below and just starts another pass.
            using var step = CancellationTokenSource.CreateLinkedTokenSource(ct);
            step.CancelAfter(400); // 单次等待始终保持短
            try
            {
                var got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, step.Token).ConfigureAwait(false);
                if (got.ReceivedBytes == 0) continue;
                // A datagram that fails to parse, such as a reply from another server, is dropped,
                // and the next pass resends.
                if (TryParse(buffer.AsSpan(0, got.ReceivedBytes), tid, out var obs))
                    return obs;
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }
        }
        return null;
    }

    /// <summary>
    /// 默认分类算法：顺序测试 1A 与 2A 是否为独立映射；
    /// 1A 成功后再测试 1B 是否允许限制性过滤。
    /// </summary>
    public static async Task<NatProfile> DetectAsync(IReadOnlyList<string> servers, TimeSpan timeout, CancellationToken ct)
    {
        // Server strings that Endpoint.TryParse rejects are skipped.
        var endpoints = new List<IPEndPoint>();
        foreach (var text in servers)
            if (Endpoint.TryParse(text, out var ep)) endpoints.Add(ep!.ToIPEndPoint());
        if (endpoints.Count == 0) return NatProfile.Unknown;

        // Every test uses this one IPv4 socket, so all mapped endpoints describe the same local
        // port.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // A failure of this socket control call is swallowed, and detection goes on without it.
        try { socket.IOControl((IOControlCode)(-1744830452), [0, 0, 0, 0], null); } catch { }
        try { socket.Bind(new IPEndPoint(IPAddress.Any, 0)); }
        catch
        {
            return NatProfile.Unknown;
        }

        // 选择第一台能返回绑定响应的 STUN 服务器作为主测试目标。
        StunObservation? primary = null;
        IPEndPoint? primaryServer = null;
        foreach (var ep in endpoints)
        {
            primary = await QueryAsync(socket, ep, changeIp: false, changePort: false, timeout, ct).ConfigureAwait(false);
            if (primary != null) { primaryServer = ep; break; }
        }
        if (primary == null || primaryServer == null) return NatProfile.Unknown;

        // 2A：与主测试目标 IP 不同的服务器，仍使用普通 Binding Request。
        StunObservation? t2 = null;
        foreach (var ep in endpoints)
        {
            // Servers that share the primary's IP are skipped; if no other server answers, t2
            // stays null.
            if (ep.Address.Equals(primaryServer.Address)) continue;
            t2 = await QueryAsync(socket, ep, changeIp: false, changePort: false, timeout, ct).ConfigureAwait(false);
            if (t2 != null) break;
        }
        // No second reply counts as independent mapping, not as symmetric. Example: primary mapped
        // to port 40000 and t2 to port 40001 gives false, hence Symmetric.
        var mappingIndependent = t2 == null || t2.Mapped.Equals(primary.Mapped);
        // The primary server is asked to reply from its other IP and port; a reply that really comes
        // from another IP means filtering lets in any endpoint. Failing that, a reply from another
        // port of the same IP means filtering is by address only. A server that ignores
        // CHANGE-REQUEST answers from its usual origin, which counts as no reply.
        var t3 = await QueryAsync(socket, primaryServer, changeIp: true, changePort: true, timeout, ct).ConfigureAwait(false);
        var filteringIndependent = t3 != null && !t3.Origin.Address.Equals(primary.Origin.Address);
        var t4 = filteringIndependent ? null
            : await QueryAsync(socket, primaryServer, changeIp: false, changePort: true, timeout, ct).ConfigureAwait(false);
        var addressFiltering = t4 != null && t4.Origin.Port != primary.Origin.Port;
        // Checked in priority order: dependent mapping gives Symmetric whatever the filtering. For
        // example, independent mapping with no t3 reply and a t4 reply from another port gives
        // Restricted.
        var type = !mappingIndependent ? NatType.Symmetric
                 : filteringIndependent ? NatType.FullCone
                 : addressFiltering ? NatType.Restricted
                 : NatType.PortRestricted;
        // The Upnp flag is always false here, and the public endpoint is the mapped address seen
        // by the primary server.
        return new NatProfile(type, primary.Mapped, mappingIndependent, filteringIndependent, false);
    }
}

/// <summary>
/// 通过 UPnP 建立 UDP 端口映射。
/// </summary>
public sealed class UpnpMapper : IAsyncDisposable
{
    /// <summary>
    /// TryMapAsync sets these fields and clears all three on any exception, so Mapped turns true
    /// only once CreatePortMapAsync has returned.
    /// </summary>
    Open.Nat.NatDevice? _device;
    Open.Nat.Mapping? _mapping;
    System.Net.IPAddress? _external;

    public System.Net.IPAddress? ExternalAddress => _external;
    public bool Mapped => _mapping != null;

    /// <summary>
    /// Discovers a UPnP device, reads its external address and maps UDP localPort to the same
    /// external port, all under one timeout linked to ct. Any exception, the timeout included, is
    /// logged and yields false.
    /// </summary>
    public async Task<bool> TryMapAsync(int localPort, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            var discoverer = new Open.Nat.NatDiscoverer();
            _device = await discoverer.DiscoverDeviceAsync(Open.Nat.PortMapper.Upnp, cts).ConfigureAwait(false);
            if (_device == null) return false;
            // GetExternalIPAsync and CreatePortMapAsync take no token, so WaitAsync bounds the
            // wait for them by the shared timeout.
            _external = await _device.GetExternalIPAsync().WaitAsync(cts.Token).ConfigureAwait(false);
            _mapping = new Open.Nat.Mapping(Open.Nat.Protocol.Udp, localPort, localPort);
            await _device.CreatePortMapAsync(_mapping).WaitAsync(cts.Token).ConfigureAwait(false);
            Log.Write($"UPnP 映射成功：{_external}:{localPort}");
            return true;
        }
        catch (Exception exc)
        {
            Log.Write("UPnP 不可用：" + exc.Message);
            _device = null; _mapping = null; _external = null;
            return false;
        }
    }

    /// <summary>
    /// Deletion errors are swallowed and _mapping is cleared either way, so a second call returns
    /// at once.
    /// </summary>
    public async Task RemoveAsync()
    {
        if (_device == null || _mapping == null) return;
        try { await _device.DeletePortMapAsync(_mapping).ConfigureAwait(false); } catch { }
        _mapping = null;
    }

    /// <summary>
    /// The mapping is removed first, while _device is still available to delete it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await RemoveAsync().ConfigureAwait(false);
        _device = null;
    }
}
