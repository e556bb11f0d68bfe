using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Shared;

/// <summary>
/// Kontrol bağlantısı üzerinden çift yönlü yapılandırılmış mesaj akışı.
/// Yazma _writeLock ile serileştirilir.
/// </summary>
public sealed class ControlChannel
{
    private const int MaxMessageLength = 1_000_000;

    public Stream Stream { get; }

    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ControlChannel(Stream stream) => Stream = stream;

    public async Task SendAsync(ControlMessage message, CancellationToken ct = default)
    {
        // Serializing before taking the lock keeps the lock to the frame write only, and a
        // serialization error never holds it.
        var json = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        // A cancelled wait throws before the try, so Release is never called for a lock not taken.
        await _writeLock.WaitAsync(ct);
        try { await FrameTransport.WriteFrameAsync(Stream, json, ct); }
        finally { _writeLock.Release(); }
    }

    /// <summary>Null dönerse bağlantı kapanmıştır (graceful EOF).</summary>
    public async Task<ControlMessage?> ReceiveAsync(CancellationToken ct = default)
    {
        var frame = await FrameTransport.ReadFrameAsync(Stream, ct, MaxMessageLength);
        // A JSON "null" payload is rejected, so a null return always means end of stream.
        return frame is null
            ? null
            : JsonSerializer.Deserialize<ControlMessage>(frame, JsonOptions)
                ?? throw new InvalidDataException("Boş mesaj.");
    }

    /// <summary>Beklenen tipte okur; bağlantı kapanırsa IOException atar.</summary>
    public async Task<T> ReceiveAsync<T>(CancellationToken ct = default) where T : ControlMessage
    {
        var msg = await ReceiveAsync(ct) ?? throw new IOException("Bağlantı kapandı.");
        // A message of another type is already consumed, so it is reported, not skipped.
        return msg as T ?? throw new InvalidDataException("Beklenmeyen mesaj: " + msg.GetType().Name);
    }

    /// <summary>
    /// Yanıt süresi sınırlı okuma. Karşı taraf zamanında yanıt vermezse bekleyen işlem
    /// sonsuza kalmaz, zaman aşımına düşer.
    /// </summary>
    public async Task<T> ReceiveAsync<T>(TimeSpan timeout, CancellationToken ct = default) where T : ControlMessage
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            return await ReceiveAsync<T>(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the timer becomes a timeout; the caller's own cancellation still surfaces as
            // OperationCanceledException.
            throw new TimeoutException("Karşı taraf zamanında yanıt vermedi.");
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
