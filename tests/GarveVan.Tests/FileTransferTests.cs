using System.Net.Sockets;
using Shared;

namespace GarveVan.Tests;

/// <summary>Bir görüntüleyici ve bir host uç noktası, aralarında gerçek bir TCP bağlantısı.</summary>
public sealed class FileTransferTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary folder,
    /// deleted in DisposeAsync.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("garvevan-test").FullName;
    private TcpClient _a = null!, _b = null!;
    private FileTransferEndpoint _viewer = null!, _host = null!;

    private string ViewerIncoming => Path.Combine(_root, "viewer-in");
    private string HostIncoming => Path.Combine(_root, "host-in");

    public async Task InitializeAsync()
    {
        (_a, _b) = await Loopback.PairAsync();
        _viewer = Pump(new MessageConnection(_a.GetStream()), isHost: false, ViewerIncoming);
        _host = Pump(new MessageConnection(_b.GetStream()), isHost: true, HostIncoming);
        // Only the host's incoming folder exists beforehand. A test puts a clashing file in it,
        // and the listing test expects it among the roots.
        Directory.CreateDirectory(HostIncoming);
    }

    /// <summary>
    /// Feeds every message the connection receives to the endpoint in the background. The loop ends
    /// when ReceiveAsync gives null.
    /// </summary>
    private static FileTransferEndpoint Pump(MessageConnection connection, bool isHost, string incoming)
    {
        var endpoint = new FileTransferEndpoint(connection, isHost, () => incoming);
        _ = Task.Run(async () =>
        {
            try { while (await connection.ReceiveAsync() is { } m) endpoint.Handle(m.Type, m.Body); }
            catch (Exception) { }
        });
        return endpoint;
    }

    public Task DisposeAsync()
    {
        // The sockets are closed before the folder is deleted, which stops both pumps.
        _a.Dispose();
        _b.Dispose();
        Directory.Delete(_root, recursive: true);
        return Task.CompletedTask;
    }

    private string MakeFile(string name, int size)
    {
        var path = Path.Combine(_root, "src", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // i * 7 wraps as a byte, for example i = 37 gives 259, which becomes 3. The content
        // varies, so a chunk written at the wrong offset changes the result.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public async Task The_host_answers_the_viewers_capabilities()
    {
        var received = new TaskCompletionSource<bool>();
        _viewer.PeerCapabilitiesReceived += () => received.TrySetResult(true);
        // The viewer announces. The host learns the viewer's capabilities and answers with its
        // own, which raises PeerCapabilitiesReceived.
        await _viewer.AnnounceAsync(default);
        await received.Within();
        Assert.True(_viewer.PeerSupportsPaste && _host.PeerSupportsFiles && _host.PeerSupportsPaste);
    }

    [Fact]
    public async Task A_sent_file_arrives_whole_under_a_free_name()
    {
        // Two full chunks plus 10 bytes, so the last chunk is partial.
        var source = MakeFile("rapor.txt", FileTransferEndpoint.ChunkSize * 2 + 10);
        // This existing file forces the upload to the next free name, "rapor (2).txt", and must be
        // left as it was.
        File.WriteAllText(Path.Combine(HostIncoming, "rapor.txt"), "eski");

        var info = await _viewer.SendFileAsync(source, default);

        Assert.Equal("Tamamlandı", info.State);
        Assert.Equal(Path.Combine(HostIncoming, "rapor (2).txt"), info.Detail);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(info.Detail!));
        Assert.Equal("eski", File.ReadAllText(Path.Combine(HostIncoming, "rapor.txt")));
    }

    [Fact]
    public async Task Listing_gives_roots_for_an_empty_path_and_entries_for_a_folder()
    {
        // An empty path lists the roots, and the host's incoming folder is one of them.
        var roots = await _viewer.ListAsync("", default);
        Assert.Contains(roots.Entries, e => e.IsDir && e.Name == HostIncoming);

        MakeFile("b.txt", 3);
        Directory.CreateDirectory(Path.Combine(_root, "src", "alt"));
        var folder = await _viewer.ListAsync(Path.Combine(_root, "src"), default);
        Assert.Equal(_root, folder.Parent);
        // The folder "alt" comes before "b.txt", and a folder reports size 0.
        Assert.Equal([("alt", true, 0L), ("b.txt", false, 3L)], folder.Entries.Select(e => (e.Name, e.IsDir, e.Size)));
    }

    [Fact]
    public async Task A_requested_file_downloads_into_the_asked_folder_and_a_missing_one_fails()
    {
        var remote = MakeFile("kayit.log", 1000);
        var target = Path.Combine(_root, "indirilen");
        var received = new TaskCompletionSource<string>();
        _viewer.FileReceived += (_, path) => received.TrySetResult(path);

        await _viewer.RequestFileAsync(remote, target, default);

        var local = await received.Within();
        Assert.Equal(Path.Combine(target, "kayit.log"), local);
        Assert.Equal(File.ReadAllBytes(remote), File.ReadAllBytes(local));

        var failed = new TaskCompletionSource<TransferInfo>();
        // A missing remote file does not throw from RequestFileAsync. It is reported through
        // Changed with the state "Hata".
        _viewer.Changed += info => { if (info.State == "Hata") failed.TrySetResult(info); };
        await _viewer.RequestFileAsync(Path.Combine(_root, "yok.txt"), target, default);
        Assert.StartsWith("Dosya bulunamadı", (await failed.Within()).Detail);
    }

    [Fact]
    public async Task A_paste_batch_hands_the_files_to_the_host_and_text_is_pasted_as_text()
    {
        var files = new TaskCompletionSource<List<string>>();
        var text = new TaskCompletionSource<string>();
        _host.PasteFilesRequested += list => files.TrySetResult(list);
        _host.PasteTextRequested += t => text.TrySetResult(t);
        var source = MakeFile("fatura.pdf", 500);

        await _viewer.PasteFilesAsync([source], default);
        var pasted = Assert.Single(await files.Within());
        Assert.Equal("fatura.pdf", Path.GetFileName(pasted));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(pasted));
        Directory.Delete(Path.GetDirectoryName(pasted)!, recursive: true);

        await _viewer.PasteTextAsync("Merhaba dünya", default);
        Assert.Equal("Merhaba dünya", await text.Within());
    }
}
