using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.Signaling;

/// <summary>
/// 信令 WebSocket 客户端：连接后先发 auth，等到 auth_ok 才算连上；之后每条消息触发 Message，
/// 连接结束时触发一次 Closed。证书按配置的 SHA-256 指纹固定。
/// </summary>
public sealed class SignalClient : IAsyncDisposable
{
    private readonly MultiplayerConfig _config;
    private readonly Uri _url;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    private ClientWebSocket? _ws;
    private int _closed;

    /// <summary>房间信令（config.WsUrl）。</summary>
    public SignalClient(MultiplayerConfig config) : this(config, config.WsUrl)
    {
    }

    /// <summary>指定地址的信令连接，例如通知通道 config.NotifyUrl。</summary>
    public SignalClient(MultiplayerConfig config, string url)
    {
        _config = config;
        _url = new Uri(url);
    }

    public AuthOk? Auth { get; private set; }

    public bool IsConnected => Auth != null && _ws?.State == WebSocketState.Open && Volatile.Read(ref _closed) == 0;

    public event Action<SignalMessage>? Message;
    public event Action<string>? Closed;

    /// <summary>连接并认证；被拒或超时抛出 MultiplayerException，只有 ct 取消才抛 OperationCanceledException。</summary>
    public async Task ConnectAsync(string token, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        cts.CancelAfter(timeout);
        var ws = new ClientWebSocket();
        var pin = new CertPinning(_config.CertSha256);
        ws.Options.RemoteCertificateValidationCallback = (_, cert, chain, errors) => pin.ValidateSsl(cert, chain, errors);
        _ws = ws;
        try
        {
            await ws.ConnectAsync(_url, cts.Token).ConfigureAwait(false);
            await SendRawAsync(new { type = "auth", token }, cts.Token).ConfigureAwait(false);
            var reply = await ReceiveAsync(ws, cts.Token).ConfigureAwait(false);
            if (reply?.Type != "auth_ok")
            {
                var msg = reply?.Str("msg") ?? "";
                throw new MultiplayerException("signal", "信令认证失败：" + (msg.Length > 0 ? msg : reply?.Str("code") ?? "连接已关闭"));
            }
            var stun = new List<string>();
            if (reply.Root.TryGetProperty("stun", out var s) && s.ValueKind == JsonValueKind.Array)
                foreach (var item in s.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } text) stun.Add(text);
            var hbKey = reply.Str("hb_key");
            var relay = reply.Str("relay");
            Auth = new AuthOk(reply.Long("uid"), reply.Str("nickname"), stun,
                hbKey.Length > 0 ? hbKey : null, relay.Length > 0 ? relay : null,
                reply.Root.TryGetProperty("invite", out var inv) && inv.ValueKind == JsonValueKind.True);
        }
        catch (Exception ex)
        {
            ws.Abort();
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            if (ex is MultiplayerException) throw;
            throw new MultiplayerException("signal",
                ex is OperationCanceledException ? "信令连接超时" : "信令连接失败：" + ex.Message, ex);
        }
        _ = Task.Run(() => ReceiveLoopAsync(ws));
    }

    /// <summary>发送一条 JSON 文本帧；同一时刻只有一个发送。</summary>
    public Task SendAsync(object message, CancellationToken ct)
    {
        if (!IsConnected) throw new MultiplayerException("signal", "信令未连接");
        return SendRawAsync(message, ct);
    }

    private async Task SendRawAsync(object message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _ws!.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            throw new MultiplayerException("signal", "信令发送失败：" + ex.Message, ex);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>读一条完整消息；连接关闭时返回 null，不是 JSON 对象时抛 JsonException。</summary>
    private static async Task<SignalMessage?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) break;
        }
        using var doc = JsonDocument.Parse(ms.ToArray());
        var root = doc.RootElement.Clone();
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("信令消息不是 JSON 对象");
        return new SignalMessage(root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "", root);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws)
    {
        var reason = "服务端关闭了连接";
        try
        {
            while (!_life.IsCancellationRequested)
            {
                SignalMessage? message;
                try { message = await ReceiveAsync(ws, _life.Token).ConfigureAwait(false); }
                catch (JsonException) { continue; }
                if (message == null)
                {
                    if (ws.CloseStatusDescription is { Length: > 0 } d) reason = d;
                    break;
                }
                try { Message?.Invoke(message); }
                catch (Exception ex) { Log.Write($"信令消息 {message.Type} 处理异常：{ex.Message}"); }
            }
            if (_life.IsCancellationRequested) reason = "本地关闭";
        }
        catch (OperationCanceledException) { reason = "本地关闭"; }
        catch (Exception ex) { reason = ex.Message; }
        RaiseClosed(reason);
    }

    private void RaiseClosed(string reason)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        try { Closed?.Invoke(reason); }
        catch (Exception ex) { Log.Write("信令断开事件处理异常：" + ex.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        var ws = _ws;
        if (ws != null && ws.State == WebSocketState.Open && await _sendGate.WaitAsync(1000).ConfigureAwait(false))
        {
            try
            {
                using var cts = new CancellationTokenSource(1000);
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token).ConfigureAwait(false);
            }
            catch { /* 尽力关闭 */ }
            finally { _sendGate.Release(); }
        }
        try { _life.Cancel(); } catch { /* 忽略 */ }
        ws?.Abort();
        ws?.Dispose();
        RaiseClosed("本地关闭");
    }
}
