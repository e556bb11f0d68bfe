/*
 * Wraps a stream so that typed messages travel as FrameTransport frames whose first byte is the
 * MessageType. Sends are serialized by a semaphore, so concurrent frames cannot interleave, but
 * receives take no lock, so ReceiveAsync calls must not overlap.
 */
namespace Shared;

/// <summary>
/// Bir akış üzerinde türlü mesajlaşma: [1 byte tür][gövde] çerçevesinde.
/// </summary>
public sealed class MessageConnection
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public MessageConnection(Stream stream) => _stream = stream;

    public async Task SendAsync(MessageType type, byte[] body, CancellationToken ct = default)
    {
        var payload = new byte[1 + body.Length];
        payload[0] = (byte)type;
        Buffer.BlockCopy(body, 0, payload, 1, body.Length);
        await _writeLock.WaitAsync(ct);
        try { await FrameTransport.WriteFrameAsync(_stream, payload, ct); }
        finally { _writeLock.Release(); }
    }

    /// <returns>Okuma sona erdiyse (kapalı bağlantı) null.</returns>
    public async Task<(MessageType Type, byte[] Body)?> ReceiveAsync(CancellationToken ct = default)
    {
        var frame = await FrameTransport.ReadFrameAsync(_stream, ct);
        if (frame == null) return null;
        // frame[0] always exists because ReadFrameAsync rejects zero-length frames, and the body
        // is a copy of the remaining bytes.
        return ((MessageType)frame[0], frame[1..]);
    }
}
