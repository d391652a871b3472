/*
 * Translates incoming signal messages into typed events, subscribing in its constructor and
 * unsubscribing in Dispose. It keeps no room state, caches nothing and completes no requests, so
 * it only passes messages on to whoever listens. Message types it does not list are ignored, and
 * error messages report only their msg text.
 */
using System.Text.Json;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.Signaling;

public sealed class SignalRouter : IDisposable
{
    private readonly SignalClient _signal;

    public SignalRouter(SignalClient signal)
    {
        _signal = signal;
        // Subscription starts at construction, so handlers added later miss messages that arrived
        // before them.
        _signal.Message += OnMessage;
    }

    public event Action<PeerJoined>? PeerJoined;
    public event Action<Candidate>? Candidate;
    public event Action<RelayGrant>? RelayGrant;
    public event Action<RelayHostInfo>? RelayHost;
    public event Action<string, string>? RoomClosed;
    public event Action<string>? ProtocolError;

    private void OnMessage(SignalMessage message)
    {
        switch (message.Type)
        {
            // Unlike RoomController, a join here raises the event without updating any peer list.
            case "peer_joined":
                PeerJoined?.Invoke(new PeerJoined(message.Long("uid"), message.Str("nickname"), message.Str("ticket")));
                break;
            case "cand":
                foreach (var candidate in Enumerate(message, "cands"))
                {
                    Candidate?.Invoke(candidate);
                }
                break;
            case "relay_grant":
                RelayGrant?.Invoke(new RelayGrant(
                    message.Str("room_id"),
                    message.Long("peer_uid"),
                    message.Str("host"),
                    message.Int("port"),
                    message.Str("ticket"),
                    message.Str("host_ticket")));
                break;
            case "relay_host":
                RelayHost?.Invoke(new RelayHostInfo(
                    message.Str("room_id"),
                    message.Long("peer_uid"),
                    message.Str("host"),
                    message.Int("port"),
                    message.Str("ticket")));
                break;
            case "room_closed":
                RoomClosed?.Invoke(message.Str("room_id"), message.Str("reason"));
                break;
            case "error":
                // Only msg is passed on; the code field is dropped, and an empty msg stays empty.
                ProtocolError?.Invoke(message.Str("msg"));
                break;
        }
    }

    /// <summary>
    /// Yields nothing when the property is missing or not an array. Entries lacking addr are
    /// skipped, and a missing or non-numeric uid becomes 0.
    /// </summary>
    private static IEnumerable<Candidate> Enumerate(SignalMessage message, string property)
    {
        if (!message.Root.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var item in array.EnumerateArray())
        {
            var uid = item.TryGetProperty("uid", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0;
            var kind = item.TryGetProperty("kind", out var kindValue) ? kindValue.GetString() ?? "" : "";
            var addr = item.TryGetProperty("addr", out var addrValue) ? addrValue.GetString() ?? "" : "";

            if (addr.Length > 0)
            {
                // Writes one log line for each accepted candidate as it is yielded.
                Log.Write($"收到候选 {uid} {kind} {addr}");
                yield return new Candidate(uid, kind, addr);
            }
        }
    }

    /// <summary>
    /// Removes the handler added in the constructor, after which no events are raised.
    /// </summary>
    public void Dispose() => _signal.Message -= OnMessage;
}
