using System.Collections.Generic;

namespace LORVARA.Multiplayer.Signaling;

/// <summary>认证成功应答的派发内容。HbKey 为空表示未下发心跳密钥；InviteSupported 缺省为 false。</summary>
public sealed record AuthOk(long Uid, string Nickname, IReadOnlyList<string> Stun, string? HbKey, string? Relay, bool InviteSupported = false);
/// <summary>JoinOk 的派发内容（HostUid 是房主，Relay 可为空）。</summary>
public sealed record JoinOk(string RoomId, string Code, long HostUid, IReadOnlyList<JoinPeer> Peers, IReadOnlyList<string> Stun, string? Relay);
/// <summary>有新成员加入时的通知：uid、昵称和票据。</summary>
public sealed record PeerJoined(long Uid, string Nickname, string Ticket);
/// <summary>转发的候选。</summary>
public sealed record Candidate(long Uid, string Kind, string Addr);
/// <summary>给客户端的中继授权：服务器地址 + 端口 + 票据，以及房主一侧的票据。</summary>
public sealed record RelayGrant(string? RoomId, long PeerUid, string Host, int Port, string Ticket, string? HostTicket);
/// <summary>中继的主机信息：地址、端口和票据。</summary>
public sealed record RelayHostInfo(string? RoomId, long PeerUid, string Host, int Port, string? Ticket);
/// <summary>房间成员：uid、昵称、角色（host/guest）与本对的票据。</summary>
public sealed record JoinPeer(long Uid, string Nickname, string Role, string Ticket);
/// <summary>开房应答：房间 id 与邀请码。</summary>
public sealed record RoomCreated(string RoomId, string Code);
