/*
 * Keeps a single NAT profile in a JSON file, keyed by a signature of this machine's IPv4 addresses
 * and gateways. Load returns the profile only when the stored signature matches the one passed in
 * and the entry is at most 24 hours old. On a mismatch, a missing file or any read or parse error,
 * Load returns null. Save overwrites the file with a new timestamp, and Invalidate deletes it.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.P2P;

/// <summary>缓存文件，路径用 AppDomain.CurrentDomain.BaseDirectory，禁用 AppContext.BaseDirectory。</summary>
public static class NatCache
{
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(24);
    private static readonly object WriteGate = new();

    /// <summary>
    /// Each read creates the directory if it is missing.
    /// </summary>
    private static string FilePath
    {
        get
        {
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mcstudio");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "nat-cache.json");
        }
    }

    public static string Signature()
    {
        var parts = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var ip = nic.GetIPProperties();
                foreach (var addr in ip.UnicastAddresses)
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        parts.Add(addr.Address.ToString());
                foreach (var gw in ip.GatewayAddresses)
                    if (gw.Address.AddressFamily == AddressFamily.InterNetwork)
                        parts.Add("gw:" + gw.Address);
            }
        }
        catch { }
        parts.Sort(StringComparer.Ordinal);
        return string.Join('|', parts);
    }

    public static NatProfile? Load(string signature)
    {
        try
        {
            string path = FilePath;
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            if (!root.TryGetProperty("sig", out var sigEl) || sigEl.GetString() != signature) return null;
            if (!root.TryGetProperty("at", out var atEl) || atEl.ValueKind != JsonValueKind.Number) return null;
            var at = DateTimeOffset.FromUnixTimeSeconds(atEl.GetInt64());
            // A timestamp in the future gives a negative age, which passes this check.
            if (DateTimeOffset.UtcNow - at > Ttl) return null;

            // Unparsable type text becomes Unknown. A missing "type" property throws, and the
            // catch then returns null.
            var type = Enum.TryParse<NatType>(root.GetProperty("type").GetString(), out var parsedType) ? parsedType : NatType.Unknown;
            IPEndPoint? pub = null;
            if (root.TryGetProperty("public", out var pubEl))
            {
                string? text = pubEl.GetString();
                if (!string.IsNullOrEmpty(text) && Endpoint.TryParse(text, out var ep))
                    pub = ep.ToIPEndPoint();
            }
            // A missing flag reads as false. A flag that is not a boolean throws, so Load returns
            // null.
            return new NatProfile(type, pub,
                root.TryGetProperty("eim", out var eim) && eim.GetBoolean(),
                root.TryGetProperty("eif", out var eif) && eif.GetBoolean(),
                root.TryGetProperty("upnp", out var upnp) && upnp.GetBoolean());
        }
        catch { return null; }
    }

    public static void Save(string signature, NatProfile profile)
    {
        // The lock serializes writes only within this process.
        lock (WriteGate)
        {
            try
            {
                var payload = new
                {
                    sig = signature,
                    at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    type = profile.Type.ToString(),
                    @public = profile.Public?.ToString() ?? "",
                    eim = profile.MappingIndependent,
                    eif = profile.FilteringIndependent,
                    upnp = profile.Upnp
                };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(payload));
            }
            catch (Exception ex) { Log.Write("写入 NAT 缓存失败：" + ex.Message); }
        }
    }

    public static void Invalidate()
    {
        // A failed delete is ignored.
        try { string path = FilePath; if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
