using System.Buffers.Binary;

namespace Shared;

/// <summary>
/// KVM tel protokolü mesaj tipleri.
/// </summary>
public enum MessageType : byte
{
    /// <summary>Server → viewer: tam JPEG frame gövdesi.</summary>
    ScreenFrame = 1,
    /// <summary>Viewer → server: normalize fare hareketi (x,y ∈ 0..65535 u16 LE).</summary>
    MouseMove = 2,
    /// <summary>Viewer → server: fare butonu (button id 0=Left/1=Right/2=Middle, pressed flag 0/1).</summary>
    MouseButton = 3,
    /// <summary>Viewer → server: wheel delta i16 LE.</summary>
    MouseWheel = 4,
    /// <summary>Viewer → server: klavye VK u16 LE + pressed flag.</summary>
    Key = 5,
    /// <summary>Viewer → server: stream kalite/boyut ayarı (<see cref="Shared.StreamSettings"/>, 6-byte LE gövde).</summary>
    StreamSettings = 6,
    /// <summary>Server → viewer: ekran güncellemesi.</summary>
    ScreenUpdate = 7,
    /// <summary>Server → viewer: monitör listesi.</summary>
    MonitorList = 8,
    /// <summary>Viewer → server: monitör seçimi.</summary>
    SelectMonitor = 9,
    /// <summary>Viewer ↔ server: yeteneklerin bit-OR kümesi (<see cref="FileCapabilities"/>).</summary>
    Capabilities = 10,
    /// <summary>Gönderen → alıcı: dosya transferi başlangıcı.</summary>
    FileStart = 11,
    /// <summary>Gönderen → alıcı: dosya verisi parçası.</summary>
    FileChunk = 12,
    /// <summary>Gönderen → alıcı: tüm baytlar gönderildi.</summary>
    FileEnd = 13,
    /// <summary>Alıcı → gönderen: <see cref="FileAckStatus"/> ile onay.</summary>
    FileAck = 14,
    /// <summary>Herhangi bir taraf → diğer: aktif aktarımı iptal et.</summary>
    FileCancel = 15,
    /// <summary>Viewer → server: uzak dosya isteği.</summary>
    FileRequest = 16,
    /// <summary>Viewer → server: uzak klasör listeleme isteği.</summary>
    DirRequest = 17,
    /// <summary>Server → viewer: uzak klasör listesi.</summary>
    DirListing = 18,
    /// <summary>Pano yapıştırma başlangıcı.</summary>
    PasteBegin = 19,
    /// <summary>Pano yapıştırma onayı.</summary>
    PasteCommit = 20,
    /// <summary>Pano metni.</summary>
    ClipboardText = 21,
}

/// <summary>
/// <see cref="MessageType.FileAck"/> durum değerleri.
/// </summary>
public enum FileAckStatus : byte
{
    /// <summary>
    /// These byte values are sent inside FileAck bodies, so changing a number breaks agreement with
    /// any peer that uses the old numbering.
    /// </summary>
    Progress = 0,
    Done = 1,
    /// <summary>
    /// A raw byte cast to FileAckStatus is not checked, so values other than 0, 1 and 2 can reach a
    /// switch on this enum.
    /// </summary>
    Error = 2,
}
