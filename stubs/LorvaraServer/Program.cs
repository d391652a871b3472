// 替身：多人联机服务端（游戏服务器 + QQ 登录）。本项目不持有真正的服务端，这是让 SDK 与工作室客户端能跑起来的
// 简单实现：只监听 127.0.0.1，状态全在内存里；HTTP 接口、信令 WebSocket（/ws 与 /ws/notify）和 TLS 中继
// 按 SDK 代码读写的字段收发（见 shared/PROTOCOL.md）。启动时生成一张自签名证书供三者共用，
// 并把 mcstudio/multiplayer.json 写进 --out 指定的目录。
//
// 选项：--out DIR  --port N（0 为任选空闲端口）  --relay-port N  --account UID:昵称:密码（可重复）
//       --stun 127.0.0.1:3478,127.0.0.2:3478  --relay-only UID,UID（这些账号的候选不转发，两端只能走中继）
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var opt = new Dictionary<string, List<string>>();
for (var i = 0; i + 1 < args.Length; i += 2)
    (opt.TryGetValue(args[i].TrimStart('-'), out var l) ? l : opt[args[i].TrimStart('-')] = []).Add(args[i + 1]);
string One(string name, string fallback) => opt.TryGetValue(name, out var v) ? v[^1] : fallback;

var state = new State
{
    Stun = One("stun", "127.0.0.1:3478,127.0.0.2:3478").Split(',', StringSplitOptions.RemoveEmptyEntries),
    RelayOnly = One("relay-only", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToHashSet(),
};
foreach (var a in opt.GetValueOrDefault("account") ?? [])
{
    var p = a.Split(':', 3);
    state.Accounts[long.Parse(p[0])] = new Account(long.Parse(p[0]), p[1], p[2]);
}

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(san.Build());
using var ephemeral = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx), null);

var relayListener = new TcpListener(IPAddress.Loopback, int.Parse(One("relay-port", "0")));
relayListener.Start();
state.RelayPort = ((IPEndPoint)relayListener.LocalEndpoint).Port;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(One("port", "0")), l => l.UseHttps(cert)));
var app = builder.Build();
app.UseWebSockets();

static IResult Err(int status, string code, string msg) => Results.Json(new { code, msg }, statusCode: status);
static async Task<JsonElement> Body(HttpContext c)
{
    try { using var doc = await JsonDocument.ParseAsync(c.Request.Body); return doc.RootElement.Clone(); }
    catch (JsonException) { return JsonDocument.Parse("{}").RootElement.Clone(); }
}
static string Str(JsonElement e, string name) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
static long Long(JsonElement e, string name) =>
    e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ? 0
    : v.ValueKind == JsonValueKind.Number ? v.GetInt64() : long.TryParse(v.GetString(), out var n) ? n : 0;
static string Bearer(HttpContext c) =>
    c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : "";
Account? Caller(HttpContext c)
{
    lock (state) return state.Tokens.TryGetValue(Bearer(c), out var uid) ? state.Accounts[uid] : null;
}
object Login(Account a) => new { uid = a.Uid, nickname = a.Nickname, token = state.NewToken(a.Uid) };

app.MapGet("/healthz", () => Results.Json(new { ok = true }));
app.MapPost("/api/login", async (HttpContext c) =>
{
    var b = await Body(c);
    lock (state)
        return state.Accounts.TryGetValue(Long(b, "uid"), out var a) && a.Password == Str(b, "password")
            ? Results.Json(Login(a)) : Err(401, "bad_credential", "UID 或密码错误");
});
app.MapPost("/api/logout", (HttpContext c) =>
{
    lock (state) state.Tokens.Remove(Bearer(c));
    return Results.Json(new { });
});
app.MapGet("/api/me", (HttpContext c) =>
    Caller(c) is { } a ? Results.Json(new { uid = a.Uid, nickname = a.Nickname }) : Err(401, "bad_token", "登录已失效"));
app.MapPost("/api/account/password", async (HttpContext c) =>
{
    var b = await Body(c);
    if (Caller(c) is not { } a) return Err(401, "bad_token", "登录已失效");
    lock (state)
    {
        if (a.Password != Str(b, "password")) return Err(401, "bad_credential", "原密码错误");
        a.Password = Str(b, "new_password");
        state.Tokens.Remove(Bearer(c));
        return Results.Json(new { token = state.NewToken(a.Uid) });
    }
});

