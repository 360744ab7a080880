/*
 * Stores AppSettings as indented JSON in a per-user local application-data folder. Load returns
 * fresh defaults when the file is missing, holds JSON null, or fails to read or parse. Save
 * creates the folder, overwrites the file, and swallows every exception.
 */
using System.IO;
using System.Text.Json;
using TradeMetricsApp.Models;

namespace TradeMetricsApp.Services;

public sealed class SettingsService
{
    private readonly string _settingsPath;

    public SettingsService()
    {
        var appDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeMetricsApp");

        _settingsPath = Path.Combine(appDataDir, "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_settingsPath);
            // A file containing the JSON literal null deserializes to null, so defaults are
            // returned.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(_settingsPath);
            // Save bails out quietly when no directory can be taken from the path.
            if (string.IsNullOrWhiteSpace(dir))
            {
                return;
            }

            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_settingsPath, json);
        }
        catch
        {
        }
    }
}
