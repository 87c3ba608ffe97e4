namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Result of asking the ledger whether a job may be executed.
/// </summary>
public enum PrintJobAdmission
{
    /// <summary>The job was not seen before — execute it.</summary>
    Proceed,

    /// <summary>The job has already executed (and its report is pending or confirmed) — do not execute again, just re-report.</summary>
    AlreadyExecuted,

    /// <summary>Another thread is currently executing this job — do not start a second execution.</summary>
    InProgress,
}

/// <summary>
/// App-level idempotency ledger for print jobs. This is the print path's own idempotency
/// contract (sibling to the printer-config / deactivate one) — the reference to copy for any
/// future once-only command.
///
/// Guards against the two duplicate-print windows in the incident:
/// 1. Duplicate execution — a job already executed is never executed a second time, even if
///    its queue file is redelivered (stale `_inprogress`/`_retry` recovery, reconnect-burst
///    re-enqueue, or the non-atomic MarkJobCompleted rename window).
/// 2. Lost report — a completed job's outcome is buffered and only removed once the server
///    confirms it out-of-band; on restart (or on connect) it is re-sent, so re-reporting never
///    forces a re-execution.
///
/// Confirmation is strictly out-of-band (the HTTP status route), never the job's own SignalR
/// completion ack — see PostJobStatusAction for why a SendAsync result is not a server ack.
/// </summary>
public interface IPrintJobLedger
{
    /// <summary>
    /// Atomically decides whether jobId may execute. Must be called once per dequeued job,
    /// before executing — it closes the in-process window where two concurrently-enqueued
    /// copies of the same job (possible, since EnqueueJob has no dedup) are processed at once.
    /// </summary>
    PrintJobAdmission TryBeginExecution(Guid jobId);

    /// <summary>
    /// Records a job's execution result: clears the in-progress guard and buffers the outcome
    /// for reporting. Must be called exactly once after a TryBeginExecution that returned
    /// Proceed, whether the execution succeeded or failed.
    /// </summary>
    void EndExecution(Guid jobId, bool success);

    /// <summary>
    /// Buffers an outcome directly (no prior admit/execute cycle) — for the printer-removed
    /// path in ProcessJobAsync, where the job was dequeued but its printer queue is gone.
    /// </summary>
    void BufferStatusReport(Guid jobId, bool success, string? errorMessage);

    /// <summary>
    /// Buffered outcomes not yet confirmed by the server, oldest first. Used to drain on
    /// reconnect and to report a failure to the server for a job it still holds Printing.
    /// </summary>
    IReadOnlyList<PendingStatusReport> GetPendingReports();

    /// <summary>
    /// Removes every buffered report with Sequence &lt;= <paramref name="sequence"/> (cumulative
    /// confirmation) and persists. No-op if nothing matches. This is the only way a
    /// confirmation should be applied — never computed from a set-membership difference.
    /// </summary>
    void ConfirmReported(Guid jobId, long sequence);

    /// <summary>
    /// Count of buffered (not-yet-confirmed) reports, for logging only — nothing gates
    /// confirmation on this number.
    /// </summary>
    int PendingReportCount { get; }
}
