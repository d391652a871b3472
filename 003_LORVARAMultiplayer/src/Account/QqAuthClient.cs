/*
 * Runs a browser-based QQ login in two calls. StartAsync creates a random link id, asks the server
 * for an authorisation URL tied to it, and opens that URL in the default browser. WaitAsync then
 * polls the server with the same id once a second until a final status arrives or five minutes
 * pass. The link id is the only state passed between the two calls.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Net;

namespace LORVARA.Multiplayer.Account;

/// <summary>QQ 浏览器登录：生成授权链接 → 打开浏览器 → 轮询换发令牌。</summary>
public sealed class QqAuthClient
{
    private readonly ApiClient _api;

    public QqAuthClient(ApiClient api) => _api = api;

    /// <summary>16 字节随机链路 id（小写十六进制）。</summary>
    public static string NewLinkId()
    {
        // 16 random bytes become a 32-character lowercase hex string.
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// 取授权链接并在浏览器打开；返回 link 供轮询。
    /// 取不到授权链接时改用起始链接。
    /// </summary>
    public async Task<string> StartAsync(CancellationToken ct = default)
    {
        var link = NewLinkId();
        string authUrl;
        // Any exception from the server request is swallowed and, like an empty reply, falls back
        // to the start URL built locally from the same link id.
        try { authUrl = await _api.QqAuthUrlAsync(link, ct).ConfigureAwait(false); }
        catch { authUrl = ""; }
        if (string.IsNullOrWhiteSpace(authUrl))
            authUrl = _api.QqStartUrl(link);
        try
        {
            // UseShellExecute lets the operating system open the URL with the default browser. A
            // failure is rethrown as an oauth-stage MultiplayerException.
            Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            throw new MultiplayerException("oauth", "无法打开系统浏览器：" + ex.Message, ex);
        }
        Log.Write("QQ 授权页已打开，等待回调");
        return link;
    }

    /// <summary>
    /// 轮询到令牌/待填密码/错误为止，总上限约 5 分钟。
    /// <paramref name="progress"/> 回报当前轮询状态（仅进度文案）。
    /// </summary>
    public async Task<QqPollResult> WaitAsync(string link, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var deadline = DateTimeOffset.UtcNow.AddMinutes(5);
        int ticks = 0;
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var r = await _api.PollQqAsync(link, ct).ConfigureAwait(false);
            // Only these three statuses end the wait and are returned; any other status keeps the
            // loop polling.
            if (r.Status is "token" or "need_password" or "error")
                return r;
            // With the one-second delay, progress is reported about every 10 polls and shows the
            // seconds left until the deadline.
            if (++ticks % 10 == 0)
                progress?.Report($"等待 QQ 授权…（{(int)(deadline - DateTimeOffset.UtcNow).TotalSeconds}s）");
            await Task.Delay(1000, ct).ConfigureAwait(false);
        }
        // Reached only when the deadline passes without a final status. Cancellation instead
        // surfaces as OperationCanceledException from the token checks.
        throw new MultiplayerException("oauth", "QQ 授权超时，请重新扫码");
    }
}
