namespace Shared;

// Dosya gezginindeki aktarım satırlarının (indirme/yükleme) model tipi.
public sealed class TransferInfo
{
    public uint Id { get; init; }
    public string Name { get; init; } = "";
    public bool Outgoing { get; init; }
    public long Size { get; set; }
    public long Done { get; set; }
    public string State { get; set; } = "Bekliyor";
    public string? Detail { get; set; }

    /// <summary>
    /// Only these three exact strings count as finished; the default and any other text still count
    /// as in progress.
    /// </summary>
    public bool Finished => State is "Tamamlandı" or "Hata" or "İptal";
}
