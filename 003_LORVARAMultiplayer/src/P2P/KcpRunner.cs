/*
 * Bridges one TCP connection to a KCP conversation that runs over an already-bound UDP socket to a
 * single remote peer. On the joining side, ListenLocal opens a loopback listener and pumps its
 * first client. On the hosting side, ConnectUpstream dials the local server. Both paths claim the
 * shared _started flag, so a runner carries at most one session, and both create the conversation
 * lazily. Two pumps copy bytes each way. When either pump stops, EndSession cancels _life, which
 * stops the other pump and the accept loop, and it raises Ended once. DisposeAsync also disposes
 * the UDP socket.
 */
using System.Net;
using System.Net.Sockets;
using KcpSharp;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.P2P;

public sealed class KcpRunner : IAsyncDisposable
{
    private readonly Socket _udp;
    private readonly IPEndPoint _remote;
    /// <summary>
    /// Derived from the ticket, so two peers holding the same ticket compute the same conversation
    /// id.
    /// </summary>
    private readonly uint _conv;
    private readonly CancellationTokenSource _life = new();
    private int _disposed;
    private IKcpTransport<KcpConversation>? _transport;
    private KcpConversation? _kcp;
    private TcpListener? _listener;
    /// <summary>
    /// Set to 1 by whichever comes first, the first accepted client or ConnectUpstream. Every later
    /// attempt sees 1 and backs off.
    /// </summary>
    private int _started;
    private int _ended;

    public string LocalAddress { get; private set; } = "";
    public event Action? Ended;

    /// <summary>
    /// False until a conversation exists and false again once the session has ended.
    /// </summary>
    public bool Alive => _kcp != null && !_life.IsCancellationRequested;

    public KcpRunner(Socket udp, IPEndPoint remote, string ticket)
    {
        _udp = udp;
        _remote = remote;
        _conv = KeySchedule.KcpConv(ticket);
    }

    /// <summary>
    /// Builds a new options object on each read. Stream mode carries the TCP byte stream without
    /// keeping message boundaries. Congestion control is off and all windows are 512.
    /// </summary>
    public static KcpConversationOptions Options => new()
    {
        Mtu = 1200,
        StreamMode = true,
        NoDelay = true,
        UpdateInterval = 20,
        FastResend = 2,
        DisableCongestionControl = true,
        SendWindow = 512,
        ReceiveWindow = 512,
        RemoteReceiveWindow = 512,
        SendQueueSize = 256,
        ReceiveQueueSize = 256
    };

    private void EnsureConversation()
    {
        if (_kcp != null) return;
        PunchEngine.Drain(_udp);
        // The (int) cast keeps the bits, so a conv above int.MaxValue is passed as a negative
        // number rather than failing.
        _transport = KcpSocketTransport.CreateConversation(_udp, _remote, (int)_conv, Options);
        _transport.Start();
        _kcp = _transport.Connection;
    }

    public string ListenLocal()
    {
        // Repeated calls return the address of the listener that is already running.
        if (_listener != null) return LocalAddress;

        // Port 0 lets the OS choose a free port, which is then read back into LocalAddress.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        LocalAddress = $"127.0.0.1:{port}";

        _ = Task.Run(AcceptLoopAsync);
        Log.Write($"本地直连入口 {LocalAddress} → {_remote}（KCP conv {_conv:X}）");
        return LocalAddress;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_life.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation or a stopped listener throws here, and that ends the loop.
            try { client = await _listener!.AcceptTcpClientAsync(_life.Token).ConfigureAwait(false); }
            catch { break; }

            // Only the first client is bridged. Any later client is closed at once.
            if (Interlocked.Exchange(ref _started, 1) == 1)
            {
                Log.Write("收到第二条 MC 连接，已忽略");
                client.Dispose();
                continue;
            }

            Log.Write("游戏端已接入直连入口 " + LocalAddress);
            _ = Task.Run(() => JoinerPumpAsync(client));
        }
    }

    private async Task JoinerPumpAsync(TcpClient client)
    {
        try
        {
            EnsureConversation();
            using (client)
            {
                var stream = client.GetStream();
                var a = PumpTcpToKcpAsync(stream, _life.Token);
                var b = PumpKcpToTcpAsync(stream, _life.Token);
                // Returns as soon as either direction stops. The finally block then cancels _life,
                // which ends the other direction.
                await Task.WhenAny(a, b).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { Log.Write("KCP 加入端会话结束：" + ex.Message); }
        finally { EndSession(); }
    }

    public void ConnectUpstream(string host, int port)
    {
        // Does nothing if a session has already started on either side.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(() => HostPumpAsync(host, port));
    }

    private async Task HostPumpAsync(string host, int port)
    {
        TcpClient? client = null;
        try
        {
            EnsureConversation();
            client = new TcpClient();
            await client.ConnectAsync(host, port, _life.Token).ConfigureAwait(false);
            Log.Write($"KCP 房主端已接入本机 MC 服务器 {host}:{port}");

            var stream = client.GetStream();
            var a = PumpTcpToKcpAsync(stream, _life.Token);
            var b = PumpKcpToTcpAsync(stream, _life.Token);
            await Task.WhenAny(a, b).ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Write("KCP 房主端会话结束：" + ex.Message); }
        finally
        {
            client?.Dispose();
            EndSession();
        }
    }

    /// <summary>桥接会话结束：停掉另一方向与接入循环，并且只触发一次 Ended。</summary>
    private void EndSession()
    {
        // Cancel throws if _life was already disposed, so the exception is swallowed.
        try { _life.Cancel(); } catch { }
        // The exchange makes Ended fire once, even though both pump paths and DisposeAsync call
        // here.
        if (Interlocked.Exchange(ref _ended, 1) == 0)
        {
            try { Ended?.Invoke(); } catch (Exception ex) { Log.Write("KCP 结束事件处理异常：" + ex.Message); }
        }
    }

    private async Task PumpTcpToKcpAsync(NetworkStream stream, CancellationToken ct)
    {
        byte[] buffer = new byte[64 * 1024];
        while (!ct.IsCancellationRequested)
        {
            int read;
            try { read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false); } catch { break; }
            if (read == 0) break;
            // A false result from SendAsync ends the pump just as an exception does.
            try { if (!await _kcp!.SendAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false)) break; }
            catch { break; }
        }
    }

    private async Task PumpKcpToTcpAsync(NetworkStream stream, CancellationToken ct)
    {
        byte[] buffer = new byte[64 * 1024];
        while (!ct.IsCancellationRequested)
        {
            KcpConversationReceiveResult result;
            try { result = await _kcp!.ReceiveAsync(buffer, ct).ConfigureAwait(false); } catch { break; }
            if (result.TransportClosed) break;
            try { await stream.WriteAsync(buffer.AsMemory(0, result.BytesReceived), ct).ConfigureAwait(false); }
            catch { break; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes a second call return without doing anything.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        EndSession();
        try { _listener?.Stop(); } catch { }
        try { ((IDisposable?)_transport)?.Dispose(); } catch { }
        try { _udp.Dispose(); } catch { }
        _life.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
