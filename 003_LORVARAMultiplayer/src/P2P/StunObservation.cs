using System.Net;

namespace LORVARA.Multiplayer.P2P;

/// <summary>
/// STUN 探测结果。
/// </summary>
/// <param name="Mapped">XOR-MAPPED-ADDRESS → 经 NAT 映射后的公网 IP:端口。</param>
/// <param name="Origin">RESPONSE-ORIGIN → STUN 服务器源地址。</param>
/// <param name="Other">OTHER-ADDRESS → STUN 服务器备用地址（为 null 表示服务器未下发）。</param>
public sealed record StunObservation(IPEndPoint Mapped, IPEndPoint Origin, IPEndPoint? Other);
