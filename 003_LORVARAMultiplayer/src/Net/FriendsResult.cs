/*
 * Immutable record holding three read-only FriendItem lists, named Friends, Incoming and Outgoing.
 */
namespace LORVARA.Multiplayer.Net;

public sealed record FriendsResult(IReadOnlyList<FriendItem> Friends, IReadOnlyList<FriendItem> Incoming, IReadOnlyList<FriendItem> Outgoing);
