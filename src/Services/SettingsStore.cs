using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>The program's settings as one JSON file; a missing or unreadable file gives the defaults.</summary>
public sealed class SettingsStore
{
    public AppSettings Load()
    {
        try
        {
            return File.Exists(AppPaths.SettingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsPath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        File.WriteAllText(AppPaths.SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
