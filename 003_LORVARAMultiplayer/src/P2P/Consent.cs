using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LORVARA.Multiplayer.P2P;

/// <summary>连接同意：发出后同一套 UDP 套接字上仍在收，根据响应分派处理。</summary>
public static class Consent
{
    /// <summary>
    /// Succeeds only if every round gets a type-2 reply from remote echoing that round's nonce within
    /// four sends spaced 500 ms apart (a stale reply adds a send); a socket error or cancellation
    /// ends the check as failed.
    /// </summary>
    public static async Task<bool> VerifyAsync(Socket socket, IPEndPoint remote, byte[] roomHash8, byte[] punchKey32, int rounds = 3, int intervalMs = 5000, CancellationToken ct = default)
    {
        byte[] buffer = new byte[512];
        for (int round = 0; round < rounds; round++)
        {
            if (round > 0)
            {
                try { await Task.Delay(intervalMs, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return false; }
            }

            byte[] p = RandomNumberGenerator.GetBytes(8);
            byte[] probe = PacketCodec.BuildPunch(roomHash8, 1, p, punchKey32);
            bool acknowledged = false;
            for (int attempt = 0; attempt < 4 && !acknowledged; attempt++)
            {
                try { await socket.SendToAsync(probe, SocketFlags.None, remote, ct).ConfigureAwait(false); }
                catch (SocketException) { return false; }

                using var slot = CancellationTokenSource.CreateLinkedTokenSource(ct);
                slot.CancelAfter(500);
                EndPoint any = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, slot.Token).ConfigureAwait(false);
                    var from = (IPEndPoint)result.RemoteEndPoint;
                    // A datagram from another endpoint still uses up the attempt, so the probe is
                    // sent again.
                    if (!from.Equals(remote)) continue;

                    byte type = PacketCodec.VerifyPunch(buffer.AsSpan(0, result.ReceivedBytes), roomHash8, punchKey32);
                    // Only a reply echoing this round's nonce counts. A late one from an earlier
                    // round neither counts nor uses up the attempt.
                    if (type == 2) { if (buffer.AsSpan(3, 8).SequenceEqual(p)) acknowledged = true; else attempt--; continue; }
                    if (type == 1)
                    {
                        // Answers the peer's own probe by echoing bytes 3..10 back as type 2, so
                        // both sides can finish their rounds.
                        byte[] echo = PacketCodec.BuildPunch(roomHash8, 2, buffer.AsSpan(3, 8).ToArray(), punchKey32);
                        try { await socket.SendToAsync(echo, SocketFlags.None, from, ct).ConfigureAwait(false); }
                        catch (SocketException) { }
                    }
                }
                catch (OperationCanceledException) { if (ct.IsCancellationRequested) return false; }
                catch (SocketException) { return false; }
            }

            if (!acknowledged) return false;
        }
        return true;
    }
}
