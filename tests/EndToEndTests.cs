/*
 * End-to-end tests run the SDK session, its API, signalling and P2P links, and the studio API
 * client against one server stub process. ServerFixture is built once for the "server" collection.
 * It deletes the old config, starts the stub with eleven accounts sharing one password (two of
 * them relay-only), waits for the first output line and the new config, and kills the process when
 * the collection ends. The tests share that collection, so xUnit runs them one at a time against
 * the same server. Accounts 9, 10 and 11 are each used by two tests, and several tests undo what
 * they change, such as a password or a friendship. Until polls a condition, and Next turns the
 * first firing of an event into a task with a time limit.
 */
using System.Diagnostics;
using LORVARA.MCStudio;
using LORVARA.Multiplayer.Account;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Integration;
using LORVARA.Multiplayer.Net;
using LORVARA.Multiplayer.P2P;
using LORVARA.Multiplayer.Pipeline;
using LORVARA.Multiplayer.Signaling;
using Xunit;

namespace LORVARA.Tests;

/// <summary>启动服务端替身（写 mcstudio/multiplayer.json 到测试程序目录），并把 stubs/ 放到 PATH 最前（xdg-open）。</summary>
public sealed class ServerFixture : IDisposable
{
    /// <summary>
    /// Every stub account is created with this password. Password_change_health_and_errors sets
    /// account 10 back to it at the end.
    /// </summary>
    public const string Password = "Lorvara-pass-1";
    readonly Process _server;

    public ServerFixture()
    {
        Repo.RequireLoopbackOnly();
        // The old config is deleted first, so the File.Exists check after start-up only passes for
        // a file written by this run of the stub.
        var config = Path.Combine(AppContext.BaseDirectory, "mcstudio", "multiplayer.json");
        if (File.Exists(config)) File.Delete(config);
        // This is the test output folder relative to tests/, for example bin/Debug/<framework>. It
        // is reused under stubs/LorvaraServer so the stub build of the same configuration is
        // started.
        var bin = Path.GetRelativePath(Path.Combine(Repo.Root, "tests"), AppContext.BaseDirectory);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Repo.Root, "stubs", "LorvaraServer", bin, "LorvaraServer.dll"));
        // --out points at the test output folder, where the config is then expected. The
        // relay-only UIDs are the two accounts Relay_when_no_candidates_arrive logs in with, which
        // is why that test expects a relay route.
        foreach (var a in new[] { "--out", AppContext.BaseDirectory, "--relay-only", "2000000007,2000000008" }) psi.ArgumentList.Add(a);
        // Adds accounts 2000000001 to 2000000011 as uid:nickname:password, for example i = 3 gives
        // 2000000003:user3; Login(n) maps n back to 2000000000 + n.
        for (var i = 1; i <= 11; i++)
        {
            psi.ArgumentList.Add("--account");
            psi.ArgumentList.Add($"{2000000000 + i}:user{i}:{Password}");
        }
        _server = Process.Start(psi)!;
        // The first line the stub writes to stdout is taken as its ready signal. Start-up fails if
        // that line does not arrive within 60 seconds or no config was written.
        var ready = _server.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(60)) || !File.Exists(config)) throw new InvalidOperationException("服务端替身未能启动");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Kill(true) ends the stub's whole process tree, not only the dotnet host.
    /// </summary>
    public void Dispose() => _server.Kill(true);
}

/// <summary>
/// Every class marked [Collection("server")] shares the single ServerFixture, which xUnit creates
/// before the first of those tests and disposes after the last.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>端到端：经服务端替身与 coturn 跑 SDK 与工作室客户端的每个任务。</summary>
[Collection("server")]
public class EndToEndTests
{
    const string Password = ServerFixture.Password;

    static async Task<MultiplayerSession> Login(int n)
    {
        var s = new MultiplayerSession();
        await s.LoginAsync(2000000000 + n, Password);
        return s;
    }

