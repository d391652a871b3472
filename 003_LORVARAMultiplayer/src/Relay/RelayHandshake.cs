namespace LORVARA.Multiplayer.Relay;

/// <summary>中继握手报文（一行 JSON，经 TLS 发送）。</summary>
public sealed record RelayHandshake(string Room, long Uid, string Role, long Peer, string Ticket);
