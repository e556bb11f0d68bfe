using System.Buffers.Binary;

namespace Shared;

/// <summary>
/// Fare tuş ID'leri — KVM protokol payload'unda tek bayt olarak gönderilir.
/// </summary>
public enum RemoteMouseButton : byte
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

/// <summary>
/// Fare/klavye mesajlarının payload encode/decode'u — MouseMove (x,y u16 LE),
/// MouseButton (x,y u16 LE + button u8 + pressed u8), MouseWheel (delta i16
/// LE), Key (VK u16 LE + pressed u8). Koordinatlar 0..65535 aralığına
/// <see cref="ToNormalized(double)"/> ile normalize edilir.
/// </summary>
public static class InputMessages
{
    /// <summary>
    /// Out-of-range fractions are clamped first. Math.Round rounds halves to even, so 0.5 gives
    /// 32767.5 and then 32768, and 1.0 gives 65535.
    /// </summary>
    public static ushort ToNormalized(double fraction) =>
        (ushort)Math.Round(Math.Clamp(fraction, 0, 1) * 65535);

    public static byte[] MouseMove(ushort x, ushort y)
    {
        // Layout is x at offset 0 and y at offset 2, both little-endian; ReadMouseMove reads the
        // same offsets.
        var b = new byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(0), x);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), y);
        return b;
    }

    public static byte[] MouseButton(ushort x, ushort y, RemoteMouseButton button, bool isDown)
    {
        var b = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(0), x);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), y);
        // The button id byte is followed by 1 for pressed or 0 for released.
        b[4] = (byte)button; b[5] = isDown ? (byte)1 : (byte)0;
        return b;
    }

    public static byte[] MouseWheel(short delta)
    {
        var b = new byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(b, delta);
        return b;
    }

    public static byte[] Key(ushort virtualKey, bool isDown)
    {
        var b = new byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(0), virtualKey);
        b[2] = isDown ? (byte)1 : (byte)0;
        return b;
    }

    /// <summary>
    /// The body must hold at least 4 bytes or BinaryPrimitives throws; extra bytes are ignored.
    /// </summary>
    public static (ushort X, ushort Y) ReadMouseMove(ReadOnlySpan<byte> body) =>
        (BinaryPrimitives.ReadUInt16LittleEndian(body),
         BinaryPrimitives.ReadUInt16LittleEndian(body[2..]));

    /// <summary>
    /// Needs at least 6 bytes. The button byte is cast without a range check, so ids above 2 pass
    /// through, and any nonzero pressed byte counts as down.
    /// </summary>
    public static (ushort X, ushort Y, RemoteMouseButton Button, bool IsDown) ReadMouseButton(ReadOnlySpan<byte> body) =>
        (BinaryPrimitives.ReadUInt16LittleEndian(body),
         BinaryPrimitives.ReadUInt16LittleEndian(body[2..]),
         (RemoteMouseButton)body[4], body[5] != 0);

    public static short ReadMouseWheel(ReadOnlySpan<byte> body) =>
        BinaryPrimitives.ReadInt16LittleEndian(body);

    /// <summary>
    /// Needs at least 3 bytes; any nonzero third byte means pressed.
    /// </summary>
    public static (ushort VirtualKey, bool IsDown) ReadKey(ReadOnlySpan<byte> body) =>
        (BinaryPrimitives.ReadUInt16LittleEndian(body), body[2] != 0);
}
