using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Net;
using LORVARA.Multiplayer.Rooms;
using LORVARA.Multiplayer.Signaling;

namespace LORVARA.Multiplayer.Pipeline;

/// <summary>一次建链所需的一切：信令、房间、接口、本对的票据，以及本机游戏端口。</summary>
public sealed record JoinContext(
    SignalClient Signal,
    RoomController Room,
    ApiClient Api,
    string Token,
    MultiplayerConfig Config,
    string RoomId,
    long PeerUid,
    string PeerTicket,
    bool IsHost,
    int LocalMcPort,
    TimeSpan PunchBudget);
