namespace Shared;

/// <summary>
/// <see cref="MessageType.Capabilities"/> mesajında taşınan, bit-OR'lanmış yetenek bayrakları.
/// </summary>
public static class FileCapabilities
{
    /// <summary>
    /// Dosya transferi — <see cref="MessageType.FileStart"/>..<see cref="MessageType.DirListing"/> ailesi.
    /// </summary>
    public const uint FileTransfer = 1u << 0;

    /// <summary>
    /// Pano yapıştırma — <see cref="MessageType.PasteBegin"/> / <see cref="MessageType.PasteCommit"/> ve
    /// <see cref="MessageType.ClipboardText"/>.
    /// </summary>
    public const uint ClipboardPaste = 1u << 1;

    /// <summary>Tüm yetenekler.</summary>
    public const uint All = FileTransfer | ClipboardPaste;
}
