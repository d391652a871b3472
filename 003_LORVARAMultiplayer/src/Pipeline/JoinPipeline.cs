/*
 * Builds the network link to one peer after joining a room. It learns the NAT type from a
 * per-router cache or a STUN probe, prepares a punching socket and candidate list, and may add a
 * UPnP mapping. It then trades candidates with the peer over room signaling. If punching succeeds
 * and the peer confirms the same route, the socket passes to a KcpRunner for a direct link;
 * otherwise both sides fall back to a relay. Handlers attached to ctx.Room are removed in finally
 * blocks, and sockets and the mapping are released unless the direct link has taken them.
 */
using System.Net.Sockets;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.P2P;
using LORVARA.Multiplayer.Platform;
using LORVARA.Multiplayer.Relay;
using LORVARA.Multiplayer.Signaling;
using LORVARA.Multiplayer.Telemetry;

namespace LORVARA.Multiplayer.Pipeline;

/// <summary>加入时的网络探测与路线建立流水线。</summary>
public static class JoinPipeline
{
    /// <summary>
    /// Returns a Direct outcome carrying the KcpRunner or a Relay outcome carrying the relay
    /// client; failures surface as MultiplayerException or cancellation through ct. The outcome URL
    /// is a local listening address for the joiner, and empty for the host, whose link connects to
    /// the local game port instead.
    /// </summary>
    public static async Task<LinkOutcome> RunAsync(JoinContext ctx, ProgressModel progress, CancellationToken ct)
    {
        // The start time is used for the relay's elapsed figure and for telemetry.
        var started = DateTimeOffset.UtcNow;
        progress.Report(10, "已进入房间，准备网络探测…");

        // NAT 画像本地缓存：已知路由器首问即命中，省去 STUN 探测
        var routerSig = NatCache.Signature();
        // A null result means the router is not cached yet, which triggers the STUN probe below.
        var nat = NatCache.Load(routerSig);
        if (nat == null)
        {
            progress.Report(15, "正在检测 NAT 类型…");
            // A missing auth or STUN list becomes an empty server array, and the probe is given
            // 800 ms.
            nat = await StunClient.DetectAsync(ctx.Signal.Auth?.Stun ?? [], TimeSpan.FromMilliseconds(800), ct).ConfigureAwait(false);
            // UNKNOWN 是"没确认这条路"而非"这台路由器就这样"，不缓存
            if (nat.Type != NatType.Unknown) NatCache.Save(routerSig, nat);
        }
        progress.Report(30, $"NAT：{nat.Label}");

        // Prepares the punching socket or sockets and the local candidates for this NAT profile;
        // setup.LocalPort is the port UPnP maps below.
        var setup = await P2pEngine.PrepareAsync(ctx.Signal.Auth?.Stun ?? [], nat, null,
            TimeSpan.FromMilliseconds(700), ct).ConfigureAwait(false);
        UpnpMapper? upnp = null;

        // 对称型与未知类型尝试 UPnP 端口映射；映射成功后按全锥型对待，并追加一条 upnp 候选
        if (nat.Type is NatType.Unknown or NatType.Symmetric)
        {
            upnp = new UpnpMapper();
            if (await upnp.TryMapAsync(setup.LocalPort, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false)
                && upnp.ExternalAddress is { } ext)
            {
                // Rewriting the type also changes the punch technique chosen later, since only
                // Symmetric selects "L2h".
                nat = nat with { Upnp = true, Type = NatType.FullCone };
                // The added candidate pairs the router's external address with the same local
                // port.
                setup = setup with { Nat = nat, Candidates = [..setup.Candidates, ("upnp", new Endpoint(ext, setup.LocalPort).ToString())] };
            }
            else
            {
                // A failed mapping is released at once, so the outer finally has nothing left to
                // free.
                await upnp.DisposeAsync().ConfigureAwait(false);
                upnp = null;
            }
        }

        var handedOver = false;     // 直连成功、socket 已被 KcpRunner 收走
        Socket? punchSocket = null; // 直连实际占用的 socket；与 setup.Socket 不一定同源

        try
        {
            progress.Report(35, "正在交换候选地址…");
            // Candidates are sent once here and resent in the wait loop below until peer
            // candidates arrive.
            await ctx.Room.SendCandidatesAsync(setup.Candidates, ct).ConfigureAwait(false);

            // The list is shared with event handlers, so every access locks on the list itself.
            var peerCandidates = new List<Candidate>();
            // Asynchronous continuations keep the thread raising a room event from running the
            // awaiting code inline.
            var relaySignal = new TaskCompletionSource<RelayHostInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            var relayGone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            void onCandidate(Candidate candidate)
            {
                // Uid 0 is accepted as well as the expected peer, candidates from any other uid
                // are dropped, and Contains skips duplicates.
                if (candidate.Uid != 0 && candidate.Uid != ctx.PeerUid) return;
                lock (peerCandidates) if (!peerCandidates.Contains(candidate)) peerCandidates.Add(candidate);
            }
            void OnRelayHost(RelayHostInfo info)
            {
                // TrySetResult lets only the first matching relay host count; later ones are
                // ignored.
                if (info.PeerUid == ctx.PeerUid) relaySignal.TrySetResult(info);
            }
            // Room closure and signaling loss both end the host's relay wait the same way.
            void OnRoomClosed(string roomId, string reason) => relayGone.TrySetResult(true);
            void OnSignalLost(string reason) => relayGone.TrySetResult(true);
            ctx.Room.CandidateReceived += onCandidate;

            // 中继票据到达或房间解散都要立即打断房主的等待
            if (ctx.IsHost)
            {
                ctx.Room.RelayHostReceived += OnRelayHost;
                ctx.Room.RoomClosed += OnRoomClosed;
                ctx.Room.SignalLost += OnSignalLost;
                // A relay host that arrived before subscribing is taken from the room's cache and
                // run through the same handler, so it is not lost.
                var gone = ctx.Room.TakeCachedRelayHost(ctx.PeerUid);
                if (gone != null) OnRelayHost(gone);
            }
            // Cached candidates are replayed after subscribing, so none fall into the gap; any
            // overlap is removed by the duplicate check.
            foreach (var cached in ctx.Room.GetCachedCandidates(ctx.PeerUid)) onCandidate(cached);

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                // Holds the time of the last resend; starting at now makes the first resend come
                // about 2 s in.
                var lastPeerEvent = DateTimeOffset.UtcNow;

                // 最多等 8s 对端候选，期间每 2s 重发一次本侧候选
                while (!cts.IsCancellationRequested)
                {
                    lock (peerCandidates)
                    {
                        if (peerCandidates.Count > 0) break;
                    }
                    if (DateTimeOffset.UtcNow - lastPeerEvent >= TimeSpan.FromSeconds(2))
                    {
                        lastPeerEvent = DateTimeOffset.UtcNow;
                        // A failed resend ends the wait early instead of failing the join, and the
                        // code continues with whatever candidates have arrived.
                        try { await ctx.Room.SendCandidatesAsync(setup.Candidates, cts.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) { break; }
                        catch (MultiplayerException) { break; }
                    }
                    // The list is polled every 200 ms; the 8 s timeout cancels this delay and ends
                    // the loop.
                    try { await Task.Delay(200, cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }

                // The parsed list may be empty, in which case punching is skipped and control goes
                // to the relay.
                var peers = P2pEngine.ParseCandidates(peerCandidates, ctx.PeerUid);
                progress.Report(40, peers.Count > 0 ? "开始打洞…" : "未收到对端候选，直接转中继");

                var roomHash = KeySchedule.RoomHash(ctx.RoomId);
                var punchKey = KeySchedule.PunchKey(ctx.PeerTicket);

                var peerP2P = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var peerRelay = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // A via of "relay" means the peer gave up on a direct link; any other value is the
                // route the peer punched.
                void onPeerP2P(long uid, string via)
                {
                    if (uid != ctx.PeerUid) return;
                    if (via == "relay")
                    {
                        peerRelay.TrySetResult(true);
                        return;
                    }
                    peerP2P.TrySetResult(via);
                }
                ctx.Room.PeerP2P += onPeerP2P;

                try
                {
                    PunchResult? punch = null;
                    if (peers.Count > 0)
                    {
                        // ct is passed rather than cts, so the 8 s candidate timeout does not
                        // limit punching; punch progress text is shown at 60.
                        punch = await PunchEngine.RunAsync(new PunchOptions(setup.Socket, setup.V6, peers, roomHash, punchKey, ctx.PunchBudget),
                            nat.Type == NatType.Symmetric ? "L2h" : "L2", new Progress<string>(text => progress.Report(60, text)), ct).ConfigureAwait(false);
                    }

                    if (punch is { Success: true, Remote: { } remote })
                    {
                        // 先向对端广播本侧打通的路线，再等对端确认走同一条路
                        var via = punch.Technique == "L2v6" ? "v6" : "v4";
                        // via is "v6" only for technique "L2v6" and "v4" otherwise; the peer's
                        // reply is compared with it below.
                        await ctx.Room.PunchOkAsync(via, ct).ConfigureAwait(false);

                        // A 4 s timeout, a relay choice by the peer, or a cancelled delay all
                        // leave winner unequal to peerP2P.Task.
                        var winner = await Task.WhenAny(peerP2P.Task, peerRelay.Task,
                            Task.Delay(TimeSpan.FromSeconds(4), ct)).ConfigureAwait(false);
                        // The direct link is kept only when both sides name the same route; for
                        // example a local "v4" against a peer "v6" falls through to the relay.
                        if (winner == peerP2P.Task && peerP2P.Task.Result == via)
                        {
                            progress.Report(85, "打洞成功，正在建立直连通道…");
                            // Punching may have used a socket other than setup.Socket, and
                            // punchSocket records it so the outer finally frees only the unused
                            // ones.
                            var punchedSocket = punch.ViaSocket ?? setup.Socket;
                            var kcp = new KcpRunner(punchedSocket, remote, ctx.PeerTicket);
                            // The UPnP mapping carries this direct link, so it is removed only when
                            // the tunnel ends.
                            if (upnp is { } mapping) kcp.Ended += () => _ = mapping.DisposeAsync().AsTask();
                            // Marked as handed over before ListenLocal and ConnectUpstream run; if
                            // either throws, kcp is disposed, which closes the socket it now holds.
                            handedOver = true;
                            punchSocket = punchedSocket;
                            string localUrl;
                            try
                            {
                                // The joiner opens a local listener for the game client; the host
                                // connects the tunnel to its game server on loopback.
                                localUrl = ctx.IsHost ? "" : kcp.ListenLocal();
                                if (ctx.IsHost) kcp.ConnectUpstream("127.0.0.1", ctx.LocalMcPort);
                            }
                            catch { await kcp.DisposeAsync().ConfigureAwait(false); throw; }
                            progress.Done("直连已建立");
                            Report(ctx, true, punch.Technique, punch.Level, punch.Elapsed, nat, started);
                            return new LinkOutcome(RouteKind.Direct, localUrl, punch.Technique, punch.Level, punch.Elapsed, nat, kcp, null, null);
                        }
                        progress.Report(85, "对端未采用同一条直连路径，改用备用线路…");
                    }

                    // ---- 中继降级 ----
                    try { await ctx.Room.PunchOkAsync("relay", ct).ConfigureAwait(false); }
                    catch { }
                    progress.Report(85, "打洞未成功，切换到中继…");
                    RelayGrant grant;
                    if (ctx.IsHost)
                    {
                        // The host waits up to 60 s for the joiner's relay host info, room closure
                        // or signal loss.
                        var first = await Task.WhenAny(relaySignal.Task, relayGone.Task,
                            Task.Delay(TimeSpan.FromSeconds(60), ct)).ConfigureAwait(false);
                        // Cancelling ct completes the delay task, and this turns that into
                        // cancellation instead of the timeout message.
                        ct.ThrowIfCancellationRequested();
                        if (first == relayGone.Task) throw new MultiplayerException("relay", "房间已解散，无法建立中继");
                        if (first != relaySignal.Task) throw new MultiplayerException("relay", "等待加入方中继票据超时");
                        // The task has already completed, so this await returns at once.
                        var peer = await relaySignal.Task.ConfigureAwait(false);
                        grant = new RelayGrant(ctx.RoomId, peer.PeerUid, peer.Host, peer.Port, peer.Ticket, "");
                    }
                    else
                    {
                        try
                        {
                            // The joiner requests a grant with an 8 s limit; a failure is
                            // rewrapped with a hint to check the friend is still in the room.
                            grant = await ctx.Room.RequestRelayAsync(ctx.PeerUid, TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
                        }
                        catch (MultiplayerException ex)
                        {
                            throw new MultiplayerException("relay", $"中继线路建立失败：{ex.Message}；请确认好友仍在房间后重试");
                        }
                        // Forwards grant.HostTicket to the peer; this is what the host's
                        // OnRelayHost handler receives.
                        await ctx.Room.SendRelayHostAsync(ctx.PeerUid, grant.HostTicket, ct).ConfigureAwait(false);
                    }
                    // The uid falls back to 0 without auth, and the role string tells the relay
                    // which side this is; the handshake uses the certificate hash from config.
                    var relay = await RelayClient.ConnectAsync(grant.Host, grant.Port, new RelayHandshake(ctx.RoomId, ctx.Signal.Auth?.Uid ?? 0,
                            ctx.IsHost ? "host" : "joiner", ctx.PeerUid, grant.Ticket),
                        ctx.Config.CertSha256, TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
                    var relayUrl = "";
                    if (ctx.IsHost) relay.ConnectUpstream("127.0.0.1", ctx.LocalMcPort); else relayUrl = relay.ListenLocal();
                    progress.Done(Firewall.IsReady
                        ? "中继已连通" : "中继已连通（防火墙未放行 UDP，直连受限）");
                    // The relay route is reported as technique "L6" at level 6.
                    Report(ctx, false, "L6", 6, DateTimeOffset.UtcNow - started, nat, started);
                    return new LinkOutcome(RouteKind.Relay, relayUrl, "L6", 6, DateTimeOffset.UtcNow - started, nat, null, relay, null);
                }
                finally { ctx.Room.PeerP2P -= onPeerP2P; }
            }
            finally
            {
                // Unsubscribing runs on every exit path, including exceptions and the direct-link
                // return.
                ctx.Room.CandidateReceived -= onCandidate;
                if (ctx.IsHost)
                {
                    ctx.Room.RelayHostReceived -= OnRelayHost;
                    ctx.Room.RoomClosed -= OnRoomClosed;
                    ctx.Room.SignalLost -= OnSignalLost;
                }
            }
        }
        finally
        {
            // 直连未建立时 socket 一律释放；直连时只释放未被 KcpRunner 占用的 socket
            if (!handedOver)
            {
                // Without a direct link, setup.Socket is always released.
                try { setup.Socket.Dispose(); } catch { }
            }
            else if (punchSocket != null && !ReferenceEquals(punchSocket, setup.Socket))
            {
                // A direct link on a different socket leaves setup.Socket unused, so it is
                // released.
                try { setup.Socket.Dispose(); } catch { }
            }
            // The IPv6 socket is released unless it is the one the KcpRunner took.
            if (!handedOver || !ReferenceEquals(punchSocket, setup.V6))
            {
                try { setup.V6?.Dispose(); } catch { }
            }
            // Once kcp holds the link, the mapping is removed when kcp's tunnel ends instead.
            if (upnp != null && !handedOver) { try { await upnp.DisposeAsync().ConfigureAwait(false); } catch { } }
        }
    }

    /// <summary>
    /// Builds and sends the telemetry payload. A MappingIndependent of null counts as 1, only false
    /// sends 0, and the next integer is always 0.
    /// </summary>
    private static void Report(JoinContext ctx, bool success, string technique, int level,
        TimeSpan elapsed, NatProfile nat, DateTimeOffset started)
    {
        var payload = Telemetry.PunchStats.Build(ctx.RoomId, success, technique, level,
            elapsed, (int)nat.Type,
            nat.MappingIndependent != false ? 1 : 0, 0, nat.RouterSignature);
        Telemetry.PunchStats.Report(ctx.Api, ctx.Token, payload, false);
    }
}
