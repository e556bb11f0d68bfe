namespace Viewer;

using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using Shared;

/// <summary>
/// The Viewer's live control connection to the server: authenticates the user, lists
/// hosts, and authorizes remote sessions. One request is in flight at a time (control
/// commands are quick, interactive ones), enforced by <see cref="_requestLock"/>.
/// </summary>
public sealed partial class ServerClient : IDisposable
{
    /// <summary>
    /// This same limit also applies to the login and access replies.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly TcpClient _client;
    private readonly SslStream _ssl;
    private readonly ControlChannel _channel;
    private readonly SemaphoreSlim _requestLock = new(1, 1);

    // The read loop owns the stream's only reader. It delivers request replies through
    // a TaskCompletionSource and alarm events straight to AlarmReceived, so alarms and
    // responses never race for the stream.
    private TaskCompletionSource<ControlMessage>? _pending;
    /// <summary>
    /// Holds 0 or 1, and is switched through Interlocked so the loop starts at most once.
    /// </summary>
    private int _readerStarted;
    /// <summary>
    /// Written by the read loop and read by requesting threads.
    /// </summary>
    private volatile Exception? _closedError;

    public string ServerHost { get; }
    public int ServerPort { get; }
    public string ServerFingerprint { get; }
    public string Username { get; }
    public string Role { get; }

    private ServerClient(TcpClient client, SslStream ssl,
        string host, int port, string fingerprint, string username, string role)
    {
        _client = client;
        _ssl = ssl;
        _channel = new ControlChannel(ssl);
        ServerHost = host;
        ServerPort = port;
        ServerFingerprint = fingerprint;
        Username = username;
        Role = role;
    }

    /// <summary>Connects to the central server and authenticates the user.</summary>
    public static async Task<ServerClient> LoginAsync(string host, int port,
        string? pinnedFingerprint, string username, string password, CancellationToken ct)
    {
        var (client, ssl) = await Tls.ConnectToServerAsync(host, port, pinnedFingerprint, ct);
        try
        {
            // One temporary handle for the login only.
            var channel = new ControlChannel(ssl);
            await channel.SendAsync(new ViewerLogin(username, password), ct);
            var result = await channel.ReceiveAsync<ViewerLoginResult>(RequestTimeout, ct);
            if (!result.Ok)
            {
                throw new UserFacingException(result.Error ?? "Giriş reddedildi.");
            }
            // Recorded so that session connections require this same server certificate.
            var fingerprint = Tls.Fingerprint(ssl.RemoteCertificate);
            return new ServerClient(client, ssl, host, port, fingerprint,
                username, result.Role ?? "staff");
        }
        catch
        {
            // Any failure, including a rejected login, closes the connection, so the caller has
            // nothing to dispose.
            await ssl.DisposeAsync();
            client.Dispose();
            throw;
        }
    }

    /// <summary>The alarms allowed to this viewer's role.</summary>
    public async Task<AlarmStatus[]> ListAlarmsAsync(CancellationToken ct = default)
    {
        var result = await RequestAsync<AlarmStatusList>(new ListAlarms(), ct);
        return result.Alarms;
    }

    /// <summary>
    /// Raised once per pushed alarm event. Fired on the read thread; handlers must
    /// marshal to the UI thread themselves. Handler exceptions are swallowed so one
    /// bad subscriber can't kill push delivery.
    /// </summary>
    public event Action<AlarmStatus>? AlarmReceived;

    /// <summary>Raised once if the server connection drops.</summary>
    public event Action? Disconnected;

    /// <summary>Upserts an alarm region on a host.</summary>
    public Task AddAlarmRegionAsync(string hostId, string name, int x, int y, int width, int height,
        int pageX = 0, int pageY = 0, int pageWidth = 0, int pageHeight = 0)
        => CommandAsync(new AddAlarmRegion(hostId, name, x, y, width, height, pageX, pageY, pageWidth, pageHeight));

    /// <summary>Removes an alarm region.</summary>
    public Task RemoveAlarmRegionAsync(string hostId, string regionId)
        => CommandAsync(new RemoveAlarmRegion(hostId, regionId));

    /// <summary>Reports an alarm handled.</summary>
    public Task AckAlarmAsync(string hostId, string regionId)
        => CommandAsync(new AckAlarm(hostId, regionId));

    private async Task CommandAsync(ControlMessage command)
    {
        // Commands pass no cancellation token and can end only by a reply or by timeout.
        var result = await RequestAsync<AlarmCommandResult>(command, default);
        if (!result.Ok)
        {
            throw new UserFacingException(result.Error ?? "İşlem reddedildi.");
        }
    }

