/*
 * Runs a multiplayer session for the UI: account login and restore, a background notify connection
 * for friend invites, and, on demand, a signal connection with a room controller for hosting or
 * joining. Every login path calls StopNotify, then writes Account and AccountStore, then calls
 * StartNotify, so the notify channel follows the current token. HostStartAsync and JoinAsync first
 * call EnsureSignalAsync. Links built by JoinPipeline are kept per peer UID and released when the
 * peer leaves, when a link is replaced, or in LeaveAsync. Background tasks observe _life, which
 * DisposeAsync cancels before leaving the room.
 */
using LORVARA.Multiplayer.Account;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Net;
using LORVARA.Multiplayer.Pipeline;
using LORVARA.Multiplayer.Platform;
using LORVARA.Multiplayer.Rooms;
using LORVARA.Multiplayer.Signaling;

namespace LORVARA.Multiplayer.Integration;

/// <summary>
/// 联机会话 —— UI 层的单一入口。整合登录、信令、房间与双向管线，
/// UI 页面只持有本对象、订阅它的事件。
/// </summary>
public sealed class MultiplayerSession : IAsyncDisposable
{
    /// <summary>
    /// Set once in the constructor; the signal clients, the API client and every JoinContext read
    /// this same instance.
    /// </summary>
    private readonly MultiplayerConfig _config;
    /// <summary>
    /// Cancelled only by DisposeAsync; it is the parent of every notify token source, and it also
    /// ends pending reconnect delays and host-side link pipelines.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Live links keyed by peer UID, with at most one per peer. Every access locks the dictionary
    /// itself, because peer-join tasks write it from the thread pool.
    /// </summary>
    private readonly Dictionary<long, LinkOutcome> _links = new();
    /// <summary>
    /// Local game port recorded by HostStartAsync for incoming peers; LeaveAsync resets it to 0.
    /// </summary>
    private int _hostPort;

    /// <summary>上报各阶段的"当前动作"标签：安装 / 下载 / 连接等。</summary>
    public ProgressModel Progress { get; } = new();

    /// <summary>当前生效的配置（含端点覆盖，供诊断与页面取接口）。</summary>
    public MultiplayerConfig Config => _config;

    /// <summary>后台好友邀请通知通道。与信令隔离：邀请必须在"没开房"时也能收到。</summary>
    private SignalClient? _notify;
    /// <summary>
    /// Token source of the running notify loop; a non-null value means a loop owns the channel,
    /// even before _notify is set.
    /// </summary>
    private CancellationTokenSource? _notifyCts;
    /// <summary>
    /// Guards _notify and _notifyCts together, so that start, stop and reconnect see a consistent
    /// pair.
    /// </summary>
    private readonly object _notifyGate = new();

    /// <summary>
    /// Passing null loads the configuration through MultiplayerConfig.Load; the API and QQ clients
    /// are built once and live as long as the session.
    /// </summary>
    public MultiplayerSession(MultiplayerConfig? config = null)
    {
        _config = config ?? MultiplayerConfig.Load();
        Api = new ApiClient(_config);
        QqAuth = new QqAuthClient(Api);
    }
    public ApiClient Api { get; }

    public QqAuthClient QqAuth { get; }
    public StoredAccount? Account { get; private set; }
    public SignalClient? Signal { get; private set; }
    public RoomController? Room { get; private set; }

    /// <summary>当前登录账号的 UID（信令连接就绪后以信令为准，否则退回本地账号存储）。</summary>
    public long Uid => Signal?.Auth?.Uid ?? Account?.Uid ?? 0;

    /// <summary>
    /// Same precedence as Uid; with no signal and no account it yields an empty string.
    /// </summary>
    public string Nickname => Signal?.Auth?.Nickname ?? Account?.Nickname ?? "";

    /// <summary>本机是否正在开着房等邀请（UI 据此区分"开了房"与"只是加为好友"）。</summary>
    public bool IsHosting => Room?.State is { InRoom: true, IsHost: true };

