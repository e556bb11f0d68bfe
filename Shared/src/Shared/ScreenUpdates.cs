/*
 * Packs a screen update into one body: a 6-byte header holding the frame size and region count,
 * then for each changed region a 12-byte header followed by its JPEG bytes, all little-endian.
 * Encode sizes the buffer in a first pass and fills it in a second. Decode walks the same layout,
 * checking bounds before each read and copying every JPEG out of the body.
 */
using System.Buffers.Binary;

namespace Shared;

/// <summary>Bir ekran görüntüsü bölgesi: konumu + değişen kısmın JPEG'i.</summary>
public readonly record struct ScreenRegion(int X, int Y, int Width, int Height, byte[] Jpeg);

/// <summary>
/// <see cref="MessageType.ScreenUpdate"/> gövdesi:
/// [ushort çerçeve_genişlik][ushort çerçeve_yükseklik][ushort bölge_sayısı]
/// ardından her bölge: [ushort x][ushort y][ushort genişlik][ushort yükseklik][int32 uzunluk][bayt... (JPEG)].
/// </summary>
public static class ScreenUpdates
{
    private const int HeaderSize = 6;   // üç ushort
    private const int RegionHeaderSize = 12; // dört ushort + JPEG uzunluğu

    public static byte[] Encode(int frameWidth, int frameHeight, IReadOnlyList<ScreenRegion> regions)
    {
        // For example, regions with 100-byte and 200-byte JPEGs need 6 + (12 + 100) + (12 + 200) =
        // 330 bytes.
        int size = HeaderSize;
        foreach (var region in regions) size += RegionHeaderSize + region.Jpeg.Length;
        var body = new byte[size];
        var span = body.AsSpan();
        // Coordinates, sizes and the count are truncated to ushort, so each field covers 0 to
        // 65,535.
        BinaryPrimitives.WriteUInt16LittleEndian(span, (ushort)frameWidth);
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], (ushort)frameHeight);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], (ushort)regions.Count);
        int offset = HeaderSize;
        foreach (var region in regions)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)region.X);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 2)..], (ushort)region.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 4)..], (ushort)region.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(offset + 6)..], (ushort)region.Height);
            BinaryPrimitives.WriteInt32LittleEndian(span[(offset + 8)..], region.Jpeg.Length);
            region.Jpeg.CopyTo(span[(offset + RegionHeaderSize)..]);
            offset += RegionHeaderSize + region.Jpeg.Length;
        }
        return body;
    }

    public static (int FrameWidth, int FrameHeight, List<ScreenRegion> Regions) Decode(byte[] body)
    {
        if (body.Length < HeaderSize) throw new InvalidDataException("Eksik ekran güncellemesi.");
        var span = body.AsSpan();
        int frameWidth = BinaryPrimitives.ReadUInt16LittleEndian(span);
        int frameHeight = BinaryPrimitives.ReadUInt16LittleEndian(span[2..]);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(span[4..]);
        var regions = new List<ScreenRegion>(count);
        int offset = HeaderSize;
        for (int i = 0; i < count; i++)
        {
            // The region header is checked against the body length before it is read, so a region
            // count larger than the data throws instead of reading past the end.
            if (offset + RegionHeaderSize > body.Length) throw new InvalidDataException("Eksik ekran güncellemesi.");
            int x = BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]);
            int y = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 2)..]);
            int width = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 4)..]);
            int height = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 6)..]);
            int length = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 8)..]);
            offset += RegionHeaderSize;
            // A region must be non-empty, its JPEG must fit in the remaining bytes, and it must
            // lie inside the frame. x + width cannot overflow because both values come from
            // ushorts.
            if (length < 0 || offset + length > body.Length || width == 0 || height == 0 ||
                x + width > frameWidth || y + height > frameHeight)
                throw new InvalidDataException("Geçersiz ekran bölgesi.");
            regions.Add(new ScreenRegion(x, y, width, height, span.Slice(offset, length).ToArray()));
            offset += length;
        }
        // Any bytes after the last region are ignored.
        return (frameWidth, frameHeight, regions);
    }
}