    /// <summary>The alarm regions configured on a host.</summary>
    public async Task<AlarmRegion[]> ListAlarmRegionsAsync(string hostId, CancellationToken ct = default)
    {
        var result = await RequestAsync<AlarmRegionList>(new ListAlarmRegions(hostId), ct);
        return result.Regions;
    }

    /// <summary>The hosts this viewer may see.</summary>
    public async Task<HostInfo[]> ListHostsAsync(CancellationToken ct = default)
    {
        var result = await RequestAsync<HostList>(new ListHosts(), ct);
        return result.Hosts;
    }

    /// <summary>
    /// Asks the server for a session token, then opens the host data connection and
    /// authenticates it with the host's access password.
    /// </summary>
    public async Task<RemoteSession> OpenSessionAsync(HostInfo host,
        string accessPassword, CancellationToken ct = default)
    {
        var connect = await RequestAsync<ConnectToHostResult>(new ConnectToHost(host.Id), ct);
        // All three must be present: an Ok reply that lacks a token or fingerprint still fails.
        if (!connect.Ok || connect.Token is null || connect.HostFingerprint is null)
        {
            throw new UserFacingException(connect.Error ?? "Bağlantı reddedildi.");
        }

        // Each session uses its own connection, pinned to the same server fingerprint as the
        // control connection.
        var (client, ssl) = await Tls.ConnectToServerAsync(ServerHost, ServerPort,
            ServerFingerprint, ct);
        // Stays null until end-to-end TLS succeeds, so the catch disposes it only after that
        // point.
        Stream e2e = null!;
        try
        {
            var channel = new ControlChannel(ssl);
            // The viewer is the non-preferred side: it waits for the host.
            await channel.SendAsync(
                new JoinSession(connect.Token, IsHost: false), ct);
            // Allows 40 s, longer than RequestTimeout, for the host side to join.
            var joined = await channel.ReceiveAsync<JoinSessionResult>(
                TimeSpan.FromSeconds(40), ct);
            if (!joined.Ok)
            {
                throw new UserFacingException(joined.Error ?? "Oturum kurulamadı.");
            }

            try
            {
                // End-to-end TLS inside the relay tunnel, pinned to the host's
                // fingerprint reported by the server.
                e2e = await Tls.AuthenticateClientAsync(ssl,
                    "garvevan-host", connect.HostFingerprint!, ct);
            }
            catch (CertificateTrustException)
            {
                throw new UserFacingException(
                    "Bilgisayarın güvenlik sertifikası kayıtlı olanla eşleşmiyor! " +
                    "Bağlantı güvenlik nedeniyle kesildi.");
            }

            // The access password now travels inside the end-to-end tunnel,
            // never in the clear on the relay leg.
            var secure = new ControlChannel(e2e);
            await secure.SendAsync(new AccessRequest(accessPassword), ct);
            var access = await secure.ReceiveAsync<AccessResult>(RequestTimeout, ct);
            if (!access.Ok)
            {
                throw new UserFacingException(access.Error ?? "Erişim reddedildi.");
            }

            // RemoteSession now owns the TCP client and the end-to-end stream. Names supplied by
            // the server take precedence over the host-list values.
            return new RemoteSession(client, e2e, host.Id,
                connect.HostName ?? host.Name, connect.MachineName ?? host.MachineName);
        }
        catch
        {
            if (e2e is not null)
            {
                await e2e.DisposeAsync();
            }
            await ssl.DisposeAsync();
            client.Dispose();
            throw;
        }
    }

    private async Task ReadLoopAsync()
    {
        // This default error stands when the loop ends on a clean EOF.
        Exception error = new IOException("Sunucu bağlantısı kapandı.");
        try
        {
            while (true)
            {
                var message = await _channel.ReceiveAsync();
                if (message is null)
                {
                    break; // clean EOF
                }
                if (message is AlarmEvent alarm)
                {
                    // A failing handler must not stop alarm delivery. Never let it throw.
                    try
                    {
                        AlarmReceived?.Invoke(alarm.Status);
                    }
                    catch { }
                    continue;
                }
                // Anything that is not an alarm goes to the pending request. If no request is
                // pending, the message is dropped.
                Volatile.Read(ref _pending)?.TrySetResult(message);
            }
        }
        catch (Exception ex)
        {
            // Non-IO failures are wrapped, so callers always receive an IOException.
            error = ex is IOException io ? io : new IOException("Sunucu bağlantısı koptu.", ex);
        }
        // Must be set before the pending reply fails, because RequestAsync checks it after
        // publishing its own reply slot.
        _closedError = error;
        Volatile.Read(ref _pending)?.TrySetException(error);
        // Runs once per read loop, and any handler exceptions are swallowed.
        try { Disconnected?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        _ssl.Dispose();
        _client.Dispose();
    }
}
