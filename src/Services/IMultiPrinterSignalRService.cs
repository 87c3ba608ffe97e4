using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public interface IMultiPrinterSignalRService
{
    // Events - now with instance GUID for routing
    event EventHandler<(string instanceGuid, bool isConnected, string? message)>? PrinterConnectionStatusChanged;
    event EventHandler<(string instanceGuid, int queueCount)>? PrinterQueueCountChanged;
    event EventHandler<(string instanceGuid, Guid orderId, bool success, string message)>? PrintJobCompleted;
    event EventHandler<VersionCheckResult>? UpdateRequired;
    event EventHandler<VersionCheckResult>? UpdateAvailable;
    event EventHandler<VersionCheckResult>? VersionCheckConfigurationError;

    // Methods
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
    Task RestartAsync(CancellationToken cancellationToken = default);

    // Queue management for staged printing (by instance GUID)
    Task PrintNextQueuedJobAsync(string instanceGuid);
    Task SendTestPrintAsync(string instanceGuid);
}
