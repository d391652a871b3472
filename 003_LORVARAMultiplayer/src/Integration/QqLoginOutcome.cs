/*
 * Immutable record pairing a LoggedIn flag with a Net.LoginResult and a RegToken string;
 * positional records compare by value.
 */
namespace LORVARA.Multiplayer.Integration;

public sealed record QqLoginOutcome(bool LoggedIn, Net.LoginResult Result, string RegToken);
