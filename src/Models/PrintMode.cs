namespace SoldeVo.WindowsPrinterService.Models;

/// <summary>
/// Effective print mode of a local printer, resolved from the server. Controls
/// how the local service processes a job after enqueueing.
/// </summary>
public enum PrintMode
{
    /// <summary>Immediate printing — the service prints each job on arrival.</summary>
    Immediate = 0,

    /// <summary>
    /// On-demand (Windows) — the service enqueues jobs and waits for a
    /// print-next request before printing the next queued job.
    /// </summary>
    OnDemandWindows = 1,
}
