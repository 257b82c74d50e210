using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TradingOverlay.Diagnostics;

namespace TradingOverlay.Configuration;

/// <summary>
/// Reads and writes <see cref="AppConfig"/> as settings.json in a TradingOverlay folder under the
/// user's local application data, the folder the log is written to as well.
/// </summary>
public static class ConfigStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // An unplaced window saves its position as NaN.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TradingOverlay");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>The saved settings, or the defaults when there are none or they cannot be read; always clamped.</summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return (JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), Options) ?? new AppConfig()).Clamp();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Write("Settings could not be read, so the defaults are used: " + ex.Message);
        }
        return new AppConfig().Clamp();
    }

    /// <summary>
    /// Writes a temporary file and moves it over the old one, so a crash never leaves half a file.
    /// Runs from UI handlers and timers, so a failure is logged rather than thrown.
    /// </summary>
    public static void Save(AppConfig config)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            string temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(config, Options));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLog.Write("Settings could not be saved: " + ex.Message);
        }
    }
}