    /// <summary>本机开的房间邀请码（未开房为 null，"复制邀请码"按钮据此判断）。</summary>
    public string? HostedRoomCode => IsHosting ? Room!.State.Code : null;

    /// <summary>对端是否支持从好友列表发起房间邀请（信令或通知通道任一为新版即可）。</summary>
    public bool SupportsInvite =>
        (Signal?.Auth?.InviteSupported ?? false) || (_notify?.Auth?.InviteSupported ?? false);

    /// <summary>邀请通知通道是否在线（未登录或没开联机时为 false，开房器据此灰掉好友选单）。</summary>
    public bool NotifyConnected => _notify?.IsConnected ?? false;

    /// <summary>收到房间内好友邀请（联机页据此弹出提示卡片）。</summary>
    public event Action<FriendInvite>?   InviteReceived;

    /// <summary>好友拒绝了本机发出的邀请（显示气泡提示）。</summary>
    public event Action<long>?           InviteDeclined;

    /// <summary>状态行文案（登录中 / 注册中 / 错误说明；UI 显示为页面顶部的状态行）。</summary>
    public event Action<string>?         Status;

    /// <summary>房间解散事件。</summary>
    public event Action<string, string>? RoomClosed;

    /// <summary>新对端建链成功事件。</summary>
    public event Action<long, LinkOutcome>? PeerConnected;

    /// <summary>房间成员/状态变化（UI 据此刷新）。</summary>
    public event Action?                 RoomStateChanged;

    /// <summary>
    /// Writes to the log and raises Status; an exception from a subscriber is swallowed so status
    /// reporting never breaks the calling flow.
    /// </summary>
    private void Say(string text)
    {
        Log.Write(text);
        try { Status?.Invoke(text); } catch { /* 忽略订阅方异常 */ }
    }

    /// <summary>
    /// Subscriber exceptions are logged rather than rethrown, because this is called from signal
    /// callbacks and cleanup paths.
    /// </summary>
    private void RaiseRoomStateChanged()
    {
        try
        {
            RoomStateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Write("房间状态变更事件处理异常：" + ex.Message);
        }
    }

