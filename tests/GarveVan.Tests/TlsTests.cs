using System.Net;
using System.Net.Sockets;
using Shared;

namespace GarveVan.Tests;

public class TlsTests
{
    [Fact]
    public async Task Only_a_client_pinned_to_the_servers_fingerprint_connects()
    {
        using var certificate = Tls.LoadPfx(Tls.CreateSelfSignedPfx("garvevan-test"));
        var fingerprint = Tls.Fingerprint(certificate);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The accept loop runs until listener.Stop makes AcceptTcpClientAsync throw, which ends
        // the discarded task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await using var ssl = await Tls.AuthenticateServerAsync(client.GetStream(), certificate, default);
                        // A single byte proves the handshake finished and data flows.
                        await ssl.WriteAsync(new byte[] { 42 });
                    }
                    catch (Exception) { client.Dispose(); }
                });
            }
        });
        var host = IPAddress.Loopback.ToString();
        try
        {
            // The pin is matched without regard to case: a lowercased fingerprint still connects.
            var (tcp, ssl) = await Tls.ConnectToServerAsync(host, port, fingerprint.ToLowerInvariant(), default);
            using (tcp) await using (ssl) Assert.Equal(42, ssl.ReadByte());

            var mismatch = await Assert.ThrowsAsync<CertificateTrustException>(
                () => Tls.ConnectToServerAsync(host, port, new string('A', 64), default));
            Assert.True(mismatch.IsMismatch);
            Assert.Equal(fingerprint, mismatch.Fingerprint);

            var unknown = await Assert.ThrowsAsync<CertificateTrustException>(
                () => Tls.ConnectToServerAsync(host, port, null, default));
            Assert.False(unknown.IsMismatch);
            Assert.Equal(fingerprint, unknown.Fingerprint);
        }
        finally { listener.Stop(); }
    }
}
