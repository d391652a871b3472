/*
 * Builds the multiplayer endpoint settings from mcstudio/multiplayer.json under the program
 * directory, or falls back to the built-in Default. Load accepts the file only if its url is
 * absolute HTTPS and its WebSocket URL, given or derived, uses wss. Any other problem, including
 * unreadable JSON, returns Default as a whole. The derived properties turn the stored strings into
 * the forms that callers use.
 */
using System.Net.Http;
using System.Text.Json;

namespace LORVARA.Multiplayer.Core;

/// <summary>
/// 多人联机对接配置。
/// 配置文件：程序目录下的 mcstudio/multiplayer.json。
/// </summary>
public sealed record MultiplayerConfig(
    string BaseUrl,
    string WsUrl,
    string CertSha256,
    string ServerHost,
    int RelayPort,
    int StunPort = 443)
{
    // 内置的公开中继，用户零配置直接可用。
    // 自建服务器场景：放一个同名 multiplayer.json 覆盖即可。
    public static MultiplayerConfig Default { get; } = new(
        BaseUrl: "https://203.0.113.10:8804",
        WsUrl: "wss://203.0.113.10:8804/ws",
        CertSha256: "01466998AD37A9A7E0B8E75118AB2B804BEC411EA897E913EC67F6FBEAEC35FD",
        ServerHost: "203.0.113.10",
        RelayPort: 7000);

    public static MultiplayerConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "mcstudio", "multiplayer.json");
        if (!File.Exists(path)) return Default;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            string? url = root.TryGetProperty("url", out var up) ? up.GetString() : null;
            if (string.IsNullOrWhiteSpace(url)) return Default;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var bu) || bu.Scheme != Uri.UriSchemeHttps)
                return Default;

            string? ws = root.TryGetProperty("ws", out var wp) ? wp.GetString() : null;
            string? relay = root.TryGetProperty("relay", out var rp) ? rp.GetString() : null;
            string? cert = root.TryGetProperty("certSha256", out var cp) ? cp.GetString() : null;
            // A missing or non-numeric relayPort falls back to 7000. StunPort is never read from
            // the file and keeps 443.
            int rport = root.TryGetProperty("relayPort", out var rop) && rop.ValueKind == JsonValueKind.Number
                ? rop.GetInt32() : 7000;
            var wsUrl = string.IsNullOrWhiteSpace(ws) ? $"wss://{bu.Authority}/ws" : ws;
            if (!Uri.TryCreate(wsUrl, UriKind.Absolute, out var wsUri) || wsUri.Scheme != "wss")
                return Default;

            // The file's certSha256 pins the configured server's certificate; without it the
            // built-in fingerprint stays.
            return new MultiplayerConfig(
                BaseUrl: url.TrimEnd('/'),
                WsUrl: wsUrl,
                CertSha256: string.IsNullOrWhiteSpace(cert) ? Default.CertSha256 : cert,
                ServerHost: string.IsNullOrWhiteSpace(relay) ? bu.Host : relay,
                RelayPort: rport);
        }
        catch
        {
            return Default;
        }
    }

    public Uri BaseUri => new(BaseUrl.TrimEnd('/') + "/");

    public string RelayAddress => $"{ServerHost}:{RelayPort}";

    public string NotifyUrl =>
        WsUrl.EndsWith("/ws", StringComparison.OrdinalIgnoreCase)
            ? WsUrl + "/notify"
            : WsUrl.TrimEnd('/') + "/notify";
}
