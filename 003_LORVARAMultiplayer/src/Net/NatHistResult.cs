/*
 * Immutable record wrapping one read-only dictionary that maps string keys to integer values.
 */
namespace LORVARA.Multiplayer.Net;

public sealed record NatHistResult(IReadOnlyDictionary<string, int> Hist);