    /// <summary>UID + 密码登录，成功后保存登录态并启动通知通道。</summary>
    public async Task<LoginResult> LoginAsync(long uid, string password, CancellationToken ct = default)
    {
        // If the API throws, nothing below runs, so the previous account and notify channel stay
        // as they were.
        var result = await Api.LoginAsync(uid, password, ct).ConfigureAwait(false);
        // Stop before replacing Account: StartNotify refuses to start while a previous loop still
        // holds _notifyCts, and the old loop was started with the old token.
        StopNotify();
        // The last field is the current Unix time in seconds.
        Account = new StoredAccount(result.Uid, result.Nickname, result.Token, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        AccountStore.Save(result.Uid, result.Nickname, result.Token);
        StartNotify();
        Say($"已登录：{result.Nickname}（{result.Uid}）");
        return result;
    }

    /// <summary>从本地存储恢复登录态并向服务端校验；token 失效则清除本地存储。</summary>
    public async Task<bool> RestoreAsync(CancellationToken ct = default)
    {
        // Returns false at once when nothing is stored, without any network call.
        var stored = AccountStore.Load();
        if (stored is null)
        {
            return false;
        }
        try
        {
            // Only a successful server check makes the stored token current again.
            var me = await Api.MeAsync(stored.Token, ct).ConfigureAwait(false);
            StopNotify();
            // Keeps the stored UID and token; only the nickname is refreshed from the server
            // response.
            Account = stored with { Nickname = me.Nickname };
            StartNotify();
            Say($"登录态已恢复：{me.Nickname}（{me.Uid}）");
            return true;
        }
        catch (MultiplayerApiException)
        {
            // An API-level rejection is treated as an invalid token, so the stored account is
            // removed.
            AccountStore.Clear();
            return false;
        }
        catch (Exception ex)
        {
            // Other failures, such as network errors, leave storage untouched so a later restore
            // can try again.
            Say("恢复登录态失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>退出登录：通知服务端（尽力而为）、离开房间并清除本地登录态。</summary>
    public async Task LogoutAsync()
    {
        // The server logout is best effort; local cleanup below runs even when the call fails or
        // no account exists.
        if (Account is not null)
        {
            try { await Api.LogoutAsync(Account.Token, default).ConfigureAwait(false); } catch { /* 忽略 */ }
        }
        // The notify channel is stopped before leaving the room, and the local account is cleared
        // only after both.
        StopNotify();
        await LeaveAsync().ConfigureAwait(false);
        AccountStore.Clear();
        Account = null;
        Say("已退出登录");
    }

    /// <summary>QQ 扫码注册：授权后设置密码完成注册。</summary>
    public async Task<LoginResult> RegisterByQqAsync(string password, string confirm, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Starts QQ authorization and waits until the poll reports a result.
        var state = await QqAuth.StartAsync(ct).ConfigureAwait(false);
        var poll = await QqAuth.WaitAsync(state, progress, ct).ConfigureAwait(false);
        // The status strings are the ones the QQ poll returns: "error", "token" or
        // "need_password".
        if (poll.Status == "error")
        {
            throw new MultiplayerException("oauth", poll.Error ?? "QQ 授权失败");
        }
        // Anything other than a password request that carries a registration token is reported as
        // an already registered QQ account.
        if (poll.Status != "need_password" || string.IsNullOrWhiteSpace(poll.RegToken))
        {
            throw new MultiplayerException("oauth", "该 QQ 已注册，请直接用 QQ 扫码登录");
        }
        return await CompleteQqRegistrationAsync(poll.RegToken, password, confirm, ct).ConfigureAwait(false);
    }

    /// <summary>QQ 扫码登录：已注册则直接登录，否则返回注册令牌待设置密码。</summary>
    public async Task<QqLoginOutcome> LoginByQqAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Same authorization start and poll as registration; only the handling of the result
        // differs.
        var state = await QqAuth.StartAsync(ct).ConfigureAwait(false);
        var poll = await QqAuth.WaitAsync(state, progress, ct).ConfigureAwait(false);
        if (poll.Status == "error")
        {
            throw new MultiplayerException("oauth", poll.Error ?? "QQ 授权失败");
        }
        // An existing account yields a token directly, which is adopted as the login.
        if (poll.Status == "token" && !string.IsNullOrWhiteSpace(poll.Token))
        {
            var result = new LoginResult(poll.Uid, poll.Nickname, poll.Token);
            Adopt(result);
            return new QqLoginOutcome(true, result, "");
        }
        // An unregistered QQ account returns the registration token; the caller then calls
        // CompleteQqRegistrationAsync with a password.
        if (poll.Status == "need_password" && !string.IsNullOrWhiteSpace(poll.RegToken))
        {
            return new QqLoginOutcome(false, null, poll.RegToken);
        }
        // Any other combination, such as "token" with a blank token, is rejected.
        throw new MultiplayerException("oauth", "QQ 授权结果异常，请重试");
    }

    /// <summary>以注册令牌与密码完成 QQ 注册并登录。</summary>
    public async Task<LoginResult> CompleteQqRegistrationAsync(string regToken, string password, string confirm, CancellationToken ct = default)
    {
        // The password is checked locally first, so an invalid password never consumes the
        // registration token on the server.
        var error = PasswordPolicy.Validate(password, confirm);
        if (error is not null)
        {
            throw new MultiplayerException("oauth", error);
        }
        var result = await Api.CompleteRegistrationAsync(regToken, password, confirm, ct).ConfigureAwait(false);
        Adopt(result);
        Say($"注册成功：{result.Nickname}（{result.Uid}）");
        return result;
    }

    /// <summary>写入登录态并启动后台连接（QQ 登录与注册共用）。</summary>
    private void Adopt(LoginResult result)
    {
        // Same sequence as LoginAsync: stop the old channel, store the new account, then restart
        // the channel with the new token.
        StopNotify();
        Account = new StoredAccount(result.Uid, result.Nickname, result.Token, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        AccountStore.Save(result.Uid, result.Nickname, result.Token);
        StartNotify();
        Say($"已登录：{result.Nickname}（{result.Uid}）");
    }
    /// <summary>以已有 token 接上登录态。</summary>
    public void AdoptToken(long uid, string nickname, string token)
    {
        // A blank token is ignored, so the current login stays in place.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // Re-adopting the token already in use returns early, which avoids restarting the notify
        // connection.
        if (Account is not null && Account.Token == token)
        {
            return;
        }

        StopNotify();
        Account = new StoredAccount(uid, nickname, token, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        AccountStore.Save(uid, nickname, token);
        StartNotify();
        Say($"登录态已同步：{nickname}（{uid}）");
    }

    /// <summary>清除本地登录态并停止通知通道。</summary>
    public void ClearAccount()
    {
        // Unlike LogoutAsync, this neither calls the server nor leaves the room.
        StopNotify();
        Account = null;
        AccountStore.Clear();
    }

    /// <summary>好友列表。</summary>
    public Task<FriendsResult> FriendsAsync(CancellationToken ct = default) => Api.FriendsAsync(RequireToken(), ct);

    /// <summary>
    /// Throws an "account" MultiplayerException when nobody is logged in.
    /// </summary>
    private string RequireToken() => Account?.Token ?? throw new MultiplayerException("account", "请先登录");

    // ---------------- 通知通道（好友邀请）----------------

    /// <summary>登录后常驻的后台连接：好友邀请走它送达，开房会话独立连信令。全程尽力而为，失败只记日志。</summary>
    private void StartNotify()
    {
        // The token and token source are taken under the lock, and the loop is started outside it.
        string token;
        CancellationTokenSource cts;
        lock (_notifyGate)
        {
            // 会话已关或已在跑：不重复拉起
            if (_life.IsCancellationRequested || _notify is not null || _notifyCts is not null)
            {
                return;
            }

            // An absent account or an empty token means there is nothing to authenticate with, so
            // no channel is started.
            token = Account?.Token ?? "";
            if (token.Length == 0)
            {
                return;
            }

            // Linked to _life, so disposing the session also cancels the loop.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _notifyCts = cts;
        }
        // Fire and forget: failures are only logged inside the loop.
        _ = Task.Run(() => NotifyLoopAsync(token, cts, cts.Token));
    }

    /// <summary>
    /// Retries until one connection succeeds, then returns. Later drops are handled by
    /// OnNotifyClosed, not by this loop.
    /// </summary>
    private async Task NotifyLoopAsync(string token, CancellationTokenSource cts, CancellationToken ct)
    {
        // Retry delay in seconds, doubled after each failure up to 60: 5, 10, 20, 40, 60, 60.
        var delay = 5;
        // Set only after a connected client is published. It tells the finally block that
        // _notifyCts now belongs to the published channel and must not be disposed here.
        var keep = false;
        SignalClient? client = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Each attempt uses a fresh client against the notify endpoint from the
                // configuration.
                var current = new SignalClient(_config, _config.NotifyUrl);
                client = current;
                current.Message += OnNotifyMessage;
                // The handler captures this particular instance, so OnNotifyClosed can tell
                // whether the client that closed is still the published one.
                current.Closed += reason => OnNotifyClosed(current, reason);
                try
                {
                    await current.ConnectAsync(token, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
                    // Publish only if this loop is still the owner; StopNotify or a reconnect may
                    // have replaced or cleared _notifyCts while the connection was in progress.
                    lock (_notifyGate)
                    {
                        if (!ReferenceEquals(_notifyCts, cts))
                        {
                            _ = current.DisposeAsync();
                            return;
                        }
                        _notify = current;
                    }
                    // From here the token source is released by StopNotify or OnNotifyClosed, not
                    // by this loop.
                    keep = true;
                    Log.Write("通知连接已建立（" + current.Auth?.Nickname + "）");
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation means the loop was stopped, so the half-open client is dropped
                    // without retrying.
                    try { await current.DisposeAsync().ConfigureAwait(false); } catch { /* 忽略 */ }
                    return;
                }
                catch (Exception ex)
                {
                    Log.Write("通知连接失败：" + ex.Message);
                    try { await current.DisposeAsync().ConfigureAwait(false); } catch { /* 忽略 */ }
                    // Clearing the reference keeps the finally block from matching a disposed
                    // client against _notify.
                    if (ReferenceEquals(client, current))
                    {
                        client = null;
                    }
                    // Cancelling during the back-off wait ends the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                    delay = Math.Min(delay * 2, 60);
                }
            }
        }
        finally
        {
            // Runs on cancellation, on a lost ownership race and on loop exit; in these cases the
            // loop releases its own token source.
            if (!keep)
            {
                lock (_notifyGate)
                {
                    // Fields are cleared only if this loop still owns them, so a newer loop's
                    // state stays intact.
                    if (ReferenceEquals(_notifyCts, cts))
                    {
                        _notifyCts = null;
                        if (client is not null && ReferenceEquals(_notify, client))
                        {
                            _notify = null;
                        }
                    }
                }
                // The token source is disposed outside the lock, after the fields no longer point
                // to it.
                try { cts.Dispose(); } catch { /* 忽略 */ }
            }
        }
    }

    /// <summary>
    /// Only "friend_invite" messages are handled; other message types on the notify channel are
    /// ignored.
    /// </summary>
    private void OnNotifyMessage(SignalMessage message)
    {
        if (message.Type != "friend_invite")
        {
            return;
        }
        var invite = new FriendInvite(
            message.Str("invite_id"),
            message.Long("from_uid"),
            message.Str("from_nickname"),
            message.Str("room_code"),
            message.Str("note"),
            message.Long("expires_at"));
        // Invites without a positive sender UID or without a room code are dropped before reaching
        // the UI.
        if (invite.FromUid <= 0 || string.IsNullOrEmpty(invite.RoomCode))
        {
            return;
        }
        // A failing UI handler is logged and does not affect the notify connection.
        try { InviteReceived?.Invoke(invite); } catch (Exception ex) { Log.Write("好友邀请处理异常：" + ex.Message); }
    }

    /// <summary>断连 30 秒后若仍未恢复且仍是当前实例，则收尾并重新拉起通知连接。</summary>
    private void OnNotifyClosed(SignalClient client, string reason)
    {
        // The wait below runs on the thread pool so the client's close callback returns at once.
        Log.Write("通知连接断开：" + reason);
        _ = Task.Run(async () =>
        {
            // Waits 30 seconds to give the client a chance to recover on its own; session disposal
            // cancels the wait.
            try { await Task.Delay(TimeSpan.FromSeconds(30), _life.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            // There is no restart after disposal or once the account has been logged out.
            if (_life.IsCancellationRequested || string.IsNullOrEmpty(Account?.Token))
            {
                return;
            }
            // A client that reconnected during the wait is left alone.
            if (client.IsConnected)
            {
                return;
            }
            CancellationTokenSource? cts;
            lock (_notifyGate)
            {
                // Only the instance that is still published is torn down; an older client's late
                // close event does nothing.
                if (!ReferenceEquals(_notify, client))
                {
                    return;
                }
                _notify = null;
                cts = _notifyCts;
                _notifyCts = null;
            }
            // Order: cancel the old token, dispose the client, dispose the token source, then
            // start a new loop, which needs both fields to be null.
            try { cts?.Cancel(); } catch { /* 忽略 */ }
            try { await client.DisposeAsync().ConfigureAwait(false); } catch { /* 忽略 */ }
            try { cts?.Dispose(); } catch { /* 忽略 */ }
            StartNotify();
        });
    }

    /// <summary>
    /// Detaches both fields under the lock, then cancels and disposes outside it, so a concurrent
    /// StartNotify sees an empty slot immediately.
    /// </summary>
    private void StopNotify()
    {
        CancellationTokenSource? cts;
        SignalClient? client;
        lock (_notifyGate)
        {
            cts = _notifyCts;
            client = _notify;
            _notifyCts = null;
            _notify = null;
        }
        try { cts?.Cancel(); } catch { /* 忽略 */ }
        client?.DisposeAsync();
        try { cts?.Dispose(); } catch { /* 忽略 */ }
    }

    /// <summary>拒绝一条好友邀请（尽力而为）。</summary>
    public async Task DeclineInviteAsync(FriendInvite invite)
    {
        // Reads the field once so that later checks and the send use the same instance.
        var notify = _notify;
        // With no connected notify channel, declining is silently skipped.
        if (notify is null || !notify.IsConnected)
        {
            return;
        }
        try
        {
            await notify.SendAsync(new
            {
                type = "invite_decline",
                invite_id = invite.InviteId,
                from_uid = invite.FromUid,
            }, _life.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Write("发送拒绝邀请失败：" + ex.Message);
        }
    }

    /// <summary>房主把当前房间作为邀请发给指定好友。</summary>
    public async Task InviteFriendAsync(long uid, string note, CancellationToken ct = default)
    {
        // Only the host of an existing room may invite.
        if (Room is null || !Room.State.IsHost)
        {
            throw new MultiplayerException("invite", "请先开好房间再邀请好友");
        }
        // The room controller sends the invite with an 8-second timeout.
        await Room.InviteFriendAsync(uid, note, TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reuses the current signal client and room controller while the connection is up. Otherwise
    /// it tears both down and builds a fresh pair bound together.
    /// </summary>
    private async Task EnsureSignalAsync(CancellationToken ct)
    {
        // Both must be present; a connected signal without a room controller is rebuilt as well.
        if (Signal is { IsConnected: true } && Room is not null)
        {
            return;
        }

        // A disconnected client is disposed before a new one is created.
        if (Signal is not null)
        {
            try { await Signal.DisposeAsync().ConfigureAwait(false); } catch { /* 忽略 */ }
            Signal = null;
        }
        // The room controller still attached to the old signal goes with it.
        Room?.Dispose();
        // Room is cleared before reconnecting, so a failed connect leaves no stale controller.
        Room = null;

        // 登录持久化：冷启动 / 重连时账号可能还没恢复，先补一次恢复
        if (Account is null)
        {
            // Any exception from restoring is ignored; a still missing account then makes
            // RequireToken below throw.
            try { await RestoreAsync(ct).ConfigureAwait(false); } catch { /* 恢复失败由下面的 RequireToken 报错 */ }
        }
        // The token is read after the restore attempt, so it reflects any account restored just
        // above.
        var token = RequireToken();
        var signal = new SignalClient(_config);
        // A client that fails to connect is disposed and the original exception is rethrown.
        try { await signal.ConnectAsync(token, TimeSpan.FromSeconds(10), ct).ConfigureAwait(false); }
        catch
        {
            try { await signal.DisposeAsync().ConfigureAwait(false); } catch { /* 忽略 */ }
            throw;
        }
        // The controller is attached and its handlers are wired before Signal and Room are
        // published, so no room event is missed.
        var room = new RoomController(signal);
        room.Attach();
        room.PeerJoined += OnPeerJoined;
        // Room closure reports a status, refreshes UI state, then forwards the event; a subscriber
        // exception is swallowed.
        room.RoomClosed += (roomId, reason) =>
        {
            Say("房间已解散：" + reason);
            RaiseRoomStateChanged();
            try { RoomClosed?.Invoke(roomId, reason); } catch { /* 忽略订阅方异常 */ }
        };
        room.InviteDeclined += uid =>
        {
            try { InviteDeclined?.Invoke(uid); } catch { /* 弹窗失败不影响信令 */ }
        };
        // A lost signal leaves Room in place; the next EnsureSignalAsync sees the disconnected
        // client and rebuilds both.
        room.SignalLost += reason =>
        {
            Say("信令连接中断：" + reason + "，房间状态已失效；自动重连后请重新开房或加入");
            RaiseRoomStateChanged();
        };
        // A departed peer's link is removed under the lock and disposed in the background.
        room.PeerLeft += uid =>
        {
            LinkOutcome? gone;
            // Remove with an out parameter returns the link only if one existed, so an unknown UID
            // does nothing.
            lock (_links) { _links.Remove(uid, out gone); }
            if (gone is not null)
            {
                _ = DisposeLinkAsync(gone);
                Say($"对端 {uid} 已离开房间，链路已释放");
            }
        };
        // Published only after a successful connect and complete wiring.
        Signal = signal;
        Room = room;
        Say("信令已连接（" + signal.Auth?.Nickname + "）");
    }

    /// <summary>房主：开房。</summary>
    public async Task<RoomCreated> HostStartAsync(int localMcPort, CancellationToken ct = default)
    {
        // Connects or reuses the signal, so Room is non-null afterwards, unless EnsureSignalAsync
        // threw.
        await EnsureSignalAsync(ct).ConfigureAwait(false);
        Progress.Report(10, "正在创建房间…");
        // Creates the room with an 8-second timeout.
        var created = await Room!.CreateAsync(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
        // Stored after the room exists; OnPeerJoined reads it to route incoming peers to the local
        // game port.
        _hostPort = localMcPort;
        Progress.Done("房间已创建");
        Say("房间已创建，邀请码 " + created.Code);
        RaiseRoomStateChanged();
        return created;
    }

    /// <summary>
    /// On the host, each joining peer gets its own pipeline run on the thread pool; guests build
    /// their link in JoinAsync instead.
    /// </summary>
    private void OnPeerJoined(PeerJoined peer)
    {
        // Ignored when no room exists or this side is not the host.
        if (Room is null || !Room.State.IsHost)
        {
            return;
        }
        // The port is read on the event thread, before the background work starts.
        var port = _hostPort;
        _ = Task.Run(async () =>
        {
            try
            {
                // The true flag and the peer's ticket mark this run as the host side; the same
                // 15-second value as the guest path is used.
                var ctx = new JoinContext(Signal!, Room, Api, RequireToken(), _config, Room.State.RoomId!,
                    peer.Uid, peer.Ticket, true, port, TimeSpan.FromSeconds(15));
                // Bound to the session lifetime, not to a caller token; failures are only reported
                // through Say.
                var outcome = await JoinPipeline.RunAsync(ctx, Progress, _life.Token).ConfigureAwait(false);
                // Replaces and disposes any earlier link to the same peer.
                await StoreLinkAsync(peer.Uid, outcome).ConfigureAwait(false);
                Say($"与 {peer.Nickname}（{peer.Uid}）链路已建立：{outcome.Route}");
                try { PeerConnected?.Invoke(peer.Uid, outcome); } catch { /* 忽略订阅方异常 */ }
            }
            catch (Exception ex)
            {
                Say($"与 {peer.Uid} 建立链路失败：{ex.Message}");
            }
        });
    }

    /// <summary>
    /// Releases the waiting room, the KCP session and the relay, in that order, for whichever are
    /// present; exceptions are logged.
    /// </summary>
    private static async Task DisposeLinkAsync(LinkOutcome link)
    {
        try
        {
            // A link may hold any subset of these three parts, depending on its route.
            if (link.WaitingRoom is not null)
            {
                await link.WaitingRoom.DisposeAsync().ConfigureAwait(false);
            }
            if (link.Kcp is not null)
            {
                await link.Kcp.DisposeAsync().ConfigureAwait(false);
            }
            if (link.Relay is not null)
            {
                await link.Relay.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Write("释放链路失败：" + ex.Message);
        }
    }

    /// <summary>访客：邀请码 → 建链 → 本地入口。</summary>
    public async Task<LinkOutcome> JoinAsync(string code, int localMcPort, CancellationToken ct = default)
    {
        // After this await, Room is non-null unless EnsureSignalAsync threw.
        await EnsureSignalAsync(ct).ConfigureAwait(false);
        Progress.Report(5, "正在加入房间…");
        var joined = await Room!.JoinAsync(code, TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
        RaiseRoomStateChanged();
        Progress.Report(10, "已加入房间");
        // Prefers the peer whose role is "host", falls back to the first peer, and throws when the
        // room lists no peers.
        var host = joined.Peers.FirstOrDefault(p => p.Role == "host")
                   ?? joined.Peers.FirstOrDefault()
                   ?? throw new MultiplayerException("room", "房间内没有房主");
        Say($"已加入房间 {joined.Code}，对端 {host.Nickname}（{host.Uid}）");
        LinkOutcome outcome;
        try
        {
            // The false flag marks the guest side; the host's ticket from the join reply is passed
            // on.
            var ctx = new JoinContext(Signal!, Room, Api, RequireToken(), _config, joined.RoomId,
                host.Uid, host.Ticket, false, localMcPort, TimeSpan.FromSeconds(15));
            outcome = await JoinPipeline.RunAsync(ctx, Progress, ct).ConfigureAwait(false);
        }
        catch
        {
            // On pipeline failure the room is left with CancellationToken.None, so a cancelled ct
            // does not stop the leave; the original exception is then rethrown.
            try { await Room.LeaveAsync(CancellationToken.None).ConfigureAwait(false); } catch { /* 尽力离开 */ }
            RaiseRoomStateChanged();
            throw;
        }
        // Kept under the host's UID so that PeerLeft or LeaveAsync can release it later.
        await StoreLinkAsync(host.Uid, outcome).ConfigureAwait(false);
        Say(outcome.Route == RouteKind.Direct
            ? "直连成功：" + outcome.LocalAddress
            : "中继已连通：" + outcome.LocalAddress);
        return outcome;
    }

    /// <summary>
    /// Swaps in the new link under the lock and disposes the replaced one outside it, so the slow
    /// disposal does not hold the lock.
    /// </summary>
    private async Task StoreLinkAsync(long uid, LinkOutcome outcome)
    {
        LinkOutcome? old;
        // TryGetValue followed by the indexer works for both a new UID and a repeated UID.
        lock (_links)
        {
            _links.TryGetValue(uid, out old);
            _links[uid] = outcome;
        }
        if (old is not null)
        {
            // Only the link replaced here is disposed; the new one stays in the dictionary.
            await DisposeLinkAsync(old).ConfigureAwait(false);
        }
    }

    /// <summary>离开房间并释放链路。</summary>
    public async Task LeaveAsync(CancellationToken ct = default)
    {
        // A failure to leave is logged, and the local teardown below still runs.
        try
        {
            if (Room?.State is { InRoom: true })
            {
                await Room.LeaveAsync(ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Write("离开房间失败：" + ex.Message);
        }
        // Takes a snapshot and clears the dictionary under the lock, then disposes the links
        // outside it.
        LinkOutcome[] all;
        lock (_links)
        {
            all = _links.Values.ToArray();
            _links.Clear();
        }
        foreach (var link in all)
        {
            await DisposeLinkAsync(link).ConfigureAwait(false);
        }
        // The room controller goes before the signal client it is attached to.
        if (Room is not null)
        {
            Room.Dispose();
            Room = null;
        }
        // Dropping the signal makes the next host or join call reconnect through
        // EnsureSignalAsync.
        if (Signal is not null)
        {
            try { await Signal.DisposeAsync().ConfigureAwait(false); } catch { /* 忽略 */ }
            Signal = null;
        }
        // Resets the hosting state and progress; the notify channel is unaffected, so invites
        // still arrive.
        _hostPort = 0;
        Progress.Report(0, "已离开房间");
        RaiseRoomStateChanged();
    }

    /// <summary>确保防火墙放行。</summary>
    public static bool EnsureFirewall() => Firewall.Ensure(true, false);

    /// <summary>
    /// Shuts down in dependency order: the notify channel, then background tasks, then the room and
    /// links, then the clients.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Stopped first so the channel is not restarted while the session shuts down.
        StopNotify();
        try
        {
            // Cancels linked notify tokens, pending reconnect delays and host-side pipelines.
            _life.Cancel();
        }
        catch { /* 忽略 */ }

        // Leaves the room and releases all links, the room controller and the signal client.
        await LeaveAsync().ConfigureAwait(false);
        Api.Dispose();
        // Disposed last, after every task that reads its token has been cancelled.
        _life.Dispose();
    }
}
