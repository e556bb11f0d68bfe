using System.Windows;
using System.Windows.Threading;
using Shared;

namespace Viewer;

/// <summary>
/// Tüm apartmanlardan gelen alarmların tek merkezi. Her bağlantıda o an aktif olan
/// alarmlar sunucudan istenir, sonrasında canlı bildirimler dinlenir.
/// </summary>
public static class AlarmCenter
{
    /// <summary>
    /// Keyed by "HostId:RegionId", so each host region has at most one entry. The server-connection
    /// entry uses ServerKey instead. Live events reach this dictionary only through the dispatcher
    /// in OnAlarmReceived.
    /// </summary>
    private static readonly Dictionary<string, AlarmItem> _items = new();
    private static ServerClient? _client;
    private static AlarmWindow? _window;

    /// <summary>Sunucu bağlantısının durum anahtarı (apartman alarmlarıyla aynı listede gösterilir).</summary>
    private const string ServerKey = "server:connection";

    /// <summary>
    /// Set by the main window to open a session to the given host id. It is cleared when that
    /// window closes, which makes the alarm window's Connect button do nothing.
    /// </summary>
    public static Func<string, Task>? ConnectRequested { get; set; }

    public static ServerClient? Client => _client;

    /// <summary>Alarm durumu değiştiğinde tetiklenir.</summary>
    public static event Action? Changed;

    /// <summary>Kırmızı olanlar önce, sonra santral ve bölge adına göre.</summary>
    public static IReadOnlyList<AlarmItem> Items => _items.Values
        .OrderByDescending(i => i.IsAlarm)
        .ThenBy(i => i.HostName)
        .ThenBy(i => i.RegionName)
        .ToList();

    /// <summary>Belirli apartmanın en öncelikli alarm durumu (yoksa null).</summary>
    public static string? StateFor(string hostId)
    {
        // Alarm entries sort first, so a host with one red region reports Alarm even if another of
        // its regions is Unknown. Returns null when the host has no entry.
        return _items.Values
            .Where(i => i.Status.HostId == hostId)
            .OrderByDescending(i => i.IsAlarm)
            .Select(i => i.Status.State)
            .FirstOrDefault();
    }

    /// <summary>Sunucuya bağlanıldığında çağrılır: o ana kadar aktif olan tüm alarmları alır.</summary>
    public static async Task AttachAsync(ServerClient client)
    {
        // Henüz onaylanmamış alarmlar yeni bağlantıda da listede kalır; düzelmiş sayılıp onay bekler.
        var unacknowledged = _items.Values.Where(i => i.IsAlarm && !i.Acknowledged).ToList();
        // This drops the old client's subscription and every entry. The unacknowledged alarms
        // captured above are put back next, so a reconnect never silently loses them.
        DetachCore(refresh: false);
        foreach (var item in unacknowledged)
        {
            // They are marked cleared because the new server list may not report them again. Apply
            // resets ClearedUtc if the alarm is still active, and an earlier cleared time is kept.
            item.ClearedUtc ??= DateTime.UtcNow;
            _items[item.Key] = item;
        }

        _client = client;
        client.AlarmReceived += OnAlarmReceived;

        try
        {
            // The initial load passes notify false so the items do not refresh one by one. A
            // single Refresh follows below.
            foreach (var status in await client.ListAlarmsAsync())
            {
                Apply(status, notify: false);
            }
        }
        catch (Exception)
        {
            // Liste alınamasa da canlı bildirimler devam eder.
        }

        // The window opens after a reload only if some entry is red.
        Refresh(_items.Values.Any(i => i.IsAlarm));
    }

    /// <summary>Oturum kapanınca alarm dinleme bırakılır; bekleyen alarmlar da silinir.</summary>
    public static void Detach() => DetachCore(refresh: true);

    private static void DetachCore(bool refresh)
    {
        if (_client is not null)
        {
            _client.AlarmReceived -= OnAlarmReceived;
        }

        _client = null;
        _items.Clear();
        if (refresh)
        {
            Refresh(newAlarm: false);
        }
    }

    public static bool HasUnacknowledgedAlarm => _items.Values.Any(i => i.IsAlarm && !i.Acknowledged);

    /// <summary>
    /// Sunucu bağlantısının çevrimiçi/çevrimdışı durumu alarm listesinde de gösterilir
    /// (apartman alarmlarıyla aynı mekanizma kullanılır).
    /// </summary>
    public static void SetServerConnected(bool connected)
    {
        if (connected)
        {
            _items.Remove(ServerKey);
        }
        else
        {
            _items[ServerKey] = new AlarmItem
            {
                Status = new AlarmStatus("", "Şirket sunucusu", "", "Alarm bildirimleri şu an alınamıyor", AlarmStates.Offline, DateTime.UtcNow),
            };
        }

        // A disconnect gives a one-shot notification. Offline is not IsAlarm, so Refresh does not
        // start the continuous siren for it.
        if (!connected)
        {
            Siren.Notify();
        }

        Refresh(newAlarm: !connected);
    }

