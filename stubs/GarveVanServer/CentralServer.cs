// STAND-IN for the GarveVan central server, another program of this product that cannot be
// had here. Not the real server: it keeps users, hosts, alarm regions and alarm states in
// memory, answers the viewer's control requests, pushes alarm events, and plays the screen
// hosts itself on the session leg (see ScreenHost.cs) instead of relaying to real PCs.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared;

namespace GarveVanServer;

/// <summary>A control-room PC that the stand-in plays.</summary>
public sealed class HostEntry(string name, string accessPassword)
{
    public string Id { get; } = HostIds.Generate();
    public string Name { get; } = name;
    public string AccessHash { get; } = PasswordHasher.Hash(accessPassword);
    public X509Certificate2 Certificate { get; } = Tls.LoadPfx(Tls.CreateSelfSignedPfx("garvevan-host"));
    public List<AlarmRegion> Regions { get; } = [];
    public string IncomingFolder => Path.Combine(Path.GetTempPath(), "GarveVanServer", Id);
}

public sealed class CentralServer(string placeholderJpeg, Action<string> log) : IDisposable
{
    private readonly X509Certificate2 _certificate = Tls.LoadPfx(Tls.CreateSelfSignedPfx("garvevan-server"));
    private readonly byte[] _screen = File.ReadAllBytes(placeholderJpeg);
    private readonly object _lock = new();
    private readonly Dictionary<string, (string Hash, string Role)> _users = [];
    private readonly List<HostEntry> _hosts = [];
    private readonly Dictionary<(string HostId, string RegionId), AlarmStatus> _states = [];
    private readonly Dictionary<string, HostEntry> _tokens = [];
    private readonly List<ControlChannel> _viewers = [];
    private readonly List<TcpClient> _connections = [];
    private TcpListener? _listener;
    private int _lastRegion;

    public string Fingerprint => Tls.Fingerprint(_certificate);
    public int Port { get; private set; }
    public IReadOnlyList<HostEntry> Hosts => _hosts;

    public void AddUser(string name, string password, string role) => _users[name] = (PasswordHasher.Hash(password), role);

    public HostEntry AddHost(string name, string accessPassword)
    {
        var host = new HostEntry(name, accessPassword);
        _hosts.Add(host);
        return host;
    }

