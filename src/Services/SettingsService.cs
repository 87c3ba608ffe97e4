/*
 * Keeps AppSettings as one JSON file in the application data folder, a SoldeVoPrinterService
 * folder under the local application data folder that also holds logs/ and the print job ledger.
 * The folder is created when the service is built. A missing settings file loads as new
 * AppSettings. The old agent kept one JSON profile per printer in the Profiles folder inside it.
 */
using System.Text.Json;
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public SettingsService()
    {
        AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeVoPrinterService");
        Directory.CreateDirectory(AppDataFolder);
    }

    public string AppDataFolder { get; }

    public string SettingsFilePath => Path.Combine(AppDataFolder, "settings.json");

    public string ProfilesDirectory => Path.Combine(AppDataFolder, "Profiles");

    public AppSettings LoadSettings()
    {
        if (!File.Exists(SettingsFilePath))
        {
            return new AppSettings();
        }

        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath), _jsonOptions) ?? new AppSettings();
    }

    public void SaveSettings(AppSettings settings)
    {
        File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(settings, _jsonOptions));
    }

    public bool LegacyProfilesExist() =>
        Directory.Exists(ProfilesDirectory) && Directory.GetFiles(ProfilesDirectory, "*.json").Length > 0;

    public bool SettingsFileExists() => File.Exists(SettingsFilePath);
}
