using SoldeVo.WindowsPrinterService.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace SoldeVo.WindowsPrinterService.Services;

public class MultiPrinterSignalRService : IMultiPrinterSignalRService, IDisposable
{
    private readonly ILogger<MultiPrinterSignalRService> _logger;
    private readonly IPrinterManager _printerManager;
    private readonly Printing.IRawPrinter _rawPrinter;
    private readonly IPdfPrintingService _pdfPrintingService;
    private readonly IPrinterConfigurationService _printerConfigService;
    private readonly IVersionCheckService _versionCheckService;
    private readonly IPrinterCapabilityService _printerCapabilityService;
    private readonly IPrintJobLedger _printJobLedger;
    private HubConnection? _hubConnection;
    private CancellationTokenSource? _reconnectCts;
    private readonly object _connectionLock = new();
    private bool _isRunning;

    // Per-printer queues (keyed by InstanceGuid)
    // Queue item: (OrderId, PrintData in native format, OrderInfo)
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentQueue<(Guid orderId, byte[] printData, string orderInfo)>> _printerQueues = new();

    // Cache of print mode per instance guid, populated at registration time from the
    // per-device print mode that the server resolves. Used to dispatch an incoming job to the
    // right queue without waiting for a round-trip to the hub on each delivery.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PrintMode> _printerModeCache = new();

    // Events
    public event EventHandler<(string InstanceGuid, bool IsConnected, string? StatusMessage)>? PrinterConnectionStatusChanged;
    public event EventHandler<(string InstanceGuid, int QueueCount)>? PrinterQueueCountChanged;
    public event EventHandler<(string InstanceGuid, Guid JobId, bool Success, string? ErrorMessage)>? PrintJobCompleted;
    public event EventHandler<VersionCheckResult>? UpdateRequired;
    public event EventHandler<VersionCheckResult>? UpdateAvailable;
    /// <summary>Raised when the version-check configuration is unusable (e.g. placeholder
    /// hostname, endpoint missing). Version compatibility is NOT being enforced - surface
    /// this to the operator so a misconfiguration never silently disables the guard.</summary>
    public event EventHandler<VersionCheckResult>? VersionCheckConfigurationError;

