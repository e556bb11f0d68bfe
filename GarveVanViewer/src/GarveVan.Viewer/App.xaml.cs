using System.IO;
using System.Windows;
using GarveVan.Branding;

namespace Viewer;

/// <summary>
/// Uygulama girişi: masaüstü kısayolu yoksa oluşturulur, karşılama ekranı ana pencereyi açar.
/// Ana pencere kapanınca uygulama sona erer.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var shortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GarveVan Viewer.lnk");
        // The shortcut is created only when the file is missing and the executable path is known.
        if (!File.Exists(shortcut) && Environment.ProcessPath is { } exe)
            Shortcuts.TryCreate(shortcut, exe, "GarveVan santral izleme");

        // The splash receives a factory, so MainWindow is constructed only when the splash opens
        // it.
        new SplashWindow("Santral izleme ve uzaktan bağlantı", () => new MainWindow()).Show();
    }
}
