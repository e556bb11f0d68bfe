using Shared;

namespace GarveVan.Tests;

public class WireFormatTests
{
    [Fact]
    public void Screen_updates_round_trip_and_a_region_outside_the_frame_is_refused()
    {
        var body = ScreenUpdates.Encode(1920, 1080, [new(0, 0, 1920, 1080, [1, 2, 3]), new(100, 50, 20, 10, [4])]);
        var (width, height, regions) = ScreenUpdates.Decode(body);
        Assert.Equal((1920, 1080), (width, height));
        Assert.Equal([(0, 0, 1920, 1080), (100, 50, 20, 10)], regions.Select(r => (r.X, r.Y, r.Width, r.Height)));
        Assert.Equal([1, 2, 3], regions[0].Jpeg);
        Assert.Equal([4], regions[1].Jpeg);

        // 90 + 20 = 110 exceeds the frame width of 100. Encode accepts it, but Decode refuses it.
        Assert.Throws<InvalidDataException>(() => ScreenUpdates.Decode(ScreenUpdates.Encode(100, 100, [new(90, 0, 20, 10, [1])])));
        // Dropping the last byte truncates the final region's data, which must be an error.
        Assert.Throws<InvalidDataException>(() => ScreenUpdates.Decode(body[..^1]));
    }

    [Fact]
    public void Monitor_list_and_selection_round_trip()
    {
        // A monitor left of the primary has a negative X, which must survive the round trip.
        MonitorInfo[] monitors = [new(0, 0, 1920, 1080, true), new(-1280, 0, 1280, 1024, false)];
        Assert.Equal(monitors, MonitorMessages.DecodeList(MonitorMessages.EncodeList(monitors)));
        // Selecting -1 decodes to AllMonitors.
        Assert.Equal(MonitorMessages.AllMonitors, MonitorMessages.DecodeSelect(MonitorMessages.EncodeSelect(-1)));
        Assert.Equal(1, MonitorMessages.DecodeSelect(MonitorMessages.EncodeSelect(1)));
    }

    [Fact]
    public void Input_messages_round_trip()
    {
        // Mouse positions are ushort, so 65535 is the largest coordinate.
        Assert.Equal(((ushort)1, (ushort)65535), InputMessages.ReadMouseMove(InputMessages.MouseMove(1, 65535)));
        Assert.Equal(((ushort)7, (ushort)8, RemoteMouseButton.Middle, true),
            InputMessages.ReadMouseButton(InputMessages.MouseButton(7, 8, RemoteMouseButton.Middle, true)));
        Assert.Equal(-120, InputMessages.ReadMouseWheel(InputMessages.MouseWheel(-120)));
        Assert.Equal(((ushort)0x41, false), InputMessages.ReadKey(InputMessages.Key(0x41, false)));
        // The 0 to 1 range maps onto 0 to 65535. 0.5 gives 32767.5, which rounds to 32768, and 2
        // is clamped to 65535.
        Assert.Equal(32768, InputMessages.ToNormalized(0.5));
        Assert.Equal(65535, InputMessages.ToNormalized(2));
    }

    [Fact]
    public void Stream_settings_are_clamped_and_a_short_body_gives_the_default()
    {
        Assert.Equal(StreamSettings.Focused, StreamSettings.Decode(StreamSettings.Focused.Encode()));
        // The third value, 200, is clamped to 30 and the fourth, 0, is raised to 10.
        Assert.Equal(new StreamSettings(800, 600, 30, 10), StreamSettings.Decode(new StreamSettings(800, 600, 200, 0).Encode()));
        // A body too short to decode gives the default settings instead of throwing.
        Assert.Equal(StreamSettings.Default, StreamSettings.Decode([1, 2, 3]));
    }
}