    public MultiPrinterSignalRService(
        ILogger<MultiPrinterSignalRService> logger,
        IPrinterManager printerManager,
        Printing.IRawPrinter rawPrinter,
        IPdfPrintingService pdfPrintingService,
        IPrinterConfigurationService printerConfigService,
        IVersionCheckService versionCheckService,
        IPrinterCapabilityService printerCapabilityService,
        IPrintJobLedger printJobLedger)
    {
        _logger = logger;
        _printerManager = printerManager;
        _rawPrinter = rawPrinter;
        _pdfPrintingService = pdfPrintingService;
        _printerConfigService = printerConfigService;
        _versionCheckService = versionCheckService;
        _printerCapabilityService = printerCapabilityService;
        _printJobLedger = printJobLedger;

        // Subscribe to printer list changes to update registration dynamically
        _printerManager.PrintersListChanged += OnPrintersListChanged;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var hubUrl = _printerManager.Settings.HubHostAndPort;
        if (string.IsNullOrEmpty(hubUrl))
        {
            _logger.LogWarning("Hub URL not configured. SignalR will not start.");
            return;
        }

        // Client<->server version check (independent of the hub connection state, but
        // gates it). A missing/stale server version never blocks connecting; only a real
        // mismatch in which the server demands a NEWER client does - in that case we
        // surface the event so the UI can show "Nuova versione disponibile, aggiorna
        // prima di collegarti" and we refuse to open the hub connection.
        var versionResult = await _versionCheckService.CheckAsync(hubUrl, cancellationToken);

        // A placeholder hostname or unset endpoint is a deployment/configuration problem,
        // NOT a user-facing "update available" condition: surface it loudly (prominent
        // event + error log) and CONTINUE to connect - failing open because an admin
        // typo must never block an operator from printing. Checked before any other
        // result so a misconfiguration is never masked by a cached compatible answer.
        if (versionResult.IsConfigurationError)
        {
            _logger.LogError(
                "Version check misconfigured: {Error} Version compatibility is NOT being enforced.",
                versionResult.ErrorMessage);
            VersionCheckConfigurationError?.Invoke(this, versionResult);
        }
        else if (versionResult.ErrorMessage != null)
        {
            // Unreachable/invalid during startup: proceed - the hub connection failure
            // or a later version re-check will surface the right state once online.
            _logger.LogWarning("Version check skipped: {Error}", versionResult.ErrorMessage);
        }
        else
        {
            if (!versionResult.IsCompatible)
            {
                _logger.LogError(
                    "Version incompatibility: this app is v{Own}, server requires >= v{Min}. Connection aborted.",
                    versionResult.OwnVersion, versionResult.MinRequiredVersion);
                UpdateRequired?.Invoke(this, versionResult);
                return;
            }
            if (versionResult.HasNewVersion)
            {
                _logger.LogInformation(
                    "Update available: this app is v{Own}, server is v{Server}.",
                    versionResult.OwnVersion, versionResult.ServerVersion);
                UpdateAvailable?.Invoke(this, versionResult);
            }
        }

        var printers = _printerManager.EnabledPrinters;
        if (printers.Count == 0)
        {
            _logger.LogInformation("No enabled printers. SignalR will not start.");
            return;
        }

        // Atomic check-and-set to prevent race condition
        lock (_connectionLock)
        {
            if (_isRunning)
            {
                _logger.LogWarning("SignalR service is already running.");
                return;
            }
            _isRunning = true;
        }

        // The source of the previous run, already cancelled by StopAsync, is released first.
        _reconnectCts?.Dispose();
        _reconnectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Initialize queues for each printer
        foreach (var printer in printers)
        {
            if (!string.IsNullOrEmpty(printer.InstanceGuid))
            {
                _printerQueues.TryAdd(printer.InstanceGuid, new System.Collections.Concurrent.ConcurrentQueue<(Guid, byte[], string)>());
            }
        }

        await ConnectAsync(_reconnectCts.Token);
    }

    public async Task StopAsync()
    {
        lock (_connectionLock)
        {
            if (!_isRunning) return;
            _isRunning = false;
        }

        _reconnectCts?.Cancel();

        if (_hubConnection != null)
        {
            try
            {
                await _hubConnection.StopAsync();
                await _hubConnection.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error stopping SignalR connection");
            }
            _hubConnection = null;
        }

        // Update all printer statuses
        foreach (var printer in _printerManager.EnabledPrinters)
        {
            if (!string.IsNullOrEmpty(printer.InstanceGuid))
            {
                _printerManager.UpdatePrinterStatus(printer.InstanceGuid, PrinterStatus.Disconnected);
            }
        }

        _printerModeCache.Clear();

        _logger.LogInformation("SignalR service stopped.");
    }

