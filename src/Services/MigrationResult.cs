/*
 * Carries a settings migration's outcome: success flag, resulting settings, warnings and migrated
 * profile names, each non-null by default.
 */
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public class MigrationResult
{
    public bool Success { get; set; }
    public AppSettings Settings { get; set; } = new();
    public List<string> Warnings { get; set; } = [];
    public List<string> MigratedProfiles { get; set; } = [];
}
