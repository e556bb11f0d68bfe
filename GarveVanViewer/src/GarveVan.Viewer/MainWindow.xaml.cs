using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Shared;

namespace Viewer;

/// <summary>
/// Ana pencere, üç panel: giriş, bilgisayar listesi ve uzak oturum. Sunucu bağlantısı koparsa
/// aynı bilgilerle birkaç saniyede bir yeniden giriş denenir.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The wait between reconnect attempts is fixed, and attempts continue until the window closes.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    private readonly ViewerConfig _config = ViewerConfig.Load();
    private ServerClient? _client;
    private RemoteSession? _session;
    private SessionController? _controller;
    private AlarmRegion[] _regions = [];
    /// <summary>
    /// Credentials of the last successful login, kept in memory for automatic reconnection even
    /// when "remember" is unchecked.
    /// </summary>
    private (string Host, int Port, string User, string Password) _login;
    /// <summary>
    /// Set only after the user accepts a fingerprint. From then on, every later login and reconnect
    /// in this run requires that certificate.
    /// </summary>
    private string? _pin; // bu çalışma boyunca güvenilen sunucu sertifikası
    /// <summary>
    /// Set first on close. Async paths check it so they can dispose results that arrive late.
    /// </summary>
    private bool _closed;

    public MainWindow()
    {
        InitializeComponent();
        UserBox.Text = _config.LastUsername;
        if (_config.HasSavedLogin)
        {
            PasswordBox.Password = _config.GetSavedPassword() ?? "";
            RememberBox.IsChecked = true;
        }

        // The static AlarmCenter keeps references to this window, and OnClosed removes both.
        AlarmCenter.ConnectRequested = ConnectFromAlarmAsync;
        AlarmCenter.Changed += RefreshHostStates;
        RemoteView.RegionDrawn += OnRegionDrawn;
        RemoteView.DrawCancelled += () => SessionStatus.Text = "Bölge çizimi iptal edildi.";
        Closed += OnClosed;
    }

    private void ShowPanel(FrameworkElement panel)
    {
        foreach (var each in new FrameworkElement[] { LoginPanel, HostsPanel, SessionPanel })
            each.Visibility = each == panel ? Visibility.Visible : Visibility.Collapsed;
    }

    // ───────────────── giriş ─────────────────

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var user = UserBox.Text.Trim();
        var password = PasswordBox.Password;
        if (ServerBox.Text.Trim().Length == 0 || user.Length == 0 || password.Length == 0)
        {
            LoginStatus.Text = "Sunucu adresi, kullanıcı adı ve parola gerekli.";
            return;
        }
        if (!NetUtil.TryParseServer(ServerBox.Text, out var host, out var port))
        {
            LoginStatus.Text = "Sunucu adresi geçersiz: sunucu ya da sunucu:port yazın.";
            return;
        }

        LoginButton.IsEnabled = false;
        LoginStatus.Text = "Bağlanılıyor…";
        ServerClient? client = null;
        try
        {
            client = await LoginAsync(host, port, user, password);
            _config.LastUsername = user;
            // Passing null removes any saved password when "remember" is unchecked.
            _config.SetSavedPassword(RememberBox.IsChecked == true ? password : null);
            _config.Save();
            // Stored only after a successful login, so reconnection reuses only credentials that
            // have worked.
            _login = (host, port, user, password);
            LoginStatus.Text = "";
            ShowPanel(HostsPanel);
            await AttachAsync(client);
        }
        catch (Exception ex)
        {
            // If AttachAsync failed after setting _client, that client is current and is disposed
            // by OnClosed or OnDisconnected. Only a client that was never attached is disposed
            // here.
            if (client != _client) client?.Dispose();
            LoginStatus.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Pinsiz (ya da bu çalışmada onaylanan pinle) bağlanır. Sertifika tanınmıyorsa parmak izini
    /// gösterip sorar; onaylanırsa o parmak izine pinlenerek yeniden dener. Uyuşmazlık reddedilir.
    /// </summary>
    private async Task<ServerClient> LoginAsync(string host, int port, string user, string password)
    {
        try
        {
            return await ServerClient.LoginAsync(host, port, _pin, user, password, CancellationToken.None);
        }
        catch (CertificateTrustException ex) when (!ex.IsMismatch)
        {
            var answer = MessageBox.Show(this,
                ex.Message + "\n\nSertifika parmak izi:\n" + Tls.FormatFingerprint(ex.Fingerprint) +
                "\n\nBu parmak izi sunucu yöneticisinin verdiğiyle aynıysa Evet'e basın.",
                "Sunucu sertifikası", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
                throw new UserFacingException("Sunucu sertifikası onaylanmadı; bağlanılmadı.");
            // The pin lives only in this field and is not written to the config.
            _pin = ex.Fingerprint;
            return await ServerClient.LoginAsync(host, port, _pin, user, password, CancellationToken.None);
        }
    }

    /// <summary>Yeni istemciyi alarm merkezine bağlar ve bilgisayar listesini yükler.</summary>
    private async Task AttachAsync(ServerClient client)
    {
        _client = client;
        // Disconnected fires on the read thread. Capturing the client lets OnDisconnected ignore
        // drops from a client that has already been replaced.
        client.Disconnected += () => Dispatcher.InvokeAsync(() => OnDisconnected(client));
        await AlarmCenter.AttachAsync(client);
        // This removes the server-offline entry left by an earlier drop.
        AlarmCenter.SetServerConnected(true);
        await LoadHostsAsync();
    }

    private async void OnDisconnected(ServerClient client)
    {
        // Late drops from a replaced client, or drops after the window closes, are ignored.
        if (_closed || client != _client) return;
        _client = null;
        // AlarmCenter is not detached here, so AlarmCenter.AttachAsync carries unacknowledged
        // alarms over to the next client.
        client.Dispose();
        AlarmCenter.SetServerConnected(false);
        HostsStatus.Text = "Sunucu bağlantısı koptu; yeniden bağlanılıyor…";

        while (!_closed)
        {
            await Task.Delay(ReconnectDelay);
            try
            {
                var fresh = await ServerClient.LoginAsync(_login.Host, _login.Port, _pin, _login.User, _login.Password,
                    CancellationToken.None);
                // The window may have closed while the login was in progress.
                if (_closed)
                {
                    fresh.Dispose();
                    return;
                }
                HostsStatus.Text = "Sunucuya yeniden bağlanıldı.";
                await AttachAsync(fresh);
                return;
            }
            catch (Exception ex)
            {
                HostsStatus.Text = $"Yeniden bağlanılamadı ({ex.Message}); tekrar denenecek…";
            }
        }
    }

    // ───────────────── bilgisayarlar ─────────────────

    /// <summary>Bilgisayar listesinin bir satırı.</summary>
    public sealed class HostRow(HostInfo info)
    {
        public HostInfo Info { get; } = info;
        public string Name => Info.Name;
        public string Id => HostIds.Format(Info.Id);
        public string MachineName => Info.MachineName;
        public string Online => Info.Online ? "Çevrimiçi" : "Çevrimdışı";

        /// <summary>
        /// Re-read on every list refresh, since HostRow raises no change notifications.
        /// RefreshHostStates triggers that refresh whenever alarms change.
        /// </summary>
        public string Alarm => AlarmCenter.StateFor(Info.Id) switch
        {
            AlarmStates.Alarm => "ARIZA",
            AlarmStates.Unknown => "İZLENEMİYOR",
            AlarmStates.Offline => "BAĞLANTI YOK",
            var state => state ?? "",
        };
    }

    private async Task LoadHostsAsync()
    {
        if (_client is not { } client) return;
        try
        {
            // Rows are rebuilt on every load, so the selection is restored by host id. If that
            // host is missing, nothing stays selected.
            var selected = (HostList.SelectedItem as HostRow)?.Info.Id;
            var rows = (await client.ListHostsAsync()).Select(h => new HostRow(h)).ToList();
            HostList.ItemsSource = rows;
            HostList.SelectedItem = rows.FirstOrDefault(r => r.Info.Id == selected);
        }
        catch (Exception ex)
        {
            HostsStatus.Text = "Bilgisayar listesi alınamadı: " + ex.Message;
        }
    }

    private void RefreshHostStates() => HostList.Items.Refresh();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadHostsAsync();

    private void Alarms_Click(object sender, RoutedEventArgs e) => AlarmCenter.ShowWindow();

    private async void Connect_Click(object sender, RoutedEventArgs e) => await ConnectSelectedAsync();

    private async Task ConnectSelectedAsync()
    {
        if (_client is not { } client)
        {
            HostsStatus.Text = "Sunucuya bağlı değil.";
            return;
        }
        if (HostList.SelectedItem is not HostRow row)
        {
            HostsStatus.Text = "Önce listeden bir bilgisayar seçin.";
            return;
        }
        if (AccessBox.Password.Length == 0)
        {
            HostsStatus.Text = $"\"{row.Name}\" için erişim parolasını yazın.";
            AccessBox.Focus();
            return;
        }

        ConnectButton.IsEnabled = false;
        HostsStatus.Text = $"\"{row.Name}\" bilgisayarına bağlanılıyor…";
        try
        {
            var session = await client.OpenSessionAsync(row.Info, AccessBox.Password);
            // The window may have closed while the session was opening. In that case the session
            // is disposed instead of being shown.
            if (_closed)
            {
                session.Dispose();
                return;
            }
            HostsStatus.Text = "";
            RunSession(session);
        }
        catch (Exception ex)
        {
            HostsStatus.Text = ex.Message;
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }

    /// <summary>Alarm penceresinden "Bağlan": pencere öne gelir, açık oturum kapanır, o bilgisayara bağlanılır.</summary>
    private async Task ConnectFromAlarmAsync(string hostId)
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // The open session ends first, before the list is searched and the new connection starts.
        EndSession();
        // If the host is not in the list, nothing is selected and ConnectSelectedAsync asks for a
        // selection.
        HostList.SelectedItem = HostList.Items.OfType<HostRow>().FirstOrDefault(r => r.Info.Id == hostId);
        await ConnectSelectedAsync();
    }

    // ───────────────── uzak oturum ─────────────────

    private async void RunSession(RemoteSession session)
    {
        var controller = new SessionController(session);
        _session = session;
        _controller = controller;
        _regions = [];
        controller.PropertyChanged += Controller_PropertyChanged;
        controller.StatusChanged += text => SessionStatus.Text = text;

        SessionTitle.Text = $"{session.HostName} — {session.MachineName}";
        MonitorBox.ItemsSource = new[] { "Tüm ekranlar" };
        WatchOnlyBox.IsChecked = false;
        RegionList.ItemsSource = null;
        SessionStatus.Text = "";
        RemoteView.Controller = controller;
        ShowPanel(SessionPanel);
        // Not awaited. LoadRegionsAsync handles its own errors and ignores results for a session
        // that has already been replaced.
        _ = LoadRegionsAsync();

        string message;
        try
        {
            await controller.RunAsync();
            message = $"\"{session.HostName}\" oturumu karşı tarafça sonlandırıldı.";
        }
        catch (Exception ex)
        {
            message = $"\"{session.HostName}\" oturumu kapandı: {ex.Message}";
        }

        // EndSession clears _controller. When the user closed this session or another replaced it,
        // this neither ends the newer session nor overwrites its status.
        if (_controller == controller) // kullanıcı kapatmadıysa
        {
            EndSession();
            HostsStatus.Text = message;
        }
    }

    /// <summary>Açık oturumu kapatır ve bilgisayar listesine döner.</summary>
    private void EndSession()
    {
        // Ending a session twice does nothing.
        if (_controller is not { } controller) return;
        // Cleared before Close, so RunSession sees this controller as no longer current when its
        // RunAsync finishes.
        _controller = null;
        _session = null;
        RemoteView.Controller = null;
        RemoteView.ShowRegions([]);
        controller.Close();
        ShowPanel(HostsPanel);
    }

    private void CloseSession_Click(object sender, RoutedEventArgs e) => EndSession();

    private void Controller_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from a controller that is no longer current are ignored.
        if (sender is not SessionController controller || controller != _controller) return;
        if (e.PropertyName == nameof(SessionController.Frame))
        {
            ShowRegions();
        }
        else if (e.PropertyName == nameof(SessionController.Monitors))
        {
            // Index 0 is reserved for all screens. For example, "Ekran 2" sits at index 2, and
            // selecting it sends 1.
            MonitorBox.ItemsSource = new[] { "Tüm ekranlar" }
                .Concat(controller.Monitors.Select((m, i) =>
                    $"Ekran {i + 1} ({m.Width}×{m.Height}{(m.IsPrimary ? ", birincil" : "")})"))
                .ToList();
        }
    }

    private void MonitorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 0: tüm ekranlar (-1), sonrası monitör sırası.
        if (MonitorBox.SelectedIndex >= 0)
            _controller?.SendInput(MessageType.SelectMonitor, MonitorMessages.EncodeSelect(MonitorBox.SelectedIndex - 1));
    }

    /// <summary>
    /// A checked box means watch only, which turns input control off.
    /// </summary>
    private void WatchOnly_Click(object sender, RoutedEventArgs e)
    {
        if (_controller is not null)
            _controller.CanControl = WatchOnlyBox.IsChecked != true;
    }

    // ───────────────── alarm bölgeleri ─────────────────

    private async Task LoadRegionsAsync()
    {
        if (_client is not { } client || _session is not { } session) return;
        try
        {
            var regions = await client.ListAlarmRegionsAsync(session.HostId);
            // The session may have changed during the request. Regions for an older session are
            // dropped.
            if (session != _session) return;
            _regions = regions;
            RegionList.ItemsSource = regions;
            ShowRegions();
        }
        catch (Exception ex)
        {
            SessionStatus.Text = "Alarm bölgeleri alınamadı: " + ex.Message;
        }
    }

    /// <summary>Bölgeleri karenin piksel boyutuna göre normalize edip uzak ekranın üzerine çizer.</summary>
    private void ShowRegions()
    {
        // Regions are stored in frame pixels and normalised here to 0–1. For example, X 960 on a
        // 1920-pixel-wide frame becomes 0.5. Nothing is drawn until the first frame arrives.
        if (_controller?.Frame is not { } frame) return;
        double width = frame.PixelWidth, height = frame.PixelHeight;
        RemoteView.ShowRegions(_regions
            .Select(r => (new Rect(r.X / width, r.Y / height, r.Width / width, r.Height / height), r.Name))
            .ToList());
    }

    private void AddRegion_Click(object sender, RoutedEventArgs e)
    {
        var name = RegionNameBox.Text.Trim();
        if (name.Length == 0)
        {
            SessionStatus.Text = "Önce bölgeye bir ad verin.";
            RegionNameBox.Focus();
            return;
        }
        RemoteView.BeginDraw($"\"{name}\" bölgesini fareyle çizin (vazgeçmek için Esc)");
    }

    /// <summary>Çizilen dikdörtgen karenin piksellerine çevrilip sunucuya eklenir, liste yenilenir.</summary>
    private async void OnRegionDrawn(Rect rect)
    {
        // The rect arrives normalised. For example, X 0.25 on a 1920-pixel-wide frame is sent as
        // 480.
        if (_client is not { } client || _session is not { } session || _controller?.Frame is not { } frame) return;
        // The name is read when drawing finishes, not when it starts.
        var name = RegionNameBox.Text.Trim();
        try
        {
            await client.AddAlarmRegionAsync(session.HostId, name,
                (int)Math.Round(rect.X * frame.PixelWidth), (int)Math.Round(rect.Y * frame.PixelHeight),
                (int)Math.Round(rect.Width * frame.PixelWidth), (int)Math.Round(rect.Height * frame.PixelHeight));
            SessionStatus.Text = $"\"{name}\" bölgesi eklendi.";
            RegionNameBox.Text = "";
            await LoadRegionsAsync();
        }
        catch (Exception ex)
        {
            SessionStatus.Text = "Bölge eklenemedi: " + ex.Message;
        }
    }

    private async void RemoveRegion_Click(object sender, RoutedEventArgs e)
    {
        if (_client is not { } client || _session is not { } session) return;
        if (RegionList.SelectedItem is not AlarmRegion region)
        {
            SessionStatus.Text = "Önce listeden bir bölge seçin.";
            return;
        }
        try
        {
            await client.RemoveAlarmRegionAsync(session.HostId, region.Id);
            SessionStatus.Text = $"\"{region.Name}\" bölgesi silindi.";
            await LoadRegionsAsync();
        }
        catch (Exception ex)
        {
            SessionStatus.Text = "Bölge silinemedi: " + ex.Message;
        }
    }

    // ───────────────── kapanış ─────────────────

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set first so the reconnect loop and pending connects stop and dispose what they obtain.
        _closed = true;
        AlarmCenter.Changed -= RefreshHostStates;
        AlarmCenter.ConnectRequested = null;
        // This clears every alarm and unsubscribes from the client before the client is disposed.
        AlarmCenter.Detach();
        EndSession();
        _client?.Dispose();
        _client = null;
    }
}