    public async Task RestartAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Restarting SignalR service...");
        await StopAsync();
        await Task.Delay(500, cancellationToken);
        await StartAsync(cancellationToken);
        _logger.LogInformation("SignalR service restarted.");
    }

    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        var baseUrl = _printerManager.Settings.HubHostAndPort;
        if (string.IsNullOrEmpty(baseUrl))
            return;

        // Validate that the configured Hub URL is a well-formed absolute HTTP(S) URL
        // before building the SignalR endpoint. A malformed value (typo, stray
        // whitespace, missing scheme) would otherwise surface later as an opaque
        // provisioning/connection failure; here we fail fast with a clear error.
        if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var hubBaseUri) ||
            (hubBaseUri.Scheme != Uri.UriSchemeHttp && hubBaseUri.Scheme != Uri.UriSchemeHttps))
        {
            _logger.LogError(
                "Invalid Hub URL '{HubUrl}'. SignalR connection aborted.",
                baseUrl);
            return;
        }

        // Build the SignalR endpoint as an absolute URI (independent of any base path).
        var fullUrl = new Uri(hubBaseUri, "api/orderHub").ToString();


        _logger.LogInformation("Connecting to SignalR hub at {Url}", fullUrl);

        // Set all printers to connecting
        foreach (var printer in _printerManager.EnabledPrinters)
        {
            if (!string.IsNullOrEmpty(printer.InstanceGuid))
            {
                _printerManager.UpdatePrinterStatus(printer.InstanceGuid, PrinterStatus.Connecting);
            }
        }

        // A retry replaces the connection that failed or closed, so that one is disposed first.
        if (_hubConnection != null)
        {
            await _hubConnection.DisposeAsync();
        }

        _hubConnection = new HubConnectionBuilder()
            .WithUrl(fullUrl, options =>
            {
                if (SslConfiguration.ShouldBypassSslValidation)
                {
                    options.HttpMessageHandlerFactory = handler =>
                    {
                        if (handler is HttpClientHandler httpHandler)
                        {
                            httpHandler.ServerCertificateCustomValidationCallback =
                                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                        }
                        return handler;
                    };
                }
            })
            .WithAutomaticReconnect([
                TimeSpan.Zero,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(30)
            ])
            .Build();

        // Setup event handlers
        _hubConnection.Reconnecting += (error) =>
        {
            _logger.LogWarning(error, "SignalR reconnecting...");
            foreach (var printer in _printerManager.EnabledPrinters)
            {
                if (!string.IsNullOrEmpty(printer.InstanceGuid))
                {
                    _printerManager.UpdatePrinterStatus(printer.InstanceGuid, PrinterStatus.Connecting, "Riconnessione in corso...");
                }
            }
            return Task.CompletedTask;
        };

        _hubConnection.Reconnected += async (connectionId) =>
        {
            _logger.LogInformation("SignalR reconnected with connection ID: {ConnectionId}", connectionId);
            await RegisterAllPrintersAsync();
            await FlushPendingStatusReportsAsync();
        };

        _hubConnection.Closed += async (error) =>
        {
            _logger.LogWarning(error, "SignalR connection closed.");
            foreach (var printer in _printerManager.EnabledPrinters)
            {
                if (!string.IsNullOrEmpty(printer.InstanceGuid))
                {
                    _printerManager.UpdatePrinterStatus(printer.InstanceGuid, PrinterStatus.Disconnected);
                }
            }

            if (_isRunning && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(5000, cancellationToken);
                if (_isRunning)
                {
                    await ConnectAsync(cancellationToken);
                }
            }
        };

        // Register multi-printer PrintJob handler
        // (string targetInstanceGuid, Guid orderId, byte[] printData, string orderInfo)
        _hubConnection.On<string, Guid, byte[], string>("PrintJob", HandlePrintJobAsync);

        // Legacy handler for backwards compatibility (routes to first printer)
        _hubConnection.On<Guid, byte[], string>("PrintJobLegacy", HandleLegacyPrintJobAsync);

        try
        {
            await _hubConnection.StartAsync(cancellationToken);
            _logger.LogInformation("SignalR connected successfully.");
            await RegisterAllPrintersAsync();
            await FlushPendingStatusReportsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to SignalR hub");
            foreach (var printer in _printerManager.EnabledPrinters)
            {
                if (!string.IsNullOrEmpty(printer.InstanceGuid))
                {
                    _printerManager.UpdatePrinterStatus(printer.InstanceGuid, PrinterStatus.Error, ex.Message);
                }
            }

            if (_isRunning && !cancellationToken.IsCancellationRequested)
            {
                // A stop cancels the wait. WhenAny does not throw on the cancelled delay, so
                // StartAsync returns to its caller instead of throwing, and no retry follows.
                await Task.WhenAny(Task.Delay(10000, cancellationToken));
                if (_isRunning && !cancellationToken.IsCancellationRequested)
                {
                    await ConnectAsync(cancellationToken);
                }
            }
        }
    }

    private async Task RegisterAllPrintersAsync()
    {
        if (_hubConnection?.State != HubConnectionState.Connected)
        {
            _logger.LogWarning("Cannot register printers - not connected");
            return;
        }

        var printers = _printerManager.EnabledPrinters;
        _logger.LogInformation("Registering {Count} enabled printers", printers.Count);

        foreach (var printer in printers)
        {
            if (string.IsNullOrEmpty(printer.InstanceGuid))
            {
                _logger.LogWarning("Skipping printer {Name} - no InstanceGuid configured. Use 'Ri-Associa' to pair this printer.", printer.Name);
                _printerManager.UpdatePrinterStatusById(printer.Id, PrinterStatus.Error, "GUID non configurato - usa Ri-Associa");
                continue;
            }

            try
            {
                // Resolve the effective print mode from the hub for this printer.
                var hubBaseUrl = _printerManager.Settings.HubHostAndPort;
                var (printMode, _) = await _printerConfigService.FetchConfigurationAsync(
                    hubBaseUrl, printer.InstanceGuid, printer.WindowsPrinterName, CancellationToken.None);

                _printerModeCache[printer.InstanceGuid] = printMode;

                await _hubConnection!.InvokeAsync("RegisterPrinterClient", printer.InstanceGuid);
                _logger.LogInformation("Registered printer {Name} ({Guid}) with hub", printer.Name, printer.InstanceGuid);
                _printerManager.UpdatePrinterStatus(printer.InstanceGuid, PrinterStatus.Connected);
                PrinterConnectionStatusChanged?.Invoke(this, (printer.InstanceGuid, true, "Connesso"));

                // Report client version (non-blocking, non-fatal)
                await ReportClientVersionForPrinterAsync(printer);

                // Report printer hardware capabilities (paper width, driver)
                await ReportCapabilitiesForPrinterAsync(printer);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to register printer {Guid}", printer.InstanceGuid);
                _printerManager.UpdatePrinterStatus(printer.InstanceGuid, PrinterStatus.Error, ex.Message);
                PrinterConnectionStatusChanged?.Invoke(this, (printer.InstanceGuid, false, ex.Message));
            }
        }
    }

    private async Task ReportClientVersionForPrinterAsync(PrinterConfiguration printer)
    {
        try
        {
            if (_hubConnection?.State != HubConnectionState.Connected) return;
            await _hubConnection.InvokeAsync("SetPrinterClientVersion",
                printer.InstanceGuid, _versionCheckService.OwnVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to report client version for printer {Name} ({Guid})",
                printer.Name, printer.InstanceGuid);
        }
    }

    private async Task ReportCapabilitiesForPrinterAsync(PrinterConfiguration printer)
    {
        if (string.IsNullOrEmpty(printer.InstanceGuid) || string.IsNullOrEmpty(printer.WindowsPrinterName))
            return;

        try
        {
            var caps = _printerCapabilityService.GetCapabilities(printer.WindowsPrinterName);

            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                await _hubConnection.InvokeAsync("ReportPrinterCapabilities", printer.InstanceGuid, caps);
                _logger.LogInformation(
                    "Reported capabilities for printer {Name} ({Guid}): PaperWidthMm={PaperWidthMm}, Driver={Driver}",
                    printer.Name, printer.InstanceGuid, caps.DetectedPaperWidthMm, caps.DriverName ?? "unknown");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to report capabilities for printer {Name} ({Guid})",
                printer.Name, printer.InstanceGuid);
        }
    }

    /// <summary>
    /// Queries printer hardware capabilities and notifies the hub. Call when a new printer
    /// is added or its Windows-printer association changes so the hub's persisted
    /// capabilities stay up to date.
    /// </summary>
    public async Task ReportPrinterCapabilitiesAsync(string instanceGuid)
    {
        var printer = _printerManager.GetPrinterByInstanceGuid(instanceGuid);
        if (printer == null)
        {
            _logger.LogWarning("Cannot report capabilities - printer not found: {Guid}", instanceGuid);
            return;
        }

        await ReportCapabilitiesForPrinterAsync(printer);
    }

    /// <summary>
    /// Reports the outcome of an order's print job back to the hub, keyed by the
    /// print_job_id (which the hub sends as the job's orderId on PrintJob/PrintJobLegacy).
    /// </summary>
    private async Task ReportPrintJobStatusAsync(Guid jobId, bool success, string? errorMessage)
    {
        try
        {
            if (_hubConnection?.State == HubConnectionState.Connected)
            {
                await _hubConnection.InvokeAsync(
                    "ReportPrintJobStatus",
                    jobId.ToString(),
                    success,
                    errorMessage);
            }
            else
            {
                // Hub unreachable: buffer the report so FlushPendingStatusReportsAsync
                // replays it once the connection is re-established.
                _logger.LogWarning(
                    "Hub not connected (state: {State}) when reporting print job {JobId} (success={Success}) - buffering for replay on reconnect.",
                    _hubConnection?.State.ToString() ?? "null", jobId, success);
                _printJobLedger.BufferStatusReport(jobId, success, errorMessage);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to notify hub of print job {JobId} outcome (success={Success}) - buffering for replay on reconnect.",
                jobId, success);
            _printJobLedger.BufferStatusReport(jobId, success, errorMessage);
        }
    }

    /// <summary>
    /// Replays, in order, the status reports that could not be delivered while the hub
    /// was unreachable (buffered by <see cref="IPrintJobLedger.BufferStatusReport"/> from
    /// the success/failure paths). Invoked right after a (re)connect so the backend
    /// reconciles the print_job rows instead of leaving them stuck in DISPATCHED
    /// forever. A report stays buffered if it still cannot be delivered, so the next
    /// reconnect retries it.
    /// </summary>
    private async Task FlushPendingStatusReportsAsync()
    {
        var pending = _printJobLedger.GetPendingReports();
        if (pending.Count == 0)
            return;

        _logger.LogInformation(
            "Replaying {Count} buffered print job status report(s) to the hub.",
            pending.Count);

        foreach (var report in pending)
        {
            if (_hubConnection?.State != HubConnectionState.Connected)
            {
                _logger.LogWarning(
                    "Connection lost while replaying buffered status reports - {Count} report(s) remain buffered.",
                    _printJobLedger.PendingReportCount);
                break;
            }

            try
            {
                await _hubConnection.InvokeAsync(
                    "ReportPrintJobStatus",
                    report.JobId.ToString(),
                    report.Success,
                    report.ErrorMessage);
                _printJobLedger.ConfirmReported(report.JobId, report.Sequence);
                _logger.LogInformation(
                    "Replayed buffered status report for print job {JobId} (success={Success}).",
                    report.JobId, report.Success);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to replay buffered status report for print job {JobId} - it stays buffered for the next attempt.",
                    report.JobId);
                break;
            }
        }
    }

    /// <summary>
    /// Handles multi-printer print job routing
    /// </summary>
    /// <param name="targetInstanceGuid">Target printer's InstanceGuid</param>
    /// <param name="orderId">Order ID for tracking</param>
    /// <param name="printData">Print data in native format (ESC/POS bytes for thermal printers, PDF bytes for standard printers)</param>
    /// <param name="orderInfo">Display info for queue UI</param>
    private async Task HandlePrintJobAsync(string targetInstanceGuid, Guid orderId, byte[] printData, string orderInfo)
    {
        _logger.LogInformation("Received print job for printer {Guid}, order {OrderId}", targetInstanceGuid, orderId);

        // Safety/idempotency net: re-check the ledger BEFORE executing. A job id this
        // companion has already completed is NEVER re-printed; we only re-report success
        // so the backend reconciles its print_job row. A job already in flight is
        // ignored so it cannot be enqueued twice.
        var admission = _printJobLedger.TryBeginExecution(orderId);
        if (admission == PrintJobAdmission.AlreadyExecuted)
        {
            _logger.LogWarning(
                "Print job {OrderId} was already printed by this companion - not reprinting. Re-reporting success to the hub.",
                orderId);
            await ReportPrintJobStatusAsync(orderId, true, null);
            return;
        }
        if (admission == PrintJobAdmission.InProgress)
        {
            _logger.LogWarning(
                "Print job {OrderId} is already being processed - ignoring duplicate delivery.",
                orderId);
            return;
        }

        var printer = _printerManager.GetPrinterByInstanceGuid(targetInstanceGuid);
        if (printer == null)
        {
            _logger.LogWarning("Received print job for unknown printer {Guid}", targetInstanceGuid);
            _printJobLedger.EndExecution(orderId, success: false);
            await ReportPrintJobStatusAsync(orderId, false, $"Printer GUID {targetInstanceGuid} not found on this companion.");
            return;
        }

        if (!printer.IsEnabled)
        {
            _logger.LogWarning("Received print job for disabled printer {Name}", printer.Name);
            _printJobLedger.EndExecution(orderId, success: false);
            await ReportPrintJobStatusAsync(orderId, false, $"Printer '{printer.Name}' is disabled.");
            return;
        }

        // Determine print mode
        var printMode = _printerModeCache.GetValueOrDefault(targetInstanceGuid, PrintMode.Immediate);

        if (printMode == PrintMode.Immediate)
        {
            // Print immediately
            await ExecutePrintJobAsync(printer, orderId, printData, orderInfo);
        }
        else
        {
            // Queue for later
            var queue = _printerQueues.GetOrAdd(targetInstanceGuid, _ => new System.Collections.Concurrent.ConcurrentQueue<(Guid, byte[], string)>());
            queue.Enqueue((orderId, printData, orderInfo));
            var count = queue.Count;

            _printerManager.UpdatePrinterQueueCount(targetInstanceGuid, count);
            PrinterQueueCountChanged?.Invoke(this, (targetInstanceGuid, count));

            _logger.LogInformation("Queued print job for {Name}. Queue size: {Count}", printer.Name, count);
        }
    }

    /// <summary>
    /// Handles legacy print jobs (backwards compatibility - routes to first printer)
    /// </summary>
    private async Task HandleLegacyPrintJobAsync(Guid orderId, byte[] printData, string orderInfo)
    {
        var firstPrinter = _printerManager.EnabledPrinters.FirstOrDefault();
        if (firstPrinter != null && !string.IsNullOrEmpty(firstPrinter.InstanceGuid))
        {
            _logger.LogWarning("Received legacy print job, routing to first printer {Name}", firstPrinter.Name);
            await HandlePrintJobAsync(firstPrinter.InstanceGuid, orderId, printData, orderInfo);
        }
        else
        {
            _logger.LogWarning("Received legacy print job {OrderId}, but the first enabled printer is missing or has no GUID", orderId);
            await ReportPrintJobStatusAsync(orderId, false, "No first enabled printer with a GUID on this companion.");
        }
    }

    /// <summary>
    /// Executes print job based on printer type. trackInLedger=false for test prints, which
    /// are not backend jobs and must not pollute the dedup ledger.
    /// </summary>
    private async Task ExecutePrintJobAsync(PrinterConfiguration printer, Guid orderId, byte[] printData, string orderInfo, bool trackInLedger = true)
    {
        try
        {
            _logger.LogInformation("Executing print job for {Name}, order {OrderId}", printer.Name, orderId);

            bool success;
            string message;

            if (printer.PrinterType == LocalPrinterType.EscPos)
            {
                // ESC/POS printer (Epson TM series, etc.)
                success = await _rawPrinter.PrintRawAsync(printer.WindowsPrinterName, printData);
                message = success ? "Stampato correttamente" : "Errore stampa ESC/POS";
            }
            else
            {
                // Standard printer - PDF data
                var (pdfSuccess, pdfMessage) = await _pdfPrintingService.PrintPdfAsync(printer.WindowsPrinterName, printData, orderId, printer.PaperSize);
                success = pdfSuccess;
                message = pdfSuccess ? "Stampato correttamente" : (pdfMessage ?? "Errore stampa PDF");
            }

            if (success)
            {
                _logger.LogInformation("Print job completed successfully for {Name}", printer.Name);
                // Record before reporting the status so a status-report failure can
                // never cause a reprint re-dispatch.
                if (trackInLedger) _printJobLedger.EndExecution(orderId, success: true);
                await ReportPrintJobStatusAsync(orderId, true, null);
            }
            else
            {
                // Failed so the backend marks the print job FAILED and retries it later
                // (the ledger is released so the retry can be executed).
                _logger.LogError("Print job failed for {Name}", printer.Name);
                if (trackInLedger) _printJobLedger.EndExecution(orderId, success: false);
                await ReportPrintJobStatusAsync(orderId, false, message);
            }
            PrintJobCompleted?.Invoke(this, (printer.InstanceGuid, orderId, success, message));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing print job for {Name}", printer.Name);
            if (trackInLedger) _printJobLedger.EndExecution(orderId, success: false);
            await ReportPrintJobStatusAsync(orderId, false, ex.Message);
            PrintJobCompleted?.Invoke(this, (printer.InstanceGuid, orderId, false, ex.Message));
        }
    }

    /// <summary>
    /// Prints the next job in a printer's queue (for staged mode)
    /// </summary>
    public async Task PrintNextQueuedJobAsync(string instanceGuid)
    {
        var printer = _printerManager.GetPrinterByInstanceGuid(instanceGuid);
        if (printer == null)
        {
            _logger.LogWarning("Cannot print - printer not found: {Guid}", instanceGuid);
            return;
        }

        if (_printerQueues.TryGetValue(instanceGuid, out var queue) && queue.TryDequeue(out var job))
        {
            await ExecutePrintJobAsync(printer, job.orderId, job.printData, job.orderInfo);

            var count = queue.Count;
            _printerManager.UpdatePrinterQueueCount(instanceGuid, count);
            PrinterQueueCountChanged?.Invoke(this, (instanceGuid, count));
        }
        else
        {
            _logger.LogInformation("No jobs in queue for printer {Name}", printer.Name);
        }
    }

    public async Task SendTestPrintAsync(string instanceGuid)
    {
        var printer = _printerManager.GetPrinterByInstanceGuid(instanceGuid);
        if (printer == null || string.IsNullOrEmpty(printer.WindowsPrinterName))
        {
            _logger.LogWarning("Cannot send test print - printer not found or not configured");
            return;
        }

        _logger.LogInformation("Sending test print to {Name}", printer.Name);

        // Create simple test data based on printer type
        byte[] testData;
        if (printer.PrinterType == LocalPrinterType.EscPos)
        {
            // ESC/POS test print with line feeds and cut command
            var escposText = $"=== TEST STAMPA ===\n" +
                      $"Stampante: {printer.Name}\n" +
                      $"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}\n" +
                      $"==================\n\n\n";
            testData = System.Text.Encoding.UTF8.GetBytes(escposText);
            // Add ESC/POS cut command (GS V 0)
            testData = testData.Concat(new byte[] { 0x1D, 0x56, 0x00 }).ToArray();
        }
        else
        {
            _logger.LogWarning("Test print for standard printers not yet implemented");
            return;
        }

        // A test is not a backend job: don't consume (or pollute) the dedup ledger.
        await ExecutePrintJobAsync(printer, Guid.NewGuid(), testData, "Test Print", trackInLedger: false);
    }

    private async void OnPrintersListChanged(object? sender, EventArgs e)
    {
        var printers = _printerManager.EnabledPrinters;

        // Connect if not running and we have enabled printers
        if (printers.Count > 0 && !_isRunning)
        {
            _logger.LogInformation("Printer list changed with {Count} enabled printers, starting SignalR connection", printers.Count);
            await StartAsync();
        }
        // Disconnect if no enabled printers
        else if (printers.Count == 0 && _isRunning)
        {
            _logger.LogInformation("No enabled printers remaining, stopping SignalR connection");
            await StopAsync();
        }
        else if (_hubConnection?.State == HubConnectionState.Connected)
        {
            _logger.LogInformation("Printer list changed, re-registering printers");
            await RegisterAllPrintersAsync();
        }
    }

    public void Dispose()
    {
        _printerManager.PrintersListChanged -= OnPrintersListChanged;
        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();
        _hubConnection?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
    }
}