// ---- QQ 登录：授权页、轮询、补全注册 ----
app.MapGet("/api/oauth/qq/url", (HttpContext c) => Results.Json(new
{
    url = $"https://127.0.0.1:{c.Request.Host.Port}/api/oauth/qq/start?link={Uri.EscapeDataString(c.Request.Query["link"].ToString())}",
}));
app.MapGet("/api/oauth/qq/start", (HttpContext c) =>
{
    var qq = c.Request.Query["qq"].ToString();
    lock (state) state.Links[c.Request.Query["link"].ToString()] = qq.Length > 0 ? qq : "qq-default";
    return Results.Text("QQ 授权成功，可以回到程序了。\n", "text/plain; charset=utf-8");
});
app.MapPost("/api/oauth/qq/poll", async (HttpContext c) =>
{
    var link = Str(await Body(c), "link");
    lock (state)
    {
        if (!state.Links.TryGetValue(link, out var qq)) return Results.Json(new { status = "pending" });
        if (state.Accounts.Values.FirstOrDefault(a => a.Qq == qq) is { } a)
            return Results.Json(new { status = "token", token = state.NewToken(a.Uid), uid = a.Uid, nickname = a.Nickname });
        var reg = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        state.RegTokens[reg] = qq;
        return Results.Json(new { status = "need_password", reg_token = reg });
    }
});
app.MapPost("/api/account/complete", async (HttpContext c) =>
{
    var b = await Body(c);
    lock (state)
    {
        if (!state.RegTokens.Remove(Str(b, "reg_token"), out var qq)) return Err(400, "register_failed", "QQ 授权票据已失效，请重新扫码");
        if (Str(b, "password").Length == 0 || Str(b, "password") != Str(b, "confirm")) return Err(400, "register_failed", "两次输入的密码不一致");
        if (state.Accounts.Values.Any(a => a.Qq == qq)) return Err(409, "register_failed", "该 QQ 已注册");
        var uid = Math.Max(2_000_000_000, state.Accounts.Keys.DefaultIfEmpty(0).Max() + 1);
        var account = state.Accounts[uid] = new Account(uid, $"QQ用户{uid % 10000:D4}", Str(b, "password")) { Qq = qq };
        return Results.Json(Login(account));
    }
});

// ---- 好友 ----
app.MapGet("/api/friends", (HttpContext c) =>
{
    if (Caller(c) is not { } me) return Err(401, "bad_token", "登录已失效");
    lock (state)
    {
        object Item(long uid) => new { uid, nickname = state.Accounts[uid].Nickname, online = state.Notify.ContainsKey(uid) };
        return Results.Json(new
        {
            friends = state.Friends.Where(f => f.A == me.Uid).Select(f => Item(f.B)).ToList(),
            incoming = state.Requests.Where(r => r.B == me.Uid).Select(r => Item(r.A)).ToList(),
            outgoing = state.Requests.Where(r => r.A == me.Uid).Select(r => Item(r.B)).ToList(),
        });
    }
});
app.MapPost("/api/friends/{op}", async (HttpContext c, string op) =>
{
    var other = Long(await Body(c), "uid");
    if (Caller(c) is not { } me) return Err(401, "bad_token", "登录已失效");
    lock (state)
    {
        if (!state.Accounts.ContainsKey(other) || other == me.Uid) return Err(404, "no_user", "用户不存在");
        switch (op)
        {
            case "request":
                if (!state.Friends.Contains((me.Uid, other))) state.Requests.Add((me.Uid, other));
                break;
            case "accept":
                if (!state.Requests.Remove((other, me.Uid))) return Err(400, "no_request", "没有这条好友申请");
                state.Friends.Add((me.Uid, other));
                state.Friends.Add((other, me.Uid));
                break;
            case "remove":
                state.Friends.RemoveWhere(f => f == (me.Uid, other) || f == (other, me.Uid));
                state.Requests.RemoveWhere(r => r == (me.Uid, other) || r == (other, me.Uid));
                break;
            default:
                return Results.NotFound();
        }
        return Results.Json(new { });
    }
});

