using System.Net;
using System.Net.Sockets;

namespace GarveVan.Tests;

/// <summary>İki ucu da bu testte olan, 127.0.0.1 üzerinde kurulmuş bir TCP bağlantısı.</summary>
internal static class Loopback
{
    public static async Task<(TcpClient A, TcpClient B)> PairAsync()
    {
        // Port 0 lets the system pick a free port, so parallel tests do not clash.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The accept is started before connecting. Stopping the listener afterwards leaves the
            // accepted connection open.
            var accept = listener.AcceptTcpClientAsync();
            var a = new TcpClient();
            await a.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            return (a, await accept);
        }
        finally { listener.Stop(); }
    }

    /// <summary>Bir olayı bekler; süre dolarsa test düşer.</summary>
    public static Task<T> Within<T>(this TaskCompletionSource<T> source) =>
        source.Task.WaitAsync(TimeSpan.FromSeconds(20));
}
