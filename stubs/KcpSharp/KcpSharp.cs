// 替身：KcpSharp 包在这里取不到。这是按 SDK（P2P/KcpRunner.cs）的调用写的最小可用替代：
// 在给定的 UDP 套接字与对端之间提供可靠、有序的字节流。报文格式是自己的（不与任何其他实现互通）：
//   conv(4, 小端) + cmd(1：0 数据，1 确认) + sn(4, 小端) + 数据。
// 数据段不超过 Mtu 字节；对端逐段确认；未确认的段每 UpdateInterval 毫秒重发一次；每个字节只按序交付一次。
// 来自别的端点或别的会话的报文（例如迟到的打洞包）一律忽略。
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace KcpSharp;

/// <summary>会话参数（只用到 SDK 设置的这些）。</summary>
public sealed class KcpConversationOptions
{
    public int Mtu { get; set; } = 1400;
    public bool StreamMode { get; set; }
    public bool NoDelay { get; set; }
    public int UpdateInterval { get; set; } = 100;
    public int FastResend { get; set; }
    public bool DisableCongestionControl { get; set; }
    public int SendWindow { get; set; } = 32;
    public int ReceiveWindow { get; set; } = 128;
    public int RemoteReceiveWindow { get; set; } = 128;
    public int SendQueueSize { get; set; }
    public int ReceiveQueueSize { get; set; }
}

/// <summary>一次接收的结果。</summary>
public readonly record struct KcpConversationReceiveResult(int BytesReceived, bool TransportClosed = false);

/// <summary>底层传输：启动收包并给出会话。</summary>
public interface IKcpTransport<out T> : IDisposable
{
    T Connection { get; }
    void Start();
}

public static class KcpSocketTransport
{
    public static IKcpTransport<KcpConversation> CreateConversation(Socket socket, IPEndPoint remoteEndPoint,
        int conversationId, KcpConversationOptions options) =>
        new Transport(new KcpConversation(socket, remoteEndPoint, conversationId, options));

    private sealed class Transport(KcpConversation conversation) : IKcpTransport<KcpConversation>
    {
        public KcpConversation Connection => conversation;
        public void Start() => conversation.Start();
        public void Dispose() => conversation.Dispose();
    }
}

/// <summary>可靠有序的字节流会话。</summary>
public sealed class KcpConversation : IDisposable
{
    private const int Header = 9;
    private const byte CmdData = 0, CmdAck = 1;

    private readonly Socket _socket;
    private readonly IPEndPoint _remote;
    private readonly int _conv;
    private readonly KcpConversationOptions _options;
    private readonly CancellationTokenSource _life = new();
    private readonly SemaphoreSlim _window;
    private readonly ConcurrentDictionary<uint, Segment> _unacked = new();
    private readonly Dictionary<uint, byte[]> _outOfOrder = new();
    private readonly Channel<byte[]> _received = Channel.CreateUnbounded<byte[]>();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private uint _nextSend, _nextReceive;
    private byte[]? _pending;
    private int _pendingOffset;

    private sealed class Segment(byte[] datagram, long sentAt)
    {
        public byte[] Datagram { get; } = datagram;
        public long SentAt { get; set; } = sentAt;
    }

    internal KcpConversation(Socket socket, IPEndPoint remote, int conv, KcpConversationOptions options)
    {
        _socket = socket;
        _remote = remote;
        _conv = conv;
        _options = options;
        _window = new SemaphoreSlim(Math.Max(1, options.SendWindow));
    }

    internal void Start()
    {
        _ = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(ResendLoopAsync);
    }