// ---- 打洞统计 ----
app.MapPost("/api/stats/punch", async (HttpContext c) =>
{
    var b = await Body(c);
    if (Caller(c) is null) return Err(401, "bad_token", "登录已失效");
    lock (state) state.Punches.Add((Str(b, "RouterSig"), Str(b, "Tech"), Str(b, "Result")));
    return Results.Json(new { });
});
app.MapGet("/api/nat/hist", (HttpContext c) =>
{
    var sig = c.Request.Query["router_sig"].ToString();
    lock (state)
        return Results.Json(new
        {
            hist = state.Punches.Where(p => p.Sig == sig && p.Result == "ok")
                .GroupBy(p => p.Tech).ToDictionary(g => g.Key, g => g.Count()),
        });
});

// ---- 信令 ----
app.Map("/ws", c => SocketAsync(c, false));
app.Map("/ws/notify", c => SocketAsync(c, true));

async Task SocketAsync(HttpContext c, bool notify)
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var conn = new Conn(ws);
    using (var first = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
    {
        JsonElement? auth = null;
        try { auth = await conn.ReceiveAsync(first.Token); } catch { }
        Account? who = null;
        lock (state)
            if (auth is { } m && Str(m, "type") == "auth" && state.Tokens.TryGetValue(Str(m, "token"), out var uid))
                who = state.Accounts[uid];
        if (who == null)
        {
            await conn.SendAsync(new { type = "error", code = "bad_token", msg = "登录已失效，请重新登录" });
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "bad_token", default);
            return;
        }
        conn.Account = who;
        lock (state) (notify ? state.Notify : state.RoomConns)[who.Uid] = conn;
        await conn.SendAsync(new
        {
            type = "auth_ok", uid = who.Uid, nickname = who.Nickname, stun = state.Stun,
            hb_key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), relay = $"127.0.0.1:{state.RelayPort}", invite = true,
        });
    }
    try
    {
        while (await conn.ReceiveAsync(default) is { } m)
            await Task.WhenAll(Handle(conn, m, notify).Select(s => s.To.SendAsync(s.Message)));
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException) { }
    finally
    {
        List<(Conn, object)> sends;
        lock (state)
        {
            var map = notify ? state.Notify : state.RoomConns;
            if (map.TryGetValue(conn.Account.Uid, out var cur) && cur == conn) map.Remove(conn.Account.Uid);
            sends = Leave(conn);
        }
        await Task.WhenAll(sends.Select(s => s.Item1.SendAsync(s.Item2)));
    }
}

/// <summary>离开房间（加锁调用）：房主离开则解散房间，成员离开则通知其余成员。返回要发出的消息。</summary>
List<(Conn, object)> Leave(Conn conn)
{
    var sends = new List<(Conn, object)>();
    if (conn.Room is not { } room) return sends;
    conn.Room = null;
    if (room.Host == conn)
    {
        state.Rooms.Remove(room.Code);
        foreach (var g in room.Guests.Values)
        {
            g.Room = null;
            sends.Add((g, new { type = "room_closed", room_id = room.Id, reason = "房主已离开，房间已解散" }));
        }
    }
    else
    {
        room.Guests.Remove(conn.Account.Uid);
        foreach (var m in room.Guests.Values.Append(room.Host))
            sends.Add((m, new { type = "peer_left", uid = conn.Account.Uid }));
    }
    return sends;
}

