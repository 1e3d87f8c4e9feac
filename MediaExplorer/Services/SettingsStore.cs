/*
 * Loads and saves the application settings as indented JSON in one fixed file under the user's
 * application data folder, with enums written as their names. Load gives a fresh AppSettings when
 * the file is missing, holds JSON null, or cannot be read or parsed, and logs only the last case.
 * Save never throws: write failures are logged and dropped.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaExplorer.Models;

namespace MediaExplorer.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MediaExplorer", "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLog.Write($"Settings could not be read: {ex.Message}");
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            // The path always has the MediaExplorer folder above the file, so GetDirectoryName is
            // non-null here; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(_path, json);
        }
        catch (Exception ex)
        {
            AppLog.Write($"Settings could not be saved: {ex.Message}");
        }
    }
}
