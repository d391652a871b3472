/*
 * Derives session values from a shared ticket with HKDF-SHA256 and no salt, giving each use its
 * own info label. Also builds an 8-byte room tag from the SHA-256 of the room id, and seals and
 * opens data with ChaCha20-Poly1305.
 */
using System.Security.Cryptography;
using System.Text;

namespace LORVARA.Multiplayer.P2P;

/// <summary>HKDF-SHA256 密钥派生 + ChaCha20-Poly1305。</summary>
public static class KeySchedule
{
    public static byte[] Derive(string ticket, string info, int length) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(ticket), length, salt: null, Encoding.UTF8.GetBytes(info));

    public static uint KcpConv(string ticket)
    {
        byte[] b = Derive(ticket, "kcp-conv", 4);
        uint conv = BitConverter.ToUInt32(b);
        // A zero conv is replaced by 1, so the result is never 0.
        return conv == 0 ? 1u : conv;
    }

    public static byte[] PunchKey(string ticket) => Derive(ticket, "punch-hmac", 32);
    /// <summary>
    /// Hyphens are removed before hex decoding, so "0A-1B" gives the bytes 0x0A 0x1B.
    /// </summary>
    public static byte[] HeartbeatKey(string hexKey) => Convert.FromHexString(hexKey.Replace("-", "").Trim());

    public static byte[] RoomHash(string roomId)
    {
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(roomId));
        return h[..8];
    }

    /// <summary>密文拼接方向固定为 ct||tag，仅此一种。</summary>
    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext)
    {
        // The output is the ciphertext followed by the 16-byte tag, so it is always 16 bytes
        // longer than the plaintext.
        byte[] ct = new byte[plaintext.Length];
        byte[] tag = new byte[16];
        using var aead = new ChaCha20Poly1305(key);
        aead.Encrypt(nonce, plaintext, ct, tag);
        byte[] output = new byte[ct.Length + tag.Length];
        ct.CopyTo(output.AsSpan());
        tag.CopyTo(output.AsSpan(ct.Length));
        return output;
    }

    public static byte[] Open(byte[] key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> sealedData)
    {
        // Input shorter than 16 bytes cannot hold a tag.
        if (sealedData.Length < 16) throw new CryptographicException("密文长度不足");
        byte[] ct = sealedData[..^16].ToArray();
        byte[] tag = sealedData[^16..].ToArray();
        byte[] plain = new byte[ct.Length];
        using var aead = new ChaCha20Poly1305(key);
        aead.Decrypt(nonce, ct, tag, plain);
        return plain;
    }
}
