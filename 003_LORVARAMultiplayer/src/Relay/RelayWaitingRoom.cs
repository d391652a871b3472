/*
 * Runs a background loop that waits 45 seconds and then calls the supplied retry delegate. It
 * repeats until a retry reports success with a remote endpoint or the object is disposed. On
 * success it records the endpoint, runs the onDirect callback and then the release callback, and
 * stops; callers read DirectAvailable and DirectEndpoint.
 */
using System.Net;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.P2P;

namespace LORVARA.Multiplayer.Relay;

/// <summary>
/// 候车室：兜底打洞失败走中继后定时重试打洞，成功即在新链路优先直连、
/// 后续连接走直连、必要时关闭中继。
/// </summary>
public sealed class RelayWaitingRoom : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task<PunchResult>> _retry;
    private readonly Func<Task> _onDirect;
    private readonly Func<Task> _release;
    private Task? _loop;
    public bool DirectAvailable { get; private set; }
    public IPEndPoint? DirectEndpoint { get; private set; }
    private readonly CancellationTokenSource _life = new();

    public RelayWaitingRoom(Func<CancellationToken, Task<PunchResult>> retry, Func<Task>? onDirect = null, Func<Task>? release = null)
    {
        _retry = retry;
        // Missing callbacks become no-op tasks, so the loop can await them without null checks.
        _onDirect = onDirect ?? (() => Task.CompletedTask);
        _release = release ?? (() => Task.CompletedTask);
    }

    public void Start()
    {
        // Calling Start again once the loop exists does nothing.
        if (_loop != null) return;
        _loop = Task.Run(async () =>
        {
            Log.Write("候车室已启动，每 45s 重试打洞");
            while (!_life.IsCancellationRequested)
            {
                // The delay comes before each retry, so the first attempt happens 45 seconds after
                // Start.
                try { await Task.Delay(TimeSpan.FromSeconds(45), _life.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                try
                {
                    var result = await _retry(_life.Token).ConfigureAwait(false);
                    // Needs both Success and a non-null Remote; a success without an endpoint
                    // counts as a miss, and the loop waits again.
                    if (result is { Success: true, Remote: { } ep })
                    {
                        // Set before the callbacks run, so if either callback throws, the catch
                        // sees DirectAvailable already true and ends the loop.
                        DirectAvailable = true;
                        DirectEndpoint = ep;
                        Log.Write($"候车室打洞成功：{ep}，后续连接走直连");
                        await _onDirect().ConfigureAwait(false);
                        await _release().ConfigureAwait(false);
                        break;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.Write("候车室重试打洞失败：" + ex.Message);
                    // A callback that fails after the punch succeeded does not bring the retries back.
                    if (DirectAvailable) break;
                }
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        try { _life.Cancel(); } catch { }
        // Waits for the loop to finish, which may include a retry or callback in progress, before
        // disposing the token source it uses.
        if (_loop != null) { try { await _loop.ConfigureAwait(false); } catch { } }
        _life.Dispose();
    }
}
