namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Risultato dell'operazione di controllo versione
/// </summary>
public record VersionCheckResult(
    bool IsCompatible,
    bool HasNewVersion,
    string? OwnVersion,
    string? ServerVersion,
    string? MinRequiredVersion,
    string? ReleaseNotesUrl,
    string? ErrorMessage,
    bool IsConfigurationError = false
);
