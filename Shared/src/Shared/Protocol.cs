/*
 * Splits a stream into length-prefixed frames. WriteFrameAsync writes a 4-byte length, then the
 * payload, and flushes. ReadFrameAsync reads them back through ReadExactAsync, which loops because
 * a single ReadAsync may return fewer bytes than requested.
 */
using System.IO;

namespace Shared;

/// <summary>Kare çerçeve: [4 byte uzunluk][gövde].</summary>
public static class FrameTransport
{
    public static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken ct = default)
    {
        // BitConverter writes the prefix in the machine's byte order, and the reader decodes it
        // with the matching BitConverter call.
        var len = BitConverter.GetBytes(payload.Length);
        await stream.WriteAsync(len, 0, 4, ct);
        await stream.WriteAsync(payload, 0, payload.Length, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken ct = default, int maxLength = 50_000_000)
    {
        var lenBuf = new byte[4];
        if (!await ReadExactAsync(stream, lenBuf, 4, ct)) return null;
        var len = BitConverter.ToInt32(lenBuf, 0);
        // Zero, negative or over-limit lengths throw, so a corrupt prefix never allocates a huge
        // buffer. A stream that ends before a frame is complete returns null instead.
        if (len <= 0 || len > maxLength)
            throw new InvalidDataException($"Geçersiz kare uzunluğu: {len}");
        var payload = new byte[len];
        if (!await ReadExactAsync(stream, payload, len, ct)) return null;
        return payload;
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, int count, CancellationToken ct)
    {
        int offset = 0;
        while (offset < count)
        {
            int read = await stream.ReadAsync(buffer, offset, count - offset, ct);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
