/*
 * Holds one friend invite: sender, room code, note and expiry value.
 */
namespace LORVARA.Multiplayer.Signaling;

public sealed record FriendInvite(string InviteId, long FromUid, string FromNickname, string RoomCode, string Note, long ExpiresAt);
