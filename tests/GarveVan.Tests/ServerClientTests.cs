using System.Net;
using GarveVanServer;
using Shared;
using Viewer;

namespace GarveVan.Tests;

/// <summary>The stand-in central server with one user and one host, on a port of its own.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// The log is discarded. placeholder.jpg is read from the test's output folder.
    /// </summary>
    public CentralServer Server { get; } = new(Path.Combine(AppContext.BaseDirectory, "placeholder.jpg"), _ => { });
    public HostEntry Host { get; }

    public StandIn()
    {
        Server.AddUser("ayse", "parola", "teknik");
        Host = Server.AddHost("A Blok", "erisim123");
        // Port 0 picks a free port, so Port is only meaningful after Start.
        Server.Start(0);
    }

    /// <summary>
    /// Without a pin, the login trusts the server's own fingerprint.
    /// </summary>
    public Task<ServerClient> LoginAsync(string password = "parola", string? pin = null) =>
        ServerClient.LoginAsync(IPAddress.Loopback.ToString(), Server.Port, pin ?? Server.Fingerprint, "ayse", password, default);

    public void Dispose() => Server.Dispose();
}

/// <summary>
/// One StandIn is shared by every test in this class, so regions added by one test are still there
/// in the next.
/// </summary>
public class ServerClientTests(StandIn standIn) : IClassFixture<StandIn>
{
    private string HostId => standIn.Host.Id;

    [Fact]
    public async Task Login_is_accepted_and_a_wrong_password_or_pin_is_refused()
    {
        using var client = await standIn.LoginAsync();
        Assert.Equal("teknik", client.Role);

        var refused = await Assert.ThrowsAsync<UserFacingException>(() => standIn.LoginAsync("Parola"));
        Assert.Equal("Kullanıcı adı veya parola yanlış.", refused.Message);
        // A 64-character pin that is not the server's fingerprint must give a mismatch, not a
        // generic failure.
        var mismatch = await Assert.ThrowsAsync<CertificateTrustException>(() => standIn.LoginAsync(pin: new string('0', 64)));
        Assert.True(mismatch.IsMismatch);
    }

    [Fact]
    public async Task Hosts_are_listed()
    {
        using var client = await standIn.LoginAsync();
        var host = Assert.Single(await client.ListHostsAsync());
        Assert.Equal((HostId, "A Blok", true), (host.Id, host.Name, host.Online));
    }

    [Fact]
    public async Task Alarms_are_listed_and_pushed_to_the_viewer()
    {
        using var client = await standIn.LoginAsync();
        await client.AddAlarmRegionAsync(HostId, "Kazan", 10, 20, 30, 40);
        // Last() is used because the shared server may still hold regions from other tests.
        var region = (await client.ListAlarmRegionsAsync(HostId)).Last();
        var pushed = new TaskCompletionSource<AlarmStatus>();
        client.AlarmReceived += status => pushed.TrySetResult(status);

        await standIn.Server.SetStateAsync(HostId, region.Id, AlarmStates.Alarm);

        var status = await pushed.Within();
        Assert.Equal((HostId, region.Id, "Kazan", AlarmStates.Alarm), (status.HostId, status.RegionId, status.RegionName, status.State));
        Assert.Contains(await client.ListAlarmsAsync(), a => a.RegionId == region.Id && a.State == AlarmStates.Alarm);
        await standIn.Server.SetStateAsync(HostId, region.Id, AlarmStates.Normal);
        // A region set back to Normal drops out of the alarm list.
        Assert.DoesNotContain(await client.ListAlarmsAsync(), a => a.RegionId == region.Id);
    }

    [Fact]
    public async Task Regions_are_added_listed_and_removed_and_an_unknown_one_is_refused()
    {
        using var client = await standIn.LoginAsync();
        await client.AddAlarmRegionAsync(HostId, "Pompa", 1, 2, 3, 4, pageWidth: 5, pageHeight: 6);
        var region = (await client.ListAlarmRegionsAsync(HostId)).Last();
        // Giving a page size makes HasPage true.
        Assert.Equal(("Pompa", 1, 2, 3, 4, true), (region.Name, region.X, region.Y, region.Width, region.Height, region.HasPage));

        await client.RemoveAlarmRegionAsync(HostId, region.Id);
        Assert.DoesNotContain(await client.ListAlarmRegionsAsync(HostId), r => r.Id == region.Id);
        // Removing the same region a second time is refused with a message for the user.
        await Assert.ThrowsAsync<UserFacingException>(() => client.RemoveAlarmRegionAsync(HostId, region.Id));
    }

    [Fact]
    public async Task A_session_opens_with_the_access_password_and_shows_the_screen()
    {
        using var client = await standIn.LoginAsync();
        var host = (await client.ListHostsAsync())[0];

        using (var session = await client.OpenSessionAsync(host, "erisim123"))
        {
            // The host sends the monitor list first and the screen second. The test reads them in
            // that order.
            var (type, body) = (await session.Connection.ReceiveAsync())!.Value;
            Assert.Equal(MessageType.MonitorList, type);
            var monitor = Assert.Single(MonitorMessages.DecodeList(body));
            (type, body) = (await session.Connection.ReceiveAsync())!.Value;
            Assert.Equal(MessageType.ScreenUpdate, type);
            var (width, height, regions) = ScreenUpdates.Decode(body);
            Assert.Equal((monitor.Width, monitor.Height), (width, height));
            Assert.Equal((0, 0, width, height), (regions[0].X, regions[0].Y, regions[0].Width, regions[0].Height));
        }

        // The host's refusal text reaches the caller as the exception message.
        var refused = await Assert.ThrowsAsync<UserFacingException>(() => client.OpenSessionAsync(host, "yanlis"));
        Assert.Equal("Erişim parolası yanlış.", refused.Message);
    }

    [Fact]
    public async Task When_the_server_goes_away_Disconnected_fires_and_the_next_request_fails()
    {
        // This test uses a server of its own, because it disposes it and the shared fixture must
        // stay up.
        var other = new StandIn();
        using var client = await other.LoginAsync();
        // One request succeeds first, so the connection is known to work before the server goes
        // away.
        await client.ListHostsAsync();
        var disconnected = new TaskCompletionSource<bool>();
        client.Disconnected += () => disconnected.TrySetResult(true);

        other.Dispose();

        await disconnected.Within();
        // Once Disconnected has fired, further requests fail with IOException.
        await Assert.ThrowsAsync<IOException>(() => client.ListHostsAsync());
    }
}
