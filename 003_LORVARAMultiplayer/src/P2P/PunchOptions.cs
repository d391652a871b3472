using System.Net;
using System.Net.Sockets;

namespace LORVARA.Multiplayer.P2P;

/// <summary>
/// 打洞参数（候选在加入协商中收齐）。
/// </summary>
public sealed record PunchOptions(Socket Socket, Socket? SocketV6, IReadOnlyList<IPEndPoint> Candidates,
    byte[] RoomHash8, byte[] PunchKey32, TimeSpan Budget);