    public async ValueTask<bool> SendAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _life.Token);
        var max = Math.Max(1, _options.Mtu - Header);
        try
        {
            // 一次只有一个发送者分配序号，保证段按调用顺序编号。
            await _sendGate.WaitAsync(cts.Token).ConfigureAwait(false);
            try
            {
                for (var offset = 0; offset < buffer.Length; offset += max)
                {
                    var chunk = buffer.Slice(offset, Math.Min(max, buffer.Length - offset));
                    await _window.WaitAsync(cts.Token).ConfigureAwait(false);
                    var sn = _nextSend++;
                    var datagram = Build(CmdData, sn, chunk.Span);
                    _unacked[sn] = new Segment(datagram, _clock.ElapsedMilliseconds);
                    await SendRawAsync(datagram).ConfigureAwait(false);
                }
            }
            finally { _sendGate.Release(); }
            return true;
        }
        catch (OperationCanceledException) when (_life.IsCancellationRequested)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    public async ValueTask<KcpConversationReceiveResult> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_pending == null)
        {
            try { _pending = await _received.Reader.ReadAsync(cancellationToken).ConfigureAwait(false); }
            catch (ChannelClosedException) { return new KcpConversationReceiveResult(0, true); }
            _pendingOffset = 0;
        }
        var n = Math.Min(buffer.Length, _pending.Length - _pendingOffset);
        _pending.AsSpan(_pendingOffset, n).CopyTo(buffer.Span);
        _pendingOffset += n;
        if (_pendingOffset >= _pending.Length) _pending = null;
        return new KcpConversationReceiveResult(n);
    }

    private byte[] Build(byte cmd, uint sn, ReadOnlySpan<byte> data)
    {
        var datagram = new byte[Header + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(datagram, _conv);
        datagram[4] = cmd;
        BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(5), sn);
        data.CopyTo(datagram.AsSpan(Header));
        return datagram;
    }

    private async Task SendRawAsync(byte[] datagram)
    {
        try { await _socket.SendToAsync(datagram, SocketFlags.None, _remote, _life.Token).ConfigureAwait(false); }
        catch (SocketException) { /* 丢包按未确认处理，等重发 */ }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[65536];
        EndPoint any = new IPEndPoint(_remote.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!_life.IsCancellationRequested)
        {
            SocketReceiveFromResult got;
            try { got = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _life.Token).ConfigureAwait(false); }
            catch (SocketException) { continue; }
            catch (Exception) { break; }
            if (got.ReceivedBytes < Header || !got.RemoteEndPoint.Equals(_remote)) continue;
            if (BinaryPrimitives.ReadInt32LittleEndian(buffer) != _conv) continue;
            var sn = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(5));
            switch (buffer[4])
            {
                case CmdAck:
                    if (_unacked.TryRemove(sn, out _)) _window.Release();
                    break;
                case CmdData:
                    // 窗口外的段不确认，对端会重发。
                    if (sn >= _nextReceive + (uint)Math.Max(1, _options.ReceiveWindow)) continue;
                    await SendRawAsync(Build(CmdAck, sn, default)).ConfigureAwait(false);
                    if (sn < _nextReceive) continue;
                    _outOfOrder[sn] = buffer.AsSpan(Header, got.ReceivedBytes - Header).ToArray();
                    while (_outOfOrder.Remove(_nextReceive, out var data))
                    {
                        _nextReceive++;
                        if (data.Length > 0) _received.Writer.TryWrite(data);
                    }
                    break;
            }
        }
    }

    private async Task ResendLoopAsync()
    {
        var interval = Math.Max(1, _options.UpdateInterval);
        while (!_life.IsCancellationRequested)
        {
            try { await Task.Delay(interval, _life.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            var now = _clock.ElapsedMilliseconds;
            // ToArray 是原子快照；直接对字典排序会在并发确认时读到空槽。
            foreach (var (_, segment) in _unacked.ToArray().OrderBy(p => p.Key))
            {
                if (now - segment.SentAt < interval) continue;
                segment.SentAt = now;
                await SendRawAsync(segment.Datagram).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        if (_life.IsCancellationRequested) return;
        _life.Cancel();
        _received.Writer.TryComplete();
    }
}
