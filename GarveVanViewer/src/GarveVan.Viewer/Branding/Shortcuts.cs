using System.IO;

namespace GarveVan.Branding;

/// <summary>
/// Kısayol (.lnk) üretimi.
///
/// Windows Script Host, COM arayüzü üzerinden late-bound (dynamic) çağrılır. WSH hiç
/// bulunamazsa ya da çağrı başarısız olursa sessizce <c>false</c> döner.
/// </summary>
public static class Shortcuts
{
    public static bool TryCreate(string shortcutPath, string targetExe, string description)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return false;
            }

            // Save needs the folder to exist; a path with no folder part passes null here, which
            // throws and ends in false.
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = Path.GetDirectoryName(targetExe);
            shortcut.Description = description;
            // Index 0 picks the first icon inside the target executable.
            shortcut.IconLocation = targetExe + ",0";
            shortcut.Save();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
