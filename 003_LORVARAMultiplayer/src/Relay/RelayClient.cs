/*
 * Opens a TLS connection to a relay server, accepting it only if CertPinning matches the given
 * SHA-256 fingerprint. It then sends a one-line JSON hello and waits for a two-stage reply before
 * returning a connected instance. After that, the one TLS stream is bridged to a single game TCP
 * connection: either one accepted on a loopback listener (ListenLocal) or one opened outward to a
 * server (ConnectUpstream). Both paths share the _started flag, so whichever claims it first owns
 * the stream and later attempts are dropped. Cancelling _life in DisposeAsync ends the accept loop
 * and the copy loops.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.Relay;

/// <summary>
/// 中继链路适配器（备胎通道）：本地接入点 ⇄ TLS ⇄ 中继服务端。
/// ListenLocal：开本地 127.0.0.1 监听口交给 MC 连接（房主方，转发到本机 MC 服务器）；
/// ConnectUpstream：反向/客户端方直通已建立的 TLS 流到本机 MC 服务器（联机核代理）。
/// 一条链路一个 MC 路由，无串台。
/// </summary>
public sealed class RelayClient : IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private TcpListener? _listener;
    /// <summary>
    /// 0 until a bridge is claimed, then 1 from then on; it is only changed through
    /// Interlocked.Exchange, so the accept loop and ConnectUpstream cannot both bridge the same TLS
    /// stream.
    /// </summary>
    private int _started;
    /// <summary>
    /// True while the socket reports connected and DisposeAsync has not cancelled _life; it does
    /// not say whether a bridge is running.
    /// </summary>
    public bool Alive => _tcp.Connected && !_life.IsCancellationRequested;
    private readonly CancellationTokenSource _life = new();

    /// <summary>本地入口地址："127.0.0.1:port"（无本地转发时为空）。</summary>
    public string LocalAddress { get; private set; } = "";

    private RelayClient(TcpClient tcp, SslStream ssl) { _tcp = tcp; _ssl = ssl; }

    /// <summary>连接中继并完成握手与配对。证书校验固定 SHA-256 指纹。</summary>
    public static async Task<RelayClient> ConnectAsync(string host, int port, RelayHandshake handshake,
        string certSha256, TimeSpan timeout, CancellationToken ct)
    {
        // Rejects an empty or whitespace host and ports outside 1–65535 before any socket is
        // created; for example, port 0 or 70000 fails here.
        if (string.IsNullOrWhiteSpace(host) || port is <= 0 or > 65535)
            throw new MultiplayerException("relay", "中继地址无效");
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One deadline covers the TCP connect, the TLS handshake and both reply lines,
            // including the wait for the peer, so slow pairing counts against the same timeout.
            cts.CancelAfter(timeout);
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            // Each certificate the server presents is judged by CertPinning against the expected
            // SHA-256 fingerprint.
            var ssl = new SslStream(tcp.GetStream(), false,
                (_, cert, _, _) => new CertPinning(certSha256).Validate(cert));
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, cts.Token).ConfigureAwait(false);

            // The hello is one JSON object ended by a newline, matching the line framing that
            // ReadLineAsync expects back; every hello sends wait=true.
            var hello = JsonSerializer.Serialize(new
            {
                room = handshake.Room, uid = handshake.Uid, role = handshake.Role,
                peer = handshake.Peer, ticket = handshake.Ticket, wait = true,
            }) + "\n";
            await ssl.WriteAsync(Encoding.UTF8.GetBytes(hello), cts.Token).ConfigureAwait(false);
            await ssl.FlushAsync(cts.Token).ConfigureAwait(false);
            // 两阶段应答：阶段一 {"ok":true} 鉴权通过；阶段二 {"paired":true} 与对端配对成功（或 {"error":"peer_timeout"}）
            var ack = await ReadLineAsync(ssl, cts.Token).ConfigureAwait(false);
            using (var doc = JsonDocument.Parse(ack))
            {
                // Stage one: anything other than ok:true ends the attempt, with the server's error
                // text in the message when it is present. A malformed line here is not caught by
                // the JsonException handler below and leaves through the general catch.
                if (!doc.RootElement.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
                    throw new MultiplayerException("relay",
                        "中继拒绝接入：" + (doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "denied"));
            }
            try
            {
                var resultLine = await ReadLineAsync(ssl, cts.Token).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(resultLine);
                // Stage two: an error field takes precedence over paired, and a null error value
                // is reported as a pairing timeout.
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    var reason = err.GetString() ?? "peer_timeout";
                    throw new MultiplayerException("relay",
                        reason == "peer_timeout" ? "中继配对超时：对端未在时限内接入" : "中继配对失败：" + reason);
                }
                if (!doc.RootElement.TryGetProperty("paired", out var ok2) || ok2.ValueKind != JsonValueKind.True)
                    throw new MultiplayerException("relay", "中继未完成配对：" + resultLine.Trim());
            }
            catch (JsonException)
            {
                throw new MultiplayerException("relay", "中继未完成配对");
            }
            Log.Write($"中继已连接 {host}:{port} role={handshake.Role}");
            return new RelayClient(tcp, ssl);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the linked deadline fired, not the caller's token, so this cancellation is
            // reported as a pairing timeout; a caller cancellation goes to the general catch and
            // is rethrown unchanged.
            try { tcp.Dispose(); } catch { }
            throw new MultiplayerException("relay", "中继配对超时：对端未在时限内接入");
        }
        catch
        {
            // Any other failure closes the socket and rethrows the original exception.
            try { tcp.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing after the newline is taken from the TLS stream, leaving
    /// relayed game data unread. CR bytes are dropped, and after 512 bytes without a newline it
    /// returns what it has read.
    /// </summary>
    private static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        for (var i = 0; i < 512; i++)
        {
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0)
                throw new MultiplayerException("relay", "中继在握手阶段断开");
            if (one[0] == (byte)'\n') break;
            if (one[0] != (byte)'\r') sb.Append((char)one[0]);
        }
        return sb.ToString();
    }

    /// <summary>启动本地接入点，返回本地地址，对端数据双向桥接到中继。</summary>
    public string ListenLocal()
    {
        // A second call returns the existing address instead of opening another listener.
        if (_listener != null) return LocalAddress;
        // Port 0 lets the OS choose a free loopback port, which is then read back from
        // LocalEndpoint.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        LocalAddress = $"127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(AcceptLoopAsync);
        Log.Write("中继本地入口 " + LocalAddress);
        return LocalAddress;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_life.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(_life.Token).ConfigureAwait(false); }
            catch { break; }
            // Only the first accepted client is bridged. Later clients are closed, even after that
            // bridge has ended, because _started never goes back to 0.
            if (Interlocked.Exchange(ref _started, 1) == 1)
            {
                // 每条链路一个 MC 路由：已有接入则拒绝后续
                client.Dispose();
                continue;
            }
            Log.Write("游戏端已接入中继入口 " + LocalAddress);
            _ = Task.Run(() => PumpAsync(client));
        }
    }

    private async Task PumpAsync(TcpClient client)
    {
        try
        {
            using var _ = client;
            var local = client.GetStream();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            var a = CopyAsync(local, _ssl, cts.Token);
            var b = CopyAsync(_ssl, local, cts.Token);
            // When either direction ends, by EOF or error, cts cancels the other one and the whole
            // bridge shuts down.
            await Task.WhenAny(a, b).ConfigureAwait(false);
            cts.Cancel();
            Log.Write("中继转发结束（游戏端或服务端断开）" + LocalAddress);
        }
        catch (Exception ex) { Log.Write("中继本地转发结束：" + ex.Message); }
    }

    /// <summary>联机核代理：中继已通后，把这条 TLS 链路按 MC 连接
    /// 的生命周期直通到本机 MC 服务器。
    /// 一条链路只服务一个 MC 连接；并发的 connect 直接丢弃（保持"一条链路一个连接"不变式）。</summary>
    public void ConnectUpstream(string host, int port)
    {
        // Returns silently if the accept loop or an earlier call has already claimed the stream.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            TcpClient? mc = null;
            try
            {
                mc = new TcpClient();
                // The connect is tied to _life, so disposing the client abandons a pending
                // connect.
                await mc.ConnectAsync(host, port, _life.Token).ConfigureAwait(false);
                Log.Write($"中继房主端已接入本机 MC 服务器 {host}:{port}");
                using var _ = mc;
                var mcStream = mc.GetStream();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
                var a = CopyAsync(mcStream, _ssl, cts.Token);
                var b = CopyAsync(_ssl, mcStream, cts.Token);
                await Task.WhenAny(a, b).ConfigureAwait(false);
                cts.Cancel();
            }
            catch (Exception ex) { Log.Write("中继房主端转发结束：" + ex.Message); }
            finally { mc?.Dispose(); }
        });
    }

    /// <summary>
    /// Copies until EOF (a read of 0), cancellation, or any read or write exception, each of which
    /// ends the loop quietly; the one 64 KiB buffer is reused for every read.
    /// </summary>
    private static async Task CopyAsync(Stream from, Stream to, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        while (!ct.IsCancellationRequested)
        {
            int n;
            try { n = await from.ReadAsync(buffer, ct).ConfigureAwait(false); } catch { break; }
            if (n == 0) break;
            try { await to.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false); } catch { break; }
        }
        // The final flush is synchronous and best effort, and its errors are swallowed.
        try { to.Flush(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the accept and copy loops see the shutdown, and stopping the
        // listener unblocks a pending accept before the streams are closed.
        try { _life.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _ssl.Dispose(); } catch { }
        try { _tcp.Dispose(); } catch { }
        _life.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
