/*
 * Wraps one received AlarmStatus with viewer-side state: whether the user acknowledged it and when
 * it cleared. Key, StateText and Detail are derived from the status plus that state.
 */
using Shared;

namespace Viewer;

/// <summary>Alarm listesinde gösterilen tek bir kayıt.</summary>
public sealed class AlarmItem
{
    public required AlarmStatus Status { get; init; }

    public bool Acknowledged { get; set; }

    /// <summary>
    /// Non-null marks an alarm that cleared but still awaits acknowledgment, which switches
    /// StateText and Detail to the cleared wording.
    /// </summary>
    public DateTime? ClearedUtc { get; set; }

    /// <summary>
    /// HostId "h1" and RegionId "r2" give "h1:r2"; this matches the key AlarmCenter.Apply builds
    /// for the same status.
    /// </summary>
    public string Key => Status.HostId + ":" + Status.RegionId;

    public string HostName => Status.HostName;

    public string RegionName => Status.RegionName;

    /// <summary>
    /// True only for the Alarm state; Offline and Unknown entries never count as alarms.
    /// </summary>
    public bool IsAlarm => Status.State == AlarmStates.Alarm;

    public string StateText => Status.State switch
    {
        AlarmStates.Alarm => ClearedUtc.HasValue ? "ARIZA (DÜZELDİ)" : "ARIZA",
        AlarmStates.Unknown => "İZLENEMİYOR",
        AlarmStates.Offline => "BAĞLANTI YOK",
        _ => Status.State,
    };

    public string Detail
    {
        get
        {
            string text;
            switch (Status.State)
            {
                case AlarmStates.Alarm:
                    if (ClearedUtc is { } cleared)
                    {
                        text = $"{Status.SinceUtc.ToLocalTime():HH:mm:ss}'de başladı, {cleared.ToLocalTime():HH:mm:ss}'de düzeldi — onay bekliyor";
                    }
                    else
                    {
                        text = $"{Status.SinceUtc.ToLocalTime():HH:mm:ss}'den beri kırmızı";
                    }
                    break;
                case AlarmStates.Unknown:
                    text = "Lamba ekranda görünmüyor (başka sayfa açık ya da ekran kilitli olabilir)";
                    break;
                case AlarmStates.Offline:
                    // An empty HostId marks the server-connection entry, so the text points to the
                    // internet link instead of a host.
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
