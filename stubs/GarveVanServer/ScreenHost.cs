// STAND-IN for a control-room PC's screen host (another program of this product). Not the
// real host: it shows a blank placeholder screen, prints the input it would replay, and
// keeps pasted and sent files in a folder of its own instead of using the desktop.
using System.Buffers.Binary;
using Shared;

namespace GarveVanServer;

/// <summary>Plays one host on a session leg, inside the end-to-end TLS that the viewer opens.</summary>
internal sealed class ScreenHost(HostEntry host, byte[] screenJpeg, Action<string> log)
{
    public async Task RunAsync(Stream relay)
    {
        await using var e2e = await Tls.AuthenticateServerAsync(relay, host.Certificate, CancellationToken.None);
        var secure = new ControlChannel(e2e);
        var access = await secure.ReceiveAsync<AccessRequest>(TimeSpan.FromSeconds(30));
        if (!PasswordHasher.Verify(access.Password ?? "", host.AccessHash))
        {
            log($"{host.Name}: erişim parolası yanlış.");
            await secure.SendAsync(new AccessResult(false, "Erişim parolası yanlış."));
            return;
        }
        await secure.SendAsync(new AccessResult(true, null));
        log($"{host.Name}: oturum açıldı.");

        var connection = new MessageConnection(e2e);
        var files = new FileTransferEndpoint(connection, isHost: true, () => host.IncomingFolder, line => log($"{host.Name}: {line}"));
        files.PasteFilesRequested += paths => log($"{host.Name}: yapıştırılacak dosyalar: {string.Join(", ", paths)}");
        files.PasteTextRequested += text => log($"{host.Name}: yapıştırılacak metin: {text}");

        var (width, height) = JpegSize(screenJpeg);
        await connection.SendAsync(MessageType.MonitorList, MonitorMessages.EncodeList([new MonitorInfo(0, 0, width, height, true)]));
        await SendScreenAsync(connection, width, height);
        while (await connection.ReceiveAsync() is (var type, var body))
        {
            switch (type)
            {
                case MessageType.MouseMove: log($"{host.Name}: fare {InputMessages.ReadMouseMove(body)}"); break;
                case MessageType.MouseButton: log($"{host.Name}: fare tuşu {InputMessages.ReadMouseButton(body)}"); break;
                case MessageType.MouseWheel: log($"{host.Name}: tekerlek {InputMessages.ReadMouseWheel(body)}"); break;
                case MessageType.Key: log($"{host.Name}: tuş {InputMessages.ReadKey(body)}"); break;
                case MessageType.StreamSettings: log($"{host.Name}: yayın ayarı {StreamSettings.Decode(body)}"); break;
                case MessageType.SelectMonitor:
                    log($"{host.Name}: ekran seçildi {MonitorMessages.DecodeSelect(body)}");
                    await SendScreenAsync(connection, width, height);
                    break;
                default:
                    if (!files.Handle(type, body)) log($"{host.Name}: bilinmeyen mesaj {type}");
                    break;
            }
        }
        log($"{host.Name}: oturum kapandı.");
    }

    private Task SendScreenAsync(MessageConnection connection, int width, int height) =>
        connection.SendAsync(MessageType.ScreenUpdate,
            ScreenUpdates.Encode(width, height, [new ScreenRegion(0, 0, width, height, screenJpeg)]));

    /// <summary>The pixel size from the JPEG's start-of-frame segment.</summary>
    private static (int Width, int Height) JpegSize(byte[] jpeg)
    {
        for (var i = 2; i + 9 < jpeg.Length && jpeg[i] == 0xFF; i += 2 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(i + 2)))
        {
            if (jpeg[i + 1] is >= 0xC0 and <= 0xC3)
            {
                return (BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(i + 5)));
            }
        }
        throw new InvalidDataException("Yer tutucu JPEG okunamadı.");
    }
}
