using Shared;

namespace GarveVan.Tests;

public class ControlChannelTests
{
    [Fact]
    public async Task Concrete_records_arrive_as_the_sender_wrote_them()
    {
        // Each side is disposed when the test ends, which closes the TCP pair.
        var (a, b) = await Loopback.PairAsync();
        using var _ = a; using var __ = b;
        var sender = new ControlChannel(a.GetStream());
        var receiver = new ControlChannel(b.GetStream());
        var status = new AlarmStatus("123456789", "A Blok", "r1", "Kazan", AlarmStates.Alarm, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        ControlMessage[] sent =
        [
            new ViewerLogin("ayse", "parola"), new ListHosts(), new ListAlarms(), new AlarmEvent(status),
            new AddAlarmRegion("123456789", "Kazan", 1, 2, 3, 4, PageWidth: 5, PageHeight: 6),
            new ConnectToHostResult(true, null, "t", "A Blok", "PC1", "AB"),
        ];
        foreach (var message in sent) await sender.SendAsync(message);
        // Messages arrive in the order they were sent. Each one must equal its original by value,
        // not just have the same type.
        foreach (var message in sent) Assert.Equal(message, await receiver.ReceiveAsync());

        // The host list is checked through its single entry rather than compared as one record.
        await sender.SendAsync(new HostList([new HostInfo("123456789", "A Blok", "PC1", true, null)]));
        var list = await receiver.ReceiveAsync<HostList>();
        Assert.Equal(new HostInfo("123456789", "A Blok", "PC1", true, null), Assert.Single(list.Hosts));
    }

    [Fact]
    public async Task Timeout_wrong_type_and_closed_peer_are_errors()
    {
        var (a, b) = await Loopback.PairAsync();
        // Only b is disposed at the end. a is disposed by hand below, so the receiver sees its
        // peer close.
        using var _ = b;
        var sender = new ControlChannel(a.GetStream());
        var receiver = new ControlChannel(b.GetStream());

        // Nothing has been sent yet, so the typed receive must time out rather than wait forever.
        await Assert.ThrowsAsync<TimeoutException>(() => receiver.ReceiveAsync<ListHosts>(TimeSpan.FromMilliseconds(200)));

        await sender.SendAsync(new ListHosts());
        // A ListHosts arrives where a HostList is expected. The wrong type is an
        // InvalidDataException, not a null or a cast error.
        await Assert.ThrowsAsync<InvalidDataException>(() => receiver.ReceiveAsync<HostList>());

        a.Dispose();
        // After the peer closes, the untyped receive gives null, but the typed one throws
        // IOException.
        Assert.Null(await receiver.ReceiveAsync());
        await Assert.ThrowsAsync<IOException>(() => receiver.ReceiveAsync<HostList>());
    }

    [Fact]
    public async Task A_frame_with_a_bad_length_is_refused()
    {
        // The stream holds only the four length bytes. A negative length and 50,000,001 must both
        // be refused before any body is read.
        foreach (var length in new[] { -1, 50_000_001 })
        {
            var stream = new MemoryStream(BitConverter.GetBytes(length));
            await Assert.ThrowsAsync<InvalidDataException>(() => FrameTransport.ReadFrameAsync(stream));
        }
    }
}
