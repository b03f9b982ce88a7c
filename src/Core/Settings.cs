/*
 * The user's settings and session token, kept as JSON in the user's application data folder under
 * GALTAREX. A missing or unreadable file loads the defaults.
 */
using System.IO;
using System.Text.Json;

namespace GaltaRex.Client;

public class AppSettings
{
    /// <summary>The account API's base URL; null uses ApiClient.DefaultBaseUrl.</summary>
    public string? ApiBase { get; set; }
    public bool LaunchOnStartup { get; set; }
    public bool AutoConnect { get; set; }
    public bool KillSwitch { get; set; }
    public string? AccountId { get; set; }
    public string? SelectedServerId { get; set; }
    /// <summary>The server of the last connect, so a tunnel can be named after the list changes.</summary>
    public ServerInfo? LastServer { get; set; }
    public bool TrayTipShown { get; set; }
    public string? Token { get; set; }
}

public static class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALTAREX");

    public static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch { return new(); }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
    }

    public static string? GetToken(AppSettings settings) => settings.Token;

    public static void SetToken(AppSettings settings, string? token) => settings.Token = token;
}
