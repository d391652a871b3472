/*
 * Tracks the client's current room over a signaling connection. It sends room requests through
 * SignalClient and turns incoming messages into State changes, events and replies for requests
 * that are waiting. Each request method calls WaitAsync to register a one-shot waiter, keyed by
 * the expected reply type, before sending. OnMessage later completes that waiter through
 * CompletePending, or FailPending faults every waiter on errors, room closure or signal loss.
 * Candidates and relay-host notices are cached per peer uid, so callers that subscribe late can
 * still read them; _gate guards the waiter table and both caches, while State is replaced as a
 * whole.
 */
using System.Text.Json;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Signaling;

namespace LORVARA.Multiplayer.Rooms;

public sealed class RoomController : IDisposable
{
    private readonly SignalClient _signal;
    /// <summary>
    /// Cap for each uid bucket; CacheCandidate drops the oldest entry once a bucket holds 32, so a
    /// bucket never grows past 32.
    /// </summary>
    private const int MaxCachedCandidatesPerUid = 32;
    /// <summary>
    /// Holds one waiter per expected reply type; a second request waiting for the same type
    /// replaces and faults the first.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<SignalMessage>> _pending = new();
    private readonly object _gate = new();
    /// <summary>
    /// Candidates are keyed by the sending peer's uid. Key 0 holds candidates that arrived without
    /// a numeric uid and is shared with every peer in GetCachedCandidates.
    /// </summary>
    private readonly Dictionary<long, List<Candidate>> _recentCandidates = new();
    /// <summary>
    /// Keeps the latest relay_host notice per peer uid until TakeCachedRelayHost removes it, the
    /// peer leaves or the caches are cleared.
    /// </summary>
    private readonly Dictionary<long, RelayHostInfo> _recentRelayHost = new();

    public RoomState State { get; private set; }

    public event Action<PeerJoined>? PeerJoined;
    public event Action<long>? PeerLeft;
    public event Action<Candidate>? CandidateReceived;
    public event Action<string, string>? RoomClosed;
    public event Action<string>? SignalLost;
    public event Action<long, string>? PeerP2P;
    public event Action<RelayGrant>? RelayGranted;
    public event Action<RelayHostInfo>? RelayHostReceived;
    public event Action<long>? RelayWaiting;
    public event Action<long>? InviteDeclined;

    public RoomController(SignalClient signal)
    {
        _signal = signal;
        // Starts outside any room, with uid 0 used when the client has no auth.
        State = RoomState.None(signal.Auth?.Uid ?? 0);
    }

    /// <summary>
    /// Without this subscription there are no state updates, events or request replies, and
    /// WaitAsync calls end only by timeout or cancellation.
    /// </summary>
    public void Attach()
    {
        _signal.Message += OnMessage;
        _signal.Closed += OnSignalClosed;
    }

    public void Detach()
    {
        _signal.Message -= OnMessage;
        _signal.Closed -= OnSignalClosed;
    }

    private void OnSignalClosed(string reason)
    {
        // Captured before the reset so that SignalLost fires only when a room was actually lost.
        var inRoom = State.InRoom;
        State = RoomState.None(_signal.Auth?.Uid ?? 0);
        ClearCaches();
        // Every outstanding request is faulted at once rather than left to time out.
        FailPending(new MultiplayerException("signal", "信令连接中断：" + reason));
        if (inRoom)
        {
            SignalLost?.Invoke(reason);
        }
    }

