/*
 * Wraps one process-wide SDK session behind a client that turns SDK failures into
 * StudioApiException carrying the HTTP status and error code. Every instance reaches the same
 * lazily created session through Shared, so login state set by one instance is seen by the others.
 * QQ login is a two-step flow: QqLoginAsync keeps a registration ticket on this instance when the
 * QQ account is not yet linked, and CompleteQqRegistrationAsync must then be called on the same
 * instance to use it. Friend operations parse the target text into a numeric user ID before any
 * request is sent.
 */
using System.Text.Json;
using LORVARA.Multiplayer.Account;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Integration;
using LORVARA.Multiplayer.Net;

namespace LORVARA.MCStudio;

/// <summary>后端 API 异常（HTTP 状态码 + 错误码）。</summary>
public class StudioApiException : Exception
{
    public int StatusCode { get; }
    public string Code { get; }

    public StudioApiException(int statusCode, string message, string code = "")
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }
}
public sealed class StudioApiClient : IDisposable
{
    private static readonly object Gate = new();
    private static MultiplayerSession? _shared;

    /// <summary>共享的后端会话（官方 SDK MultiplayerSession）。</summary>
    public static MultiplayerSession Shared
    {
        get
        {
            // The first access loads the configuration and builds the session under the lock, so
            // concurrent first callers still end up with a single session.
            lock (Gate) return _shared ??= new MultiplayerSession(MultiplayerConfig.Load());
        }
    }

    /// <summary>
    /// PendingQqRegToken is held per instance, so callers using this shared instance keep the QQ
    /// ticket between the two QQ steps.
    /// </summary>
    public static StudioApiClient SharedApi { get; } = new();
    public string PendingQqRegToken { get; private set; } = "";

    public StudioApiClient()
    {
    }

    public StudioApiClient(StudioConfig config) : this()
    {
    }

    public string BaseUrl => Shared.Config.BaseUrl;
    public MultiplayerSession Session => Shared;

    public async Task<UserIdentity> LoginAsync(string account, string password, CancellationToken ct = default)
    {
        // A value that is not a number, or is below 2,000,000,000, is rejected locally without a
        // request. For example, "123" parses to 123, which is below the limit, so it fails with
        // status 400.
        if (!long.TryParse(account, out var uid) || uid < 2_000_000_000)
            throw new StudioApiException(400, "账号为 10 位数字 ID");
        try
        {
            return ToIdentity(await Shared.LoginAsync(uid, password, ct).ConfigureAwait(false));
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
    }
    // 令牌失效时返回 null；令牌有效时把 Uid/Nickname 同步到共享会话。
    public async Task<UserIdentity?> GetMeAsync(string token, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            var me = await Shared.Api.MeAsync(token, ct).ConfigureAwait(false);
            Shared.AdoptToken(me.Uid, me.Nickname, token);
            var uid = me.Uid;
            return new UserIdentity(uid.ToString(), me.Nickname, token, me.Uid);
        }
        catch (MultiplayerApiException ex) when (ex.StatusCode is 401 or 403)
        {
            return null;
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
    }

    /// <summary>通过共享会话完成 QQ 注册。</summary>
    public async Task<UserIdentity> RegisterByQqAsync(string password, string confirm,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        try
        {
            return ToIdentity(await Shared.RegisterByQqAsync(password, confirm, progress, ct)
                .ConfigureAwait(false));
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
        catch (MultiplayerException ex)
        {
            // SDK errors that are not API responses carry no status, so they are reported as 400
            // with only their message and an empty code.
            throw new StudioApiException(400, ex.Message);
        }
    }

    public async Task<UserIdentity?> QqLoginAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var outcome = await Shared.LoginByQqAsync(progress, ct).ConfigureAwait(false);
            // When the QQ account has no linked user, the ticket is kept and null is returned.
            // Null therefore means "registration needed", not failure.
            if (!outcome.LoggedIn)
            {
                PendingQqRegToken = outcome.RegToken;
                return null;
            }

            // A successful login drops any ticket left over from an earlier attempt.
            PendingQqRegToken = "";
            return ToIdentity(outcome.Result!);
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
        catch (MultiplayerException ex)
        {
            throw new StudioApiException(400, ex.Message);
        }
    }

    public async Task<UserIdentity> CompleteQqRegistrationAsync(string password, string confirm,
        CancellationToken ct = default)
    {
        // Nothing is sent without a ticket from QqLoginAsync. Tickets are also cleared by a later
        // successful QQ login.
        if (string.IsNullOrWhiteSpace(PendingQqRegToken))
            throw new StudioApiException(400, "QQ 授权票据已失效，请重新扫码");
        try
        {
            var r = await Shared.CompleteQqRegistrationAsync(PendingQqRegToken, password, confirm, ct)
                .ConfigureAwait(false);
            // The ticket is cleared only after the SDK succeeds. If the call throws, the ticket
            // stays, so the user can retry with a corrected password.
            PendingQqRegToken = "";
            return ToIdentity(r);
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
        catch (MultiplayerException ex)
        {
            throw new StudioApiException(400, ex.Message);
        }
    }

    private static UserIdentity ToIdentity(LoginResult result)
        => new(result.Uid.ToString(), result.Nickname, result.Token, result.Uid);

    public async Task<IReadOnlyList<FriendEntry>> FriendListAsync(
        string token, CancellationToken ct = default)
    {
        try
        {
            var result = await Shared.Api.FriendsAsync(token, ct).ConfigureAwait(false);
            // Only the friend list is returned; the online status of each entry is kept through
            // ToFriend.
            return result.Friends.Select(ToFriend).ToList();
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
    }

    /// <summary>含在线状态的完整列表与申请（官方 FriendsAsync）。</summary>
    public async Task<FriendsResult> FriendsAsync(string token, CancellationToken ct = default)
    {
        try
        {
            return await Shared.Api.FriendsAsync(token, ct).ConfigureAwait(false);
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
    }

    public Task FriendAddAsync(string token, string target, CancellationToken ct = default)
        => FriendOpAsync(Shared.Api.FriendRequestAsync, token, target, ct);

    public Task FriendAcceptAsync(string token, string target, CancellationToken ct = default)
        => FriendOpAsync(Shared.Api.FriendAcceptAsync, token, target, ct);

    public Task FriendRemoveAsync(string token, string target, CancellationToken ct = default)
        => FriendOpAsync(Shared.Api.FriendRemoveAsync, token, target, ct);

    /// <summary>好友操作：官方 SDK 仅按用户 ID；非法值直接拒绝，不再发起请求。</summary>
    private static async Task FriendOpAsync(
        Func<string, long, CancellationToken, Task> op,
        string token, string target, CancellationToken ct)
    {
        // Only numeric parsing is checked here, with no range check. For example, "abc" is
        // rejected with 400, while any parsable number is passed to the SDK.
        if (!long.TryParse(target, out var uid))
            throw new StudioApiException(400, "好友 ID 为 10 位数字");
        try
        {
            await op(token, uid, ct).ConfigureAwait(false);
        }
        catch (MultiplayerApiException ex)
        {
            throw Map(ex);
        }
    }

    private static FriendEntry ToFriend(FriendItem item)
        => new(item.Uid.ToString(), item.Nickname, 0, item.Online, item.Uid);

    /// <summary>
    /// The status, message and error code are copied unchanged so callers can branch on Code.
    /// </summary>
    private static StudioApiException Map(MultiplayerApiException ex)
        => new(ex.StatusCode, ex.Message, ex.Code);

    public void Dispose()
    {
        // 共享会话随进程生命周期；此处不释放。
    }
}
