/*
 * Performs UDP hole punching between two peers. RunAsync sends one signed punch packet with a
 * random nonce to every candidate endpoint: IPv4 candidates go through the main socket, and IPv6
 * candidates through the optional IPv6 socket. Between sends it listens on both sockets in short
 * receive rounds. Each peer punch it receives is answered with an ack that echoes that peer's
 * nonce. An ack that echoes our own nonce counts as success: sending stops, but replies continue
 * for a grace window. Drain is a separate helper that empties pending datagrams from a socket.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LORVARA.Multiplayer.P2P;

/// <summary>
/// 一次穿透建立的结果。
/// </summary>
/// <param name="Success">是否打通。</param>
/// <param name="Remote">打通的对端地址（成功时有值）。</param>
/// <param name="Technique">成功使用的手段代号（如 "L2"/"L2h"/"L2v6"）。</param>
/// <param name="Level">对应的穿透等级（2=直连打洞）。</param>
/// <param name="Elapsed">耗时。</param>
public sealed record PunchResult(bool Success, IPEndPoint? Remote, string Technique, int Level, TimeSpan Elapsed,
                                 Socket? ViaSocket = null);

/// <summary>
/// Level 2：UDP 洞打孔引擎。尽最大效率把候选地址不停发出去（覆盖端口偏移），
/// 同时监听对端打来的打孔包，收到后回 ACK，收到对方 ACK 即建立。
/// </summary>
public static class PunchEngine
{
    private const int ProbeIntervalMs = 400;      // 每轮广播间隔
    private const int ExpandAfterMs = 3000;        // 超过该耗时仍未命中 → 扩大扫描端口（Symmetric 常规解）
    /// <summary>
    /// Each IPv4 candidate present at expansion time gains up to 2 × 16 = 32 neighbouring ports.
    /// </summary>
    private const int PortScanRadius = 16;          // 扩大半径（±）
    private const int AckGraceMs = 800;             // 收到首个确认后继续收包的宽限时间

    /// <summary>
    /// 执行打孔。<paramref name="options"/> 携带收发 socket 与候选地址；
    /// 本方法同时发包（广播）与收包（监听）。命中即返回，超时亦返回 Success=false（不抛异常）。
    /// </summary>
    public static async Task<PunchResult> RunAsync(PunchOptions options, string technique = "L2",
                                                   IProgress<string>? progress = null,
                                                   CancellationToken ct = default)
    {
        // Elapsed is taken from this watch for both the success and the failure result.
        var watch = Stopwatch.StartNew();

        // 候选集按地址族拆分；仅在有 v6 socket 时收录 v6 候选。
        var v4Candidates = new List<IPEndPoint>();
        var v6Candidates = new List<IPEndPoint>();
        foreach (var c in options.Candidates)
        {
            if (c.AddressFamily == AddressFamily.InterNetwork) v4Candidates.Add(c);
            else if (c.AddressFamily == AddressFamily.InterNetworkV6 && options.SocketV6 != null) v6Candidates.Add(c);
        }
        // Holds the string form of every IPv4 candidate so that port expansion skips endpoints
        // already listed. IPv6 candidates are never expanded, so they are not tracked here.
        var seen = new HashSet<string>(v4Candidates.Select(c => c.ToString()));

        // 随机 nonce，对端在 ACK 中回显。
        byte[] nonce = RandomNumberGenerator.GetBytes(8);
        // Built once as phase 1 with our nonce and reused for every send round.
        var probe = PacketCodec.BuildPunch(options.RoomHash8, 1, nonce, options.PunchKey32);

        var rx = new byte[2048];      // v4 接收缓冲
        var rx6 = new byte[2048];     // v6 接收缓冲（双栈环境 v4/v6 异步收包并行）
        EndPoint fromAny = new IPEndPoint(IPAddress.Any, 0);
        EndPoint from6Any = new IPEndPoint(IPAddress.IPv6Any, 0);
        using var hardCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop ends when either the caller's token or this overall budget fires. The finally
        // block cancels it again on every exit path.
        hardCts.CancelAfter(options.Budget);

        // 收到首个确认后停止广播，在宽限窗口内继续收包并回应对端的打孔包。
        DateTimeOffset lastProbe = DateTimeOffset.MinValue;
        // Expansion is scheduled from the start of the run, for example 3000 ms after starting at
        // t=0.
        DateTimeOffset expandAt = DateTimeOffset.UtcNow.AddMilliseconds(ExpandAfterMs);
        bool expanded = false;
        DateTimeOffset? ackFirstAt = null;
        IPEndPoint? ackRemote = null;
        Socket? ackSocket = null;
        string ackTechnique = technique;
        try
        {
            while (!hardCts.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                if (hardCts.IsCancellationRequested) break;
                // With a first ack at t=5.0 s, the loop exits on the first iteration at or after
                // t=5.8 s. A receive round can wait up to 250 ms, so the exit may come later than
                // that.
                if (ackFirstAt.HasValue && now >= ackFirstAt.Value.AddMilliseconds(AckGraceMs)) break;

                // 广播打孔包到所有候选公网地址（v4/v6 按对端对应族分发）
                if (!ackFirstAt.HasValue && (now - lastProbe).TotalMilliseconds >= ProbeIntervalMs)
                {
                    foreach (var to in v4Candidates)
                    {
                        try
                        {
                            await options.Socket.SendToAsync(probe, SocketFlags.None, to, hardCts.Token).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                        {
                            // The break leaves only the foreach. The rest of the round then fails
                            // fast on the cancelled token, and the while condition ends the loop.
                            if (hardCts.IsCancellationRequested) break;
                        }
                    }
                    if (options.SocketV6 != null)
                    {
                        foreach (var to in v6Candidates)
                        {
                            try
                            {
                                await options.SocketV6.SendToAsync(probe, SocketFlags.None, to, hardCts.Token).ConfigureAwait(false);
                            }
                            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
                            {
                                if (hardCts.IsCancellationRequested) break;
                            }
                        }
                    }
                    lastProbe = now;
                }

                // 扩大策略：长时间未命中 → 补充对端公网 IP 周围的端口扫描（Symmetric 常规解）
                if (!ackFirstAt.HasValue && !expanded && now >= expandAt && v4Candidates.Count > 0)
                {
                    expanded = true;
                    progress?.Report("扩大端口扫描范围…");
                    // The snapshot is needed because v4Candidates grows inside the loop. For a
                    // base port 40000 this adds 40001, 39999, and so on out to 40016 and 39984.
                    foreach (var basePort in v4Candidates.ToArray())
                    {
                        for (int d = 1; d <= PortScanRadius; d++)
                            foreach (int p in new[] { basePort.Port + d, basePort.Port - d })
                            {
                                // Out-of-range ports are skipped, so a base port of 10 adds only 1
                                // to 9 below it.
                                if (p <= 0 || p > 65535) continue;
                                var ep = new IPEndPoint(basePort.Address, p);
                                if (seen.Add(ep.ToString())) v4Candidates.Add(ep);
                            }
                    }
                    // From here the failure result, and any later IPv4 success, is labelled L2h.
                    technique = "L2h";
                }

                // v4/v6 双栈并行收包：单轮最多等 250ms（新包到达时 WhenAny 立即唤醒）。
                using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(hardCts.Token);
                // Caps one receive round at 250 ms, so send rounds and the grace check still run
                // when no traffic arrives.
                recvCts.CancelAfter(250);
                Task<SocketReceiveFromResult> t4 = options.Socket.ReceiveFromAsync(rx, SocketFlags.None, fromAny, recvCts.Token).AsTask();
                Task<SocketReceiveFromResult>? t6 = null;
                // The IPv6 receive is posted only when there are IPv6 candidates to talk to.
                if (options.SocketV6 != null && v6Candidates.Count > 0)
                    t6 = options.SocketV6.ReceiveFromAsync(rx6, SocketFlags.None, from6Any, recvCts.Token).AsTask();

                SocketReceiveFromResult res;
                bool isV6;
                try
                {
                    if (t6 == null)
                    {
                        isV6 = false;
                        res = await t4.ConfigureAwait(false);
                    }
                    else
                    {
                        var first = await Task.WhenAny(t4, t6).ConfigureAwait(false);
                        // The socket that won is identified by task identity, and that choice
                        // decides which buffer is read below.
                        isV6 = ReferenceEquals(first, t6);
                        var other = isV6 ? t4 : t6;
                        // The losing receive is cancelled and waited for, so it neither swallows a
                        // later datagram nor writes into its buffer during the next round. Reading
                        // its Exception marks a fault as observed.
                        recvCts.Cancel();
                        // The continuation swallows any fault, so awaiting it only waits for the
                        // losing receive to finish.
                        await other.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default).ConfigureAwait(false); // 收割另一支，避免 unobserved
                        res = await first.ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { continue; }
                catch (SocketException) { continue; }

                // Empty datagrams carry no punch header and are ignored.
                if (res.ReceivedBytes == 0) continue;

                // Replies go to the endpoint the packet actually came from, which may not be one
                // of the candidates.
                var remoteEp = (IPEndPoint)res.RemoteEndPoint;
                var span = new ReadOnlySpan<byte>(isV6 ? rx6 : rx, 0, res.ReceivedBytes);

                // 用房间哈希与密钥验证是否打孔包：1=对端打孔，2=对端确认，其余视为无关包。
                byte phase = PacketCodec.VerifyPunch(span, options.RoomHash8, options.PunchKey32);

                // 哪条 socket 收到该包即用哪条回 ACK（v4 包在 v4 socket；v6 包在 v6 socket）
                Socket? active = isV6 ? options.SocketV6 : options.Socket;
                // IPv6 successes are always labelled L2v6, whatever the IPv4 label is.
                string usedTechnique = isV6 ? "L2v6" : technique;

                if (phase == 1)
                {
                    // 收到对端的打孔 → 回确认包（附对端 nonce）

                    byte[] remoteNonce = span.Slice(3, 8).ToArray();
                    // The ack is phase 2 and carries the peer's nonce, taken from bytes 3 to 10 of
                    // its packet. It is sent without a token, so it is not cut short by the round
                    // timeout.
                    byte[] ack = PacketCodec.BuildPunch(options.RoomHash8, 2, remoteNonce, options.PunchKey32);
                    try
                    {
                        if (active != null)
                            await active.SendToAsync(ack, SocketFlags.None, remoteEp, CancellationToken.None)
                                        .ConfigureAwait(false);
                    }
                    catch (SocketException) { /* 回 ACK 失败不影响本轮，继续监听 */ }
                }
                // 对端确认须回显本次的 nonce，旧会话里录下的 ACK 不算。
                else if (phase == 2 && span.Slice(3, 8).SequenceEqual(nonce))
                {
                    // Only the first matching ack is recorded; later acks are ignored. Peer
                    // punches are still answered until the grace window ends.
                    if (!ackFirstAt.HasValue)
                    {
                        ackFirstAt = now;
                        ackRemote = remoteEp;
                        ackSocket = active;
                        ackTechnique = usedTechnique;
                        progress?.Report("已收到对端确认…");
                    }
                }
                // 其余：验证未通过 → 丢弃，继续监听
            }
        }
        finally { hardCts.Cancel(); }

        // Success needs both the ack time and its endpoint. The socket that received the ack is
        // handed back for further use.
        if (ackFirstAt.HasValue && ackRemote != null)
            return new PunchResult(true, ackRemote, ackTechnique, 2, watch.Elapsed, ackSocket);

        // On failure the label reflects whether expansion ran, either L2 or L2h.
        return new PunchResult(false, null, technique, 2, watch.Elapsed, null);
    }

    /// <summary>
    /// 取出 socket 缓冲区内的旧包。
    /// 无此步时旧包会占据收包位置，影响后续打孔。
    /// </summary>
    public static void Drain(Socket socket)
    {
        // Datagrams are read only to discard them, so their content is never examined.
        byte[] buf = new byte[256];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            // A zero timeout makes Poll non-blocking. Reading stops when nothing is pending or
            // when any exception is raised.
            while (socket.Poll(0, SelectMode.SelectRead))
                socket.ReceiveFrom(buf, ref any);
        }
        catch { /* 旧包清理失败不影响后续打洞 */ }
    }
}
