using System.Net.Sockets;

namespace Shared;

public static class NetUtil
{
    public const int DefaultServerPort = 7171;

    /// <summary>
    /// Gecikmesiz gönderim ve TCP keep-alive kurma: kopan bağlantılar uzun süre "açık" görünmesin diye.
    /// </summary>
    public static void ConfigureSocket(Socket socket)
    {
        socket.NoDelay = true;
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        try
        {
            // .NET platformundan bağımsız ayarlar (.NET 8: sn cinsinden).
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch (SocketException) when (OperatingSystem.IsWindows())
        {
            // Yedek: keep-alive açık, zaman aşımı ve aralık (ms cinsinden).
            try
            {
                var val = new byte[12];
                BitConverter.GetBytes(1u).CopyTo(val, 0);
                // The buffer holds three uint32 values: the on flag, the idle time before the
                // first probe, and the interval between probes, both in milliseconds.
                BitConverter.GetBytes(30_000u).CopyTo(val, 4);
                BitConverter.GetBytes(5_000u).CopyTo(val, 8);
                socket.IOControl(IOControlCode.KeepAliveValues, val, null);
            }
            catch (SocketException) { /* olmazsa sistem varsayılanları geçerlidir */ }
        }
    }

    /// <summary>
    /// "host" veya "host:port" metnini çözer. <c>host:port</c> sadece bir adet iki nokta
    /// varsa kabul edilir — IPv6 adreslerini yanlışlıkla kesmeyelim diye. Port verilmezse varsayılan kullanılır.
    /// </summary>
    public static bool TryParseServer(string input, out string host, out int port)
    {
        input = input.Trim();
        host = input;
        port = DefaultServerPort;
        // Host and port are split only when there is exactly one colon. For example,
        // "example.org:8080" gives port 8080, while "::1" stays the host with port 7171.
        int colon = input.LastIndexOf(':');
        if (colon > 0 && input.IndexOf(':') == colon)
        {
            host = input[..colon];
            // TryParse overwrites port even when it fails, so the out values must not be used
            // after a false return.
            if (!int.TryParse(input[(colon + 1)..], out port) || port is < 1 or > 65535)
                return false;
        }
        // Empty or whitespace-only input returns false.
        return host.Length > 0;
    }
}