    /// <summary>
    /// Cases that end with return are notifications only. Cases that break, and every unlisted type
    /// such as room_created, join_ok and invite_result, fall through to CompletePending and so can
    /// satisfy a waiter keyed by the same type.
    /// </summary>
    private void OnMessage(SignalMessage message)
    {
        switch (message.Type)
        {
            case "peer_joined":
            {
                var uid = message.Long("uid");
                var peerJoined = new PeerJoined(uid, message.Str("nickname"), message.Str("ticket"));
                // Copies the peer map into a new dictionary instead of mutating it, so a
                // previously read State keeps its own peer set. A repeat join for the same uid
                // overwrites the entry, and the role is always recorded as guest.
                State = State with
                {
                    Peers = new Dictionary<long, JoinPeer>(State.Peers)
                    {
                        [uid] = new JoinPeer(uid, peerJoined.Nickname, "guest", peerJoined.Ticket)
                    }
                };
                PeerJoined?.Invoke(peerJoined);
                return;
            }
            case "cand":
                // Each candidate is cached before the event fires, so a handler can already find
                // it through GetCachedCandidates.
                foreach (var candidate in ParseCandidates(message))
                {
                    CacheCandidate(candidate);
                    CandidateReceived?.Invoke(candidate);
                }
                return;
            case "peer_left":
            {
                var uid = message.Long("uid");
                // An unknown uid leaves State untouched, but the caches are still cleared for it
                // and PeerLeft still fires.
                if (State.Peers.ContainsKey(uid))
                {
                    var peers = new Dictionary<long, JoinPeer>(State.Peers);
                    peers.Remove(uid);
                    State = State with { Peers = peers };
                }
                lock (_gate)
                {
                    _recentCandidates.Remove(uid);
                    _recentRelayHost.Remove(uid);
                }
                PeerLeft?.Invoke(uid);
                return;
            }
            case "peer_p2p":
                PeerP2P?.Invoke(message.Long("uid"), message.Str("via"));
                return;
            case "relay_grant":
                // Raised as an event and, because this case breaks, also used to complete a
                // pending RequestRelayAsync.
                RelayGranted?.Invoke(new RelayGrant(
                    message.Str("room_id"), message.Long("peer_uid"), message.Str("host"),
                    message.Int("port"), message.Str("ticket"), message.Str("host_ticket")));
                break;
            case "relay_host":
            {
                var info = new RelayHostInfo(
                    message.Str("room_id"), message.Long("peer_uid"), message.Str("host"),
                    message.Int("port"), message.Str("ticket"));
                lock (_gate)
                {
                    // Replaces any earlier notice for that peer, so only the latest is kept.
                    _recentRelayHost[info.PeerUid] = info;
                }
                RelayHostReceived?.Invoke(info);
                break;
            }
            case "relay_wait":
                RelayWaiting?.Invoke(message.Long("peer_uid"));
                break;
            case "invite_declined":
                InviteDeclined?.Invoke(message.Long("uid"));
                return;
            case "room_closed":
            {
                var roomId = message.Str("room_id");
                var reason = message.Str("reason");
                // State and caches are reset before handlers run, so RoomClosed handlers already
                // see no room.
                State = RoomState.None(_signal.Auth?.Uid ?? 0);
                ClearCaches();
                RoomClosed?.Invoke(roomId, reason);
                // Pending requests fail with the server's reason, or with a default text when the
                // reason is empty.
                FailPending(new MultiplayerException("room", reason.Length > 0 ? reason : "房间已解散"));
                return;
            }
            case "left":
                // This is the reply to LeaveAsync: the room is reset here, then its waiter is
                // completed through CompletePending.
                State = RoomState.None(_signal.Auth?.Uid ?? 0);
                ClearCaches();
                break;
            case "error":
            {
                var code = message.Str("code");
                var msg = message.Str("msg");
                // An error is not tied to one request, so it faults every pending waiter; an empty
                // code or msg falls back to a default.
                FailPending(new MultiplayerException(code.Length > 0 ? code : "server", msg.Length > 0 ? msg : "服务端拒绝请求"));
                return;
            }
        }

        CompletePending(message);
    }

    /// <summary>
    /// A missing or non-array cands property yields nothing, and entries without an addr are
    /// skipped. A missing or non-numeric uid becomes 0, which puts the candidate in the shared
    /// bucket.
    /// </summary>
    private static IEnumerable<Candidate> ParseCandidates(SignalMessage message)
    {
        if (message.Root.TryGetProperty("cands", out var array) && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in array.EnumerateArray())
            {
                var uid = item.TryGetProperty("uid", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0;
                var kind = item.TryGetProperty("kind", out var kindValue) ? kindValue.GetString() ?? "" : "";
                var addr = item.TryGetProperty("addr", out var addrValue) ? addrValue.GetString() ?? "" : "";
                if (addr.Length > 0)
                {
                    yield return new Candidate(uid, kind, addr);
                }
            }
        }
    }

