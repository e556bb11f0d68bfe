using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfControls = System.Windows.Controls;

namespace GarveVan.Branding;

/// <summary>
/// Uygulama açılırken gösterilen karşılama ekranı: pencere yumuşakça belirir, altındaki
/// çubukta ışıltı sürekli gezer; süre dolunca ana pencere belirir ve splash kapanır.
/// </summary>
public partial class SplashWindow : Window
{
    private static readonly TimeSpan DisplayTime = TimeSpan.FromMilliseconds(1800);
    private readonly Func<Window> _createMainWindow;

    public SplashWindow(string subtitle, Func<Window> createMainWindow)
    {
        InitializeComponent();
        _createMainWindow = createMainWindow;
        SubtitleText.Text = subtitle;

        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        if (version is not null)
        {
            VersionText.Text = $"Sürüm {version.Major}.{version.Minor}.{version.Build}";
        }

        // Started on Loaded so that the track's ActualWidth is already measured when the glint
        // animation reads it.
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));

        // Sürekli gezen ışıltı: çubuğun tamamını dışarıdan içeri kat eder.
        var trackWidth = ((FrameworkElement)ProgressBar.Parent).ActualWidth;
        // Runs from minus the bar width to the track width so the glint enters and leaves fully;
        // e.g. width 60, track 300: -60 to 300 every 1.1 s.
        ProgressShift.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(-ProgressBar.Width, trackWidth, TimeSpan.FromMilliseconds(1100))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
            });

        await Task.Delay(DisplayTime);

        // Ana pencere açıkken splash kapanır; uygulama hiçbir an penceresiz kalmaz.
        var main = _createMainWindow();
        Application.Current.MainWindow = main;
        main.Show();
        main.Activate();

        // With no From value the fade starts at the current opacity, and the splash closes only
        // when it ends.
        var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        fadeOut.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fadeOut);
    }
}
