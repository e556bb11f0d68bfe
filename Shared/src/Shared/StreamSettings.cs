using System.Buffers.Binary;

namespace Shared;

/// <summary>
/// Viewer'ın mevcut stream için talep ettiği kalite ayarları: azami genişlik/yükseklik,
/// fps ve JPEG kalitesi. Tel formatı 6 baytlık LE gövdedir
/// (u16 MaxWidth, u16 MaxHeight, u8 Fps, u8 JpegQuality).
/// MaxWidth/MaxHeight 0 = sınır yok.
/// </summary>
public readonly record struct StreamSettings(
    ushort MaxWidth, ushort MaxHeight, byte Fps, byte JpegQuality)
{
    /// <summary>
    /// Fields are written without clamping; only Decode enforces the 1..30 fps and 10..95 quality
    /// ranges. For example, Fps 0 goes out as 0 and reads back as 1, and quality 200 reads back as
    /// 95.
    /// </summary>
    public byte[] Encode()
    {
        // Six bytes is exactly what Decode requires; a shorter body decodes to Default. Grid
        // encodes as C0 03 58 02 05 32 (960, 600, 5, 50).
        var body = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(0), MaxWidth);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(2), MaxHeight);
        body[4] = Fps;
        body[5] = JpegQuality;
        return body;
    }

    /// <summary>Eski/kısa gövde gönderen rakip için her zaman geçerli bir değer döner.</summary>
    public static StreamSettings Decode(ReadOnlySpan<byte> body) =>
        body.Length < 6
            ? Default
            : new StreamSettings(
                  BinaryPrimitives.ReadUInt16LittleEndian(body),
                  BinaryPrimitives.ReadUInt16LittleEndian(body[2..]),
                  body[4],
                  body[5])
              {
                  // Fps 1..30, JPEG kalitesi 10..95 aralığına sıkıştırılır.
                  Fps = Math.Clamp(body[4], (byte)1, (byte)30),
                  JpegQuality = Math.Clamp(body[5], (byte)10, (byte)95),
              };

    /// <summary>Varsayılan ayar: boyut sınırı yok, 10 fps, kalite 60.</summary>
    public static readonly StreamSettings Default =
        new(MaxWidth: 0, MaxHeight: 0, Fps: 10, JpegQuality: 60);

    /// <summary>Focused (odaklı pencere stream ediliyor).</summary>
    public static readonly StreamSettings Focused =
        new(MaxWidth: 0, MaxHeight: 0, Fps: 12, JpegQuality: 65);

    /// <summary>
    /// Grid mode (çoklu pencere küçük önizlemeleri) — 960x600 sınırı,
    /// düşük fps ve kalite.
    /// </summary>
    public static readonly StreamSettings Grid =
        new(MaxWidth: 960, MaxHeight: 600, Fps: 5, JpegQuality: 50);

    /// <summary>
    /// Şu an açık olmayan pencereler (keepalive): thumbnail yeterli.
    /// </summary>
    public static readonly StreamSettings Background =
        new(MaxWidth: 480, MaxHeight: 300, Fps: 1, JpegQuality: 40);
}
