/*
 * Persists AppSettings as JSON under the user's local application data. Load returns defaults for
 * a missing, unreadable, malformed or null file, and Save swallows failures, so neither call
 * throws.
 */
using System.IO;
using System.Text.Json;

namespace TradeVideoCutter.WpfApp.Services;

public sealed class AppSettings
{
    public int DefaultPreSeconds { get; set; } = 60;
    public int DefaultPostSeconds { get; set; } = 60;
    public string SourceVideoAction { get; set; } = "MoveToOutput";
}

public static class SettingsStore
{
    private const string AppFolderName = "TradeVideoCutter";
    private const string SettingsFileName = "settings.json";

    private static string GetSettingsPath()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string dir = Path.Combine(appData, AppFolderName);
        // Runs on every Load and Save, so the folder exists before any file access; an existing
        // folder is left as is.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, SettingsFileName);
    }

    public static AppSettings Load()
    {
        try
        {
            string path = GetSettingsPath();
            if (!File.Exists(path))
                return new AppSettings();

            string json = File.ReadAllText(path);
            // Case-insensitive names let camelCase keys bind, and keys absent from the file keep
            // the initializer defaults.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<AppSettings>(json, options) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            string path = GetSettingsPath();
            // The full JSON is written to the temporary file first, so the real file is only
            // overwritten once that write has succeeded.
            string tmp = path + ".tmp";
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tmp, json);
            File.Copy(tmp, path, overwrite: true);
            File.Delete(tmp);
        }
        catch
        {
        }
    }
}
