/*
 * Encodes and decodes the monitor list and monitor selection bodies. Each monitor takes 17
 * little-endian bytes after a one-byte count, and the selection is a single signed byte in which
 * -1 means all monitors.
 */
using System.Buffers.Binary;

namespace Shared;

/// <summary>Paylaşılan bir ekranın/monitörün konumu, boyutu ve birincil olup olmadığı.</summary>
public readonly record struct MonitorInfo(int X, int Y, int Width, int Height, bool IsPrimary);

/// <summary>
/// <see cref="MessageType.MonitorList"/> ve <see cref="MessageType.SelectMonitor"/> gövdeleri.
/// MonitorList: [byte adet][her monitör: int32 X, int32 Y, int32 Width, int32 Height, byte IsPrimary (17 byte)].
/// SelectMonitor: [byte indeks] (-1 = tüm monitörler birlikte).
/// </summary>
public static class MonitorMessages
{
    public const sbyte AllMonitors = -1;

    public static byte[] EncodeList(IReadOnlyList<MonitorInfo> monitors)
    {
        // For example, two monitors give 1 + 2 × 17 = 35 bytes, with the second entry starting at
        // offset 18.
        var body = new byte[1 + monitors.Count * 17];
        body[0] = (byte)monitors.Count;
        for (int i = 0; i < monitors.Count; i++)
        {
            var span = body.AsSpan(1 + i * 17);
            var monitor = monitors[i];
            BinaryPrimitives.WriteInt32LittleEndian(span, monitor.X);
            BinaryPrimitives.WriteInt32LittleEndian(span[4..], monitor.Y);
            BinaryPrimitives.WriteInt32LittleEndian(span[8..], monitor.Width);
            BinaryPrimitives.WriteInt32LittleEndian(span[12..], monitor.Height);
            span[16] = monitor.IsPrimary ? (byte)1 : (byte)0;
        }
        return body;
    }

    public static List<MonitorInfo> DecodeList(ReadOnlySpan<byte> body)
    {
        var result = new List<MonitorInfo>();
        if (body.Length < 1) return result;
        // The count is capped by how many whole 17-byte entries the body holds, so a truncated
        // body yields fewer monitors instead of throwing. For example, count 3 with a 40-byte body
        // decodes only 2 entries.
        int count = Math.Min(body[0], (body.Length - 1) / 17);
        for (int i = 0; i < count; i++)
        {
            var span = body[(1 + i * 17)..];
            result.Add(new MonitorInfo(
                BinaryPrimitives.ReadInt32LittleEndian(span),
                BinaryPrimitives.ReadInt32LittleEndian(span[4..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[8..]),
                BinaryPrimitives.ReadInt32LittleEndian(span[12..]),
                span[16] != 0));
        }
        return result;
    }

    /// <summary>
    /// The double cast stores -1 as 0xFF. DecodeSelect casts back through sbyte to recover it, and
    /// an empty body decodes as all monitors.
    /// </summary>
    public static byte[] EncodeSelect(int index) => [unchecked((byte)(sbyte)index)];

    public static int DecodeSelect(ReadOnlySpan<byte> body) => body.Length >= 1 ? (sbyte)body[0] : AllMonitors;
}
