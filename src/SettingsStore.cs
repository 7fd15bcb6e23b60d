using System;
using System.IO;
using System.Text.Json;

namespace TorbeDor;

public sealed class LauncherSettings
{
    // A first start points at the API stand-in on this machine.
    public string ApiUrl { get; set; } = "http://localhost:5080";
    public string Token { get; set; } = "";
}

/// <summary>
/// The settings live in one JSON file under the user's application-data folder, in MidaVik, the
/// name the window also gives its download folder.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MidaVik", "settings.json");

    public LauncherSettings Load()
    {
        if (!File.Exists(_path))
        {
            return new LauncherSettings();
        }

        return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(_path)) ?? new LauncherSettings();
    }

    public void Save(LauncherSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings));
    }

    /// <summary>
    /// Only the token is removed, so the next start shows sign-in with the last API URL filled in.
    /// </summary>
    public void Clear()
    {
        var settings = Load();
        settings.Token = "";
        Save(settings);
    }
}
