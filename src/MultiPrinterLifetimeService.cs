/*
 * Runs a Windows Forms tray UI on its own STA thread alongside the host, and starts the printer
 * real-time connections once that UI exists. StartAsync launches the UI thread, which shows the
 * welcome dialog on the first run, then builds the dashboard, context menu and tray icon and
 * captures its synchronization context in _uiContext. A
 * background task waits on _uiThreadReady and only then starts the connection service. Events from
 * the printer manager and the connection service are marshalled through _uiContext to refresh the
 * tray icon, the menu's printer list and the dashboard log. StopAsync stops the connections,
 * unsubscribes, then posts the UI teardown and waits up to five seconds for it.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SoldeVo.WindowsPrinterService.Forms;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Services;

namespace SoldeVo.WindowsPrinterService;

/// <summary>
/// Multi-printer lifetime service that manages SignalR connections for all configured printers
/// and provides a tray icon with dashboard UI.
/// </summary>
public class MultiPrinterLifetimeService : IHostedService
{
    private readonly ILogger<MultiPrinterLifetimeService> _logger;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly IServiceProvider _serviceProvider;
    private readonly IPrinterManager _printerManager;
    private readonly IMultiPrinterSignalRService _signalRService;

    /// <summary>
    /// Starts unsignalled and is set only after the dashboard and application context exist, so the
    /// connection service never starts before _uiContext is available to marshal its events.
    /// </summary>
    private readonly ManualResetEvent _uiThreadReady = new ManualResetEvent(false);

    private ApplicationContext? _applicationContext;
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _contextMenu;
    private PrinterDashboardForm? _dashboardForm;
    /// <summary>
    /// Captured on the UI thread in InitializeMainUI; every handler that touches controls posts
    /// through it, and skips that work or falls back while it is still null.
    /// </summary>
    private SynchronizationContext? _uiContext;

    private Icon? _iconDefault;
    private Icon? _iconConnected;
    private Icon? _iconPartial;
    private Icon? _iconDisconnected;

    public MultiPrinterLifetimeService(
        ILogger<MultiPrinterLifetimeService> logger,
        IHostApplicationLifetime appLifetime,
        IServiceProvider serviceProvider,
        IPrinterManager printerManager,
        IMultiPrinterSignalRService signalRService)
    {
        _logger = logger;
        _appLifetime = appLifetime;
        _serviceProvider = serviceProvider;
        _printerManager = printerManager;
        _signalRService = signalRService;

        // Subscribed at construction, before the UI exists, so each handler must tolerate null UI
        // fields; the same handlers are removed in StopAsync.
        _printerManager.PrinterStatusChanged += OnPrinterStatusChanged;
        _printerManager.PrinterQueueChanged += OnPrinterQueueChanged;
        _printerManager.PrintersListChanged += OnPrintersListChanged;
        _signalRService.PrintJobCompleted += OnPrintJobCompleted;
        _signalRService.UpdateRequired += OnUpdateRequired;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("MultiPrinterLifetimeService starting...");

        // These registrations tie tray icon cleanup and a final log line to the host's stopping
        // and stopped notifications.
        _appLifetime.ApplicationStopping.Register(() => OnStopping());
        _appLifetime.ApplicationStopped.Register(() => OnStopped());

        // 1. Start the WinForms UI thread (STA) immediately
        var uiThread = new Thread(() =>
        {
            try
            {
                // Auto-install is disabled and the context is set explicitly before any control is
                // created, so SynchronizationContext.Current is this context when InitializeMainUI
                // captures it.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                _logger.LogInformation("WindowsFormsSynchronizationContext set for UI thread.");

                // First run (no settings file yet): the welcome dialog is shown here, so that it
                // and every later form live on this one UI thread; closing it without completing
                // it ends the program.
                if (!_serviceProvider.GetRequiredService<ISettingsService>().SettingsFileExists())
                {
                    using var welcome = ActivatorUtilities.CreateInstance<WelcomeDialog>(_serviceProvider);
                    // A stop meanwhile (Ctrl+C) closes the dialog, so this thread ends with the host.
                    var welcomeContext = SynchronizationContext.Current;
                    using var closeOnStop = _appLifetime.ApplicationStopping.Register(() => welcomeContext.Post(_ => welcome.Close(), null));
                    if (welcome.ShowDialog() != DialogResult.OK)
                    {
                        _logger.LogInformation("Welcome dialog closed without completing setup. Stopping application.");
                        _appLifetime.StopApplication();
                        return;
                    }
                }

                InitializeMainUI();

                if (_dashboardForm == null || _applicationContext == null)
                {
                    _logger.LogError("Dashboard form failed to initialize. Cannot start WinForms message loop.");
                    _appLifetime.StopApplication();
                    return;
                }

                _logger.LogInformation("WinForms UI initialized. Starting message loop.");
                // Signalled before Application.Run, so work posted by the connection task is
                // queued until the message loop starts pumping it.
                _uiThreadReady.Set();

                // The loop runs until ExitThread is called or the context's main form closes;
                // DashboardForm_FormClosing turns user closes into hides, so normally only
                // shutdown ends it.
                Application.Run(_applicationContext);

                _logger.LogInformation("WinForms message loop stopped.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in WinForms thread.");
                _appLifetime.StopApplication();
            }
        })
        {
            Name = "MultiPrinterUIThread",
        };

        // Windows Forms controls and modal dialogs need a single-threaded apartment, and the
        // apartment state must be set before Start.
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();

        // 2. Start SignalR connections after UI thread signals readiness
        _ = Task.Run(async () =>
        {
            // Blocks a thread-pool thread rather than the host's start call, so StartAsync returns
            // at once while the UI is still being built.
            _logger.LogInformation("Waiting for UI thread to be ready before starting SignalR...");
            _uiThreadReady.WaitOne();
            _logger.LogInformation("UI thread ready. Starting SignalR connections...");

            await StartSignalRConnectionsAsync(cancellationToken);
        }, cancellationToken);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("MultiPrinterLifetimeService stopping...");

        // Connections are stopped before unsubscribing, so late status or completion events still
        // find their handlers, and before the UI is torn down.
        await StopSignalRConnectionsAsync();

        _printerManager.PrinterStatusChanged -= OnPrinterStatusChanged;
        _printerManager.PrinterQueueChanged -= OnPrinterQueueChanged;
        _printerManager.PrintersListChanged -= OnPrintersListChanged;
        _signalRService.PrintJobCompleted -= OnPrintJobCompleted;
        _signalRService.UpdateRequired -= OnUpdateRequired;

        if (_uiContext != null)
        {
            var tcs = new TaskCompletionSource<bool>();

            // Disposal must run on the UI thread that created the controls, so it is posted here
            // and the caller waits on a completion source.
            _uiContext.Post(_ =>
            {
                try
                {
                    if (_dashboardForm != null && !_dashboardForm.IsDisposed)
                    {
                        _dashboardForm.Close();
                        _dashboardForm.Dispose();
                        _dashboardForm = null;
                    }

                    if (_notifyIcon != null)
                    {
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                        _logger.LogInformation("Tray icon disposed.");
                    }

                    // ExitThread ends the message loop started by Application.Run, which lets the
                    // UI thread finish.
                    if (Application.MessageLoop)
                    {
                        Application.ExitThread();
                    }
                }
                finally
                {
                    // Set in finally so that a throw during disposal still releases the wait
                    // below.
                    tcs.SetResult(true);
                }
            }, null);

            // Waits for the teardown, the 5000 ms delay or cancellation, whichever comes first;
            // WhenAny does not throw on a cancelled delay, so shutdown proceeds in every case.
            await Task.WhenAny(tcs.Task, Task.Delay(5000, cancellationToken));
        }
        else
        {
            _logger.LogWarning("No UI context available during shutdown");
        }
    }

    private void InitializeMainUI()
    {
        _dashboardForm = _serviceProvider.GetRequiredService<PrinterDashboardForm>();

        if (_dashboardForm == null)
        {
            _logger.LogError("Failed to create PrinterDashboardForm.");
            return;
        }

        _dashboardForm.FormClosing += DashboardForm_FormClosing;
        // The dashboard becomes the main form of the context that Application.Run pumps.
        _applicationContext = new ApplicationContext(_dashboardForm);

        _uiContext = SynchronizationContext.Current;

        // Context Menu
        _contextMenu = new ContextMenuStrip();

        // Version header (non-clickable label)
        string version = ReadOwnVersion();
        // Items 0 to 2 (version label, separator, printer header) are fixed;
        // UpdateTrayMenuPrinterList relies on printer entries starting at index 3.
        _contextMenu.Items.Add("SoldeVo Printer v" + version).Enabled = false;
        _contextMenu.Items.Add("-");

        // Printer list section
        var printerListHeader = new ToolStripMenuItem("Stampanti:");
        printerListHeader.Enabled = false;
        _contextMenu.Items.Add(printerListHeader);
        // Called while the menu holds exactly the three fixed items, so the printer entries go in
        // at index 3 and the separator added next closes that section.
        UpdateTrayMenuPrinterList();
        _contextMenu.Items.Add("-");

        _contextMenu.Items.Add("Apri Dashboard", null, OnShowDashboardClicked);
        _contextMenu.Items.Add("Impostazioni...", null, OnSettingsClicked);
        _contextMenu.Items.Add("Apri cartella log...", null, OnOpenLogsClicked);
        _contextMenu.Items.Add("-");
        _contextMenu.Items.Add("Esci", null, OnExitClicked);

        // Tray icons
        _iconDefault = SystemIcons.Application;
        // Stock system icons stand for the four states chosen in UpdateTrayIcon: no printers
        // configured, all connected, some connected, none connected.
        _iconConnected = SystemIcons.Shield;
        _iconPartial = SystemIcons.Information;
        _iconDisconnected = SystemIcons.Warning;

        _notifyIcon = new NotifyIcon
        {
            ContextMenuStrip = _contextMenu,
            Text = "SoldeVo Printer Service",
            Visible = true,
            Icon = _iconDefault,
        };
        _notifyIcon.DoubleClick += (s, e) => ShowDashboard();

        UpdateTrayIcon();
        _logger.LogInformation("Main UI and tray icon initialized.");
    }

    private async Task StartSignalRConnectionsAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_printerManager.Settings.HubHostAndPort))
        {
            _logger.LogWarning("Hub URL not configured. SignalR connections will not start.");
            return;
        }

        var enabledPrinters = _printerManager.EnabledPrinters;
        if (enabledPrinters.Count == 0)
        {
            _logger.LogInformation("No enabled printers configured. SignalR connections will not start.");
            return;
        }

        _logger.LogInformation("Starting SignalR connections for {Count} printers...", enabledPrinters.Count);

        try
        {
            await _signalRService.StartAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start SignalR service");
        }
    }

    private async Task StopSignalRConnectionsAsync()
    {
        _logger.LogInformation("Stopping SignalR connections...");

        try
        {
            await _signalRService.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping SignalR service");
        }
    }

    // ===========================================================================================
    // UI Event Handlers
    // ===========================================================================================

    private void DashboardForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only user-initiated closes are cancelled and turned into a hide, so the form survives
        // and can be shown again from the tray; other close reasons go ahead.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            _logger.LogInformation("Dashboard closing by user. Minimizing to tray.");
            e.Cancel = true;
            _dashboardForm?.Hide();
            _notifyIcon?.ShowBalloonTip(1000, "SoldeVo Printer Service", "L'applicazione e stata minimizzata nell'area di notifica.", ToolTipIcon.Info);
        }
    }

    private void ShowDashboard()
    {
        // Recreates the dashboard from the container if it is missing or disposed, and reattaches
        // the hide-on-close handler.
        if (_dashboardForm == null || _dashboardForm.IsDisposed)
        {
            _dashboardForm = _serviceProvider.GetRequiredService<PrinterDashboardForm>();
            if (_dashboardForm != null)
            {
                _dashboardForm.FormClosing += DashboardForm_FormClosing;
            }
        }

        if (_dashboardForm != null)
        {
            _dashboardForm.Show();
            _dashboardForm.Activate();
            // Restoring to Normal also brings back a dashboard that was minimized, not only one
            // that was hidden.
            _dashboardForm.WindowState = FormWindowState.Normal;
        }
    }

    // ===========================================================================================
    // Tray Icon Update
    // ===========================================================================================

    private void UpdateTrayIcon()
    {
        if (_notifyIcon == null) return;

        // Counts are read on the calling thread; only the assignments to the control are posted to
        // the UI thread.
        var connectedCount = _printerManager.GetConnectedPrinterCount();
        var totalCount = _printerManager.EnabledPrinters.Count;
        var totalQueue = _printerManager.GetTotalQueueCount();

        string statusText;
        Icon selectedIcon;

        // Example: 3 enabled printers, 2 connected and 5 queued give "Parziale (2/3) - 5 in coda"
        // with the information icon. With 3 of 3 connected the text is "Connesso (3 stampanti)"
        // and the shield icon is used.
        if (totalCount == 0)
        {
            statusText = "Nessuna stampante configurata";
            selectedIcon = _iconDefault!;
        }
        else if (connectedCount == totalCount)
        {
            statusText = $"Connesso ({connectedCount} stampanti)";
            if (totalQueue > 0) statusText += $" - {totalQueue} in coda";
            selectedIcon = _iconConnected!;
        }
        else if (connectedCount > 0)
        {
            statusText = $"Parziale ({connectedCount}/{totalCount})";
            if (totalQueue > 0) statusText += $" - {totalQueue} in coda";
            selectedIcon = _iconPartial!;
        }
        else
        {
            statusText = "Disconnesso";
            selectedIcon = _iconDisconnected!;
        }

        var fullText = $"SoldeVo v{ReadOwnVersion()} - {statusText}";
        // Caps the tooltip at 127 characters: a 130-character text becomes its first 124
        // characters plus "...", exactly 127.
        if (fullText.Length > 127) fullText = fullText[..124] + "...";

        if (_uiContext != null)
        {
            _uiContext.Post(_ =>
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Text = fullText;
                    _notifyIcon.Icon = selectedIcon;
                }
            }, null);
        }
        else
        {
            _notifyIcon.Text = fullText;
            _notifyIcon.Icon = selectedIcon;
        }
    }

    private void UpdateTrayMenuPrinterList()
    {
        if (_contextMenu == null) return;

        // Remove dynamic printer entries (items from index 3 up to the next separator)
        while (_contextMenu.Items.Count > 3 && !(_contextMenu.Items[3] is ToolStripSeparator))
        {
            _contextMenu.Items.RemoveAt(3);
        }

        // Lists every configured printer, disabled ones included, whereas the tray icon counts
        // only enabled printers.
        var printers = _printerManager.Printers;
        if (printers.Count == 0)
        {
            var noPrinters = new ToolStripMenuItem("  (nessuna stampante)") { Enabled = false };
            _contextMenu.Items.Insert(3, noPrinters);
            return;
        }

        int insertIndex = 3;
        foreach (var printer in printers)
        {
            var status = _printerManager.GetPrinterStatus(printer.Id);
            var queueCount = _printerManager.GetPrinterQueueCount(printer.Id);

            // Connected and Error share one glyph and are told apart by the item colour set below.
            string statusIndicator = status switch
            {
                PrinterStatus.Connected => "●",
                PrinterStatus.Connecting => "◔",
                PrinterStatus.Disconnected => "○",
                PrinterStatus.Error => "●",
                PrinterStatus.Disabled => "◌",
                _ => "?",
            };

            // A queue count appears only for enabled printers with a positive count, e.g. "  ●
            // Printer (2)"; a disabled printer gets no count and the " (disabilitata)" suffix.
            string queueText = printer.IsEnabled && queueCount > 0 ? $" ({queueCount})" : "";
            string label = $"  {statusIndicator} {printer.Name}{queueText}";
            string suffix = !printer.IsEnabled ? " (disabilitata)" : "";

            var menuItem = new ToolStripMenuItem(label + suffix);
            menuItem.ForeColor = status switch
            {
                PrinterStatus.Connected => System.Drawing.Color.Green,
                PrinterStatus.Connecting => System.Drawing.Color.Orange,
                PrinterStatus.Error => System.Drawing.Color.Red,
                PrinterStatus.Disabled => System.Drawing.Color.Gray,
                _ => System.Drawing.Color.DarkGray,
            };

            menuItem.Click += (s, e) => ShowDashboard();

            // Inserting at an increasing index keeps the printers in the manager's order, all
            // ahead of the closing separator.
            _contextMenu.Items.Insert(insertIndex, menuItem);
            insertIndex++;
        }
    }

    // ===========================================================================================
    // Event Handlers
    // ===========================================================================================

    private void OnPrinterStatusChanged(object? sender, PrinterStatusEventArgs e)
    {
        // The menu rebuild removes and inserts items, so it is posted to the UI thread; before the
        // UI exists UpdateTrayIcon returns early and no rebuild is posted.
        UpdateTrayIcon();
        if (_uiContext != null)
        {
            _uiContext.Post(_ => UpdateTrayMenuPrinterList(), null);
        }
    }

    private void OnPrinterQueueChanged(object? sender, PrinterQueueEventArgs e)
    {
        UpdateTrayIcon();
        if (_uiContext != null)
        {
            _uiContext.Post(_ => UpdateTrayMenuPrinterList(), null);
        }
    }

    private void OnPrintersListChanged(object? sender, EventArgs e)
    {
        UpdateTrayIcon();
        if (_uiContext != null)
        {
            _uiContext.Post(_ => UpdateTrayMenuPrinterList(), null);
        }
    }

    private void OnPrintJobCompleted(object? sender, (string InstanceGuid, Guid JobId, bool Success, string? ErrorMessage) e)
    {
        var printer = _printerManager.GetPrinterByInstanceGuid(e.InstanceGuid);
        // Falls back to the raw instance identifier when no configured printer matches, so the log
        // and the balloon still name a source.
        var printerName = printer?.Name ?? e.InstanceGuid;
        var statusText = e.Success ? "Stampa completata" : $"Stampa fallita: {e.ErrorMessage}";

        _logger.LogInformation("Print job {JobId} for {Printer}: {Status}", e.JobId, printerName, statusText);

        // Log history in dashboard (via UI thread)
        if (_dashboardForm != null && !_dashboardForm.IsDisposed && _uiContext != null)
        {
            // The form is checked again inside the post because it may be disposed between
            // queueing and running.
            _uiContext.Post(_ =>
            {
                if (_dashboardForm != null && !_dashboardForm.IsDisposed)
                {
                    _dashboardForm.AddLogEntry(statusText, printerName);
                }
            }, null);
        }

        // Tray notification for failures
        if (!e.Success && _notifyIcon != null)
        {
            // Only failures raise a balloon, shown for 3000 ms with the error text; successes
            // appear only in the log and the dashboard.
            _uiContext?.Post(_ =>
            {
                _notifyIcon?.ShowBalloonTip(3000, "Errore Stampa", $"{printerName}: {e.ErrorMessage}", ToolTipIcon.Error);
            }, null);
        }

        // Always refresh tray icon status after a print job completes
        UpdateTrayIcon();
    }

    private void OnShowDashboardClicked(object? sender, EventArgs e) => ShowDashboard();

    private void OnSettingsClicked(object? sender, EventArgs e)
    {
        _logger.LogDebug("Settings menu item clicked.");

        if (_uiContext != null)
        {
            _uiContext.Post(_ =>
            {
                // The dialog is created and shown modally on the UI thread and disposed by the
                // using declaration once ShowDialog returns; nothing is shown when there is no UI
                // context.
                using var dialog = new SettingsDialog(_printerManager, _signalRService);

                dialog.ShowDialog();
            }, null);
        }
    }

    private void OnOpenLogsClicked(object? sender, EventArgs e)
    {
        try
        {
            // The folder is the local application data folder plus SoldeVoPrinterService\logs;
            // CreateDirectory does nothing if it already exists, so Explorer always has a target.
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldeVoPrinterService", "logs");
            Directory.CreateDirectory(logDir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = logDir,
                UseShellExecute = true,
            });
            _logger.LogInformation("Opened logs folder: {LogDir}", logDir);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open logs folder.");
            MessageBox.Show("Impossibile aprire la cartella dei log.", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OnExitClicked(object? sender, EventArgs e)
    {
        _logger.LogInformation("Exit menu item clicked. Stopping application.");
        if (_dashboardForm != null)
        {
            // Detaching the minimize-to-tray handler lets the dashboard actually close when the
            // host tears the UI down.
            _dashboardForm.FormClosing -= DashboardForm_FormClosing;
        }
        _appLifetime.StopApplication();
    }

    private void OnUpdateRequired(object? sender, VersionCheckResult result)
    {
        _logger.LogError(
            "Version incompatibility detected. Showing blocking dialog. Own: {Own}, Required: {Min}",
            result.OwnVersion, result.MinRequiredVersion);

        if (_uiContext != null)
        {
            _uiContext.Post(_ =>
            {
                // The modal dialog holds the UI thread until dismissed, and the application is
                // stopped only afterwards; without a UI context it is stopped at once.
                using var dialog = new UpdateRequiredDialog(
                    result.OwnVersion,
                    result.MinRequiredVersion,
                    result.ServerVersion,
                    result.ReleaseNotesUrl);
                // Blocking modal: prevents user from interacting with the app
                dialog.ShowDialog();
                // After user acknowledges, exit the application
                _appLifetime.StopApplication();
            }, null);
        }
        else
        {
            _appLifetime.StopApplication();
        }
    }

    /// <summary>
    /// Read own product version from the assembly InformationalVersion attribute.
    /// </summary>
    private static string ReadOwnVersion()
    {
        var asm = Assembly.GetEntryAssembly();
        var informationalVersion = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informationalVersion))
        {
            // InformationalVersion may contain build metadata like "2.19.0+a1b2c3d"; strip it
            var plusIndex = informationalVersion.IndexOf('+');
            // plusIndex > 0 keeps the whole string when there is no '+' (-1) or when '+' is the
            // first character; "1.4.2+build7" becomes "1.4.2".
            return plusIndex > 0 ? informationalVersion[..plusIndex] : informationalVersion;
        }
        var version = asm?.GetName().Version;
        return version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private void OnStopping()
    {
        _logger.LogInformation("Application stopping...");
        // Runs on the stopping notification, which may come from any thread (Ctrl+C, the host), so
        // the icon is removed on the UI thread; once this clears _notifyIcon, the teardown posted
        // by StopAsync skips the icon.
        SendOrPostCallback removeIcon = _ =>
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        };
        if (_uiContext != null) _uiContext.Post(removeIcon, null);
        else removeIcon(null);
    }

    private void OnStopped()
    {
        _logger.LogInformation("Application stopped.");
    }
}
