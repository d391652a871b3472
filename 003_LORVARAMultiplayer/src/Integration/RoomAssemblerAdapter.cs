/*
 * Lets the host application plug its own server start-up and client preparation into the room flow
 * through two optional delegates. When a delegate is not set, a fixed fallback is used.
 */
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.Integration;

/// <summary>
/// 把「装配器」接到房间管线上的接缝。
///   - Host：确保本机服务端已启动，返回实际服务端口；未配置时按默认端口 25565。
///   - Joiner：建立装配链路后返回本机入口地址；未配置时返回 null。
/// </summary>
public sealed class RoomAssemblerAdapter
{
    /// <summary>Host 侧：确保 Java 服务端（及可选装配器）已启动，返回本机实际服务端口。</summary>
    public Func<CancellationToken, Task<int?>>? StartHostServer { get; set; }

    /// <summary>
    /// Joiner 侧：建立装配链路后，返回可读的本机入口地址（如 "127.0.0.1:34565"）。
    /// </summary>
    public Func<string?, CancellationToken, Task<string?>>? PrepareJoinerClient { get; set; }

    public async Task<int> EnsureHostServerAsync(CancellationToken ct)
    {
        if (StartHostServer == null)
            return 25565;
        var p = await StartHostServer(ct).ConfigureAwait(false);
        // A null or non-positive port from the delegate counts as a failed start-up and is raised
        // as an assembler-stage MultiplayerException.
        if (p is not > 0)
            throw new MultiplayerException("assembler", "本机服务端装配失败，请检查服务端包与 Java 环境");
        return p.Value;
    }

    public async Task<string?> PrepareJoinerAsync(string? roomCode, CancellationToken ct)
    {
        if (PrepareJoinerClient == null)
            return null;
        // The address from the delegate, null included, is passed through without checks.
        return await PrepareJoinerClient(roomCode, ct).ConfigureAwait(false);
    }
}