    /// <summary>Listens on 127.0.0.1; port 0 takes a free one (see <see cref="Port"/>).</summary>
    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener);
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync();
                lock (_lock) _connections.Add(tcp);
                _ = ServeAsync(tcp);
            }
        }
        catch (Exception) when (_listener is null) { } // stopped
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        ControlChannel? viewer = null;
        try
        {
            NetUtil.ConfigureSocket(tcp.Client);
            await using var ssl = await Tls.AuthenticateServerAsync(tcp.GetStream(), _certificate, CancellationToken.None);
            var channel = new ControlChannel(ssl);
            switch (await channel.ReceiveAsync())
            {
                case ViewerLogin login:
                    (string Hash, string Role)? user = _users.TryGetValue(login.Username, out var found) ? found : null;
                    // An unknown user is checked against no hash: same time, always false.
                    if (!PasswordHasher.Verify(login.Password, user?.Hash!))
                    {
                        log($"Giriş reddedildi: {login.Username}");
                        await channel.SendAsync(new ViewerLoginResult(false, "Kullanıcı adı veya parola yanlış.", null));
                        return;
                    }
                    await channel.SendAsync(new ViewerLoginResult(true, null, user!.Value.Role));
                    log($"Giriş: {login.Username} ({user.Value.Role})");
                    lock (_lock) _viewers.Add(viewer = channel);
                    while (await channel.ReceiveAsync() is { } request)
                    {
                        await channel.SendAsync(Answer(request));
                    }
                    break;

                case JoinSession join:
                    HostEntry? host;
                    lock (_lock)
                    {
                        _tokens.Remove(join.Token, out host);
                    }
                    if (join.IsHost || host is null)
                    {
                        await channel.SendAsync(new JoinSessionResult(false, "Oturum anahtarı geçersiz."));
                        return;
                    }
                    await channel.SendAsync(new JoinSessionResult(true, null));
                    await new ScreenHost(host, _screen, log).RunAsync(ssl);
                    break;
            }
        }
        catch (Exception ex)
        {
            log("Bağlantı kapandı: " + ex.Message);
        }
        finally
        {
            lock (_lock)
            {
                if (viewer is not null) _viewers.Remove(viewer);
                _connections.Remove(tcp);
            }
            tcp.Dispose();
        }
    }

    private ControlMessage Answer(ControlMessage request)
    {
        lock (_lock)
        {
            switch (request)
            {
                case ListHosts:
                    return new HostList(_hosts.Select(h =>
                        new HostInfo(h.Id, h.Name, Environment.MachineName, true, DateTime.UtcNow)).ToArray());
                case ListAlarms:
                    return new AlarmStatusList(_states.Values.ToArray());
                case ListAlarmRegions list:
                    return new AlarmRegionList(Find(list.HostId)?.Regions.ToArray() ?? []);
                case AddAlarmRegion add when Find(add.HostId) is { } host:
                    var added = new AlarmRegion($"b{++_lastRegion}", add.Name, add.X, add.Y, add.Width, add.Height,
                        add.PageX, add.PageY, add.PageWidth, add.PageHeight);
                    host.Regions.Add(added);
                    log($"Bölge eklendi: {host.Id} {added.Id} \"{added.Name}\" {added.X},{added.Y} {added.Width}x{added.Height}");
                    return new AlarmCommandResult(true, "");
                case RemoveAlarmRegion remove when FindRegion(remove.HostId, remove.RegionId) is (var host, var region):
                    host.Regions.Remove(region);
                    _states.Remove((host.Id, region.Id));
                    log($"Bölge silindi: {host.Id} {region.Id}");
                    return new AlarmCommandResult(true, "");
                case AckAlarm ack when FindRegion(ack.HostId, ack.RegionId) is (var host, var region):
                    log($"Alarm onaylandı: {host.Id} {region.Id} \"{region.Name}\"");
                    return new AlarmCommandResult(true, "");
                case AddAlarmRegion or RemoveAlarmRegion or AckAlarm:
                    return new AlarmCommandResult(false, "Bilgisayar veya bölge bulunamadı.");
                case ConnectToHost connect when Find(connect.HostId) is { } host:
                    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    _tokens[token] = host;
                    return new ConnectToHostResult(true, null, token, host.Name, Environment.MachineName,
                        Tls.Fingerprint(host.Certificate));
                case ConnectToHost:
                    return new ConnectToHostResult(false, "Bilgisayar bulunamadı.", null, null, null, null);
                default:
                    return new AlarmCommandResult(false, "Desteklenmeyen istek: " + request.GetType().Name);
            }
        }
    }

    private HostEntry? Find(string hostId) => _hosts.FirstOrDefault(h => h.Id == hostId);

    private (HostEntry, AlarmRegion)? FindRegion(string hostId, string regionId) =>
        Find(hostId) is { } host && host.Regions.FirstOrDefault(r => r.Id == regionId) is { } region
            ? (host, region)
            : null;

    /// <summary>Sets a region's state and pushes it to every logged-in viewer.</summary>
    public async Task SetStateAsync(string hostId, string regionId, string state)
    {
        AlarmStatus status;
        ControlChannel[] viewers;
        lock (_lock)
        {
            var (host, region) = FindRegion(hostId, regionId)
                ?? throw new ArgumentException($"Bilgisayar veya bölge bulunamadı: {hostId} {regionId}");
            var key = (host.Id, region.Id);
            var since = _states.TryGetValue(key, out var old) && old.State == state ? old.SinceUtc : DateTime.UtcNow;
            status = new AlarmStatus(host.Id, host.Name, region.Id, region.Name, state, since);
            if (state == AlarmStates.Normal) _states.Remove(key);
            else _states[key] = status;
            viewers = _viewers.ToArray();
        }
        log($"Durum: {status.HostName} / {status.RegionName} → {state} ({viewers.Length} görüntüleyiciye)");
        await Task.WhenAll(viewers.Select(async viewer =>
        {
            try { await viewer.SendAsync(new AlarmEvent(status)); }
            catch (Exception) { } // kopan görüntüleyici kendi döngüsünde düşer
        }));
    }

    /// <summary>Stops listening and closes every open connection.</summary>
    public void Dispose()
    {
        var listener = _listener;
        _listener = null;
        listener?.Stop();
        lock (_lock)
        {
            foreach (var tcp in _connections) tcp.Dispose();
        }
    }
}
