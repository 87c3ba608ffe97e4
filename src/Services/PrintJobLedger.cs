/*
 * Records which queue entries this device has printed so that redeliveries are skipped, and
 * buffers status reports that could not be delivered. Both are kept in one JSON file that is
 * loaded in the constructor and rewritten after each change. Callers wrap a print in
 * TryBeginExecution and EndExecution. The in-flight set lives only in memory, so a job that was
 * printing during a crash is admitted again after a restart. Reports go through
 * BufferStatusReport, then GetPendingReports for replay, then ConfirmReported with the sequence
 * that was read. A single lock guards all state and every file write.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// One buffered <c>ReportPrintJobStatus</c> for a queue entry whose delivery did not succeed.
/// </summary>
public class PendingStatusReport
{
    /// <summary>The queue entry the report is about.</summary>
    public Guid JobId { get; set; }

    /// <summary>Whether printing succeeded on this device.</summary>
    public bool Success { get; set; }

    /// <summary>The failure reason carried to the hub, or null on success.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>When the report was buffered, for diagnostics.</summary>
    public DateTimeOffset BufferedAtUtc { get; set; }

    /// <summary>
    /// Monotonic sequence number: orders replays and lets a flush confirm it removed the
    /// exact report version it read (a re-buffered job gets a higher sequence).
    /// </summary>
    public long Sequence { get; set; }
}

/// <summary>
/// A queue entry this device already printed successfully. A redelivery of the same entry
/// is not printed again while the record is retained (48 hours).
/// </summary>
public class ExecutedJobRecord
{
    /// <summary>The executed queue entry.</summary>
    public Guid JobId { get; set; }

    /// <summary>When the successful execution was recorded - the entry's age-out basis.</summary>
    public DateTimeOffset ExecutedAtUtc { get; set; }
}

/// <summary>
/// Crash-safe, file-backed ledger of queue entries this device already executed
/// successfully - plus the buffered status reports still awaiting delivery.
/// </summary>
/// <remarks>
/// Redeliveries of an executed entry are suppressed (<see cref="IPrintJobLedger.TryBeginExecution"/>),
/// and a failed status report to the hub is buffered for replay
/// (<see cref="IPrintJobLedger.BufferStatusReport"/>,
/// <see cref="IPrintJobLedger.GetPendingReports"/>). Both survive a service restart.
/// The file lives in the settings service's <c>AppDataFolder</c>.
/// </remarks>
public class PrintJobLedger : IPrintJobLedger
{
    // Executed records older than this window are dropped so the file does not keep growing.
    private static readonly TimeSpan MaxExecutedAge = TimeSpan.FromHours(48);
    // Bounds so the file cannot grow without limit: oldest executed records are dropped first
    // past MaxExecutedEntries, and the oldest pending report is dropped (with a log line) once
    // MaxPendingReports is reached.
    private const int MaxExecutedEntries = 2000;
    private const int MaxPendingReports = 500;
    /// <summary>
    /// Combined with the settings service's AppDataFolder in the constructor.
    /// </summary>
    private const string LedgerFileName = "print-job-ledger.json";

    /// <summary>
    /// Property names on disk are camelCase. The default case-sensitive matching means a changed
    /// naming policy would leave keys in existing files unmatched, and they would load as empty
    /// lists.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ILogger<PrintJobLedger> _logger;
    private readonly string _ledgerFilePath;
    /// <summary>
    /// One record per JobId; recording the same job again overwrites its timestamp.
    /// </summary>
    private readonly Dictionary<Guid, ExecutedJobRecord> _executed = new();
    /// <summary>
    /// One report per JobId. Buffering the same job again replaces the earlier report and gives it
    /// a higher Sequence.
    /// </summary>
    private readonly Dictionary<Guid, PendingStatusReport> _pending = new();
    private readonly object _lock = new();
    /// <summary>
    /// Last sequence number issued. It is restored from the file, so numbering continues across
    /// restarts.
    /// </summary>
    private long _lastSequence;
    /// <summary>
    /// Jobs between TryBeginExecution and EndExecution. This set is never persisted.
    /// </summary>
    private readonly HashSet<Guid> _inFlight = new();

    public PrintJobLedger(ILogger<PrintJobLedger> logger, ISettingsService settingsService)
    {
        _logger = logger;
        _ledgerFilePath = Path.Combine(settingsService.AppDataFolder, LedgerFileName);
        // Load logs read and parse failures instead of throwing them.
        Load();
    }

    /// <inheritdoc />
    public int PendingReportCount
    {
        get { lock (_lock) return _pending.Count; }
    }

    /// <inheritdoc />
    public PrintJobAdmission TryBeginExecution(Guid jobId)
    {
        lock (_lock)
        {
            // Evicting first stops an expired record from blocking a job: an entry executed 49
            // hours ago is dropped here, and the job gets Proceed.
            EvictExecutedNoLock();
            if (_executed.ContainsKey(jobId)) return PrintJobAdmission.AlreadyExecuted;
            // HashSet.Add returns false when the job is already in flight, so a second concurrent
            // delivery gets InProgress.
            return _inFlight.Add(jobId) ? PrintJobAdmission.Proceed : PrintJobAdmission.InProgress;
        }
    }

    /// <inheritdoc />
    public void EndExecution(Guid jobId, bool success)
    {
        lock (_lock)
        {
            // The in-flight mark is cleared whether or not the print succeeded, so a failed job
            // can be admitted again.
            _inFlight.Remove(jobId);
            if (!success) return; // only successful executions are recorded

            _executed[jobId] = new ExecutedJobRecord
            {
                JobId = jobId,
                ExecutedAtUtc = DateTimeOffset.UtcNow
            };
            EvictExecutedNoLock();
            // A failed write is only logged, so the record may then exist only in memory until a
            // later save succeeds.
            SaveNoLock();
        }
    }

    /// <inheritdoc />
    public void BufferStatusReport(Guid jobId, bool success, string? errorMessage)
    {
        lock (_lock)
        {
            // Replacing an existing job's report does not grow the map, so only a new JobId at the
            // cap forces a drop. With 500 reports pending and a new job, the lowest Sequence goes
            // and the count stays at 500.
            if (_pending.Count >= MaxPendingReports && !_pending.ContainsKey(jobId))
            {
                var oldest = _pending.Values.OrderBy(p => p.Sequence).First();
                _pending.Remove(oldest.JobId);
                _logger.LogWarning(
                    "Buffered status report cap ({Cap}) reached - dropping the oldest undelivered " +
                    "report for job {JobId}. The hub has been unreachable for an unusually long time.",
                    MaxPendingReports, oldest.JobId);
            }

            _pending[jobId] = new PendingStatusReport
            {
                JobId = jobId,
                Success = success,
                ErrorMessage = errorMessage,
                BufferedAtUtc = DateTimeOffset.UtcNow,
                Sequence = ++_lastSequence
            };
            SaveNoLock();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<PendingStatusReport> GetPendingReports()
    {
        // Returns a detached list, oldest first. The report objects are the same instances that
        // are held in the map.
        lock (_lock) return _pending.Values.OrderBy(p => p.Sequence).ToList();
    }

    /// <inheritdoc />
    public void ConfirmReported(Guid jobId, long sequence)
    {
        lock (_lock)
        {
            // A sequence mismatch means the job was buffered again after it was read. If the flush
            // read sequence 7 and a newer report became 9, ConfirmReported(7) leaves report 9 in
            // place.
            if (_pending.TryGetValue(jobId, out var current) && current.Sequence == sequence)
            {
                _pending.Remove(jobId);
                SaveNoLock();
            }
        }
    }

    /// <summary>Drops executed records past the retention window and the oldest past the
    /// count ceiling. No-op when nothing changed, so it is safe to call on every read path.</summary>
    private void EvictExecutedNoLock()
    {
        var cutoff = DateTimeOffset.UtcNow - MaxExecutedAge;
        foreach (var id in _executed.Values.Where(e => e.ExecutedAtUtc < cutoff)
                     .Select(e => e.JobId).ToList())
        {
            _executed.Remove(id);
        }

        // Applied after age pruning: with 2005 records left, the 5 with the oldest ExecutedAtUtc
        // are removed.
        if (_executed.Count > MaxExecutedEntries)
        {
            foreach (var id in _executed.Values.OrderBy(e => e.ExecutedAtUtc)
                         .Take(_executed.Count - MaxExecutedEntries).Select(e => e.JobId).ToList())
            {
                _executed.Remove(id);
            }
        }
    }

    private void Load()
    {
        // A missing file means a first run; both maps stay empty.
        if (!File.Exists(_ledgerFilePath))
        {
            _logger.LogInformation(
                "No print job ledger at {Path} - starting with an empty ledger.", _ledgerFilePath);
            return;
        }

        try
        {
            var json = File.ReadAllText(_ledgerFilePath);
            // Reading and parsing happen before the maps are touched, so an unreadable file leaves
            // the ledger empty. The next save then replaces that file with the in-memory state.
            var state = JsonSerializer.Deserialize<PrintJobLedgerState>(json, _jsonOptions);
            if (state == null)
            {
                _logger.LogWarning(
                    "Print job ledger at {Path} deserialized to null - starting empty.", _ledgerFilePath);
                return;
            }

            lock (_lock)
            {
                // If the file holds duplicate JobIds, the later entries overwrite the earlier
                // ones.
                foreach (var entry in state.ExecutedJobs) _executed[entry.JobId] = entry;
                foreach (var report in state.PendingReports) _pending[report.JobId] = report;
                // Takes the larger of the stored LastSequence and the highest pending Sequence, so
                // new sequences exceed every loaded one even when LastSequence is absent and reads
                // as 0.
                _lastSequence = Math.Max(state.LastSequence,
                    _pending.Values.Count == 0 ? 0 : _pending.Values.Max(p => p.Sequence));
                // Drops records that aged out while the service was down. The result is not
                // written back until the next change saves.
                EvictExecutedNoLock();
            }

            _logger.LogInformation(
                "Loaded print job ledger from {Path}: {Executed} executed job(s), {Pending} status " +
                "report(s) awaiting replay.", _ledgerFilePath, _executed.Count, _pending.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to load print job ledger from {Path} - starting with an empty ledger.",
                _ledgerFilePath);
        }
    }

    /// <summary>Persists the ledger via write-temp-then-replace: a crash mid-write leaves
    /// the previous file intact rather than a truncated one. A failure to write is logged,
    /// never thrown. Caller must hold <see cref="_lock"/>.</summary>
    private void SaveNoLock()
    {
        try
        {
            var state = new PrintJobLedgerState
            {
                ExecutedJobs = _executed.Values.OrderBy(e => e.ExecutedAtUtc).ToList(),
                PendingReports = _pending.Values.OrderBy(p => p.Sequence).ToList(),
                LastSequence = _lastSequence
            };

            var json = JsonSerializer.Serialize(state, _jsonOptions);
            // The same temp path is used on every save, and every save runs under _lock.
            var tempPath = _ledgerFilePath + ".tmp";
            File.WriteAllText(tempPath, json);
            // The replace happens only after the full JSON has been written, so the ledger file
            // holds either the old state or the new one.
            File.Move(tempPath, _ledgerFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to persist print job ledger to {Path}", _ledgerFilePath);
        }
    }

    /// <summary>On-disk wrapper for the ledger file.</summary>
    private class PrintJobLedgerState
    {
        /// <summary>Jobs this device already executed successfully.</summary>
        public List<ExecutedJobRecord> ExecutedJobs { get; set; } = new();

        /// <summary>Buffered reports awaiting delivery to the hub.</summary>
        public List<PendingStatusReport> PendingReports { get; set; } = new();

        /// <summary>Highest sequence handed out, so sequences never repeat across restarts.</summary>
        public long LastSequence { get; set; }
    }
}
