/*
 * Transfers files in both directions and browses the other side's folders, all over one
 * MessageConnection. Handle is the single entry point for received messages: it routes each frame
 * to a handler and returns false for types it does not own. Shared concurrent maps, keyed by a
 * uint id, link each frame to its transfer: receive state, the sender's pending result, the folder
 * a requested download should land in, pending listings and cancellation sources. A PasteBegin on
 * the host opens a temporary folder that catches every FileStart until PasteCommit hands the saved
 * files to PasteFilesRequested. Capabilities are exchanged first so each side knows what the other
 * supports.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Shared;

/// <summary>
/// Protokolün üzerindeki dosya transferi ve dizin gezme. Akış:
///   FileStart(id,boyut,ad) → FileChunk… → FileEnd(SHA-256) → FileAck
/// Her iki uçta da aynı nesne çalışır. Onay bölümler hâlinde geri verilir.
/// DirRequest(id,yol) → DirListing(id,liste) — karşı tarafı gezmek için.
/// </summary>
public sealed class FileTransferEndpoint
{
    /// <summary>
    /// Serves as the read buffer, the FileStream buffer size and the payload limit, so a FileChunk
    /// body is at most 4 + 131072 bytes.
    /// </summary>
    public const int ChunkSize = 128 * 1024;
    /// <summary>
    /// The receiver sends a Progress ack once at least 1 MiB has arrived since the last one; with
    /// full 128 KiB chunks that is every 8th chunk.
    /// </summary>
    private const long AckEveryBytes = 1024 * 1024;

    private readonly MessageConnection _connection;
    private readonly bool _isHost;
    /// <summary>
    /// Called again on each FileStart that has neither a requested folder nor a paste folder, and
    /// on each root listing, so the target folder can change between transfers.
    /// </summary>
    private readonly Func<string> _incomingFolder;
    private readonly Action<string>? _log;
    /// <summary>
    /// A non-null value means a paste batch is open; OnStart then routes incoming files here and
    /// marks them for the batch.
    /// </summary>
    private string? _pasteFolder;

    private readonly ConcurrentDictionary<uint, Incoming> _incoming = new();
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<(bool ok, string text)>> _outgoingWaits = new();
    private readonly ConcurrentDictionary<uint, string> _requestedFolders = new();
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<RemoteListing>> _listings = new();
    private readonly ConcurrentDictionary<uint, CancellationTokenSource> _sending = new();
    /// <summary>
    /// Every access locks the list itself, because OnEnd adds to it while PasteBegin and
    /// PasteCommit clear it.
    /// </summary>
    private readonly List<string> _pasteFiles = new();
    private int _nextId;

    public FileTransferEndpoint(MessageConnection connection, bool isHost,
        Func<string> incomingFolder, Action<string>? log = null)
    {
        _connection = connection;
        _isHost = isHost;
        _incomingFolder = incomingFolder;
        _log = log;
        // Host ids start from 0 and client ids from 1; NewId adds 2, so host ids are even and
        // client ids odd, and ids created by the two sides never collide in the shared maps.
        _nextId = isHost ? 0 : 1;
    }

    public bool PeerSupportsFiles { get; private set; }
    public bool PeerSupportsPaste { get; private set; }

    /// <summary>Yapıştırma paketi tamamlanınca; liste kopyalanacak dosyalar.</summary>
    public event Action<List<string>>? PasteFilesRequested;
    /// <summary>İstemcinin pano metni; host klavye simülasyonuyla yapıştırır.</summary>
    public event Action<string>? PasteTextRequested;

    public event Action<TransferInfo>? Changed;
    public event Action? PeerCapabilitiesReceived;
    /// <summary>Karşıdan kaydedildi: (ad, uygulamaya verilebilir tam yol).</summary>
    public event Action<string, string>? FileReceived;

    private uint NewId() => (uint)Interlocked.Add(ref _nextId, 2);

    // ───────────────── capabilities ─────────────────

    public Task AnnounceAsync(CancellationToken ct) =>
        _connection.SendAsync(MessageType.Capabilities, U32(FileCapabilities.All), ct);

    /// <summary>
    /// Dosyaları PANO GİBİ yapıştırır: sırayla dosyaları karşıya gönderir, sonunda
    /// host alınan dosyaları tek paket olarak yapıştırır.
    /// </summary>
    public async Task<List<TransferInfo>> PasteFilesAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        // On the host, the batch id becomes the name of the temporary subfolder that holds the
        // pasted files.
        var batch = NewId();
        await _connection.SendAsync(MessageType.PasteBegin, U32(batch), ct);
        var results = new List<TransferInfo>();
        // Sending is sequential: each call waits for the final ack, or its timeout, before the
        // next file begins, so PasteCommit goes out only after every file has finished or failed.
        foreach (var f in paths)
            results.Add(await SendFileAsync(f, ct));
        await _connection.SendAsync(MessageType.PasteCommit, U32(batch), ct);
        return results;
    }

    /// <summary>İstemcinin panosundaki METNİ host'a yollar; host klavyeyle yapıştırır.</summary>
    public Task PasteTextAsync(string text, CancellationToken ct) =>
        _connection.SendAsync(MessageType.ClipboardText, Encoding.UTF8.GetBytes(text), ct);

    // ───────────────── gönderme ─────────────────

    public async Task<TransferInfo> SendFileAsync(string path, CancellationToken ct, uint? id = null)
    {
        var file = new FileInfo(path);
        var info = new TransferInfo
        {
            Id = id ?? NewId(), Name = file.Name, Outgoing = true,
            Size = file.Exists ? file.Length : 0, State = "Gönderiliyor",
        };
        // RunContinuationsAsynchronously keeps OnAck's TrySetResult, which runs on the receive
        // path, from continuing this method inline.
        var wait = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before FileStart is sent, so an Error ack that arrives early, for example
        // when OnStart cannot create the file, is still caught.
        _outgoingWaits[info.Id] = wait;
        // A linked source lets Cancel(id) or a received FileCancel stop only this transfer,
        // without cancelling the caller's token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            _sending[info.Id] = cts;
            Changed?.Invoke(info);

            // Başka bir uygulama dosyayı açık tutarken de okunabilsin:
            // FileShare.Read | Write | Delete (ve async).
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, ChunkSize, useAsync: true);
            // The length of the open stream replaces the FileInfo length, because that is the size
            // announced to the receiver.
            info.Size = fs.Length;

            var name = Encoding.UTF8.GetBytes(file.Name);
            // FileStart layout: bytes 0–3 hold the id, 4–11 the Int64 length, and the UTF-8 name
            // follows; the name "a.txt" gives a 17-byte body.
            var start = new byte[12 + name.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(start, info.Id);
            BinaryPrimitives.WriteInt64LittleEndian(start.AsSpan(4), fs.Length);
            name.CopyTo(start, 12);
            await _connection.SendAsync(MessageType.FileStart, start, cts.Token);

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var chunk = new byte[ChunkSize];
            int n;
            while ((n = await fs.ReadAsync(chunk, cts.Token)) > 0)
            {
                // Karşı taraf hata ile döndüyse (ör. disk yazılamadı) göndermeyi bırak.
                if (wait.Task.IsCompleted) break;
                sha.AppendData(chunk, 0, n);
                // A new body is allocated for each chunk (id, then n bytes); the last chunk may be
                // shorter than ChunkSize.
                var body = new byte[4 + n];
                BinaryPrimitives.WriteUInt32LittleEndian(body, info.Id);
                Buffer.BlockCopy(chunk, 0, body, 4, n);
                await _connection.SendAsync(MessageType.FileChunk, body, cts.Token);
                info.Done += n;
            }

            // If the receiver has already replied, usually with an error, FileEnd is skipped
            // because its state is gone.
            if (!wait.Task.IsCompleted)
            {
                // FileEnd is 36 bytes: 4 bytes of id and the 32-byte SHA-256 digest of every byte
                // that was sent.
                var end = new byte[36];
                BinaryPrimitives.WriteUInt32LittleEndian(end, info.Id);
                sha.GetHashAndReset().CopyTo(end, 4);
                await _connection.SendAsync(MessageType.FileEnd, end, cts.Token);
            }

            // Completes only on a Done or Error ack, since Progress acks are ignored; after 5
            // minutes a TimeoutException lands in the general catch and the state becomes "Hata".
            var (ok, text) = await wait.Task.WaitAsync(TimeSpan.FromMinutes(5), cts.Token);
            info.State = ok ? "Tamamlandı" : "Hata";
            info.Detail = text;
            if (ok) info.Done = info.Size;
            _log?.Invoke(ok
                ? $"Dosya gönderildi: {file.Name} ({info.Size:N0} bayt) → {text}"
                : $"Dosya gönderilemedi: {file.Name}: {text}");
        }
        catch (OperationCanceledException)
        {
            // The linked token is already cancelled, so FileCancel goes out with
            // CancellationToken.None, and a failed send is ignored.
            info.State = "İptal";
            try { await _connection.SendAsync(MessageType.FileCancel, U32(info.Id), CancellationToken.None); }
            catch (Exception) { }
        }
        catch (Exception ex)
        {
            info.State = "Hata";
            info.Detail = ex.Message;
            try { await _connection.SendAsync(MessageType.FileCancel, U32(info.Id), CancellationToken.None); }
            catch (Exception) { }
        }
        finally
        {
            // Once these entries are removed, a late ack for this id falls through to OnAck's else
            // branch.
            _outgoingWaits.TryRemove(info.Id, out _);
            _sending.TryRemove(info.Id, out _);
            Changed?.Invoke(info);
        }
        return info;
    }

    /// <summary>
    /// Handles both directions: an outgoing send is stopped through its token and the catch in
    /// SendFileAsync notifies the peer; an incoming transfer is aborted, its .part file deleted and
    /// the peer told here.
    /// </summary>
    public void Cancel(uint id)
    {
        if (_sending.TryGetValue(id, out var cts))
            cts.Cancel();
        if (_incoming.TryRemove(id, out var inc))
        {
            inc.Abort("İptal edildi");
            Changed?.Invoke(inc.Info);
            _ = _connection.SendAsync(MessageType.FileCancel, U32(id), CancellationToken.None);
        }
    }

    /// <summary>Karşıdaki yolu bu PC'deki klasöre indirir.</summary>
    public async Task RequestFileAsync(string remotePath, string localFolder, CancellationToken ct)
    {
        var id = NewId();
        // The peer answers with SendFileAsync under this same id, so OnStart finds this folder
        // through _requestedFolders.
        _requestedFolders[id] = localFolder;
        var path = Encoding.UTF8.GetBytes(remotePath);
        var body = new byte[4 + path.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(body, id);
        path.CopyTo(body, 4);
        // Only a status entry is raised; no wait is registered, so an Error ack for this id is
        // reported by OnAck's else branch.
        Changed?.Invoke(new TransferInfo { Id = id, Name = Path.GetFileName(remotePath), Outgoing = false,
            State = "İsteniyor" });
        await _connection.SendAsync(MessageType.FileRequest, body, ct);
    }

    /// <summary>Karşıdaki bir klasörün içeriğini ister ("" = erişilebilir kökler).</summary>
    public async Task<RemoteListing> ListAsync(string remotePath, CancellationToken ct)
    {
        var id = NewId();
        var tcs = new TaskCompletionSource<RemoteListing>(TaskCreationOptions.RunContinuationsAsynchronously);
        _listings[id] = tcs;
        var path = Encoding.UTF8.GetBytes(remotePath);
        var body = new byte[4 + path.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(body, id);
        path.CopyTo(body, 4);
        try
        {
            await _connection.SendAsync(MessageType.DirRequest, body, ct);
            // Throws TimeoutException after 20 seconds without a DirListing; the finally removes
            // the entry in every case.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
        }
        finally { _listings.TryRemove(id, out _); }
    }

    // ───────────────── gelen kuyruk ─────────────────

    private sealed class Incoming
    {
        public TransferInfo Info = null!;
        /// <summary>
        /// Data is written to PartPath (FinalPath + ".part") and renamed to FinalPath only after
        /// OnEnd verifies it.
        /// </summary>
        public string PartPath = "", FinalPath = "";
        public FileStream Stream = null!;
        public IncrementalHash Sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        /// <summary>
        /// Byte count at the last Progress ack, used to measure the 1 MiB interval.
        /// </summary>
        public long LastAck;
        public bool ForPaste;

        /// <summary>
        /// Does not remove the entry from _incoming; every caller calls TryRemove first, so later
        /// frames for the id are dropped.
        /// </summary>
        public void Abort(string reason)
        {
            Info.State = "Hata";
            Info.Detail = reason;
            try { Stream.Dispose(); } catch (Exception) { }
            try { File.Delete(PartPath); } catch (Exception) { }
            Sha.Dispose();
        }
    }

    /// <summary>
    /// Each case ignores a body that is too short for its fixed header but still returns true, so
    /// the frame counts as handled.
    /// </summary>
    public bool Handle(MessageType type, byte[] body)
    {
        switch (type)
        {
            case MessageType.Capabilities:
                {
                    // Read before the flags are updated, so the host replies only while it has not
                    // yet seen file support; the client never replies, so announcements do not
                    // bounce back and forth.
                    var firstTime = !PeerSupportsFiles;
                    // A body shorter than 4 bytes is treated as no capabilities.
                    var caps = body.Length >= 4 ? BinaryPrimitives.ReadUInt32LittleEndian(body) : 0;
                    PeerSupportsFiles = (caps & FileCapabilities.FileTransfer) != 0;
                    PeerSupportsPaste = (caps & FileCapabilities.ClipboardPaste) != 0;
                    if (_isHost && firstTime)
                        _ = SafeSend(MessageType.Capabilities, U32(FileCapabilities.All));
                    if (PeerSupportsFiles) PeerCapabilitiesReceived?.Invoke();
                    return true;
                }

            case MessageType.FileStart: OnStart(body); return true;
            case MessageType.FileChunk: OnChunk(body); return true;
            case MessageType.FileEnd: OnEnd(body); return true;
            case MessageType.FileAck: OnAck(body); return true;
            case MessageType.FileCancel:
                if (body.Length >= 4)
                {
                    var id = BinaryPrimitives.ReadUInt32LittleEndian(body);
                    if (_sending.TryGetValue(id, out var cts)) cts.Cancel();
                    if (_incoming.TryRemove(id, out var inc)) { inc.Abort("Karşı taraf iptal etti"); Changed?.Invoke(inc.Info); }
                }
                return true;
            case MessageType.FileRequest:
                // File and directory requests are served only on the host; a client ignores them.
                if (_isHost && body.Length >= 4)
                    OnFileRequest(BinaryPrimitives.ReadUInt32LittleEndian(body),
                        Encoding.UTF8.GetString(body, 4, body.Length - 4));
                return true;
            case MessageType.DirRequest:
                if (_isHost && body.Length >= 4)
                    OnDirRequest(BinaryPrimitives.ReadUInt32LittleEndian(body),
                        Encoding.UTF8.GetString(body, 4, body.Length - 4));
                return true;
            case MessageType.PasteBegin:
                if (_isHost && body.Length >= 4)
                {
                    var baseDir = Path.Combine(Path.GetTempPath(), "GarveVan-Pano");
                    // Subfolders under the temporary base that were created more than a day ago
                    // are removed first, and the new folder is named after the batch id in
                    // decimal.
                    CleanOldPasteFolders(baseDir);
                    _pasteFolder = Path.Combine(baseDir,
                        BinaryPrimitives.ReadUInt32LittleEndian(body).ToString());
                    lock (_pasteFiles) _pasteFiles.Clear();
                }
                return true;
            case MessageType.PasteCommit:
                if (_isHost)
                {
                    List<string> files;
                    // The list is copied and cleared under the lock, so files saved after this
                    // point cannot join this batch.
                    lock (_pasteFiles) { files = _pasteFiles.ToList(); _pasteFiles.Clear(); }
                    _pasteFolder = null;
                    if (files.Count > 0)
                    {
                        _log?.Invoke("Pano ile yapıştırılıyor: " +
                            string.Join(", ", files.Select(Path.GetFileName)));
                        PasteFilesRequested?.Invoke(files);
                    }
                }
                return true;
            case MessageType.ClipboardText:
                if (_isHost)
                    PasteTextRequested?.Invoke(Encoding.UTF8.GetString(body));
                return true;
            case MessageType.DirListing:
                if (body.Length >= 4)
                {
                    var id = BinaryPrimitives.ReadUInt32LittleEndian(body);
                    // TryRemove makes a duplicate DirListing a no-op; invalid JSON completes
                    // ListAsync with the exception.
                    if (_listings.TryRemove(id, out var tcs))
                        try
                        {
                            tcs.TrySetResult(JsonSerializer.Deserialize<RemoteListing>(
                                Encoding.UTF8.GetString(body, 4, body.Length - 4))!);
                        }
                        catch (Exception ex) { tcs.TrySetException(ex); }
                }
                return true;
        }
        return false;
    }

    private void OnStart(byte[] body)
    {
        // The header needs 12 bytes; an empty name still becomes a usable file name through
        // SafeName.
        if (body.Length < 12) return;
        var id = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var size = BinaryPrimitives.ReadInt64LittleEndian(body.AsSpan(4));
        var name = SafeName(Encoding.UTF8.GetString(body, 12, body.Length - 12));
        var info = new TransferInfo { Id = id, Name = name, Outgoing = false, Size = size, State = "Alınıyor" };
        try
        {
            var forPaste = _pasteFolder != null;
            string folder;
            // Priority order: the folder of a requested download, then the open paste folder, then
            // the incoming folder.
            if (_requestedFolders.TryRemove(id, out var asked))
                folder = asked;
            else folder = _pasteFolder ?? _incomingFolder();
            Directory.CreateDirectory(folder);
            // UniquePath also avoids names whose .part file exists, and this method creates the
            // .part at once, so two same-named transfers in flight get different paths.
            var finalPath = UniquePath(Path.Combine(folder, name));
            var partPath = finalPath + ".part";
            var inc = new Incoming
            {
                Info = info, PartPath = partPath, FinalPath = finalPath, ForPaste = forPaste,
                Stream = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, useAsync: false),
            };
            _incoming[id] = inc;
            Changed?.Invoke(info);
        }
        catch (Exception ex)
        {
            info.State = "Hata";
            info.Detail = ex.Message;
            Changed?.Invoke(info);
            // No Incoming is registered, so OnChunk and OnEnd drop later frames for this id.
            _ = SendAck(id, FileAckStatus.Error, 0, "Kaydedilemedi: " + ex.Message);
        }
    }

    private void OnChunk(byte[] body)
    {
        if (body.Length < 4) return;
        var id = BinaryPrimitives.ReadUInt32LittleEndian(body);
        // Frames for unknown ids are dropped: never started, cancelled or already failed.
        if (!_incoming.TryGetValue(id, out var inc)) return;
        try
        {
            inc.Stream.Write(body, 4, body.Length - 4);
            inc.Sha.AppendData(body, 4, body.Length - 4);
            inc.Info.Done += body.Length - 4;
            // Example: after 8 chunks of 128 KiB, Done − LastAck = 1048576 ≥ AckEveryBytes, so an
            // ack is sent and LastAck becomes 1048576.
            if (inc.Info.Done - inc.LastAck >= AckEveryBytes)
            {
                inc.LastAck = inc.Info.Done;
                Changed?.Invoke(inc.Info);
                _ = SendAck(id, FileAckStatus.Progress, inc.Info.Done, "");
            }
        }
        catch (Exception ex)
        {
            // Removed before Abort so that later chunks and FileEnd are ignored; the Error ack
            // makes the sender's loop stop.
            _incoming.TryRemove(id, out _);
            inc.Abort("Yazılamadı: " + ex.Message);
            Changed?.Invoke(inc.Info);
            _ = SendAck(id, FileAckStatus.Error, inc.Info.Done, inc.Info.Detail);
        }
    }

    private void OnEnd(byte[] body)
    {
        if (body.Length < 36) return;
        var id = BinaryPrimitives.ReadUInt32LittleEndian(body);
        // TryRemove makes a repeated FileEnd a no-op.
        if (!_incoming.TryRemove(id, out var inc)) return;
        try
        {
            inc.Stream.Dispose();
            var sha = inc.Sha.GetHashAndReset();
            inc.Sha.Dispose();
            // Both the digest and the received byte count must match what the sender declared.
            if (!sha.AsSpan().SequenceEqual(body.AsSpan(4, 32)) || inc.Info.Done != inc.Info.Size)
            {
                try { File.Delete(inc.PartPath); } catch (Exception) { }
                inc.Info.State = "Hata";
                inc.Info.Detail = "Dosya bozuk geldi (doğrulama tutmadı)";
                _ = SendAck(id, FileAckStatus.Error, inc.Info.Done, inc.Info.Detail);
            }
            else
            {
                // File.Move does not overwrite, so if something now occupies FinalPath it throws
                // and the catch reports an error.
                File.Move(inc.PartPath, inc.FinalPath);
                inc.Info.State = "Tamamlandı";
                inc.Info.Detail = inc.FinalPath;
                _log?.Invoke($"Dosya alındı: {inc.FinalPath} ({inc.Info.Size:N0} bayt)");
                // Paste files wait for PasteCommit instead of raising FileReceived.
                if (inc.ForPaste) lock (_pasteFiles) _pasteFiles.Add(inc.FinalPath);
                else FileReceived?.Invoke(inc.Info.Name, inc.FinalPath);
                // The Done ack carries the saved path, which the sender's log shows as the
                // destination.
                _ = SendAck(id, FileAckStatus.Done, inc.Info.Done, inc.FinalPath);
            }
        }
        catch (Exception ex)
        {
            inc.Info.State = "Hata";
            inc.Info.Detail = ex.Message;
            _ = SendAck(id, FileAckStatus.Error, inc.Info.Done, ex.Message);
        }
        Changed?.Invoke(inc.Info);
    }

    private void OnAck(byte[] body)
    {
        // Ack layout: 4 bytes of id, 1 status byte, an 8-byte count (not read here), and UTF-8
        // text from offset 13.
        if (body.Length < 13) return;
        var id = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var status = (FileAckStatus)body[4];
        var text = Encoding.UTF8.GetString(body, 13, body.Length - 13);
        if (status == FileAckStatus.Progress) return;   // ara ilerleme onayı beklemeyi bitirmez
        // Without a waiting send (for example, the host found no file for a RequestFileAsync), an
        // Error is shown as a standalone entry.
        if (_outgoingWaits.TryGetValue(id, out var tcs))
            tcs.TrySetResult((status == FileAckStatus.Done, text));
        else if (status == FileAckStatus.Error)
            Changed?.Invoke(new TransferInfo { Id = id, Name = "", Outgoing = false, State = "Hata", Detail = text });
    }

    private void OnFileRequest(uint id, string path)
    {
        // Runs off the receive path so that Handle returns at once.
        _ = Task.Run(async () =>
        {
            if (!File.Exists(path))
            {
                await SendAck(id, FileAckStatus.Error, 0, "Dosya bulunamadı: " + path);
                return;
            }
            _log?.Invoke("Dosya isteniyor: " + path);
            // Reusing the requester's id lets its OnStart pick the requested folder; with
            // CancellationToken.None, only Cancel or FileCancel can stop the send.
            await SendFileAsync(path, CancellationToken.None, id);
        });
    }

    private void OnDirRequest(uint id, string path)
    {
        _ = Task.Run(async () =>
        {
            RemoteListing listing;
            // Failures still produce a listing that carries the error text and no entries, so the
            // requester's ListAsync completes.
            try { listing = BuildListing(path); }
            catch (Exception ex)
            {
                listing = new RemoteListing(path, SafeParent(path), ex.Message, new List<RemoteEntry>());
            }
            var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(listing));
            var body = new byte[4 + json.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(body, id);
            json.CopyTo(body, 4);
            await SafeSend(MessageType.DirListing, body);
        });
    }

    /// <summary>Klasörün içeriğini listeler; boş yol için erişilebilir kökleri verir.</summary>
    public RemoteListing BuildListing(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            // Kökler: masaüstü, belgeler, indirilenler, gelen dosyalar klasörü ve hazır sürücüler.
            var roots = new List<RemoteEntry>();
            void Add(string p) { if (Directory.Exists(p)) roots.Add(new RemoteEntry(p, true, 0,
                Directory.GetLastWriteTime(p))); }
            Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            Add(_incomingFolder());
            // Only ready drives are added, with DateTime.MinValue as their time.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
                roots.Add(new RemoteEntry(d.RootDirectory.FullName, true, 0, DateTime.MinValue));
            return new RemoteListing("", null, null, roots);
        }
        var dir = new DirectoryInfo(path);
        var entries = new List<RemoteEntry>();
        // Hidden and system entries are skipped; folders come first and then files, each group
        // sorted by name with the default string comparer.
        foreach (var d in dir.EnumerateDirectories().Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0).OrderBy(d => d.Name))
            entries.Add(new RemoteEntry(d.Name, true, 0, d.LastWriteTime));
        foreach (var f in dir.EnumerateFiles().Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0).OrderBy(f => f.Name))
            entries.Add(new RemoteEntry(f.Name, false, f.Length, f.LastWriteTime));
        return new RemoteListing(dir.FullName, SafeParent(dir.FullName), null, entries);
    }

    // ───────────────── yardımcılar ─────────────────

    private static string? SafeParent(string path)
    {
        // Returns null for an empty path, and "" when there is no parent (a drive root such as
        // "C:\") or on error; ListAsync("") then shows the roots.
        try { return string.IsNullOrEmpty(path) ? null : Directory.GetParent(path)?.FullName ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Every failure is ignored, so cleanup never blocks a paste.
    /// </summary>
    private static void CleanOldPasteFolders(string baseDir)
    {
        try
        {
            if (!Directory.Exists(baseDir)) return;
            foreach (var d in new DirectoryInfo(baseDir).GetDirectories())
                if (d.CreationTimeUtc < DateTime.UtcNow.AddDays(-1))
                    try { d.Delete(recursive: true); } catch (Exception) { }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Same layout that OnAck reads; a Progress ack at 1 MiB writes 1048576 at offset 5.
    /// </summary>
    private Task SendAck(uint id, FileAckStatus status, long bytes, string text)
    {
        var t = Encoding.UTF8.GetBytes(text);
        var body = new byte[13 + t.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(body, id);
        body[4] = (byte)status;
        BinaryPrimitives.WriteInt64LittleEndian(body.AsSpan(5), bytes);
        t.CopyTo(body, 13);
        return SafeSend(MessageType.FileAck, body);
    }

    /// <summary>
    /// Swallows send errors so that fire-and-forget callers never leave a faulted task unobserved.
    /// </summary>
    private async Task SafeSend(MessageType type, byte[] body)
    {
        try { await _connection.SendAsync(type, body, CancellationToken.None); }
        catch (Exception) { }
    }

    private static byte[] U32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        return b;
    }

    public static string SafeName(string name)
    {
        // Turns '/' into '\' so that GetFileName keeps only the last part on Windows:
        // "x/../a.txt." ends up as "a.txt", and an empty result becomes "dosya".
        name = Path.GetFileName(name.Replace('/', '\\'));   // yol kaçışını kes
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().TrimEnd('.');
        return name.Length == 0 ? "dosya" : name;
    }

    public static string UniquePath(string path)
    {
        // If "a.txt" or "a.txt.part" exists, the loop tries "a (2).txt", then "a (3).txt", and so
        // on until both names are free.
        if (!File.Exists(path) && !File.Exists(path + ".part")) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !File.Exists(candidate + ".part"))
                return candidate;
        }
    }
}
