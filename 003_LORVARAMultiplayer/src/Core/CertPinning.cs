/*
 * Accepts a TLS server certificate only when the SHA-256 hash of the whole certificate equals a
 * fingerprint given as hex text. The chain and the policy errors reported by the platform are
 * ignored.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LORVARA.Multiplayer.Core;

/// <summary>
/// 自签名证书指纹固定。
///
/// 不走系统信任链，按整张证书的 SHA-256 指纹比对。
/// </summary>
public sealed class CertPinning
{
    /// <summary>期望的 SHA-256 指纹字节。</summary>
    private readonly byte[] _sha256;

    public CertPinning(string sha256Hex)
    {
        // Colons and spaces are removed before decoding, so 'AB:CD:...' and 'ab cd ...' both
        // parse. Any other non-hex text makes Convert.FromHexString throw here.
        _sha256 = Convert.FromHexString(
            sha256Hex.Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant());
    }

    /// <summary>供 ClientWebSocketOptions.RemoteCertificateValidationCallback 使用。</summary>
    public bool Validate(X509Certificate? certificate)
    {
        if (certificate == null)
            return false;
        try
        {
            using var c = new X509Certificate2(certificate);
            var actual = Convert.FromHexString(
                c.GetCertHashString(HashAlgorithmName.SHA256).ToUpperInvariant());
            // The comparison runs in fixed time over arrays of equal length. A different length,
            // or any error while reading the certificate, rejects it.
            return actual.Length == _sha256.Length &&
                   CryptographicOperations.FixedTimeEquals(actual, _sha256);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The signature matches RemoteCertificateValidationCallback; chain and errors are not
    /// consulted.
    /// </summary>
    public bool ValidateSsl(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
        => Validate(certificate);
}
