using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Net;

namespace LORVARA.Multiplayer.Telemetry;

/// <summary>打洞结果上报。</summary>
public static class PunchStats
{
    public static PunchStatPayload Build(string roomId, bool success, string technique, int level, TimeSpan elapsed,
        int natConf, int inbound, int v6, string routerSig) =>
        new(roomId, success ? "ok" : "fail", technique, level, (long)elapsed.TotalMilliseconds,
            natConf, inbound, v6, routerSig);

    /// <summary>
    /// 上报一条打洞结果；失败只记日志。<paramref name="wait"/> 为 false 时在后台发送、立即返回，
    /// 不耽误管线；为 true 时返回的任务在上报结束后完成。
    /// </summary>
    public static Task Report(ApiClient api, string token, PunchStatPayload payload, bool wait)
    {
        var sending = Task.Run(async () =>
        {
            try { await api.ReportPunchAsync(token, payload).ConfigureAwait(false); }
            catch (Exception ex) { Log.Write("打洞统计上报失败：" + ex.Message); }
        });
        return wait ? sending : Task.CompletedTask;
    }
}
