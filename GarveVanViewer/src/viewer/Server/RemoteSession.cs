namespace Viewer;

using System.IO;
using System.Net.Sockets;
using Shared;

/// <summary>
/// An open remote session to one host: owns the session's TCP connection and the
/// end-to-end TLS stream inside it. Disposing closes both.
/// </summary>
public sealed class RemoteSession(TcpClient client, Stream stream, string hostId, string hostName, string machineName)
    : IDisposable
{
    public string HostId { get; } = hostId;
    public string HostName { get; } = hostName;
    public string MachineName { get; } = machineName;

    /// <summary>The host's message protocol over the end-to-end stream.</summary>
    public MessageConnection Connection { get; } = new(stream);

    /// <summary>
    /// Connection wraps the same stream and cannot be used after this.
    /// </summary>
    public void Dispose()
    {
        stream.Dispose();
        client.Dispose();
    }
}