IEnumerable<(Conn To, object Message)> Handle(Conn conn, JsonElement m, bool notify)
{
    var me = conn.Account;
    var sends = new List<(Conn To, object Message)>();
    object Error(string code, string msg) => new { type = "error", code, msg };
    lock (state)
    {
        var room = conn.Room;
        var others = room == null ? [] : room.Guests.Values.Append(room.Host).Where(x => x != conn).ToList();
        switch (notify ? "notify:" + Str(m, "type") : Str(m, "type"))
        {
            case "create_room":
                sends.AddRange(Leave(conn));
                string code;
                do code = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());
                while (state.Rooms.ContainsKey(code));
                conn.Room = state.Rooms[code] = new Room(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(), code, conn);
                sends.Add((conn, new { type = "room_created", room_id = conn.Room.Id, code }));
                break;
            case "join":
                if (!state.Rooms.TryGetValue(Str(m, "code").Trim().ToUpperInvariant(), out var target))
                {
                    sends.Add((conn, Error("join_failed", "房间不存在或已解散")));
                    break;
                }
                if (target.Host == conn) { sends.Add((conn, Error("join_failed", "不能加入自己的房间"))); break; }
                sends.AddRange(Leave(conn));
                var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                target.Guests[me.Uid] = conn;
                conn.Room = target;
                var host = target.Host.Account;
                sends.Add((conn, new
                {
                    type = "join_ok", room_id = target.Id, code = target.Code, host_uid = host.Uid,
                    peers = new[] { new { uid = host.Uid, nickname = host.Nickname, role = "host", ticket } },
                    stun = state.Stun, relay = $"127.0.0.1:{state.RelayPort}",
                }));
                sends.Add((target.Host, new { type = "peer_joined", uid = me.Uid, nickname = me.Nickname, ticket }));
                break;
            case "cand":
                if (state.RelayOnly.Contains(me.Uid) || !m.TryGetProperty("cands", out var cands) || cands.ValueKind != JsonValueKind.Array) break;
                var list = cands.EnumerateArray().Select(x => new { uid = me.Uid, kind = Str(x, "kind"), addr = Str(x, "addr") }).ToList();
                foreach (var o in others.Where(o => !state.RelayOnly.Contains(o.Account.Uid)))
                    sends.Add((o, new { type = "cand", cands = list }));
                break;
            case "punch_ok":
                foreach (var o in others) sends.Add((o, new { type = "peer_p2p", uid = me.Uid, via = Str(m, "via") }));
                break;
            case "relay_request":
            {
                var peer = Long(m, "peer_uid");
                if (room == null || others.All(o => o.Account.Uid != peer)) { sends.Add((conn, Error("relay_failed", "对端不在房间内"))); break; }
                string mine = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), theirs = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                state.Grants[(room.Id, me.Uid, peer)] = mine;
                state.Grants[(room.Id, peer, me.Uid)] = theirs;
                sends.Add((conn, new { type = "relay_grant", room_id = room.Id, peer_uid = peer, host = "127.0.0.1", port = state.RelayPort, ticket = mine, host_ticket = theirs }));
                break;
            }
            case "relay_host":
                foreach (var o in others.Where(o => o.Account.Uid == Long(m, "host_uid")))
                    sends.Add((o, new { type = "relay_host", room_id = room!.Id, peer_uid = me.Uid, host = "127.0.0.1", port = state.RelayPort, ticket = Str(m, "host_ticket") }));
                break;
            case "relay_release":
                if (room != null) foreach (var k in state.Grants.Keys.Where(k => k.Room == room.Id && (k.Uid == Long(m, "uid") || k.Peer == Long(m, "uid"))).ToList()) state.Grants.Remove(k);
                break;
            case "invite_friend":
            {
                var to = Long(m, "uid");
                string? fail = room?.Host != conn ? "请先开好房间再邀请好友"
                    : !state.Friends.Contains((me.Uid, to)) ? "对方不是你的好友"
                    : !state.Notify.ContainsKey(to) ? "好友不在线" : null;
                if (fail == null)
                {
                    var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    state.Invites[id] = (me.Uid, to);
                    sends.Add((state.Notify[to], new
                    {
                        type = "friend_invite", invite_id = id, from_uid = me.Uid, from_nickname = me.Nickname,
                        room_code = room!.Code, note = Str(m, "note"), expires_at = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds(),
                    }));
                }
                sends.Add((conn, new { type = "invite_result", ok = fail == null, msg = fail ?? "" }));
                break;
            }
            case "notify:invite_decline":
                if (state.Invites.Remove(Str(m, "invite_id"), out var inv) && inv.To == me.Uid && state.RoomConns.TryGetValue(inv.From, out var inviter))
                    sends.Add((inviter, new { type = "invite_declined", uid = me.Uid }));
                break;
            case "leave":
                sends.AddRange(Leave(conn));
                sends.Add((conn, new { type = "left" }));
                break;
        }
    }
    return sends;
}

// ---- TLS 中继 ----
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await relayListener.AcceptTcpClientAsync();
        _ = Task.Run(() => RelayAsync(client));
    }
});

