using System.Windows;

namespace Viewer;

/// <summary>
/// Alarm merkezinin penceresi: kayıtları listeler; onay, bağlanma ve ses kapatma isteklerini
/// <see cref="AlarmCenter"/> ve <see cref="Siren"/>'e iletir.
/// </summary>
public partial class AlarmWindow : Window
{
    public AlarmWindow()
    {
        InitializeComponent();
        // The checkbox starts from the current mute state, because a new window is created each
        // time the previous one closes.
        MuteBox.IsChecked = Siren.Muted;
    }

    /// <summary>Listeyi verilen kayıtlarla yeniler.</summary>
    public void Update(IReadOnlyList<AlarmItem> items) => AlarmList.ItemsSource = items;

    /// <summary>
    /// The buttons sit inside list rows, and each button's DataContext is that row's AlarmItem.
    /// </summary>
    private static AlarmItem ItemOf(object sender) => (AlarmItem)((FrameworkElement)sender).DataContext;

    private void Acknowledge_Click(object sender, RoutedEventArgs e) => AlarmCenter.Acknowledge(ItemOf(sender));

    private void AcknowledgeAll_Click(object sender, RoutedEventArgs e) => AlarmCenter.AcknowledgeAll();

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // When the main window has closed there is no handler, and the button does nothing.
        if (AlarmCenter.ConnectRequested is { } connect)
            await connect(ItemOf(sender).Status.HostId);
    }

    private void MuteBox_Click(object sender, RoutedEventArgs e)
    {
        // Çalan siren susar; ses yeniden açılınca onaylanmamış
        // alarm sürüyorsa siren yeniden çalar, kapalıyken de "çalıyor" sayılır.
        Siren.Stop();
        Siren.Muted = MuteBox.IsChecked == true;
        if (AlarmCenter.HasUnacknowledgedAlarm)
            Siren.Start();
    }
}
