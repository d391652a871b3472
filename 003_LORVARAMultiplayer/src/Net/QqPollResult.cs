/*
 * Immutable record carrying Status, Token, Uid, Nickname, RegToken and Error together as one
 * value.
 */
namespace LORVARA.Multiplayer.Net;

public sealed record QqPollResult(string Status, string Token, long Uid, string Nickname, string RegToken, string Error);
