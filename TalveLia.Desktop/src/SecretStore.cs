using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalveLia.Core;

namespace TalveLia.Desktop;

/// <summary>
/// Настройки клиента и папка его данных. Токены профилей хранятся зашифрованными для текущего
/// пользователя Windows (DPAPI), остальное — открытым JSON.
/// </summary>
public static class SecretStore
{
    /// <summary>
    /// The same %LOCALAPPDATA%\TalveLia root as the theme store and the monitor layouts; it also
    /// holds WebView2/, updates/, pending-upload.json and known-hosts.json.
    /// </summary>
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalveLia");

    private static string FilePath => Path.Combine(DataDirectory, "settings.json");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TalveLia.ConnectionProfile.Token");

    /// <summary>
    /// Read without decrypting, so a profile whose token no longer opens still counts as saved.
    /// </summary>
    public static bool HasSavedProfile
    {
        get
        {
            try { return File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath))?["Profiles"] is JsonArray { Count: > 0 }; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return File.Exists(FilePath); }
        }
    }

    /// <summary>
    /// No file gives fresh settings. A damaged file throws JsonException, and a token that cannot
    /// be decrypted (another user or machine) throws CryptographicException.
    /// </summary>
    public static ClientSettings LoadSettings()
    {
        if (!File.Exists(FilePath)) return new ClientSettings();
        var root = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? throw new JsonException("Повреждён файл настроек.");
        foreach (var profile in Profiles(root))
        {
            byte[] sealedToken;
            try { sealedToken = Convert.FromBase64String(profile["Token"]?.GetValue<string>() ?? ""); }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException) { throw new CryptographicException("Повреждён токен профиля.", ex); }
            profile["Token"] = Encoding.UTF8.GetString(ProtectedData.Unprotect(sealedToken, Entropy, DataProtectionScope.CurrentUser));
        }
        return root.Deserialize<ClientSettings>() ?? new ClientSettings();
    }

    public static void SaveSettings(ClientSettings settings)
    {
        var root = JsonSerializer.SerializeToNode(settings)!.AsObject();
        foreach (var profile in Profiles(root))
            profile["Token"] = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(profile["Token"]?.GetValue<string>() ?? ""), Entropy, DataProtectionScope.CurrentUser));
        Directory.CreateDirectory(DataDirectory);
        // As in RecoveryStore, a finished temporary file replaces the old one, so a failed write
        // never leaves half a settings file.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString());
        File.Move(tmp, FilePath, true);
    }

    private static IEnumerable<JsonObject> Profiles(JsonObject root) =>
        (root["Profiles"] as JsonArray ?? []).OfType<JsonObject>();
}
