using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Outcome of probing for a still-running legacy (pre-v2) instance.
/// </summary>
public enum LegacyInstanceCheckResult
{
    /// <summary>No legacy instance process found.</summary>
    NotDetected,

    /// <summary>A legacy instance process was found.</summary>
    Detected,

    /// <summary>The check itself could not be performed (e.g. WMI unavailable).</summary>
    DetectionFailed,
}

/// <summary>
/// Service for migrating from legacy profile-based system to unified v2 configuration.
/// </summary>
public interface IMigrationService
{
    /// <summary>
    /// Discovers legacy profiles from the old Profiles folder.
    /// </summary>
    /// <returns>List of legacy profile settings</returns>
    List<ProfileSettings> DiscoverLegacyProfiles();

    /// <summary>
    /// Probes for a still-running legacy (pre-v2) service instance that competes for
    /// the same printers. The caller must never hard-block on a legitimate successor
    /// in-place upgrade — this only surfaces the condition for a warning + choice.
    /// </summary>
    LegacyInstanceCheckResult CheckForRunningLegacyInstance();

    /// <summary>
    /// Migrates from legacy profiles to unified configuration.
    /// </summary>
    /// <param name="profilesToMigrate">Profiles to migrate</param>
    /// <param name="legacyInstanceOverrideAcknowledged">
    /// True when a legacy instance was still detected during migration and the user explicitly
    /// chose to continue anyway. Recorded in the migration log for forensic clarity.
    /// </param>
    /// <returns>Migration result</returns>
    MigrationResult MigrateFromLegacyProfiles(List<ProfileSettings> profilesToMigrate, bool legacyInstanceOverrideAcknowledged = false);
}
