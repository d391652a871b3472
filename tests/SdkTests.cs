/*
 * Tests the multiplayer SDK parts that need no server: password rules, the punch and STUN packet
 * codecs, key derivation, local config and account files, progress reporting, and loopback
 * networking for hole punching, consent, the KCP bridge, UPnP and the firewall. Networking tests
 * build their peers with Udp, which binds ephemeral sockets, and read the bound address back with
 * Ep. StunAnswer builds the replies that FakeStun sends. Tests that touch files under the mcstudio
 * directory restore, clear or invalidate them in finally blocks, so one test's state does not
 * reach the next.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LORVARA.MCStudio;
using LORVARA.Multiplayer.Account;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Integration;
using LORVARA.Multiplayer.P2P;
using LORVARA.Multiplayer.Pipeline;
using LORVARA.Multiplayer.Platform;
using LORVARA.Multiplayer.Relay;
using Xunit;

namespace LORVARA.Tests;

/// <summary>不需要服务端的部分：规则、编解码、本机文件、回环上的打洞与 KCP 桥接。</summary>
public class SdkTests
{
    /// <summary>
    /// Directory where the tests expect the NAT cache, multiplayer config and account stores to
    /// keep their files. Several tests read or overwrite those files directly.
    /// </summary>
    static readonly string McStudio = Path.Combine(AppContext.BaseDirectory, "mcstudio");

    [Fact]
    public void Password_policy_rules_and_strength()
    {
        // The mismatch is reported first: both inputs are otherwise valid and differ only in the
        // last digit.
        Assert.Equal("两次输入的密码不一致", PasswordPolicy.Validate("Abcdefgh12", "Abcdefgh13"));
        // 6 characters is below the 10-character minimum.
        Assert.Equal("密码长度需为 10-64 位", PasswordPolicy.Validate("Abc12!", "Abc12!"));
        // 62 + 3 = 65 characters, one over the 64-character maximum.
        Assert.Equal("密码长度需为 10-64 位", PasswordPolicy.Validate(new string('a', 62) + "A1!", new string('a', 62) + "A1!"));
        // Lowercase and digits make only 2 of the 4 character classes.
        Assert.Equal("密码需包含大写、小写、数字、符号中的至少 3 类", PasswordPolicy.Validate("abcdefghij12", "abcdefghij12"));
        // Passes the length rule and has 3 classes, yet the common-password check still rejects
        // it.
        Assert.Equal("密码过于常见，请更换", PasswordPolicy.Validate("Password12", "Password12"));
        Assert.Null(PasswordPolicy.Validate("Lorvara-2026", "Lorvara-2026"));
        // Lowercase, digit and space pass, so a space counts as the third class, a symbol.
        Assert.Null(PasswordPolicy.Validate("lorvara 2026", "lorvara 2026"));
        // Expected scores for four sample inputs, from 0 for the empty string to 4 for 13
        // characters covering all four classes.
        Assert.Equal(0, PasswordPolicy.Strength(""));
        Assert.Equal(1, PasswordPolicy.Strength("abc"));
        Assert.Equal(3, PasswordPolicy.Strength("abcdefghijk1"));
        Assert.Equal(4, PasswordPolicy.Strength("abcdefghijK1!"));
    }

    [Fact]
    public void Punch_packets_and_keys()
    {
        // Both values are derived from strings, so two peers with the same room id and ticket
        // compute the same hash and key.
        var room = KeySchedule.RoomHash("room-1");
        var key = KeySchedule.PunchKey("ticket-a");
        var nonce = RandomNumberGenerator.GetBytes(8);
        var probe = PacketCodec.BuildPunch(room, PacketCodec.PunchTypeProbe, nonce, key);
        Assert.Equal(PacketCodec.PunchSize, probe.Length);
        // VerifyPunch returns the packet type on success, 1 for a probe and 2 for the type built
        // below, and 0 on any failure.
        Assert.Equal(1, PacketCodec.VerifyPunch(probe, room, key));
        Assert.Equal(2, PacketCodec.VerifyPunch(PacketCodec.BuildPunch(room, 2, nonce, key), room, key));
        // Flipping the low bit of each byte in turn must fail verification, so no byte of the
        // packet goes unchecked.
        for (var i = 0; i < probe.Length; i++)
        {
            var tampered = (byte[])probe.Clone();
            tampered[i] ^= 1;
            Assert.Equal(0, PacketCodec.VerifyPunch(tampered, room, key));
        }
        Assert.Equal(0, PacketCodec.VerifyPunch(probe, KeySchedule.RoomHash("room-2"), key));
        Assert.Equal(0, PacketCodec.VerifyPunch(probe, room, KeySchedule.PunchKey("ticket-b")));
        // A 34-byte prefix, shorter than PunchSize, is rejected.
        Assert.Equal(0, PacketCodec.VerifyPunch(probe.AsSpan(0, 34), room, key));

        // The KCP conversation id is deterministic per ticket and differs between tickets, so both
        // ends of one session agree on it.
        Assert.Equal(KeySchedule.KcpConv("ticket-a"), KeySchedule.KcpConv("ticket-a"));
        Assert.NotEqual(KeySchedule.KcpConv("ticket-a"), KeySchedule.KcpConv("ticket-b"));
        // Deriving from the same ticket with the kcp-conv label gives bytes different from the
        // punch key.
        Assert.NotEqual(key, KeySchedule.Derive("ticket-a", "kcp-conv", 32));
        // HeartbeatKey parses dash-separated hex, so 0A-FF becomes the bytes 0x0A and 0xFF.
        Assert.Equal(new byte[] { 0x0A, 0xFF }, KeySchedule.HeartbeatKey("0A-FF"));

        // Seal and Open round-trip with a 32-byte key and a 12-byte nonce. Changing one sealed
        // byte, or passing a 15-byte buffer, must raise CryptographicException instead of
        // returning data.
        var aead = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var sealedData = KeySchedule.Seal(aead, iv, "hello"u8);
        Assert.Equal("hello"u8.ToArray(), KeySchedule.Open(aead, iv, sealedData));
        sealedData[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => KeySchedule.Open(aead, iv, sealedData));
        Assert.ThrowsAny<CryptographicException>(() => KeySchedule.Open(aead, iv, new byte[15]));

        Assert.Equal(PacketCodec.HeartbeatSize, PacketCodec.BuildHeartbeat(1, 42, room, key).Length);
        // Only the exact two bytes PA count as an acknowledgement; a longer buffer that starts
        // with PA does not.
        Assert.True(PacketCodec.IsHeartbeatAck("PA"u8));
        Assert.False(PacketCodec.IsHeartbeatAck("PAX"u8));
    }

    /// <summary>
    /// Builds a STUN Binding success response (type 0x0101, magic cookie 0x2112A442) with an
    /// XOR-MAPPED-ADDRESS for mapped, plus an optional RESPONSE-ORIGIN. Example: an IPv4 address
    /// with no origin gives 4 + 8 = 12 attribute bytes and a 32-byte message.
    /// </summary>
    static byte[] StunAnswer(byte[] tid, IPEndPoint mapped, IPEndPoint? origin = null)
    {
        var v6 = mapped.AddressFamily == AddressFamily.InterNetworkV6;
        var attr = new byte[4 + (v6 ? 20 : 8) + (origin is null ? 0 : 12)];
        BinaryPrimitives.WriteUInt16BigEndian(attr, 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(attr.AsSpan(2), (ushort)(v6 ? 20 : 8));
        // Byte 4 stays zero, and byte 5 is the address family: 1 for IPv4, 2 for IPv6.
        attr[5] = (byte)(v6 ? 2 : 1);
        // The port is XORed with the top 16 bits of the cookie, so 40000 goes on the wire as 40000
        // ^ 0x2112.
        BinaryPrimitives.WriteUInt16BigEndian(attr.AsSpan(6), (ushort)(mapped.Port ^ 0x2112));
        // Address mask: the 4 cookie bytes followed by the 12 transaction-id bytes. IPv4 uses the
        // first 4 bytes and IPv6 uses all 16.
        var mask = new byte[] { 0x21, 0x12, 0xA4, 0x42 }.Concat(tid).ToArray();
        var addr = mapped.Address.GetAddressBytes();
        for (var i = 0; i < addr.Length; i++) attr[8 + i] = (byte)(addr[i] ^ mask[i]);
        if (origin is not null)
        {
            // RESPONSE-ORIGIN（IPv4，不异或）：回应实际从哪个地址发出。
            var at = attr.AsSpan(attr.Length - 12);
            BinaryPrimitives.WriteUInt16BigEndian(at, 0x802B);
            BinaryPrimitives.WriteUInt16BigEndian(at[2..], 8);
            at[5] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(at[6..], (ushort)origin.Port);
            // Only the 4-byte IPv4 layout is written, which fits the IPv4 loopback sockets
            // FakeStun passes in.
            origin.Address.GetAddressBytes().CopyTo(at[8..]);
        }
        var msg = new byte[20 + attr.Length];
        BinaryPrimitives.WriteUInt16BigEndian(msg, 0x0101);
        // The length field counts only the attribute bytes after the 20-byte header.
        BinaryPrimitives.WriteUInt16BigEndian(msg.AsSpan(2), (ushort)attr.Length);
        BinaryPrimitives.WriteUInt32BigEndian(msg.AsSpan(4), 0x2112A442);
        tid.CopyTo(msg, 8);
        attr.CopyTo(msg, 20);
        return msg;
    }

    [Fact]
    public void Stun_answers_and_endpoints()
    {
        var tid = RandomNumberGenerator.GetBytes(12);
        var v4 = new IPEndPoint(IPAddress.Parse("198.51.100.7"), 40000);
        // Without a RESPONSE-ORIGIN attribute, Origin is expected to equal the mapped endpoint.
        Assert.True(StunClient.TryParse(StunAnswer(tid, v4), tid, out var o4));
        Assert.Equal(v4, o4!.Mapped);
        Assert.Equal(v4, o4.Origin);
        var v6 = new IPEndPoint(IPAddress.Parse("2001:db8::1234"), 50000);
        Assert.True(StunClient.TryParse(StunAnswer(tid, v6), tid, out var o6));
        Assert.Equal(v6, o6!.Mapped);
        // An answer whose transaction id differs from the one supplied is rejected.
        Assert.False(StunClient.TryParse(StunAnswer(tid, v4), RandomNumberGenerator.GetBytes(12), out _));
        // Cutting the message to 24 bytes leaves the header and a partial attribute, which must
        // fail to parse.
        Assert.False(StunClient.TryParse(StunAnswer(tid, v4).AsSpan(0, 24), tid, out _));
        // With both change flags set, the request ends in a CHANGE-REQUEST value of 0x06 (change
        // IP 4 | change port 2) at bytes 24 to 27.
        var request = StunClient.BuildRequest(tid, true, true);
        Assert.Equal(new byte[] { 0, 0, 0, 0x06 }, request[24..]);
        Assert.Equal(request.Length - 20, BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(2)));

        // TryParse trims whitespace and accepts bracketed IPv6. It rejects null, empty, a missing
        // port, ports 0 and 65536, a host name and a missing address.
        Assert.True(Endpoint.TryParse(" 10.0.0.1:25565 ", out var e4));
        Assert.Equal("10.0.0.1:25565", e4.ToString());
        Assert.True(Endpoint.TryParse("[::1]:25565", out var e6));
        Assert.Equal("[::1]:25565", e6.ToString());
        foreach (var bad in new[] { null, "", "10.0.0.1", "10.0.0.1:0", "10.0.0.1:65536", "host:80", ":80" })
            Assert.False(Endpoint.TryParse(bad, out _), bad);
    }

    /// <summary>
    /// 回环上的 STUN 服务器：按 CHANGE-REQUEST 从另一端口或另一 IP（127.0.0.2）回应。honour=false 时不理会改变请求，
    /// 一律从原地址回应；dropOtherIp 模拟只放行联系过的 IP 的 NAT（受限锥形），改 IP 的回应到不了。
    /// </summary>
    static Socket FakeStun(bool honour, bool dropOtherIp)
    {
        // main receives requests, otherPort replies from the same IP on another port, and otherIp
        // replies from 127.0.0.2.
        var main = Udp();
        var otherPort = Udp();
        var otherIp = Udp(IPAddress.Parse("127.0.0.2"));
        _ = Task.Run(async () =>
        {
            var buf = new byte[512];
            while (true)
            {
                SocketReceiveFromResult got;
                // Receiving fails once the test disposes main, which ends the loop and disposes
                // the two reply sockets.
                try { got = await main.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0)); }
                catch { otherPort.Dispose(); otherIp.Dispose(); return; }
                // buf[27] is the last byte of the CHANGE-REQUEST value in a request laid out like
                // BuildRequest's. With honour=false, every request is treated as asking for no
                // change.
                var flags = honour ? buf[27] : 0;
                // A change-IP request gets no reply at all, so the client only sees that probe
                // time out.
                if ((flags & 4) != 0 && dropOtherIp) continue;
                // Change-IP wins when both bits are set; with neither bit set, main replies.
                var from = (flags & 4) != 0 ? otherIp : (flags & 2) != 0 ? otherPort : main;
                var client = (IPEndPoint)got.RemoteEndPoint;
                // buf[8..20] echoes the request's transaction id. The replying socket's own
                // endpoint goes into RESPONSE-ORIGIN, so the client can tell which address
                // answered.
                await from.SendToAsync(StunAnswer(buf[8..20], client, Ep(from)), SocketFlags.None, client);
            }
        });
        return main;
    }

    [Fact]
    public async Task Nat_filtering_from_change_requests()
    {
        // An answer from the other IP gives FullCone, and an answer from the other port only gives
        // Restricted. If every answer comes from main with main as origin, the result is
        // PortRestricted.
        foreach (var (honour, dropOtherIp, expected) in new[] {
            (true, false, NatType.FullCone), (true, true, NatType.Restricted), (false, false, NatType.PortRestricted) })
        {
            using var server = FakeStun(honour, dropOtherIp);
            var nat = await StunClient.DetectAsync([Ep(server).ToString()], TimeSpan.FromMilliseconds(800), default);
            Assert.Equal(expected, nat.Type);
        }
    }

    [Fact]
    public void Nat_cache_round_trip_and_expiry()
    {
        try
        {
            // Save followed by Load with the same signature returns an equal profile; any other
            // signature loads nothing.
            var profile = new NatProfile(NatType.PortRestricted, new IPEndPoint(IPAddress.Parse("198.51.100.7"), 40000), true, false, false);
            NatCache.Save("sig-a", profile);
            Assert.Equal(profile, NatCache.Load("sig-a"));
            Assert.Null(NatCache.Load("sig-b"));
            // The cache file is overwritten with a sig-a entry stamped 25 hours ago in Unix
            // seconds, and Load must treat it as expired.
            var old = DateTimeOffset.UtcNow.AddHours(-25).ToUnixTimeSeconds();
            File.WriteAllText(Path.Combine(McStudio, "nat-cache.json"),
                $"{{\"sig\":\"sig-a\",\"at\":{old},\"type\":\"FullCone\",\"public\":\"\",\"eim\":true,\"eif\":true,\"upnp\":false}}");
            Assert.Null(NatCache.Load("sig-a"));
        }
        finally { NatCache.Invalidate(); }
    }

    [Fact]
    public void Config_file_overrides_default()
    {
        var path = Path.Combine(McStudio, "multiplayer.json");
        // The existing file is kept and written back in finally, because the test deletes and
        // rewrites it.
        var saved = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            Directory.CreateDirectory(McStudio);
            File.Delete(path);
            // With no file, Load returns the Default instance itself.
            Assert.Same(MultiplayerConfig.Default, MultiplayerConfig.Load());

            // The trailing slash is dropped and the websocket URL becomes wss on the same host
            // plus /ws. NotifyUrl appends /notify to it, and RelayAddress joins host and port with
            // a colon.
            File.WriteAllText(path, "{\"url\":\"https://127.0.0.1:9443/\",\"relay\":\"127.0.0.1\",\"relayPort\":9444,\"certSha256\":\"ab:cd\"}");
            var c = MultiplayerConfig.Load();
            Assert.Equal(new MultiplayerConfig("https://127.0.0.1:9443", "wss://127.0.0.1:9443/ws", "ab:cd", "127.0.0.1", 9444), c);
            Assert.Equal("wss://127.0.0.1:9443/ws/notify", c.NotifyUrl);
            Assert.Equal("127.0.0.1:9444", c.RelayAddress);

            // A file with only url keeps the default certificate pin.
            File.WriteAllText(path, "{\"url\":\"https://127.0.0.1:9443\"}");
            Assert.Equal(MultiplayerConfig.Default.CertSha256, MultiplayerConfig.Load().CertSha256);
            // An http url rejects the whole file: Load falls back to Default even though a pin is
            // given.
            File.WriteAllText(path, "{\"url\":\"http://127.0.0.1:9443\",\"certSha256\":\"ab\"}");
            Assert.Same(MultiplayerConfig.Default, MultiplayerConfig.Load());
        }
        finally
        {
            if (saved != null) File.WriteAllText(path, saved); else File.Delete(path);
        }
    }

    [Fact]
    public void Progress_never_moves_back_but_shows_same_level_texts()
    {
        var seen = new List<(int, string)>();
        var p = new ProgressModel();
        p.Changed += (v, t) => seen.Add((v, t));
        p.Report(10, "已加入房间");
        p.Report(10, "已进入房间，准备网络探测…");
        // 5 after 10 is dropped, while the earlier repeat of 10 with new text was delivered.
        p.Report(5, "正在加入房间…");
        // Punch(2500, 5000, …) is expected to report 62.
        p.Punch(2500, 5000, "打洞");
        // Fail keeps level 62 and only changes the text; Done jumps to 100.
        p.Fail("失败");
        p.Done("完成");
        // After Done, a report of 0 is accepted, and 5 then passes because it is above 0.
        p.Report(0, "已离开房间");
        p.Report(5, "正在加入房间…");
        Assert.Equal([(10, "已加入房间"), (10, "已进入房间，准备网络探测…"), (62, "打洞"), (62, "失败"), (100, "完成"), (0, "已离开房间"), (5, "正在加入房间…")], seen);
    }

    [Fact]
    public void Certificate_pinning()
    {
        using var cert = SelfSigned();
        using var other = SelfSigned();
        var hex = cert.GetCertHashString(HashAlgorithmName.SHA256);
        // GetCertHashString gives uppercase hex without separators. The pin is built as lowercase
        // colon-separated pairs, so CertPinning must accept that form.
        var pin = new CertPinning(string.Join(':', hex.Chunk(2).Select(c => new string(c))).ToLowerInvariant());
        Assert.True(pin.Validate(cert));
        // A matching pin is accepted even when chain validation fails, as it does for a
        // self-signed certificate.
        Assert.True(pin.ValidateSsl(cert, null, System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(pin.Validate(other));
        // A null certificate is rejected, and a malformed pin string throws FormatException.
        Assert.False(pin.Validate(null));
        Assert.ThrowsAny<FormatException>(() => new CertPinning("abc"));
    }

    internal static X509Certificate2 SelfSigned()
    {
        // P-256 self-signed certificate, valid from a day ago to a day ahead.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new CertificateRequest("CN=test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    [Fact]
    public void Account_is_stored_protected_and_cleared()
    {
        try
        {
            // Round trip through AccountStore. The token text must not appear verbatim in the
            // stored JSON.
            AccountStore.Save(2000000001, "小明", "tok-secret");
            Assert.Equal((2000000001L, "小明", "tok-secret"), AccountStore.Load() is { } a ? (a.Uid, a.Nickname, a.Token) : default);
            Assert.DoesNotContain("tok-secret", File.ReadAllText(Path.Combine(McStudio, "multiplayer-account.json")));

            StudioAccount.Save(new UserIdentity("2000000002", "小红", "tok-2", 2000000002));
            Assert.Equal(new UserIdentity("2000000002", "小红", "tok-2", 2000000002), StudioAccount.Load());
            // Saving an identity with an empty token leaves the previously stored account in
            // place.
            StudioAccount.Save(new UserIdentity("2000000003", "无令牌", "", 2000000003));
            Assert.Equal(2000000002, StudioAccount.Load()!.Uid);

            // StudioAccount.Clear also empties AccountStore, as the next assertion checks.
            StudioAccount.Clear();
            Assert.Null(AccountStore.Load());
            Assert.Null(StudioAccount.Load());
        }
        finally { AccountStore.Clear(); }
    }

    [Fact]
    public void Studio_config_load_and_parse()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "{\"url\":\"https://studio.example/\"}");
        Assert.Equal("https://studio.example", StudioConfig.Load(file).BaseUrl);
        File.Delete(file);
        // Parse trims every trailing slash. The second field stays empty even though the JSON
        // carries a key value.
        Assert.Equal(new StudioConfig("https://studio.example", ""), StudioConfig.Parse("{\"url\":\"https://studio.example//\",\"key\":\"k\"}"));
        // A null or absent url yields empty strings. Malformed JSON surfaces as JsonException, and
        // a numeric url as InvalidOperationException.
        Assert.Equal(new StudioConfig("", ""), StudioConfig.Parse("{\"url\":null}"));
        Assert.Equal(new StudioConfig("", ""), StudioConfig.Parse("{}"));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => StudioConfig.Parse("{"));
        Assert.Throws<InvalidOperationException>(() => StudioConfig.Parse("{\"url\":3}"));
        // With an empty second argument, DisplayName is the last argument zero-padded to ten
        // digits, and Key is the first argument.
        Assert.Equal("0000000042", new FriendEntry("x", "", 0, false, 42).DisplayName);
        Assert.Equal("mail", new FriendEntry("mail", "", 0).Key);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port. IPv6 addresses get an IPv6 socket.
    /// </summary>
    static Socket Udp(IPAddress? at = null)
    {
        at ??= IPAddress.Loopback;
        var s = new Socket(at.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(at, 0));
        return s;
    }

    static IPEndPoint Ep(Socket s) => (IPEndPoint)s.LocalEndPoint!;

    static readonly byte[] Room = KeySchedule.RoomHash("r");
    static readonly byte[] Key = KeySchedule.PunchKey("t");

    [Fact]
    public async Task Punching_between_two_sockets_and_with_nobody()
    {
        using var a = Udp();
        using var b = Udp();
        var budget = TimeSpan.FromSeconds(5);
        // Each side punches toward the other with the same room and key. Both must succeed, see
        // the other as remote, and report technique L2.
        var ra = PunchEngine.RunAsync(new PunchOptions(a, null, [Ep(b)], Room, Key, budget));
        var rb = PunchEngine.RunAsync(new PunchOptions(b, null, [Ep(a)], Room, Key, budget));
        var results = await Task.WhenAll(ra, rb);
        Assert.All(results, r => Assert.True(r.Success));
        Assert.Equal(Ep(b), results[0].Remote);
        Assert.Equal(Ep(a), results[1].Remote);
        Assert.Equal("L2", results[0].Technique);

        // 没人真正应答：上一次会话里同一房间密钥的旧 ACK（回显的不是本次 nonce）不算确认。
        using var lonely = Udp();
        // lonely never runs the engine and sends one type-2 packet with a random nonce, which must
        // not count as confirmation.
        var lonelyRun = PunchEngine.RunAsync(new PunchOptions(a, null, [Ep(lonely)], Room, Key, TimeSpan.FromSeconds(1.5)));
        await Task.Delay(200);
        lonely.SendTo(PacketCodec.BuildPunch(Room, 2, RandomNumberGenerator.GetBytes(8), Key), Ep(a));
        var fail = await lonelyRun;
        Assert.False(fail.Success);
        // Failure comes only when the 1.5 s budget runs out, with slack up to 3 s.
        Assert.InRange(fail.Elapsed, TimeSpan.FromSeconds(1.4), TimeSpan.FromSeconds(3));

        // 双栈：v6 上先到的几个无关包不能让 v4 上随后的确认被丢掉。
        using var c = Udp();
        using var peer4 = Udp();
        using var v6 = Udp(IPAddress.IPv6Loopback);
        using var peer6 = Udp(IPAddress.IPv6Loopback);
        var dual = PunchEngine.RunAsync(new PunchOptions(c, v6, [Ep(peer4), Ep(peer6)], Room, Key, TimeSpan.FromSeconds(3)));
        var probe = new byte[64];
        // Blocks until the first probe reaches peer4.
        Assert.Equal(PacketCodec.PunchSize, peer4.Receive(probe));
        for (var i = 0; i < 3; i++)
        {
            peer6.SendTo(new byte[] { 1, 2, 3 }, Ep(v6));
            await Task.Delay(50);
        }
        // Bytes 3 to 10 of the probe are its 8-byte nonce. Echoing them in a type-2 packet is what
        // the engine accepts as acknowledgement.
        peer4.SendTo(PacketCodec.BuildPunch(Room, 2, probe[3..11], Key), Ep(c));
        var hit = await dual;
        Assert.True(hit.Success);
        Assert.Equal(Ep(peer4), hit.Remote);
    }

    [Fact]
    public async Task Consent_between_two_sockets()
    {
        using var a = Udp();
        using var b = Udp();
        // Two rounds 100 ms apart with a shared key: both sides succeed.
        var both = await Task.WhenAll(
            Consent.VerifyAsync(a, Ep(b), Room, Key, rounds: 2, intervalMs: 100),
            Consent.VerifyAsync(b, Ep(a), Room, Key, rounds: 2, intervalMs: 100));
        Assert.Equal([true, true], both);

        using var c = Udp();
        using var d = Udp();
        // With different keys, neither side accepts the other's packets.
        var foreign = await Task.WhenAll(
            Consent.VerifyAsync(c, Ep(d), Room, Key, rounds: 1),
            Consent.VerifyAsync(d, Ep(c), Room, KeySchedule.PunchKey("other"), rounds: 1));
        Assert.Equal([false, false], foreign);
    }

    internal static async Task<(TcpListener Listener, int Port)> EchoServerAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                // Accept throws once the listener is closed, which ends the loop.
                try { c = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () => { using (c) await c.GetStream().CopyToAsync(c.GetStream()); });
            }
        });
        await Task.Yield();
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    internal static async Task AssertEchoAsync(string localAddress, int size = 200_000)
    {
        Assert.True(Endpoint.TryParse(localAddress, out var entry));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(entry.ToIPEndPoint());
        var stream = tcp.GetStream();
        var data = RandomNumberGenerator.GetBytes(size);
        // The write runs while reading. If the 200,000-byte write were awaited first, it could
        // stall once the buffers in both directions fill, because nothing drains the echo.
        var writing = stream.WriteAsync(data).AsTask();
        var back = new byte[size];
        // Fails the test after 20 s if the echo never completes.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await stream.ReadExactlyAsync(back, cts.Token);
        await writing;
        Assert.Equal(data, back);
    }

    [Fact]
    public async Task Kcp_bridge_carries_bytes_to_the_host_game_port()
    {
        var (echo, port) = await EchoServerAsync();
        // Disposing the listener's socket at the end stops the echo accept loop.
        using var _ = echo.Server;
        var a = Udp();
        var b = Udp();
        // The host runs on b aimed at a, and the joiner on a aimed at b, both with the same
        // ticket.
        await using var host = new KcpRunner(b, Ep(a), "ticket");
        await using var joiner = new KcpRunner(a, Ep(b), "ticket");
        var ended = 0;
        joiner.Ended += () => Interlocked.Increment(ref ended);
        host.ConnectUpstream("127.0.0.1", port);
        var local = joiner.ListenLocal();
        // ListenLocal is idempotent: a second call returns the same address.
        Assert.Equal(local, joiner.ListenLocal());

        // Random bytes go through the joiner's local port, over KCP, to the echo server and back.
        await AssertEchoAsync(local);

        // 游戏端断开即会话结束：Ended 只触发一次。
        await Task.Delay(300);
        // After disposal, Ended must have fired exactly once and Alive must be false.
        await joiner.DisposeAsync();
        Assert.Equal(1, ended);
        Assert.False(joiner.Alive);
    }

    [Fact]
    public void Firewall_through_netsh_and_without_it()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        var rules = Path.Combine(Directory.CreateTempSubdirectory("fw").FullName, "rules");
        try
        {
            // NETSH_RULES names the file the stub netsh records rules in. The stubs directory goes
            // first on PATH, joined with a colon.
            Environment.SetEnvironmentVariable("NETSH_RULES", rules);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Root, "stubs") + ":" + path);
            Assert.False(Firewall.IsReady);
            Assert.True(MultiplayerSession.EnsureFirewall());
            Assert.True(Firewall.IsReady);
            Assert.Contains("protocol=UDP", File.ReadAllText(rules));
            Assert.True(Firewall.Ensure(true, true));
            // After Ensure(true, true), the rules file holds exactly two lines.
            Assert.Equal(2, File.ReadAllLines(rules).Length);

            // PATH now holds only a directory without netsh, so Ensure fails and IsReady falls
            // back to false.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(rules));
            Assert.False(Firewall.Ensure(true, false));
            Assert.False(Firewall.IsReady);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("NETSH_RULES", null);
        }
    }

    [Fact]
    public async Task Upnp_maps_the_port_on_the_router_and_removes_it()
    {
        Repo.RequireLoopbackOnly();
        await using (var router = new LORVARA.Stubs.UpnpRouter(IPAddress.Parse("127.0.0.9")).Start())
        {
            await using var mapper = new UpnpMapper();
            Assert.True(await mapper.TryMapAsync(40000, TimeSpan.FromSeconds(3), default));
            Assert.Equal((IPAddress.Parse("127.0.0.9"), true), (mapper.ExternalAddress, mapper.Mapped));
            Assert.Equal(("127.0.0.1", 40000), router.Mappings[("UDP", 40000)]);
            // The explicit dispose must delete the mapping; the await using disposes the mapper a
            // second time.
            await mapper.DisposeAsync();
            Assert.Empty(router.Mappings);
        }

        var watch = System.Diagnostics.Stopwatch.StartNew();
        await using var alone = new UpnpMapper();
        // With no router, TryMapAsync gives up after its 1 s timeout.
        Assert.False(await alone.TryMapAsync(40001, TimeSpan.FromSeconds(1), default));
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(3));
        Assert.False(alone.Mapped);
    }

    [Fact]
    public async Task Waiting_room_retries_after_45_seconds_then_goes_direct()
    {
        var steps = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var released = new TaskCompletionSource();
        var ep = new IPEndPoint(IPAddress.Loopback, 40002);
        // retry returns a successful punch to ep; release completes released.
        await using var waiting = new RelayWaitingRoom(
            _ => { steps.Enqueue("retry"); return Task.FromResult(new PunchResult(true, ep, "L2", 2, TimeSpan.Zero)); },
            () => { steps.Enqueue("direct"); return Task.CompletedTask; },
            () => { steps.Enqueue("release"); released.SetResult(); return Task.CompletedTask; });
        waiting.Start();
        // A second Start must not run another loop, which would show up as duplicate steps.
        waiting.Start();
        // Nothing happens in the first 40 s. The full retry, direct, release sequence must finish
        // within the next 20 s, bracketing a retry at about 45 s.
        await Task.Delay(TimeSpan.FromSeconds(40));
        Assert.Empty(steps);
        await released.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(["retry", "direct", "release"], steps);
        // DirectAvailable and DirectEndpoint come from the successful retry result.
        Assert.Equal((true, ep), (waiting.DirectAvailable, waiting.DirectEndpoint));

        // 释放时在等待中的循环立即结束，不再重试。
        var idle = new RelayWaitingRoom(_ => throw new InvalidOperationException());
        idle.Start();
        await idle.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(2));
        Assert.False(idle.DirectAvailable);
    }

    [Fact]
    public void Log_keeps_recent_lines_and_survives_a_bad_listener()
    {
        var seen = new System.Collections.Concurrent.ConcurrentQueue<string>();
        Action<string> listener = seen.Enqueue;
        // A throwing listener must not stop delivery to the other listener or break Write.
        Action<string> bad = _ => throw new InvalidOperationException();
        Log.Line += listener;
        Log.Line += bad;
        try
        {
            for (var i = 0; i < 450; i++) Log.Write("测试行 " + i);
        }
        finally
        {
            Log.Line -= listener;
            Log.Line -= bad;
        }
        // Every one of the 450 lines reached the good listener. The text follows a prefix, hence
        // the leading space in the match.
        Assert.Equal(450, seen.Count(l => l.Contains(" 测试行 ")));
        var snapshot = Log.Snapshot();
        // The snapshot keeps at most 400 lines: it holds the newest written line and has dropped
        // the first.
        Assert.InRange(snapshot.Count, 1, 400);
        Assert.EndsWith(" 测试行 449", snapshot.Last(l => l.Contains(" 测试行 ")));
        Assert.DoesNotContain(snapshot, l => l.EndsWith(" 测试行 0"));
    }

    [Fact]
    public async Task Room_assembler_adapter()
    {
        var adapter = new RoomAssemblerAdapter();
        // Without delegates, the adapter gives port 25565 for the host and null for the joiner.
        Assert.Equal(25565, await adapter.EnsureHostServerAsync(default));
        Assert.Null(await adapter.PrepareJoinerAsync("AB12", default));
        adapter.StartHostServer = _ => Task.FromResult<int?>(30000);
        adapter.PrepareJoinerClient = (code, _) => Task.FromResult<string?>("127.0.0.1:3456#" + code);
        Assert.Equal(30000, await adapter.EnsureHostServerAsync(default));
        Assert.Equal("127.0.0.1:3456#AB12", await adapter.PrepareJoinerAsync("AB12", default));
        // Null, zero and negative ports from StartHostServer raise MultiplayerException with Stage
        // set to assembler.
        foreach (var bad in new int?[] { null, 0, -1 })
        {
            adapter.StartHostServer = _ => Task.FromResult(bad);
            var ex = await Assert.ThrowsAsync<MultiplayerException>(() => adapter.EnsureHostServerAsync(default));
            Assert.Equal("assembler", ex.Stage);
        }
    }
}
