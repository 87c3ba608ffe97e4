/*
 * The contract the orchestrator uses to drive SignalR traffic for every configured printer.
 * StartAsync, StopAsync and RestartAsync cover the whole connection lifecycle. The per-printer
 * operations and events identify a printer by its instanceGuid string, not by the local printerId.
 * Connection status, queue counts and job outcomes arrive as tuple events. Version-check outcomes
 * use VersionCheckResult payloads.
 */
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Multi-printer SignalR service interface.
/// Manages connections to multiple SignalR hubs, one per printer.
/// </summary>
public interface IMultiPrinterSignalRService
{
    /// <summary>
    /// Starts SignalR connections for all enabled printers.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops all SignalR connections.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Restarts all SignalR connections.
    /// </summary>
    Task RestartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// These operations take the instanceGuid, which is the same key that
    /// IPrinterManager.GetPrinterByInstanceGuid resolves to a local printer.
    /// </summary>
    Task PrintNextQueuedJobAsync(string instanceGuid);
    Task SendTestPrintAsync(string instanceGuid);
    Task ReportPrinterCapabilitiesAsync(string instanceGuid);

    /// <summary>
    /// Event raised when printer connection status changes.
    /// Args: instanceGuid, isConnected, statusMessage
    /// </summary>
    event EventHandler<(string InstanceGuid, bool IsConnected, string? StatusMessage)>? PrinterConnectionStatusChanged;

    /// <summary>
    /// Event raised when a printer's queue count changes.
    /// Args: instanceGuid, newCount
    /// </summary>
    event EventHandler<(string InstanceGuid, int QueueCount)>? PrinterQueueCountChanged;

    /// <summary>
    /// Event raised when a print job completes.
    /// Args: instanceGuid, jobId, success, errorMessage
    /// </summary>
    event EventHandler<(string InstanceGuid, Guid JobId, bool Success, string? ErrorMessage)>? PrintJobCompleted;

    /// <summary>
    /// Event raised when a print job is rejected because this build is below the server's
    /// minPrinterVersion. The orchestrator should treat this as a terminal update-required
    /// state — show a modal and tear down all connections.
    /// </summary>
    event EventHandler<VersionCheckResult>? UpdateRequired;

    /// <summary>
    /// Uses the same VersionCheckResult payload type as UpdateRequired and
    /// VersionCheckConfigurationError, so handlers can inspect all three results in the same way.
    /// </summary>
    event EventHandler<VersionCheckResult>? UpdateAvailable;

    /// <summary>
    /// Raised when the version floor could not be determined because the server reported a
    /// non-numeric minPrinterVersion (a config error). UI surfaces it as attention, distinct
    /// from the "server unreachable" state. Connections are left running.
    /// </summary>
    event EventHandler<VersionCheckResult>? VersionCheckConfigurationError;
}