    /// <summary>
    /// Checks the condition up to 150 times with 100 ms pauses, so it waits roughly 15 seconds or
    /// more before failing the test.
    /// </summary>
    static async Task Until(Func<Task<bool>> condition, string what)
    {
        for (var i = 0; i < 150; i++)
        {
            if (await condition()) return;
            await Task.Delay(100);
        }
        Assert.Fail("等待超时：" + what);
    }

    /// <summary>
    /// The handler given to subscribe completes the task with the first value. Later firings hit
    /// TrySetResult and are ignored, and the handler is never removed. Continuations run
    /// asynchronously so the test does not resume on the thread raising the event, and the task
    /// fails with a TimeoutException after 20 seconds.
    /// </summary>
    static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => tcs.TrySetResult(v));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Login_is_remembered_restored_and_logged_out()
    {
        await using var s = new MultiplayerSession();
        // A wrong password surfaces as MultiplayerApiException carrying the HTTP status, an error
        // code and a friendly message.
        var bad = await Assert.ThrowsAsync<MultiplayerApiException>(() => s.LoginAsync(2000000009, "wrong-Pass-1"));
        Assert.Equal((401, "bad_credential", "UID 或密码错误"), (bad.StatusCode, bad.Code, bad.Friendly));

        var login = await s.LoginAsync(2000000009, Password);
        Assert.Equal((2000000009L, "user9"), (login.Uid, login.Nickname));
        await Until(() => Task.FromResult(s.NotifyConnected), "通知通道");

        // A second session picks up the remembered login from local storage instead of logging in
        // again.
        await using var restored = new MultiplayerSession();
        Assert.True(await restored.RestoreAsync());
        Assert.Equal((2000000009L, "user9"), (restored.Uid, restored.Nickname));
        await restored.LogoutAsync();
        Assert.Null(restored.Account);
        Assert.Null(AccountStore.Load());
        // The restored session held the same token, so its logout also made that token invalid for
        // s.
        await Assert.ThrowsAsync<MultiplayerApiException>(() => s.Api.MeAsync(login.Token));

        // 服务端已作废的令牌：恢复失败并清掉本地登录态。
        var again = await s.LoginAsync(2000000009, Password);
        // Revoking through the API alone leaves the stored login in place, as the next line
        // checks, so RestoreAsync has to find out about the revocation itself.
        await s.Api.LogoutAsync(again.Token);
        Assert.NotNull(AccountStore.Load());
        await using var stale = new MultiplayerSession();
        Assert.False(await stale.RestoreAsync());
        Assert.Null(AccountStore.Load());
        await Assert.ThrowsAsync<MultiplayerException>(() => stale.FriendsAsync());
    }

    [Fact]
    public async Task Password_change_health_and_errors()
    {
        await using var s = await Login(10);
        var old = s.Account!.Token;
        // Changing the password returns a new token and invalidates the old one.
        var token = await s.Api.ChangePasswordAsync(old, Password, "Lorvara-pass-2");
        var dead = await Assert.ThrowsAsync<MultiplayerApiException>(() => s.Api.MeAsync(old));
        Assert.Equal("bad_token", dead.Code);
        Assert.Equal(2000000010, (await s.Api.MeAsync(token)).Uid);
        await Assert.ThrowsAsync<MultiplayerApiException>(() => s.Api.ChangePasswordAsync(token, "wrong-Pass-9", "x"));
        // Puts the original password back, because Studio_client_login_me_qq_and_friends logs in
        // to account 10 with it.
        await s.Api.ChangePasswordAsync(token, "Lorvara-pass-2", Password);

        Assert.True(await s.Api.HealthAsync());
        // HealthAsync reports an unreachable server as false rather than throwing.
        using var nowhere = new ApiClient(s.Config with { BaseUrl = "https://127.0.0.1:9" });
        Assert.False(await nowhere.HealthAsync());
        // 证书指纹对不上的服务器同样被拒。
        using var wrongPin = new ApiClient(s.Config with { CertSha256 = MultiplayerConfig.Default.CertSha256 });
        Assert.False(await wrongPin.HealthAsync());
        var signal = new SignalClient(s.Config);
        // A token the server does not accept fails the signalling connection with Stage "signal"
        // and leaves the client disconnected.
        var refused = await Assert.ThrowsAsync<MultiplayerException>(() => signal.ConnectAsync("bogus", TimeSpan.FromSeconds(5), default));
        Assert.Equal("signal", refused.Stage);
        Assert.False(signal.IsConnected);
    }

    [Fact]
    public async Task Qq_register_then_login()
    {
        // A fresh random QQ_ID each run keeps the first registration below from meeting one made
        // in an earlier run. The finally block clears it so other tests see no QQ_ID.
        Environment.SetEnvironmentVariable("QQ_ID", "qq-" + Guid.NewGuid().ToString("N"));
        try
        {
            await using var s = new MultiplayerSession();
            // password12 holds only lower-case letters and digits, two of the four classes, so it
            // is refused and no account is set. Qq-Register-1 has all four classes.
            var weak = await Assert.ThrowsAsync<MultiplayerException>(() => s.RegisterByQqAsync("password12", "password12"));
            Assert.Equal("密码需包含大写、小写、数字、符号中的至少 3 类", weak.Message);
            Assert.Null(s.Account);

            var reg = await s.RegisterByQqAsync("Qq-Register-1", "Qq-Register-1");
            Assert.True(reg.Uid >= 2000000000);
            Assert.Equal(reg.Uid, s.Account!.Uid);

            await using var other = new MultiplayerSession();
            var outcome = await other.LoginByQqAsync();
            Assert.True(outcome.LoggedIn);
            Assert.Equal(reg.Uid, outcome.Result.Uid);
            Assert.Equal(reg.Nickname, (await other.Api.MeAsync(outcome.Result.Token)).Nickname);
            // Registering the same QQ_ID a second time is refused.
            var twice = await Assert.ThrowsAsync<MultiplayerException>(() => other.RegisterByQqAsync("Qq-Register-1", "Qq-Register-1"));
            Assert.Equal("该 QQ 已注册，请直接用 QQ 扫码登录", twice.Message);
        }
        finally { Environment.SetEnvironmentVariable("QQ_ID", null); }
    }

    [Fact]
    public async Task Friends_request_accept_online_remove()
    {
        await using var a = await Login(1);
        await using var b = await Login(2);
        var (ta, tb) = (a.Account!.Token, b.Account!.Token);
        // An already cancelled token aborts the request. ThrowsAnyAsync also accepts subclasses
        // such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => a.Api.FriendRequestAsync(ta, b.Uid, new CancellationToken(true)));
        await a.Api.FriendRequestAsync(ta, b.Uid);
        Assert.Equal([a.Uid], (await b.FriendsAsync()).Incoming.Select(f => f.Uid));
        Assert.Equal([b.Uid], (await a.FriendsAsync()).Outgoing.Select(f => f.Uid));
        await b.Api.FriendAcceptAsync(tb, a.Uid);

        // Presence does not change at once, so the friend list is polled until b shows online, and
        // then offline after b logs out.
        await Until(async () => (await a.FriendsAsync()).Friends.SingleOrDefault() is { Online: true, Nickname: "user2" }, "好友在线");
        await b.LogoutAsync();
        await Until(async () => (await a.FriendsAsync()).Friends.Single() is { Online: false }, "好友离线");

        // 2000000002 is b's UID.
        await a.Api.FriendRemoveAsync(ta, 2000000002);
        Assert.Empty((await a.FriendsAsync()).Friends);
        // With the friendship and request gone, accepting fails with 400 no_request. UID 1 is
        // outside the stub's accounts, and a request to it gives 404.
        var noRequest = await Assert.ThrowsAsync<MultiplayerApiException>(() => a.Api.FriendAcceptAsync(ta, 2000000002));
        Assert.Equal((400, "no_request"), (noRequest.StatusCode, noRequest.Code));
        Assert.Equal(404, (await Assert.ThrowsAsync<MultiplayerApiException>(() => a.Api.FriendRequestAsync(ta, 1))).StatusCode);
    }

    [Fact]
    public async Task Invite_reaches_friend_and_decline_comes_back()
    {
        await using var host = await Login(3);
        await using var friend = await Login(4);
        // Inviting before hosting a room fails at the invite stage.
        var noRoom = await Assert.ThrowsAsync<MultiplayerException>(() => host.InviteFriendAsync(friend.Uid, "x"));
        Assert.Equal("invite", noRoom.Stage);

        await host.Api.FriendRequestAsync(host.Account!.Token, friend.Uid);
        await friend.Api.FriendAcceptAsync(friend.Account!.Token, host.Uid);
        var room = await host.HostStartAsync(25565);
        Assert.Equal(room.Code, host.HostedRoomCode);
        // The invite is sent only once the friend's notification channel is up and reports invite
        // support.
        await Until(() => Task.FromResult(friend.NotifyConnected && friend.SupportsInvite), "通知通道");

        // Subscribed before the invite is sent, so the event cannot fire before the handler
        // exists.
        var received = Next<FriendInvite>(h => friend.InviteReceived += h);
        await host.InviteFriendAsync(friend.Uid, "来玩");
        var invite = await received;
        Assert.Equal((host.Uid, "user3", room.Code, "来玩"), (invite.FromUid, invite.FromNickname, invite.RoomCode, invite.Note));

        var declined = Next<long>(h => host.InviteDeclined += h);
        await friend.DeclineInviteAsync(invite);
        Assert.Equal(friend.Uid, await declined);

        // Account 11 was never befriended, so the invite is refused.
        var stranger = await Assert.ThrowsAsync<MultiplayerException>(() => host.InviteFriendAsync(2000000011, "x"));
        Assert.Equal("对方不是你的好友", stranger.Message);
        await host.Api.FriendRemoveAsync(host.Account.Token, friend.Uid);
    }

    [Fact]
    public async Task Host_and_join_direct_then_leave_and_close()
    {
        // Clearing the NAT cache makes this join probe the NAT again, which the NatCache
        // assertions below rely on.
        NatCache.Invalidate();
        // The room forwards to this echo server's port. AssertEchoAsync checks that traffic sent
        // to the joiner's local address reaches it.
        var (echo, port) = await SdkTests.EchoServerAsync();
        using var _ = echo.Server;
        await using var host = await Login(5);
        await using var joiner = await Login(6);
        var room = await host.HostStartAsync(port);
        Assert.True(host.IsHosting);
        var hostLinked = Next<LinkOutcome>(h => host.PeerConnected += (_, o) => h(o));
        // A SignalRouter on the host's signalling connection lets the test observe the joiner's
        // arrival and its candidate.
        using var router = new SignalRouter(host.Signal!);
        var routedPeer = Next<PeerJoined>(h => router.PeerJoined += h);
        var routedCandidate = Next<Candidate>(h => router.Candidate += h);

        // The room code is passed in lower case, so this checks that codes match regardless of
        // case.
        var link = await joiner.JoinAsync(room.Code.ToLowerInvariant(), 0);
        Assert.Equal(RouteKind.Direct, link.Route);
        Assert.StartsWith("L2", link.Technique);
        await SdkTests.AssertEchoAsync(link.LocalAddress);
        Assert.Equal(RouteKind.Direct, (await hostLinked).Route);
        Assert.Equal(100, joiner.Progress.Value);
        Assert.Equal(joiner.Uid, (await routedPeer).Uid);
        Assert.Equal(joiner.Uid, (await routedCandidate).Uid);

        // NAT 经 coturn 探测并缓存；两端的打洞成功都已上报。
        Assert.NotEqual(NatType.Unknown, link.Nat.Type);
        Assert.Equal(link.Nat.Type, NatCache.Load(NatCache.Signature())!.Type);
        await Until(async () => (await joiner.Api.NatHistAsync(link.Nat.RouterSignature)).Hist.Values.Sum() >= 2, "打洞统计");
        Assert.Empty((await joiner.Api.NatHistAsync("no-such-router")).Hist);

        // Subscribed before leaving, so the host's PeerLeft event is not missed.
        var left = Next<long>(h => host.Room!.PeerLeft += h);
        await joiner.LeaveAsync();
        Assert.Equal(joiner.Uid, await left);
        Assert.Null(joiner.Room);
        Assert.Equal(0, joiner.Progress.Value);
        // 链路已释放：本机入口不再接受连接。
        Endpoint.TryParse(link.LocalAddress, out var entry);
        await Assert.ThrowsAnyAsync<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient().ConnectAsync(entry.ToIPEndPoint()));

        // 对称型 NAT 经 UPnP 映射后直连：映射在直连期间保留，链路释放时才删除。
        NatCache.Save(NatCache.Signature(), new NatProfile(NatType.Symmetric, null, false, false, false));
        await using var upnp = new LORVARA.Stubs.UpnpRouter(System.Net.IPAddress.Parse("127.0.0.9")).Start();
        // A new Next is needed because the first task already completed. The earlier handler stays
        // subscribed but has no further effect.
        hostLinked = Next<LinkOutcome>(h => host.PeerConnected += (_, o) => h(o));
        var mapped = await joiner.JoinAsync(room.Code, 0);
        Assert.Equal(100, joiner.Progress.Value);
        Assert.Equal((RouteKind.Direct, true), (mapped.Route, mapped.Nat.Upnp));
        Assert.Equal(RouteKind.Direct, (await hostLinked).Route);
        // There is one mapping for each side: the two waits below show the host's entry going when
        // the host leaves and the joiner's when the joiner leaves.
        Assert.Equal(2, upnp.Mappings.Count);
        var closed = Next<string>(h => joiner.RoomClosed += (_, reason) => h(reason));
        await host.LeaveAsync();
        // The host leaving closes the room for the joiner. joiner.Room still exists, but its state
        // is no longer in the room.
        Assert.Equal("房主已离开，房间已解散", await closed);
        Assert.False(joiner.Room!.State.InRoom);
        await Until(() => Task.FromResult(upnp.Mappings.Count == 1), "房主的映射已删除");
        await joiner.LeaveAsync();
        await Until(() => Task.FromResult(upnp.Mappings.Count == 0), "加入方的映射已删除");
        // Cleared so the forced Symmetric profile does not carry over to later tests.
        NatCache.Invalidate();
    }

    [Fact]
    public async Task Relay_when_no_candidates_arrive()
    {
        var (echo, port) = await SdkTests.EchoServerAsync();
        using var _ = echo.Server;
        await using var host = await Login(7);
        await using var joiner = await Login(8);
        var room = await host.HostStartAsync(port);
        var link = await joiner.JoinAsync(room.Code, 0);
        // Accounts 7 and 8 are relay-only on the stub, so the join ends on the relay at level 6.
        Assert.Equal((RouteKind.Relay, "L6", 6), (link.Route, link.Technique, link.Level));
        Assert.NotNull(link.Relay);
        await SdkTests.AssertEchoAsync(link.LocalAddress);
    }

    [Fact]
    public async Task Room_errors_timeouts_and_lost_signal()
    {
        await using var s = await Login(9);
        // An unknown room code fails with stage join_failed and leaves the session outside any
        // room.
        var missing = await Assert.ThrowsAsync<MultiplayerException>(() => s.JoinAsync("NOSUCH", 0));
        Assert.Equal("join_failed", missing.Stage);
        Assert.False(s.Room!.State.InRoom);

        await s.HostStartAsync(25565);
        var room = s.Room!;
        // UID 0 is rejected as an invite target before anything is sent.
        Assert.Equal("邀请对象无效", (await Assert.ThrowsAsync<MultiplayerException>(() => room.InviteFriendAsync(0, "", TimeSpan.FromSeconds(1)))).Message);
        // 没挂上消息处理时，服务端的应答到不了等待方：按时限失败。
        room.Detach();
        var timeout = await Assert.ThrowsAsync<MultiplayerException>(() => room.JoinAsync("NOSUCH", TimeSpan.FromMilliseconds(500)));
        Assert.Equal("等待服务端响应超时", timeout.Message);
        room.Attach();

        var lost = Next<string>(h => room.SignalLost += h);
        // Disposing the signalling connection raises SignalLost and drops the room state. Later
        // room requests then fail within their time limit.
        await s.Signal!.DisposeAsync();
        await lost;
        Assert.False(room.State.InRoom);
        await Assert.ThrowsAsync<MultiplayerException>(() => room.CreateAsync(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task Studio_client_login_me_qq_and_friends()
    {
        var api = StudioApiClient.SharedApi;
        // A non-numeric UID and 1999999999 are both refused with 400, while a real account with a
        // wrong password gives bad_credential.
        Assert.Equal(400, (await Assert.ThrowsAsync<StudioApiException>(() => api.LoginAsync("abc", Password))).StatusCode);
        Assert.Equal(400, (await Assert.ThrowsAsync<StudioApiException>(() => api.LoginAsync("1999999999", Password))).StatusCode);
        Assert.Equal("bad_credential", (await Assert.ThrowsAsync<StudioApiException>(() => api.LoginAsync("2000000010", "wrong-Pass-1"))).Code);

        var me = await api.LoginAsync("2000000010", Password);
        Assert.Equal(new UserIdentity("2000000010", "user10", me.Token, 2000000010), me);
        // An unknown token yields null instead of an exception.
        Assert.Null(await api.GetMeAsync("bogus"));
        Assert.Equal(me, await api.GetMeAsync(me.Token));
        Assert.Equal(api.BaseUrl, MultiplayerConfig.Load().BaseUrl);

        await using var other = await Login(11);
        await api.FriendAddAsync(me.Token, "2000000011");
        await api.FriendAcceptAsync(other.Account!.Token, "2000000010");
        var entry = Assert.Single(await api.FriendListAsync(me.Token));
        // Key and Email both carry the UID as text, and DisplayName and Nickname carry the
        // nickname.
        Assert.Equal(("2000000011", "user11", "2000000011", "user11"), (entry.Key, entry.DisplayName, entry.Email, entry.Nickname));
        Assert.Single((await api.FriendsAsync(me.Token)).Friends);
        await api.FriendRemoveAsync(me.Token, entry.Key);
        Assert.Empty(await api.FriendListAsync(me.Token));
        // Adding a friend by nickname instead of UID is refused with 400.
        Assert.Equal(400, (await Assert.ThrowsAsync<StudioApiException>(() => api.FriendAddAsync(me.Token, "user11"))).StatusCode);

        Environment.SetEnvironmentVariable("QQ_ID", "qq-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Logging in with an unregistered QQ_ID returns null and leaves a pending registration
            // token for CompleteQqRegistrationAsync.
            Assert.Null(await api.QqLoginAsync());
            Assert.NotEqual("", api.PendingQqRegToken);
            var mismatch = await Assert.ThrowsAsync<StudioApiException>(() => api.CompleteQqRegistrationAsync("Qq-Register-1", "Qq-Register-2"));
            Assert.Equal("两次输入的密码不一致", mismatch.Message);
            var reg = await api.CompleteQqRegistrationAsync("Qq-Register-1", "Qq-Register-1");
            Assert.Equal(reg.Uid.ToString(), reg.Id);
            // Completing the registration consumes the pending token, so a second completion fails
            // with 400.
            Assert.Equal("", api.PendingQqRegToken);
            Assert.Equal(400, (await Assert.ThrowsAsync<StudioApiException>(() => api.CompleteQqRegistrationAsync("Qq-Register-1", "Qq-Register-1"))).StatusCode);
            // The QQ login now finds the account just registered.
            Assert.Equal(reg.Uid, (await api.QqLoginAsync())!.Uid);
        }
        finally { Environment.SetEnvironmentVariable("QQ_ID", null); }
    }
}
