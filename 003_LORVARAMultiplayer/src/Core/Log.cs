/*
 * Keeps the newest 400 timestamped log lines in memory and passes each new line to subscribers of
 * Line as it is written.
 */
using System.Collections.Concurrent;

namespace LORVARA.Multiplayer.Core;

/// <summary>
/// 进程内日志环形缓冲。
/// </summary>
public static class Log
{
    private const int Capacity = 400;
    private static readonly ConcurrentQueue<string> Buffer = new();

    /// <summary>UI 订阅此事件以实时接收新日志行。</summary>
    public static event Action<string>? Line;

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {message}";
        Buffer.Enqueue(line);
        // After each enqueue, the oldest lines are dropped until at most 400 remain.
        while (Buffer.Count > Capacity)
            Buffer.TryDequeue(out _);
        try
        {
            Line?.Invoke(line);
        }
        catch
        {
            // 日志展示绝不能影响主流程。
        }
    }

    /// <summary>当前所有缓冲日志的快照。</summary>
    public static IReadOnlyList<string> Snapshot() => Buffer.ToArray();
}