async Task RelayAsync(TcpClient client)
{
    using var _ = client;
    await using var ssl = new SslStream(client.GetStream());
    try
    {
        await ssl.AuthenticateAsServerAsync(cert);
        var line = new List<byte>();
        var one = new byte[1];
        while (line.Count < 1024 && await ssl.ReadAsync(one) == 1 && one[0] != '\n') line.Add(one[0]);
        var hello = JsonDocument.Parse(line.ToArray()).RootElement;
        var (room, uid, peer) = (Str(hello, "room"), Long(hello, "uid"), Long(hello, "peer"));
        bool ok;
        lock (state) ok = state.Grants.TryGetValue((room, uid, peer), out var t) && t == Str(hello, "ticket");
        await ssl.WriteAsync(Encoding.UTF8.GetBytes(ok ? "{\"ok\":true}\n" : "{\"ok\":false,\"error\":\"bad_ticket\"}\n"));
        if (!ok) return;
        var pair = (room, Math.Min(uid, peer), Math.Max(uid, peer));
        var me = new Waiter(ssl);
        Waiter? other;
        lock (state)
            if (!state.Waiting.Remove(pair, out other)) state.Waiting[pair] = me;
        if (other == null)
        {
            // 先到的一方等对端：超时则报 peer_timeout；配对后由后到的一方转发，这里等它结束。
            if (await Task.WhenAny(me.Done.Task, Task.Delay(TimeSpan.FromSeconds(30))) != me.Done.Task)
            {
                lock (state)
                    if (!state.Waiting.Remove(pair)) return;
                await ssl.WriteAsync("{\"error\":\"peer_timeout\"}\n"u8.ToArray());
                return;
            }
            await me.Done.Task;
            return;
        }
        try
        {
            var paired = "{\"paired\":true}\n"u8.ToArray();
            await other.Ssl.WriteAsync(paired);
            await ssl.WriteAsync(paired);
            await Task.WhenAny(ssl.CopyToAsync(other.Ssl), other.Ssl.CopyToAsync(ssl));
        }
        finally { other.Done.TrySetResult(); }
    }
    catch (Exception ex) when (ex is IOException or JsonException or System.Security.Authentication.AuthenticationException) { }
}

await app.StartAsync();
var port = new Uri(app.Urls.First()).Port;
var outDir = Path.Combine(One("out", AppContext.BaseDirectory), "mcstudio");
Directory.CreateDirectory(outDir);
File.WriteAllText(Path.Combine(outDir, "multiplayer.json"), JsonSerializer.Serialize(new
{
    url = $"https://127.0.0.1:{port}", ws = $"wss://127.0.0.1:{port}/ws", relay = "127.0.0.1", relayPort = state.RelayPort,
    certSha256 = cert.GetCertHashString(HashAlgorithmName.SHA256),
}));
Console.WriteLine($"服务端替身已启动：https://127.0.0.1:{port}，中继 127.0.0.1:{state.RelayPort}，配置已写入 {outDir}");
await app.WaitForShutdownAsync();

sealed class Account(long uid, string nickname, string password)
{
    public long Uid { get; } = uid;
    public string Nickname { get; } = nickname;
    public string Password { get; set; } = password;
    public string? Qq { get; init; }
}

sealed record Room(string Id, string Code, Conn Host)
{
    public Dictionary<long, Conn> Guests { get; } = [];
}

sealed record Waiter(SslStream Ssl)
{
    public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>一条信令连接：收发 JSON 文本帧，同一时刻一个发送。</summary>
sealed class Conn(WebSocket ws)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    public Account Account { get; set; } = null!;
    public Room? Room { get; set; }

    public async Task SendAsync(object message)
    {
        await _gate.WaitAsync();
        try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { _gate.Release(); }
    }

    public async Task<JsonElement?> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16384];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return JsonDocument.Parse(ms.ToArray()).RootElement.Clone();
        }
    }
}

sealed class State
{
    public Dictionary<long, Account> Accounts { get; } = [];
    public Dictionary<string, long> Tokens { get; } = [];
    public Dictionary<string, string> Links { get; } = [];
    public Dictionary<string, string> RegTokens { get; } = [];
    public HashSet<(long A, long B)> Friends { get; } = [];
    public HashSet<(long A, long B)> Requests { get; } = [];
    public List<(string Sig, string Tech, string Result)> Punches { get; } = [];
    public Dictionary<long, Conn> Notify { get; } = [];
    public Dictionary<long, Conn> RoomConns { get; } = [];
    public Dictionary<string, Room> Rooms { get; } = [];
    public Dictionary<string, (long From, long To)> Invites { get; } = [];
    public Dictionary<(string Room, long Uid, long Peer), string> Grants { get; } = [];
    public Dictionary<(string, long, long), Waiter> Waiting { get; } = [];
    public required string[] Stun { get; init; }
    public required HashSet<long> RelayOnly { get; init; }
    public int RelayPort { get; set; }

    public string NewToken(long uid)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Tokens[token] = uid;
        return token;
    }
}