    public static void Acknowledge(AlarmItem item)
    {
        // Acknowledging twice, or acknowledging a stale row whose entry is already gone, does
        // nothing.
        if (!_items.TryGetValue(item.Key, out var current) || current.Acknowledged)
        {
            return;
        }

        // Düzelmiş alarm onaylanınca listeden düşer.
        current.Acknowledged = true;
        // A still-active alarm stays listed as acknowledged, which silences the siren. It leaves
        // the list once a Normal state arrives.
        if (current.ClearedUtc is not null)
        {
            _items.Remove(current.Key);
        }
        if (_client is { } client && item.Key != ServerKey)
        {
            // This is fire-and-forget: the continuation observes any failure. The server entry has
            // no server-side counterpart, so it is never sent.
            client.AckAlarmAsync(item.Status.HostId, item.Status.RegionId).ContinueWith(_ => { }, TaskScheduler.Default);
        }

        Refresh(newAlarm: false);
    }

    public static void AcknowledgeAll()
    {
        // The snapshot is copied because Acknowledge may remove entries from _items during the
        // loop.
        foreach (var item in _items.Values.Where(i => !i.Acknowledged).ToList())
        {
            Acknowledge(item);
        }
    }

    /// <summary>Alarm penceresini açar/öne getirir.</summary>
    public static void ShowWindow()
    {
        if (_window is null)
        {
            _window = new AlarmWindow();
            // Clearing the field lets the next ShowWindow create a fresh window.
            _window.Closed += (_, _) => _window = null;
        }

        _window.Show();
        _window.Update(Items);
    }

    private static void OnAlarmReceived(AlarmStatus status)
    {
        // This is raised on the client's read thread, while _items and the window belong to the UI
        // thread. If Application.Current is null during shutdown, the event is dropped.
        Application.Current?.Dispatcher.BeginInvoke(() => Apply(status, notify: true));
    }

    private static void Apply(AlarmStatus status, bool notify)
    {
        // Must match the AlarmItem.Key format.
        var key = status.HostId + ":" + status.RegionId;
        _items.TryGetValue(key, out var existing);
        var unacknowledgedAlarm = existing is not null && existing.IsAlarm && !existing.Acknowledged;

        // Any non-alarm state (Normal, Unknown, Offline) only marks an unacknowledged red entry as
        // cleared. The row keeps showing Alarm, with "(DÜZELDİ)" added, until it is acknowledged.
        if (status.State != AlarmStates.Alarm && unacknowledgedAlarm)
        {
            // Onaylanmamış alarm düzeldi: onay beklemek için listede kalır.
            existing!.ClearedUtc ??= DateTime.UtcNow;
            if (notify)
            {
                Refresh(newAlarm: false);
            }

            return;
        }
        if (status.State == AlarmStates.Normal)
        {
            _items.Remove(key);
            if (notify)
            {
                Refresh(newAlarm: false);
            }

            return;
        }
        // The existing record is kept so its original SinceUtc stays, and its cleared mark is
        // undone.
        if (status.State == AlarmStates.Alarm && existing is { IsAlarm: true, Acknowledged: false })
        {
            // Alarm yeniden sürüyor: onaylanmamış mevcut kayıt yeniden etkin sayılır.
            existing.ClearedUtc = null;
            if (notify)
            {
                Refresh(newAlarm: true);
            }

            return;
        }

        // The new record starts unacknowledged. For example, an acknowledged alarm that turns red
        // again is replaced here and rings again.
        _items[key] = new AlarmItem { Status = status };
        if (!notify)
        {
            return;
        }
        if (status.State == AlarmStates.Alarm)
        {
            Refresh(newAlarm: true);
            return;
        }

        // Unknown or Offline entries only get a one-shot notification, since the siren runs only
        // for unacknowledged red entries.
        Siren.Notify();
        Refresh(newAlarm: true);
    }

    private static void Refresh(bool newAlarm)
    {
        if (_items.Values.Any(i => i.IsAlarm && !i.Acknowledged))
        {
            Siren.Start();
        }
        else
        {
            Siren.Stop();
        }

        // An empty list closes the window. Otherwise the window is opened on new alarms, or just
        // updated if it is already open.
        if (_items.Count == 0)
        {
            _window?.Close();
        }
        else if (newAlarm || _window is not null)
        {
            ShowWindow();
        }

        Changed?.Invoke();
    }
}
