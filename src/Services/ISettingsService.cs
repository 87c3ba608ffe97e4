/*
 * Loads and saves AppSettings, exposes storage paths, and checks whether settings or legacy
 * profiles exist.
 */
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public interface ISettingsService
{
    AppSettings LoadSettings();

    void SaveSettings(AppSettings settings);

    string SettingsFilePath { get; }

    string ProfilesDirectory { get; }

    string AppDataFolder { get; }

    bool LegacyProfilesExist();

    bool SettingsFileExists();
}
