using Shared;

namespace Viewer;

/// <summary>Alarm listesinde gösterilen tek bir kayıt.</summary>
public sealed class AlarmItem
{
    public required AlarmStatus Status { get; init; }

    public bool Acknowledged { get; set; }

    public DateTime? ClearedUtc { get; set; }

    public string Key => Status.HostId + ":" + Status.RegionId;

    public string HostName => Status.HostName;

    public string RegionName => Status.RegionName;

    public bool IsAlarm => Status.State == "alarm";

    public string StateText => Status.State switch
    {
        "alarm" => ClearedUtc.HasValue ? "ARIZA (DÜZELDİ)" : "ARIZA",
        "unknown" => "İZLENEMİYOR",
        "offline" => "BAĞLANTI YOK",
        _ => Status.State,
    };

    public string Detail
    {
        get
        {
            string text;
            switch (Status.State)
            {
                case "alarm":
                    if (ClearedUtc is { } cleared)
                    {
                        text = $"{Status.SinceUtc.ToLocalTime():HH:mm:ss}'de başladı, {cleared.ToLocalTime():HH:mm:ss}'de düzeldi — onay bekliyor";
                    }
                    else
                    {
                        text = $"{Status.SinceUtc.ToLocalTime():HH:mm:ss}'den beri kırmızı";
                    }
                    break;
                case "unknown":
                    text = "Lamba ekranda görünmüyor (başka sayfa açık ya da ekran kilitli olabilir)";
                    break;
                case "offline":
                    text = Status.HostId.Length != 0
                        ? "Santral bilgisayarı sunucuya bağlı değil"
                        : "İnternet bağlantısını kontrol edin; yeniden bağlanılmaya çalışılıyor";
                    break;
                default:
                    text = "";
                    break;
            }

            return text + (Acknowledged ? "  •  görüldü" : "");
        }
    }
}