    public async Task<RoomCreated> CreateAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Caches left from any earlier room are dropped before the request.
        ClearCaches();
        // The waiter is registered before sending, so a fast room_created reply cannot arrive
        // unclaimed.
        var waiter = WaitAsync("room_created", timeout, ct);
        await _signal.SendAsync(new { type = "create_room" }, ct).ConfigureAwait(false);
        var message = await waiter.ConfigureAwait(false);
        var uid = _signal.Auth?.Uid ?? 0;
        // The creator's uid fills both uid arguments and the host flag is true, with an empty peer
        // map.
        State = new RoomState(
            message.Str("room_id"), message.Str("code"), uid, uid, true, new Dictionary<long, JoinPeer>());
        return new RoomCreated(State.RoomId, State.Code);
    }

    public async Task<JoinOk> JoinAsync(string code, TimeSpan timeout, CancellationToken ct = default)
    {
        ClearCaches();
        var waiter = WaitAsync("join_ok", timeout, ct);
        // Room codes are trimmed and uppercased, e.g. " ab12 " is sent as "AB12".
        await _signal.SendAsync(new { type = "join", code = code.Trim().ToUpperInvariant() }, ct).ConfigureAwait(false);
        var ok = ParseJoinOk(await waiter.ConfigureAwait(false));
        var uid = _signal.Auth?.Uid ?? 0;
        // ToDictionary throws ArgumentException if the server lists the same uid twice.
        var peers = ok.Peers.ToDictionary(p => p.Uid);
        // The caller is host only when the reply's host_uid equals its own uid.
        State = new RoomState(ok.RoomId, ok.Code, ok.HostUid, uid, ok.HostUid == uid, peers);
        return ok;
    }

    /// <summary>
    /// Missing fields become 0 or empty strings, and stun entries that are null or empty are
    /// skipped.
    /// </summary>
    private static JoinOk ParseJoinOk(SignalMessage message)
    {
        var peers = new List<JoinPeer>();
        if (message.Root.TryGetProperty("peers", out var array) && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in array.EnumerateArray())
            {
                peers.Add(new JoinPeer(
                    item.TryGetProperty("uid", out var uid) && uid.ValueKind == JsonValueKind.Number ? uid.GetInt64() : 0,
                    item.TryGetProperty("nickname", out var nick) ? nick.GetString() ?? "" : "",
                    item.TryGetProperty("role", out var role) ? role.GetString() ?? "" : "",
                    item.TryGetProperty("ticket", out var ticket) ? ticket.GetString() ?? "" : ""));
            }
        }

        var stun = new List<string>();
        if (message.Root.TryGetProperty("stun", out var stunArray) && stunArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in stunArray.EnumerateArray())
            {
                var value = item.GetString();
                if (value is { Length: > 0 })
                {
                    stun.Add(value);
                }
            }
        }

        return new JoinOk(
            message.Str("room_id"), message.Str("code"), message.Long("host_uid"),
            peers, stun, message.Str("relay"));
    }

    public Task SendCandidatesAsync(IEnumerable<(string Kind, string Addr)> candidates, CancellationToken ct = default)
    {
        // Materialized into an array so the input is read once before sending; the client's own
        // candidates carry no uid.
        var values = candidates.Select(c => new { kind = c.Kind, addr = c.Addr }).ToArray();
        return _signal.SendAsync(new { type = "cand", cands = values }, ct);
    }

    /// <summary>
    /// Returns a new list each call. For example, with 2 candidates cached for uid 7 and 1 under
    /// uid 0, GetCachedCandidates(7) returns 3, the peer's own first. For uid 0, the shared bucket
    /// is returned once.
    /// </summary>
    public IReadOnlyList<Candidate> GetCachedCandidates(long peerUid)
    {
        lock (_gate)
        {
            var result = new List<Candidate>();
            if (_recentCandidates.TryGetValue(peerUid, out var own))
            {
                result.AddRange(own);
            }
            if (peerUid != 0 && _recentCandidates.TryGetValue(0, out var shared))
            {
                result.AddRange(shared);
            }
            return result;
        }
    }

    public RelayHostInfo? TakeCachedRelayHost(long peerUid)
    {
        lock (_gate)
        {
            // Removal makes this one-shot: a second call for the same peer returns null until a
            // new relay_host arrives.
            return _recentRelayHost.Remove(peerUid, out var info) ? info : null;
        }
    }

    private void CacheCandidate(Candidate candidate)
    {
        lock (_gate)
        {
            if (!_recentCandidates.TryGetValue(candidate.Uid, out var list))
            {
                _recentCandidates[candidate.Uid] = list = new List<Candidate>(4);
            }
            // An equal candidate that is already cached is not added again, and its position does
            // not change.
            if (list.Contains(candidate))
            {
                return;
            }
            if (list.Count >= MaxCachedCandidatesPerUid)
            {
                // Eviction is oldest first: with 32 entries, the first is removed before the 33rd
                // is appended.
                list.RemoveAt(0);
            }
            list.Add(candidate);
        }
    }

    private void ClearCaches()
    {
        lock (_gate)
        {
            _recentCandidates.Clear();
            _recentRelayHost.Clear();
        }
    }

    public async Task InviteFriendAsync(long uid, string note, TimeSpan timeout, CancellationToken ct = default)
    {
        // An invalid uid is rejected before anything is sent.
        if (uid <= 0)
        {
            throw new MultiplayerException("invite", "邀请对象无效");
        }

        var waiter = WaitAsync("invite_result", timeout, ct);
        await _signal.SendAsync(new { type = "invite_friend", uid, note = note ?? "" }, ct).ConfigureAwait(false);
        var message = await waiter.ConfigureAwait(false);
        // Only a JSON true ok counts as success. A missing ok, false or any other value raises
        // with the server's msg, or with a default text.
        if (!message.Root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            var msg = message.Str("msg");
            throw new MultiplayerException("invite", msg.Length > 0 ? msg : "邀请发送失败");
        }
    }

    /// <summary>
    /// OnMessage also raises the relay_grant reply as RelayGranted before completing this waiter.
    /// </summary>
    public async Task<RelayGrant> RequestRelayAsync(long peerUid, TimeSpan timeout, CancellationToken ct = default)
    {
        var waiter = WaitAsync("relay_grant", timeout, ct);
        await _signal.SendAsync(new { type = "relay_request", peer_uid = peerUid }, ct).ConfigureAwait(false);
        var message = await waiter.ConfigureAwait(false);
        return new RelayGrant(
            message.Str("room_id"), message.Long("peer_uid"), message.Str("host"),
            message.Int("port"), message.Str("ticket"), message.Str("host_ticket"));
    }

    /// <summary>
    /// These sends do not wait for any reply.
    /// </summary>
    public Task SendRelayHostAsync(long hostUid, string hostTicket, CancellationToken ct = default) =>
        _signal.SendAsync(new { type = "relay_host", host_uid = hostUid, host_ticket = hostTicket }, ct);

    public Task RelayReleaseAsync(long uid, CancellationToken ct = default) =>
        _signal.SendAsync(new { type = "relay_release", uid }, ct);

    public Task PunchOkAsync(string via, CancellationToken ct = default) =>
        _signal.SendAsync(new { type = "punch_ok", via }, ct);

    public async Task LeaveAsync(CancellationToken ct = default)
    {
        try
        {
            // Waits at most 3 seconds for the left reply.
            var waiter = WaitAsync("left", TimeSpan.FromSeconds(3), ct);
            await _signal.SendAsync(new { type = "leave" }, ct).ConfigureAwait(false);
            await waiter.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is MultiplayerException or OperationCanceledException)
        {
        }
        finally
        {
            // Runs on success, timeout, cancellation and send failure alike, so local state is
            // reset even when the server never answers.
            State = RoomState.None(_signal.Auth?.Uid ?? 0);
            ClearCaches();
        }
    }

    private Task<SignalMessage> WaitAsync(string type, TimeSpan timeout, CancellationToken ct)
    {
        // Continuations run asynchronously, so completing the waiter inside OnMessage does not run
        // the awaiting request code inline on the signal client's callback.
        var tcs = new TaskCompletionSource<SignalMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource<SignalMessage>? old = null;
        lock (_gate)
        {
            if (_pending.TryGetValue(type, out var previous))
            {
                old = previous;
            }
            _pending[type] = tcs;
        }
        // The replaced waiter is faulted outside the lock, so its continuations never run while
        // _gate is held.
        old?.TrySetException(new MultiplayerException("signal", "请求已被新的同类请求替换"));

        // Once the timeout passes, this task removes and faults the waiter; if ct is cancelled
        // first, it removes and cancels it. When a reply already completed the waiter, the Try
        // calls do nothing and RemovePending finds no matching entry.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(timeout, ct).ConfigureAwait(false);
                RemovePending(type, tcs);
                tcs.TrySetException(new MultiplayerException("signal", "等待服务端响应超时"));
            }
            catch (OperationCanceledException)
            {
                RemovePending(type, tcs);
                tcs.TrySetCanceled(ct);
            }
        }, CancellationToken.None);

        return tcs.Task;
    }

    private void RemovePending(string type, TaskCompletionSource<SignalMessage> tcs)
    {
        lock (_gate)
        {
            // The reference check stops a timer from removing a newer waiter that replaced this
            // one for the same type.
            if (_pending.TryGetValue(type, out var current) && ReferenceEquals(current, tcs))
            {
                _pending.Remove(type);
            }
        }
    }

    private void CompletePending(SignalMessage message)
    {
        TaskCompletionSource<SignalMessage>? tcs = null;
        lock (_gate)
        {
            // A message with no waiter of its type is ignored here.
            if (_pending.Remove(message.Type, out var found))
            {
                tcs = found;
            }
        }
        tcs?.TrySetResult(message);
    }

    private void FailPending(Exception ex)
    {
        TaskCompletionSource<SignalMessage>[] values;
        lock (_gate)
        {
            // Snapshot and clear under the lock, then fault the waiters outside it.
            values = _pending.Values.ToArray();
            _pending.Clear();
        }
        foreach (var tcs in values)
        {
            tcs.TrySetException(ex);
        }
    }

    /// <summary>
    /// Only unsubscribes; State, caches and pending waiters are left as they are.
    /// </summary>
    public void Dispose() => Detach();
}
