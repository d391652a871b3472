/*
 * An immutable snapshot of a room; None builds an empty one for a user who is not in any room.
 */
using LORVARA.Multiplayer.Signaling;

namespace LORVARA.Multiplayer.Rooms;

/// <summary>房间视图。</summary>
public sealed record RoomState(
    string RoomId,
    string Code,
    long HostUid,
    long SelfUid,
    bool IsHost,
    IReadOnlyDictionary<long, JoinPeer> Peers)
{
    public static RoomState None(long selfUid) => new("", "", 0, selfUid, false, new Dictionary<long, JoinPeer>());
    /// <summary>
    /// Depends only on RoomId: the empty id that None produces means not in a room.
    /// </summary>
    public bool InRoom => RoomId.Length > 0;
    /// <summary>
    /// Returns null instead of throwing when the uid is not among the peers.
    /// </summary>
    public JoinPeer? Peer(long uid) => Peers.TryGetValue(uid, out var p) ? p : null;
}
