namespace LORVARA.Multiplayer.Pipeline;

/// <summary>
/// 链路路径：Direct（P2P）与 Relay（服务端中继）。
/// </summary>
public enum RouteKind
{
    /// <summary>
    /// Direct is the zero value, so an unset RouteKind means P2P rather than Relay.
    /// </summary>
    Direct,
    Relay
}
