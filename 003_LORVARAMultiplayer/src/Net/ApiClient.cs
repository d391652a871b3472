/*
 * Wraps the multiplayer HTTP API: login and QQ OAuth, friends, NAT punch history and stats, and a
 * health probe. Each public call builds a path and optional bearer token and goes through GetAsync
 * or PostAsync into SendAsync. SendAsync retries transport failures, turns error statuses into
 * MultiplayerApiException and returns a parsed JsonDocument. The lenient ReadString and ReadLong
 * helpers map each response onto the small result records. One HttpClient with a
 * pinned-certificate handler is shared by every call until Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.Net;

public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly MultiplayerConfig _config;

    public MultiplayerConfig Config => _config;

    public ApiClient(MultiplayerConfig config)
    {
        _config = config;
        // The TLS callback builds a new CertPinning from config.CertSha256 on each validation, and
        // its ValidateSsl result alone decides whether the server certificate is accepted.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                new CertPinning(config.CertSha256).ValidateSsl(cert, null, errors)
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = config.BaseUri,
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public async Task<LoginResult> LoginAsync(long uid, string password, CancellationToken ct = default)
    {
        // No bearer is sent here. Missing response fields come back as 0 or "" rather than
        // throwing.
        using var doc = await PostAsync("/api/login", new { uid, password }, null, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        return new LoginResult(ReadLong(root, "uid"), ReadString(root, "nickname"), ReadString(root, "token"));
    }

    public async Task LogoutAsync(string token, CancellationToken ct = default)
    {
        // The response body is not used; the using only releases the parsed document.
        using var doc = await PostAsync("/api/logout", new { }, token, ct).ConfigureAwait(false);
    }

    public async Task<MeResult> MeAsync(string token, CancellationToken ct = default)
    {
        using var doc = await GetAsync("/api/me", token, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        return new MeResult(ReadLong(root, "uid"), ReadString(root, "nickname"));
    }

    /// <summary>改密码。成功返回新 token（旧 token 立即失效）。UID 改密码要同时给原密码。</summary>
    public async Task<string> ChangePasswordAsync(string token, string oldPassword, string newPassword, CancellationToken ct = default)
    {
        // The old password goes in the "password" field. The caller must switch to the returned
        // token.
        using var doc = await PostAsync("/api/account/password", new { password = oldPassword, new_password = newPassword }, token, ct).ConfigureAwait(false);
        return ReadString(doc.RootElement, "token");
    }

    /// <summary>
    /// Builds an absolute URL from BaseUrl without sending a request, e.g. link "a b" becomes
    /// ...start?link=a%20b.
    /// </summary>
    public string QqStartUrl(string link) => $"{_config.BaseUrl}/api/oauth/qq/start?link={Uri.EscapeDataString(link)}";

    /// <summary>取 QQ 登录页 URL（/api/oauth/qq/url?link=）。</summary>
    public async Task<string> QqAuthUrlAsync(string link, CancellationToken ct = default)
    {
        using var doc = await GetAsync($"/api/oauth/qq/url?link={Uri.EscapeDataString(link)}", null, ct).ConfigureAwait(false);
        return ReadString(doc.RootElement, "url");
    }

    public async Task<QqPollResult> PollQqAsync(string link, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/oauth/qq/poll", new { link }, null, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        // Every field is read leniently, so absent ones are "" or 0 and the caller must tell the
        // outcome from Status.
        return new QqPollResult(
            ReadString(root, "status"),
            ReadString(root, "token"),
            ReadLong(root, "uid"),
            ReadString(root, "nickname"),
            ReadString(root, "reg_token"),
            ReadString(root, "error"));
    }

    /// <summary>QQ 绑定页完成注册（reg_token 换登录态）。成功返回登录结果。</summary>
    public async Task<LoginResult> CompleteRegistrationAsync(string regToken, string password, string confirm, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/account/complete",
            new { reg_token = regToken, password, confirm }, null, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        return new LoginResult(ReadLong(root, "uid"), ReadString(root, "nickname"), ReadString(root, "token"));
    }

    // ========== 社交：好友（token）==========

    public async Task<FriendsResult> FriendsAsync(string token, CancellationToken ct = default)
    {
        using var doc = await GetAsync("/api/friends", token, ct).ConfigureAwait(false);
        var root = doc.RootElement;
        return new FriendsResult(ReadFriends(root, "friends"), ReadFriends(root, "incoming"), ReadFriends(root, "outgoing"));
    }

    public Task FriendRequestAsync(string token, long uid, CancellationToken ct = default) =>
        Ignore(PostAsync("/api/friends/request", new { uid }, token, ct));

    public Task FriendAcceptAsync(string token, long uid, CancellationToken ct = default) =>
        Ignore(PostAsync("/api/friends/accept", new { uid }, token, ct));

    public Task FriendRemoveAsync(string token, long uid, CancellationToken ct = default) =>
        Ignore(PostAsync("/api/friends/remove", new { uid }, token, ct));

    /// <summary>NAT 经验：按路由签名取各打洞手段的历史成功次数。</summary>
    public async Task<NatHistResult> NatHistAsync(string routerSig, CancellationToken ct = default)
    {
        using var doc = await GetAsync($"/api/nat/hist?router_sig={Uri.EscapeDataString(routerSig)}", null, ct).ConfigureAwait(false);
        var dict = new Dictionary<string, int>();
        // Entries whose values are not JSON numbers are skipped; a missing or non-object "hist"
        // yields an empty dictionary.
        if (doc.RootElement.TryGetProperty("hist", out var h) && h.ValueKind == JsonValueKind.Object)
            foreach (var p in h.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) dict[p.Name] = p.Value.GetInt32();
        return new NatHistResult(dict);
    }

    /// <summary>
    /// With default serializer options, the payload's PascalCase property names are sent unchanged.
    /// </summary>
    public Task ReportPunchAsync(string token, PunchStatPayload payload, CancellationToken ct = default) =>
        Ignore(PostAsync("/api/stats/punch", payload, token, ct));

    /// <summary>GET /healthz 连通性探针（无需鉴权）。</summary>
    public async Task<bool> HealthAsync(CancellationToken ct = default)
    {
        // Any exception, including cancellation or an API error status, is reported as false
        // rather than thrown.
        try
        {
            using var doc = await GetAsync("/healthz", null, ct).ConfigureAwait(false);
            // Only a literal JSON true counts; "ok": 1 or "ok": "true" give false.
            return doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    private static IReadOnlyList<FriendItem> ReadFriends(JsonElement root, string prop)
    {
        var list = new List<FriendItem>();
        // A missing or non-array property gives an empty list, not an error.
        if (!root.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        // Online is true only for a literal JSON true, so a missing flag reads as offline.
        foreach (var it in arr.EnumerateArray())
            list.Add(new FriendItem(ReadLong(it, "uid"), ReadString(it, "nickname"),
                it.TryGetProperty("online", out var on) && on.ValueKind == JsonValueKind.True));
        return list;
    }

    /// <summary>
    /// A non-string value, e.g. a number, yields "" instead of its text.
    /// </summary>
    private static string ReadString(JsonElement root, string prop) =>
        root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static long ReadLong(JsonElement root, string prop)
    {
        if (!root.TryGetProperty(prop, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number) return v.GetInt64();
        // Accepts the uid as a number or a numeric string: "42" gives 42, while "abc", null or
        // bool give 0.
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var n) ? n : 0;
    }

    /// <summary>
    /// Awaits a request whose body is not needed and disposes the parsed document. On failure or
    /// cancellation it rethrows the underlying exception rather than an AggregateException.
    /// </summary>
    private Task Ignore(Task<JsonDocument> task) => task.ContinueWith(t =>
    {
        // GetBaseException unwraps the AggregateException so callers catch MultiplayerApiException
        // or HttpRequestException directly.
        if (t.IsFaulted) throw t.Exception!.GetBaseException();
        // For a cancelled task GetResult throws the cancellation exception; otherwise it yields
        // the document, which is disposed because no caller reads it.
        t.GetAwaiter().GetResult().Dispose();
    }, TaskScheduler.Default);

    /// <summary>
    /// The request is built inside a factory because an HttpRequestMessage cannot be sent twice,
    /// and each retry needs a fresh one.
    /// </summary>
    private Task<JsonDocument> GetAsync(string path, string? bearer, CancellationToken ct) =>
        SendAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, path);
            // A null or empty token means the request goes without an Authorization header.
            if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return req;
        }, ct);

    private Task<JsonDocument> PostAsync(string path, object body, string? bearer, CancellationToken ct) =>
        SendAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return req;
        }, ct);

    private async Task<JsonDocument> SendAsync(Func<HttpRequestMessage> factory, CancellationToken ct)
    {
        // Runs at most three attempts. Only the exceptions filtered below loop again; a
        // MultiplayerApiException or a third failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            HttpRequestMessage? req = null;
            try
            {
                req = factory();
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                JsonDocument doc;
                try
                {
                    // An empty or whitespace body is parsed as "{}", so bodiless successes still
                    // yield a document.
                    doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                }
                catch (JsonException)
                {
                    // Non-JSON bodies, such as proxy HTML pages, become a bad_response error
                    // carrying at most the first 200 characters.
                    throw new MultiplayerApiException((int)resp.StatusCode, "bad_response", text.Length > 200 ? text[..200] : text);
                }
                // On success the caller owns the returned document and must dispose it.
                if (resp.IsSuccessStatusCode) return doc;

                var code = ReadString(doc.RootElement, "code");
                var msg = ReadString(doc.RootElement, "msg");
                // The error document is disposed here because it never reaches a caller.
                doc.Dispose();
                throw new MultiplayerApiException((int)resp.StatusCode, code, msg);
            }
            catch (HttpRequestException) when (attempt < 3 && !ct.IsCancellationRequested)
            {
                await Task.Delay(attempt * 800, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (attempt < 3 && !ct.IsCancellationRequested)
            {
                // Backoff grows linearly: 800 ms after attempt 1, 1600 ms after attempt 2.
                // Cancelling during the wait throws out of the loop.
                await Task.Delay(attempt * 800, ct).ConfigureAwait(false);
            }
            finally
            {
                // Each attempt's request is disposed whether it succeeded, threw or will be
                // retried.
                req?.Dispose();
            }
        }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Sent as the body of ReportPunchAsync.
/// </summary>
public sealed record PunchStatPayload(
    string RoomId, string Result, string Tech, int Level, long ElapsedMs,
    int NatConf, int Inbound, int V6, string RouterSig);

public sealed record LoginResult(long Uid, string Nickname, string Token);
public sealed record MeResult(long Uid, string Nickname);

public sealed record FriendItem(long Uid, string Nickname, bool Online);
