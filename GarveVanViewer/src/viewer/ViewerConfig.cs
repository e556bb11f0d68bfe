using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Viewer;

/// <summary>
/// Görüntüleyicinin kalıcı ayarları: son kullanıcı adı ve isteğe bağlı hatırlanan parola.
/// %AppData%\GarveVan\viewer.json
/// </summary>
public sealed class ViewerConfig
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarveVan", "viewer.json");

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarveVan.Viewer.v1");

    public string LastUsername { get; set; } = "";

    /// <summary>DPAPI ile (bu bilgisayardaki kullanıcı hesabına özel) şifrelenmiş parola; yoksa hatırlama kapalı.</summary>
    public string? ProtectedPassword { get; set; }

    [JsonIgnore]
    public bool HasSavedLogin => LastUsername.Length > 0 && ProtectedPassword is not null;

    public string? GetSavedPassword()
    {
        if (ProtectedPassword is null) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(ProtectedPassword), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception)
        {
            return null; // anahtar başka hesaba aitse açılamaz — kullanıcı tekrar yazar
        }
    }

    public void SetSavedPassword(string? password) =>
        ProtectedPassword = password is null ? null
                          : Convert.ToBase64String(ProtectedData.Protect(
                              Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser));

    public static ViewerConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ViewerConfig>(File.ReadAllText(FilePath)) ?? new ViewerConfig();
        }
        catch (Exception)
        {
            // bozuk ayar dosyası yok sayılır, varsayılan ayarlar kullanılır
        }
        return new ViewerConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
