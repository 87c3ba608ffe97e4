/*
 * Turns the older agent's per-printer JSON profiles into one combined settings object and saves it
 * through the settings service. Discovery reads the profile files, a WMI process scan reports
 * whether an old instance is still running, and the migration takes the chosen profiles plus a
 * flag saying the user continued past a detection. Migration picks one server address for all
 * printers and builds one printer entry per profile, each with a fresh Id. Only when at least one
 * printer results does it save, then move the profiles folder aside and delete old startup shortcuts.
 * Read, archive and shortcut failures are logged and collected as warnings rather than stopping
 * the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services
{
    public class MigrationService : IMigrationService
    {
        /// <summary>
        /// Matched case-insensitively as a substring of each process's name or image path; a
        /// process counts as the old agent only when this matches and its command line also carries
        /// --profile-guid.
        /// </summary>
        private const string AppImageNameStem = "EvriZa";

        private readonly ISettingsService _settingsService;
        private readonly ILogger<MigrationService> _logger;

        /// <summary>
        /// Shared by every deserialization call; case-insensitive matching lets profile files whose
        /// property names differ only in letter case still fill ProfileSettings.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public MigrationService(ISettingsService settingsService, ILogger<MigrationService> logger)
        {
            _settingsService = settingsService;
            _logger = logger;
        }

        /// <summary>
        /// Reads only the top-level *.json files of the profiles directory, without recursing. A
        /// missing directory yields an empty list. A file that fails to read or parse, or that has
        /// no InstanceGuid, is logged and skipped, so one bad file never stops discovery of the
        /// rest.
        /// </summary>
        public List<ProfileSettings> DiscoverLegacyProfiles()
        {
            var profiles = new List<ProfileSettings>();
            var profilesDir = _settingsService.ProfilesDirectory;

            if (!Directory.Exists(profilesDir))
            {
                _logger.LogInformation("Legacy profiles directory does not exist: {Path}", profilesDir);
                return profiles;
            }

            var files = Directory.GetFiles(profilesDir, "*.json");
            _logger.LogInformation("Found {Count} potential legacy profile files", files.Length);

            foreach (var file in files)
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var profile = JsonSerializer.Deserialize<ProfileSettings>(json, _jsonOptions);
                    // A file containing just the JSON literal null deserializes to null and is
                    // skipped here along with profiles whose InstanceGuid is null or empty.
                    if (profile != null && !string.IsNullOrEmpty(profile.InstanceGuid))
                    {
                        profiles.Add(profile);
                        _logger.LogInformation("Discovered legacy profile: {Name} ({Guid})",
                            profile.ProfileName, profile.InstanceGuid);
                    }
                    else
                    {
                        _logger.LogWarning("Skipping invalid profile file (missing InstanceGuid): {File}", file);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read legacy profile from {File}", file);
                }
            }

            return profiles;
        }

        /// <summary>
        /// Returns Detected, NotDetected or DetectionFailed; the last covers both a WMI error and a
        /// scan still running after ten seconds.
        /// </summary>
        public LegacyInstanceCheckResult CheckForRunningLegacyInstance()
        {
            // The process scan runs on a background task and is awaited with a timeout, so the
            // caller is not blocked indefinitely if WMI itself becomes slow.
            var task = Task.Run(ScanForRunningLegacyInstance);
            if (!task.Wait(TimeSpan.FromSeconds(10)))
            {
                // Scan timed out - we cannot conclude anything, BUT an unknown result is explicitly
                // NOT the same as "no legacy instance". The caller must see DetectionFailed and offer
                // the "Continua comunque" override, instead of silently folding this case into NotDetected.
                _logger.LogWarning("Timed out while scanning running processes for a legacy instance; result is unknown");
                return LegacyInstanceCheckResult.DetectionFailed;
            }
            // Reached only when the task finished within the limit; the scan catches all of its
            // own exceptions, so reading Result does not throw here.
            return task.Result;
        }

        /// <summary>
        /// Walks every process WMI returns and stops at the first match. Each ManagementObject is
        /// disposed as the loop moves on. An entry whose ProcessId or CommandLine cannot be read is
        /// skipped rather than failing the whole scan, while a failure in the query itself returns
        /// DetectionFailed.
        /// </summary>
        private LegacyInstanceCheckResult ScanForRunningLegacyInstance()
        {
            try
            {
                var currentPid = Environment.ProcessId;
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject process in collection)
                    {
                        using (process)
                        {
                            int pid;
                            try
                            {
                                pid = Convert.ToInt32(process["ProcessId"]);
                            }
                            catch (Exception entryEx)
                            {
                                _logger.LogWarning(entryEx,
                                    "Could not read ProcessId while scanning for a legacy instance; skipping this process entry");
                                continue;
                            }

                            // Skips the process running this code so it never counts as the
                            // instance it is looking for.
                            if (pid == currentPid)
                            {
                                continue;
                            }

                            string? commandLine;
                            try
                            {
                                commandLine = process["CommandLine"] as string;
                            }
                            catch (Exception entryEx)
                            {
                                _logger.LogWarning(entryEx,
                                    "Could not read CommandLine for process {Pid} while scanning for a legacy instance; skipping this process entry",
                                    pid);
                                continue;
                            }

                            // Null name or path values become empty strings, which simply make the
                            // Contains checks below fail instead of throwing.
                            var name = process["Name"] as string ?? string.Empty;
                            var exePath = process["ExecutablePath"] as string ?? string.Empty;

                            // Only this application's own executables count: matches the image name stem
                            // anywhere in the process name or image path.
                            var isOurExecutable = name.Contains(AppImageNameStem, StringComparison.OrdinalIgnoreCase)
                                || exePath.Contains(AppImageNameStem, StringComparison.OrdinalIgnoreCase);

                            // Example: a process named EvriZa.exe started with --profile-guid
                            // abc returns Detected; the same executable without that argument, or
                            // a process without the stem in its name or path but with
                            // --profile-guid in its command line, does not.
                            if (isOurExecutable
                                && !string.IsNullOrEmpty(commandLine)
                                && commandLine.Contains("--profile-guid", StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogWarning(
                                    "Detected a running legacy-mode instance (PID {Pid}): {CommandLine}",
                                    pid, commandLine);
                                return LegacyInstanceCheckResult.Detected;
                            }
                        }
                    }
                }

                return LegacyInstanceCheckResult.NotDetected;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to enumerate running processes via WMI while checking for a legacy instance; result is unknown");
                return LegacyInstanceCheckResult.DetectionFailed;
            }
        }

        /// <summary>
        /// Builds result.Settings from the given profiles and, only when at least one printer was
        /// produced, saves, then archives the old directory and removes old shortcuts. An empty list
        /// returns Success false with one Italian warning and touches nothing on disk.
        /// </summary>
        public MigrationResult MigrateFromLegacyProfiles(List<ProfileSettings> profilesToMigrate, bool legacyInstanceOverrideAcknowledged = false)
        {
            var result = new MigrationResult();

            // The flag only adds a log entry; migration proceeds the same way with or without it.
            if (legacyInstanceOverrideAcknowledged)
            {
                _logger.LogWarning("MIGRATION OVERRIDE: user chose 'Continua comunque' and proceeded with migration despite a detected running legacy instance");
            }

            if (profilesToMigrate.Count == 0)
            {
                _logger.LogWarning("No profiles to migrate");
                result.Success = false;
                result.Warnings.Add("Nessuna stampante è stata migrata.");
                return result;
            }

            // Find the best URL to use (prefer https)
            var hubUrl = FindBestHubUrl(profilesToMigrate);
            // Every migrated printer shares this one address; it stays null when no profile had a
            // non-empty HubHostAndPort.
            result.Settings.HubHostAndPort = hubUrl;

            // Migrate each profile
            foreach (var profile in profilesToMigrate)
            {
                try
                {
                    // Validate profile has required data
                    if (string.IsNullOrEmpty(profile.InstanceGuid))
                    {
                        // Such a profile is left out of both Printers and MigratedProfiles, and
                        // the loop moves on to the next one.
                        result.Warnings.Add($"Skipped profile '{profile.ProfileName}': missing InstanceGuid");
                        continue;
                    }

                    // Check for URL conflicts
                    if (!string.IsNullOrEmpty(profile.HubHostAndPort)
                        && !string.Equals(profile.HubHostAndPort, hubUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Warnings.Add($"Profile '{profile.ProfileName}' used a different server URL ({profile.HubHostAndPort}). Using: {hubUrl}");
                        _logger.LogWarning("Profile '{Name}' has different hub URL: {Url1} vs selected {Url2}",
                            profile.ProfileName, profile.HubHostAndPort, hubUrl);
                    }

                    // A new Id is generated for every printer, so migrating the same profile twice
                    // yields two entries with different Ids but the same InstanceGuid. When
                    // ProfileName is null the name uses up to eight leading GUID characters:
                    // 'abcdef0123' gives 'Printer-abcdef01', 'abc' gives 'Printer-abc'. Every
                    // migrated printer starts enabled.
                    var printer = new PrinterConfiguration
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = profile.ProfileName ?? $"Printer-{profile.InstanceGuid[..Math.Min(8, profile.InstanceGuid.Length)]}",
                        InstanceGuid = profile.InstanceGuid,
                        WindowsPrinterName = profile.SelectedPrinter,
                        PrinterType = profile.PrinterType,
                        PaperSize = profile.PaperSize,
                        IsEnabled = true
                    };

                    result.Settings.Printers.Add(printer);
                    // Lists the profile by name, or by its GUID when it has no name.
                    result.MigratedProfiles.Add(profile.ProfileName ?? profile.InstanceGuid);

                    // Keep startup behavior from any profile that had it enabled
                    if (profile.AutoStartEnabled)
                    {
                        // Any single profile with startup enabled turns it on for the whole
                        // combined configuration; this loop never switches it back off.
                        result.Settings.AutoStartEnabled = true;
                    }

                    _logger.LogInformation("Migrated profile: {Name} -> {PrinterName}",
                        profile.ProfileName, printer.Name);
                }
                catch (Exception ex)
                {
                    // A failure here leaves only that profile out; the loop goes on with the
                    // remaining ones.
                    result.Warnings.Add($"Failed to migrate profile '{profile.ProfileName}': {ex.Message}");
                    _logger.LogError(ex, "Failed to migrate profile: {Name}", profile.ProfileName);
                }
            }

            // Example: three profiles, two without InstanceGuid, still give one printer and take
            // this branch, carrying two warnings.
            if (result.Settings.Printers.Count > 0)
            {
                // Only archive legacy data once migration actually produced something to save - if there is
                // nothing to migrate, the old install must stay completely untouched so the system is not left
                // in a no-man's-land (no legacy data, no new data).
                // Save the new configuration first, so a save that throws leaves the legacy data in place.
                _settingsService.SaveSettings(result.Settings);

                try
                {
                    ArchiveLegacyProfiles();
                }
                catch (Exception ex)
                {
                    // Archiving and shortcut removal each fail independently into warnings, after
                    // the save.
                    result.Warnings.Add($"Impossibile archiviare i profili della versione precedente: {ex.Message}");
                    _logger.LogError(ex, "Failed to archive legacy profiles");
                }

                // Remove legacy startup shortcuts
                try
                {
                    RemoveLegacyStartupShortcuts();
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"Impossibile rimuovere i collegamenti di avvio della versione precedente: {ex.Message}");
                    _logger.LogError(ex, "Failed to remove legacy startup shortcuts");
                }

                _logger.LogInformation("Migration complete: {Count} printers migrated", result.Settings.Printers.Count);
                // Success reflects that the save was reached, even if archiving or shortcut
                // removal added warnings.
                result.Success = true;
            }
            else
            {
                result.Success = false;
                // Profile-specific warnings already explain the empty result, so the generic
                // message is added only when there are none.
                if (result.Warnings.Count == 0)
                {
                    result.Warnings.Add("Nessuna stampante è stata migrata.");
                }

                _logger.LogWarning("Migration produced zero printers; nothing was saved or archived");
            }

            return result;
        }

        /// <summary>
        /// Renames the whole profiles directory to a sibling whose name adds '_migrated_' and the
        /// local time formatted as yyyyMMdd_HHmmss. Afterwards DiscoverLegacyProfiles finds no
        /// directory and returns an empty list, so a later migration has nothing to pick up. Errors
        /// propagate to the caller, which turns them into a warning.
        /// </summary>
        private void ArchiveLegacyProfiles()
        {
            var profilesDir = _settingsService.ProfilesDirectory;
            if (!Directory.Exists(profilesDir))
            {
                return;
            }

            var archiveDir = profilesDir + "_migrated_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // Move (not copy) to the archive location
            Directory.Move(profilesDir, archiveDir);
            _logger.LogInformation("Archived legacy profiles to {Path}", archiveDir);
        }

        /// <summary>
        /// Deletes matching files only in the current user's Startup folder. Each failed deletion
        /// is logged and the remaining files are still tried; a failure to list the folder at all
        /// is logged here, so errors from this method are only logged and not thrown.
        /// </summary>
        private void RemoveLegacyStartupShortcuts()
        {
            try
            {
                var startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                // The pattern matches names such as 'SoldeVo Printer - Kitchen.lnk'.
                var legacyShortcuts = Directory.GetFiles(startupFolder, "SoldeVo Printer - *.lnk");
                foreach (var lnk in legacyShortcuts)
                {
                    try
                    {
                        File.Delete(lnk);
                        _logger.LogInformation("Deleted legacy startup shortcut: {File}", lnk);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete legacy shortcut: {File}", lnk);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove legacy startup shortcuts");
            }
        }

        /// <summary>
        /// Chooses which server URL to adopt from any of the profiles being migrated.
        /// Prefers an https URL over http/other schemes, falling back to the first non-null URL seen.
        /// </summary>
        private string? FindBestHubUrl(List<ProfileSettings> profiles)
        {
            // Each slot keeps only the first URL of its kind, so among several https URLs the
            // earliest in list order wins.
            string? httpsUrl = null;
            string? httpUrl = null;
            string? firstUrl = null;

            foreach (var p in profiles)
            {
                var url = p.HubHostAndPort;
                if (string.IsNullOrEmpty(url))
                {
                    continue;
                }

                firstUrl ??= url;

                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    if (uri.Scheme == Uri.UriSchemeHttps)
                    {
                        httpsUrl ??= url;
                    }
                    else if (uri.Scheme == Uri.UriSchemeHttp)
                    {
                        httpUrl ??= url;
                    }
                }
            }

            // Prefer HTTPS over HTTP when any profile used a recognizable URL scheme
            var best = httpsUrl ?? httpUrl ?? firstUrl;

            // Logged only when both https and http appeared; an https URL alongside an unparseable
            // one is not logged.
            if (httpsUrl != null && httpUrl != null)
            {
                _logger.LogInformation("Multiple URL schemes found. Preferring HTTPS: {Url}", httpsUrl);
            }

            return best;
        }
    }
}
