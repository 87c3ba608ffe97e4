using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Reads the effective PrintMode (OnDemandWindows vs Immediate) for a local printer from the server's
/// public batch (<c>GET /api/print/state/public</c>) and reports the local printer's Windows readiness
/// (<c>PUT /api/printers/{name}/status</c>).
///
/// Replaces the legacy per-PC mechanism (SignalR HandlePrinterConfiguration, which dispatched by
/// InstanceId — the dead guid — and whose AssignmentsListPayload hardcoded PrintMode=0) — PrintMode is
/// now server-authoritative: it resolves per local printer (exact ServerDevice.InstanceId match, same
/// model as PrinterManager.GetPrinterByInstanceGuid) and persists it onto the matching
/// PrinterConfiguration, where PrintJobManager's OnDemand gate already reads it.
/// </summary>
public interface IPrinterConfigurationService
{
    /// <summary>
    /// Fetches the effective PrintMode for the local printer identified by <paramref name="instanceGuid"/>
    /// (the v2 ServerDevice.InstanceId) and persists it onto the matching local printer, so the value is
    /// durably re-applied after a service restart (which also re-POSTs its capabilities, re-triggering this
    /// fetch). A 404 is not an error — treated as "not assigned" and reported as Immediate without writing
    /// (the caller, OnCapabilitiesAckAsync, already marks connected for any non-401 outcome). Never throws —
    /// transport/parse failures are logged and returned as Immediate + an error message so a blip can't
    /// flip the capability-ack path to "disconnected".
    /// </summary>
    Task<(PrintMode Mode, string? ErrorMessage)> FetchConfigurationAsync(
        string hubHostAndPort,
        string instanceGuid,
        string localPrinterName,
        CancellationToken cancellationToken);
}
