using LORVARA.Multiplayer.P2P;
using LORVARA.Multiplayer.Relay;

namespace LORVARA.Multiplayer.Pipeline;

/// <summary>建链结果：路线、本机入口（房主为空）、手段与等级、耗时、NAT 画像，以及持有链路的对象。</summary>
public sealed record LinkOutcome(
    RouteKind Route,
    string LocalAddress,
    string Technique,
    int Level,
    TimeSpan Elapsed,
    NatProfile Nat,
    KcpRunner? Kcp,
    RelayClient? Relay,
    RelayWaitingRoom? WaitingRoom);
