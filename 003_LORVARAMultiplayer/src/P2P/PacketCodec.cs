/*
 * Builds and checks the authenticated UDP packets of the data plane: punch probes and acks start
 * with "P2", heartbeats with "P3". Each packet ends with the first 16 bytes of an HMAC-SHA256,
 * keyed by key32, over every byte before it. The heartbeat ack is a bare two-byte "PA" with no
 * MAC. The builders read exactly 8 bytes from roomHash8 and nonce8, so shorter arrays throw.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LORVARA.Multiplayer.P2P;

/// <summary>
/// 数据面 UDP 包格式：魔数 + 类型 + 载荷 + HMAC-SHA256 截 16B。
/// </summary>
public static class PacketCodec
{
    public const int PunchSize = 35;          // 2 + 1 + 8 nonce + 8 roomHash + 16 hmac
    public const int HeartbeatSize = 43;      // 2 + 1 + 8 uid + 8 roomHash + 8 ts + 16 hmac
    public const byte PunchTypeProbe = 1;
    public const byte PunchTypeAck = 2;
    public const byte HeartbeatTypeAlive = 1;
    public const byte HeartbeatAck0 = (byte)'P';  // "PA" 二个字节
    public const byte HeartbeatAck1 = (byte)'A';

    /// <summary>
    /// 构建打洞探测（35 字节）。
    /// </summary>
    public static byte[] BuildPunch(byte[] roomHash8, byte type, byte[] nonce8, byte[] key32)
    {
        var pkt = new byte[PunchSize];
        pkt[0] = (byte)'P'; pkt[1] = (byte)'2';        // 魔数 "P2"
        pkt[2] = type;
        nonce8.AsSpan(0, 8).CopyTo(pkt.AsSpan(3, 8));
        roomHash8.AsSpan(0, 8).CopyTo(pkt.AsSpan(11, 8));
        // The MAC covers bytes 0–18 (magic, type, nonce and room hash), so changing any of them
        // makes verification fail.
        var mac = HMACSHA256.HashData(key32, pkt.AsSpan(0, 19));
        mac.AsSpan(0, 16).CopyTo(pkt.AsSpan(19, 16));
        return pkt;
    }

    /// <summary>
    /// 验证并解析来包；非法返回 0，否则返回包类型（1=probe，2=ack）。
    /// </summary>
    public static byte VerifyPunch(ReadOnlySpan<byte> pkt, byte[] roomHash8, byte[] key32)
    {
        // The cheap length, magic and room-hash checks run before the HMAC is computed. A
        // roomHash8 that is not exactly 8 bytes never matches.
        if (pkt.Length != PunchSize || pkt[0] != (byte)'P' || pkt[1] != (byte)'2')
            return 0;
        if (!pkt.Slice(11, 8).SequenceEqual(roomHash8))
            return 0;
        var expect = HMACSHA256.HashData(key32, pkt.Slice(0, 19));
        // FixedTimeEquals compares the 16 MAC bytes in constant time.
        if (!CryptographicOperations.FixedTimeEquals(expect.AsSpan(0, 16), pkt.Slice(19, 16)))
            return 0;
        // The authenticated type byte is returned as it is, without checking for 1 or 2; the
        // caller decides what it means.
        return pkt[2];
    }

    /// <summary>
    /// 构建心跳包（43 字节）。
    /// </summary>
    public static byte[] BuildHeartbeat(byte type, long uid, byte[] roomHash8, byte[] key32, long? timestamp = null)
    {
        var pkt = new byte[HeartbeatSize];
        pkt[0] = (byte)'P'; pkt[1] = (byte)'3';        // 魔数 "P3"（HMAC 心跳）
        pkt[2] = type;
        // The uid is written big-endian at bytes 3–10 and the timestamp at 19–26; the timestamp
        // defaults to the current Unix time in seconds. The MAC covers bytes 0–26.
        BinaryPrimitives.WriteInt64BigEndian(pkt.AsSpan(3, 8), uid);
        roomHash8.AsSpan(0, 8).CopyTo(pkt.AsSpan(11, 8));
        BinaryPrimitives.WriteInt64BigEndian(pkt.AsSpan(19, 8),
            timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var mac = HMACSHA256.HashData(key32, pkt.AsSpan(0, 27));
        mac.AsSpan(0, 16).CopyTo(pkt.AsSpan(27, 16));
        return pkt;
    }

    /// <summary>
    /// Only the exact two-byte "PA" counts as an ack; it carries no MAC, so anything sending these
    /// two bytes matches.
    /// </summary>
    public static bool IsHeartbeatAck(ReadOnlySpan<byte> pkt)
        => pkt.Length == 2 && pkt[0] == HeartbeatAck0 && pkt[1] == HeartbeatAck1;
}
