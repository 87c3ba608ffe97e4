/*
 * A tray dashboard form that shows the paired printers, their connection state and queue size, and
 * lets the user print, test, edit, enable or remove them. The constructor builds the designer
 * controls and the two hidden banners, then subscribes to printer-manager and SignalR-service
 * events. Those events may arrive on other threads, so each handler re-posts itself to the UI
 * thread before redrawing. RefreshPrinterList is the central redraw: it rebuilds the rows, each
 * tagged with its printer Id, then recomputes the header status and the quick-print dropdown. Menu
 * actions turn the selected row's tag back into a printer through the manager, and print requests
 * go to the SignalR service by the printer's InstanceGuid.
 */
using System.Diagnostics;
using System.Reflection;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Printing;
using SoldeVo.WindowsPrinterService.Services;

namespace SoldeVo.WindowsPrinterService.Forms;

public partial class PrinterDashboardForm : Form
{
    private readonly IPrinterManager _printerManager;
    private readonly IPairingService _pairingService;
    private readonly IMultiPrinterSignalRService _signalRService;
    private readonly IRawPrinter _rawPrinter;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Cap on log lines. AddLogEntry inserts the newest entry at the top, so trimming from the
    /// bottom drops the oldest.
    /// </summary>
    private const int MaxLogEntries = 100;

    // Update banner (non-invasive notification)
    private Panel _pnlUpdateBanner = null!;
    private Label _lblUpdateMessage = null!;
    /// <summary>
    /// Its Tag holds the release-notes URL from the latest update event, and UpdateDownload_Click
    /// reads it from there.
    /// </summary>
    private Button _btnUpdateDownload = null!;

    // Configuration-error banner (shown when the version check fails due to a bad address)
    private Panel _pnlConfigErrorBanner = null!;
    /// <summary>
    /// Its text is rewritten on every configuration-error event, so only the latest reason is
    /// shown.
    /// </summary>
    private Label _lblConfigErrorMessage = null!;

    /// <summary>Dropdown item for printer selection.</summary>
    private class PrinterDropdownItem
    {
        /// <summary>
        /// Holds the Id rather than the printer object, so quick print looks the printer up again
        /// when clicked.
        /// </summary>
        public string PrinterId { get; }
        public string DisplayText { get; }

        public PrinterDropdownItem(string printerId, string displayText)
        {
            PrinterId = printerId;
            DisplayText = displayText;
        }

        /// <summary>
        /// ComboBox shows an item's ToString, so this is the visible text, for example "Cucina (3)"
        /// for a printer with three queued jobs.
        /// </summary>
        public override string ToString() => DisplayText;
    }

    public PrinterDashboardForm(
        IPrinterManager printerManager,
        IPairingService pairingService,
        IMultiPrinterSignalRService signalRService,
        IRawPrinter rawPrinter,
        IServiceProvider serviceProvider)
    {
        _printerManager = printerManager;
        _pairingService = pairingService;
        _signalRService = signalRService;
        _rawPrinter = rawPrinter;
        _serviceProvider = serviceProvider;

        // InitializeComponent must run first: the banner builders add to Controls, and the event
        // handlers touch labels and lists it creates.
        InitializeComponent();
        Text = $"SoldeVo Printer v{ReadOwnVersion()}";

        BuildUpdateBanner();
        BuildConfigErrorBanner();

        // The handle is created here, on the UI thread, so that events from other threads can be
        // posted to the form with BeginInvoke even before it is first shown.
        CreateHandle();

        // Subscribe to service events
        _printerManager.PrinterStatusChanged += PrinterManager_PrinterStatusChanged;
        _printerManager.PrinterQueueChanged += PrinterManager_PrinterQueueChanged;
        _printerManager.PrintersListChanged += PrinterManager_PrintersListChanged;
        _printerManager.AppSettingsChanged += PrinterManager_AppSettingsChanged;
        _signalRService.UpdateAvailable += SignalRService_UpdateAvailable;
        _signalRService.VersionCheckConfigurationError += SignalRService_VersionCheckConfigurationError;
    }

    /// <summary>
    /// Called from Dispose(disposing). Each line mirrors a subscription in the constructor.
    /// </summary>
    private void UnsubscribeFromServiceEvents()
    {
        _printerManager.PrinterStatusChanged -= PrinterManager_PrinterStatusChanged;
        _printerManager.PrinterQueueChanged -= PrinterManager_PrinterQueueChanged;
        _printerManager.PrintersListChanged -= PrinterManager_PrintersListChanged;
        _printerManager.AppSettingsChanged -= PrinterManager_AppSettingsChanged;
        _signalRService.UpdateAvailable -= SignalRService_UpdateAvailable;
        _signalRService.VersionCheckConfigurationError -= SignalRService_VersionCheckConfigurationError;
    }

    private void PrinterDashboardForm_Load(object? sender, EventArgs e)
    {
        // The header is filled before the list. RefreshPrinterList also updates the connection
        // status, so the count shown is current after both calls.
        UpdateServerInfo();
        RefreshPrinterList();
        AddLogEntry("Applicazione avviata");
    }

    private void PrinterDashboardForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Don't close, just hide
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            AddLogEntry("Finestra nascosta nella barra delle applicazioni");
        }
    }

    private void UpdateServerInfo()
    {
        var settings = _printerManager.Settings;

        // With no server address the counts are skipped entirely, and both labels show "not
        // configured".
        if (string.IsNullOrEmpty(settings.HubHostAndPort))
        {
            lblServerUrl.Text = "Server: Non configurato";
            lblServerStatus.Text = "Non configurato";
            lblServerStatus.ForeColor = Color.Gray;
            return;
        }

        lblServerUrl.Text = $"Server: {settings.HubHostAndPort}";
        UpdateConnectionStatus();
    }

    /// <summary>
    /// Counts only enabled printers. For example, three enabled with two connected gives "Parziale
    /// (2/3)" in orange. No enabled printers gives gray, whatever the connected count.
    /// </summary>
    private void UpdateConnectionStatus()
    {
        var connectedCount = _printerManager.GetConnectedPrinterCount();
        var totalEnabled = _printerManager.EnabledPrinters.Count;

        if (totalEnabled == 0)
        {
            lblServerStatus.Text = "Nessuna stampante";
            lblServerStatus.ForeColor = Color.Gray;
        }
        else if (connectedCount == totalEnabled)
        {
            lblServerStatus.Text = $"Connesso ({connectedCount}/{totalEnabled})";
            lblServerStatus.ForeColor = Color.Green;
        }
        else if (connectedCount > 0)
        {
            lblServerStatus.Text = $"Parziale ({connectedCount}/{totalEnabled})";
            lblServerStatus.ForeColor = Color.Orange;
        }
        else
        {
            lblServerStatus.Text = "Disconnesso";
            lblServerStatus.ForeColor = Color.Red;
        }
    }

    private void RefreshPrinterList()
    {
        // BeginUpdate/EndUpdate suppress a redraw for every added row. The list is cleared and
        // rebuilt each time, so the selection is lost.
        listViewPrinters.BeginUpdate();
        listViewPrinters.Items.Clear();

        foreach (var printer in _printerManager.Printers)
        {
            var status = _printerManager.GetPrinterStatus(printer.Id);
            var queueCount = _printerManager.GetPrinterQueueCount(printer.Id);

            // Sub-item order must match the designer columns: status, name, Windows printer,
            // queue, type, actions. The queue handler writes index 3 and the click handler tests
            // index 5.
            var item = new ListViewItem(GetStatusSymbol(status));
            item.SubItems.Add(printer.Name ?? "(Senza nome)");
            item.SubItems.Add(printer.WindowsPrinterName ?? "(Non configurata)");
            // Disabled printers show "-" instead of a count. PrinterManager_PrinterQueueChanged
            // applies the same rule.
            item.SubItems.Add(printer.IsEnabled ? queueCount.ToString() : "-");
            item.SubItems.Add(printer.PrinterType == LocalPrinterType.EscPos ? "ESC/POS" : "Standard");
            // Fixed text in the Actions column. A click on this cell opens the printer menu
            // through listViewPrinters_MouseClick.
            item.SubItems.Add("[···]");
            // The printer Id travels in Tag. GetSelectedPrinter and the queue handler match rows
            // by it.
            item.Tag = printer.Id;
            item.ForeColor = GetStatusColor(status);

            listViewPrinters.Items.Add(item);
        }

        listViewPrinters.EndUpdate();
        UpdateConnectionStatus();
        // Rebuilt after the rows, so the dropdown reflects the same queue counts just drawn.
        UpdateQuickPrintDropdown();
    }

    private void UpdateQuickPrintDropdown()
    {
        // Cleared and refilled on every refresh, which resets the selection to the first entry.
        cboQuickPrintPrinter.Items.Clear();

        // Only add enabled printers with queued jobs
        var printersWithJobs = _printerManager.Printers
            .Where(p => p.IsEnabled && _printerManager.GetPrinterQueueCount(p.Id) > 0)
            .ToList();

        foreach (var printer in printersWithJobs)
        {
            var queueCount = _printerManager.GetPrinterQueueCount(printer.Id);
            var displayText = $"{printer.Name} ({queueCount})";
            cboQuickPrintPrinter.Items.Add(new PrinterDropdownItem(printer.Id, displayText));
        }

        // Enable button only if there are printers with queued jobs
        btnQuickPrint.Enabled = cboQuickPrintPrinter.Items.Count > 0;

        if (cboQuickPrintPrinter.Items.Count > 0)
        {
            cboQuickPrintPrinter.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Connected and Error share the filled circle. GetStatusColor tells them apart (green vs red).
    /// Values outside the enum give "?".
    /// </summary>
    private static string GetStatusSymbol(PrinterStatus status)
    {
        return status switch
        {
            PrinterStatus.Connected => "●",
            PrinterStatus.Connecting => "◔",
            PrinterStatus.Disconnected => "○",
            PrinterStatus.Error => "●",
            PrinterStatus.Disabled => "◌",
            _ => "?"
        };
    }

    private static Color GetStatusColor(PrinterStatus status)
    {
        return status switch
        {
            PrinterStatus.Connected => Color.Green,
            PrinterStatus.Connecting => Color.Orange,
            PrinterStatus.Disconnected => Color.Gray,
            PrinterStatus.Error => Color.Red,
            PrinterStatus.Disabled => Color.LightGray,
            _ => Color.Black
        };
    }

    /// <summary>
    /// Callable from any thread. Off the UI thread it posts itself with BeginInvoke and returns at
    /// once, so the entry appears asynchronously.
    /// </summary>
    public void AddLogEntry(string message, string? printerName = null)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => AddLogEntry(message, printerName));
            return;
        }

        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        var prefix = string.IsNullOrEmpty(printerName) ? "" : $"[{printerName}] ";
        // Produces for example "14:05:09 [Cucina] Connesso". The bracketed prefix is omitted when
        // printerName is null or empty.
        var entry = $"{timestamp} {prefix}{message}";

        listBoxLog.Items.Insert(0, entry);

        // Keep only the last MaxLogEntries
        while (listBoxLog.Items.Count > MaxLogEntries)
        {
            listBoxLog.Items.RemoveAt(listBoxLog.Items.Count - 1);
        }
    }

    // Event handlers for printer manager events
    private void PrinterManager_PrinterStatusChanged(object? sender, PrinterStatusEventArgs e)
    {
        // Same marshalling pattern as every service handler here: re-post to the UI thread and
        // return, then run the body there.
        if (InvokeRequired)
        {
            BeginInvoke(() => PrinterManager_PrinterStatusChanged(sender, e));
            return;
        }

        RefreshPrinterList();

        // Looked up after the refresh. If the printer is no longer known, the lookup yields null
        // and the entry is logged without a name prefix.
        var printer = _printerManager.GetPrinterById(e.PrinterId);
        var statusText = e.Status switch
        {
            PrinterStatus.Connected => "Connesso",
            PrinterStatus.Connecting => "Connessione in corso...",
            PrinterStatus.Disconnected => "Disconnesso",
            PrinterStatus.Error => $"Errore: {e.Message}",
            PrinterStatus.Disabled => "Disabilitato",
            _ => e.Status.ToString()
        };

        AddLogEntry(statusText, printer?.Name);
    }

    private void PrinterManager_PrinterQueueChanged(object? sender, PrinterQueueEventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => PrinterManager_PrinterQueueChanged(sender, e));
            return;
        }

        // Update only the queue count for this printer
        foreach (ListViewItem item in listViewPrinters.Items)
        {
            if (item.Tag?.ToString() == e.PrinterId)
            {
                var p = _printerManager.GetPrinterById(e.PrinterId);
                // A printer that is missing or disabled shows "-", the same as in
                // RefreshPrinterList.
                item.SubItems[3].Text = p?.IsEnabled == true ? e.QueueCount.ToString() : "-";
                break;
            }
        }

        // The quick-print dropdown lists only printers with queued jobs, so it follows the count.
        UpdateQuickPrintDropdown();
    }

    private void PrinterManager_PrintersListChanged(object? sender, EventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => PrinterManager_PrintersListChanged(sender, e));
            return;
        }

        RefreshPrinterList();
    }

    private void PrinterManager_AppSettingsChanged(object? sender, EventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => PrinterManager_AppSettingsChanged(sender, e));
            return;
        }

        // Settings changes can alter the server address, so the header is recomputed from the
        // manager's current settings.
        UpdateServerInfo();
    }

    // Button click handlers
    private void btnAddPrinter_Click(object? sender, EventArgs e)
    {
        // Pairing needs a server address, so the add dialog is refused until one is set.
        if (string.IsNullOrEmpty(_printerManager.Settings.HubHostAndPort))
        {
            MessageBox.Show(
                "Configura prima l'URL del server nelle Impostazioni.",
                "Server Non Configurato",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // A null printer opens the dialog in add mode. EditSelectedPrinter passes the existing one
        // instead.
        using var dialog = new AddEditPrinterDialog(_printerManager, _pairingService, _rawPrinter, null);
        // The printer is added only on OK with a non-null result. Cancel leaves the manager
        // unchanged.
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.ResultPrinter != null)
        {
            _printerManager.AddPrinter(dialog.ResultPrinter);
            AddLogEntry($"Aggiunta stampante: {dialog.ResultPrinter.Name}");
        }
    }

    private void btnSettings_Click(object? sender, EventArgs e)
    {
        using var dialog = new SettingsDialog(_printerManager, _signalRService);
        // The dialog's result is not inspected here.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// async void event handler. An exception escaping it would be rethrown on the UI context, so
    /// the await is wrapped in try/catch.
    /// </summary>
    private async void btnQuickPrint_Click(object? sender, EventArgs e)
    {
        if (cboQuickPrintPrinter.SelectedItem is not PrinterDropdownItem selected)
        {
            return;
        }

        var printer = _printerManager.GetPrinterById(selected.PrinterId);
        // The SignalR call addresses the printer by InstanceGuid, so a printer without one is
        // skipped silently.
        if (printer == null || string.IsNullOrEmpty(printer.InstanceGuid))
        {
            return;
        }

        // Logged before the await, so the attempt is recorded even when the call throws. Failures
        // here are only logged, with no dialog.
        AddLogEntry("Stampa prossimo job dalla coda...", printer.Name);

        try
        {
            await _signalRService.PrintNextQueuedJobAsync(printer.InstanceGuid);
        }
        catch (Exception ex)
        {
            AddLogEntry($"Errore stampa: {ex.Message}", printer.Name);
        }
    }

    private void listViewPrinters_MouseDoubleClick(object? sender, MouseEventArgs e)
    {
        EditSelectedPrinter();
    }

    private void listViewPrinters_MouseClick(object? sender, MouseEventArgs e)
    {
        // Check if click on actions column
        var hitTest = listViewPrinters.HitTest(e.Location);

        // Index 5 is the Actions column. Clicks on other cells do nothing here. Right-click
        // already opens the menu through the list's ContextMenuStrip.
        if (hitTest.Item != null && hitTest.SubItem != null && hitTest.Item.SubItems.IndexOf(hitTest.SubItem) == 5)
        {
            // Select the item
            hitTest.Item.Selected = true;

            contextMenuPrinter.Show(listViewPrinters, e.Location);
        }
    }

    /// <summary>
    /// Runs each time the menu opens, so item states reflect the printer's current flags and queue.
    /// Print-next needs an enabled printer with queued jobs. Test print needs an enabled printer
    /// with a Windows printer name.
    /// </summary>
    private void contextMenuPrinter_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var printer = GetSelectedPrinter();
        if (printer == null)
        {
            e.Cancel = true;
            return;
        }

        menuItemToggleEnabled.Text = printer.IsEnabled ? "Disabilita" : "Abilita";
        menuItemPrintNext.Enabled = printer.IsEnabled && _printerManager.GetPrinterQueueCount(printer.Id) > 0;
        menuItemTestPrint.Enabled = printer.IsEnabled && !string.IsNullOrEmpty(printer.WindowsPrinterName);
    }

    private void menuItemEdit_Click(object? sender, EventArgs e)
    {
        EditSelectedPrinter();
    }

    private async void menuItemTestPrint_Click(object? sender, EventArgs e)
    {
        var printer = GetSelectedPrinter();
        // The preconditions are checked again here, and a failure returns without logging.
        if (printer == null || string.IsNullOrEmpty(printer.WindowsPrinterName) || string.IsNullOrEmpty(printer.InstanceGuid))
        {
            return;
        }

        AddLogEntry("Stampa di test in corso...", printer.Name);

        try
        {
            await _signalRService.SendTestPrintAsync(printer.InstanceGuid);
        }
        catch (Exception ex)
        {
            AddLogEntry($"Errore test stampa: {ex.Message}", printer.Name);
            MessageBox.Show(
                $"Errore durante la stampa di test: {ex.Message}",
                "Errore Test Stampa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private async void menuItemPrintNext_Click(object? sender, EventArgs e)
    {
        var printer = GetSelectedPrinter();
        if (printer == null || string.IsNullOrEmpty(printer.InstanceGuid))
        {
            return;
        }

        AddLogEntry("Stampa prossimo job dalla coda...", printer.Name);

        try
        {
            await _signalRService.PrintNextQueuedJobAsync(printer.InstanceGuid);
        }
        catch (Exception ex)
        {
            AddLogEntry($"Errore stampa on-demand: {ex.Message}", printer.Name);
            MessageBox.Show(
                $"Errore durante la stampa: {ex.Message}",
                "Errore Stampa",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void menuItemToggleEnabled_Click(object? sender, EventArgs e)
    {
        var printer = GetSelectedPrinter();
        if (printer == null) return;

        // Passes the negation of the flag as read at click time.
        _printerManager.SetPrinterEnabled(printer.Id, !printer.IsEnabled);
    }

    private void menuItemRemove_Click(object? sender, EventArgs e)
    {
        var printer = GetSelectedPrinter();
        if (printer == null) return;

        // The printer object was fetched before removal, so its Name is still available for the
        // log entry below.
        var result = MessageBox.Show(
            $"Sei sicuro di voler rimuovere la stampante '{printer.Name}'?\n\n" +
            "La stampante verra disconnessa e rimossa dalla configurazione.\n" +
            "Per riutilizzarla dovrai associarla nuovamente dal pannello di amministrazione web.",
            "Conferma Rimozione",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (result == DialogResult.Yes)
        {
            _printerManager.RemovePrinter(printer.Id);
            AddLogEntry($"Rimossa stampante: {printer.Name}");
        }
    }

    // Log context menu handlers
    private void menuItemCopyLog_Click(object? sender, EventArgs e)
    {
        // Clipboard.SetText rejects an empty string, so nothing is copied when no line is
        // selected. Lines are joined in display order, newest first.
        if (listBoxLog.SelectedItems.Count == 0)
            return;

        var text = string.Join(Environment.NewLine, listBoxLog.SelectedItems.Cast<string>());
        Clipboard.SetText(text);
    }

    private void menuItemCopyAllLogs_Click(object? sender, EventArgs e)
    {
        if (listBoxLog.Items.Count == 0)
            return;

        var text = string.Join(Environment.NewLine, listBoxLog.Items.Cast<string>());
        Clipboard.SetText(text);
    }

    private void menuItemClearLogs_Click(object? sender, EventArgs e)
    {
        listBoxLog.Items.Clear();
    }

    // Helper methods
    private PrinterConfiguration? GetSelectedPrinter()
    {
        // MultiSelect is off in the designer, so index 0 is the only selected row. The result is
        // null when nothing is selected or the Id is no longer known.
        if (listViewPrinters.SelectedItems.Count == 0)
            return null;

        var printerId = listViewPrinters.SelectedItems[0].Tag?.ToString();
        return string.IsNullOrEmpty(printerId) ? null : _printerManager.GetPrinterById(printerId);
    }

    private void EditSelectedPrinter()
    {
        var printer = GetSelectedPrinter();
        if (printer == null)
            return;

        using var dialog = new AddEditPrinterDialog(_printerManager, _pairingService, _rawPrinter, printer);
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.ResultPrinter != null)
        {
            // The dialog's result replaces the stored configuration through UpdatePrinter, not
            // AddPrinter.
            _printerManager.UpdatePrinter(dialog.ResultPrinter);
            AddLogEntry($"Modificata stampante: {dialog.ResultPrinter.Name}");
        }
    }

    // Banners
    private void BuildUpdateBanner()
    {
        // Starts hidden. SignalRService_UpdateAvailable makes it visible.
        _pnlUpdateBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 38,
            BackColor = Color.FromArgb(255, 243, 205),
            Visible = false,
            Padding = new Padding(8, 0, 8, 0)
        };

        _lblUpdateMessage = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(100, 70, 0)
        };

        _btnUpdateDownload = new Button
        {
            Text = "Scarica",
            Dock = DockStyle.Right,
            Width = 80,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(255, 193, 7),
            ForeColor = Color.Black
        };
        _btnUpdateDownload.FlatAppearance.BorderSize = 0;

        var btnDismiss = new Button
        {
            Text = "✕",
            Dock = DockStyle.Right,
            Width = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(100, 70, 0)
        };
        btnDismiss.FlatAppearance.BorderSize = 0;
        // Dismiss only hides the panel. A later update event shows it again.
        btnDismiss.Click += (_, _) => _pnlUpdateBanner.Visible = false;

        _pnlUpdateBanner.Controls.Add(_lblUpdateMessage);
        _pnlUpdateBanner.Controls.Add(_btnUpdateDownload);
        _pnlUpdateBanner.Controls.Add(btnDismiss);
        Controls.Add(_pnlUpdateBanner);
        _pnlUpdateBanner.BringToFront();
    }

    private void BuildConfigErrorBanner()
    {
        _pnlConfigErrorBanner = new Panel
        {
            Dock = DockStyle.Top,
            Height = 38,
            BackColor = Color.FromArgb(248, 215, 218),
            Visible = false,
            Padding = new Padding(8, 0, 8, 0)
        };

        _lblConfigErrorMessage = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(114, 28, 36)
        };

        var btnOpenSettings = new Button
        {
            Text = "Impostazioni",
            Dock = DockStyle.Right,
            Width = 110,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(220, 53, 69),
            ForeColor = Color.White
        };
        btnOpenSettings.FlatAppearance.BorderSize = 0;
        // Reuses the Settings button handler, so the banner opens the same modal dialog.
        btnOpenSettings.Click += (s, e) => btnSettings_Click(s, e);

        _pnlConfigErrorBanner.Controls.Add(_lblConfigErrorMessage);
        _pnlConfigErrorBanner.Controls.Add(btnOpenSettings);
        Controls.Add(_pnlConfigErrorBanner);
        _pnlConfigErrorBanner.BringToFront();
    }

    private void SignalRService_VersionCheckConfigurationError(object? sender, VersionCheckResult result)
    {
        // Posts itself to the UI thread when the call arrives on another thread.
        if (!IsHandleCreated || InvokeRequired)
        {
            BeginInvoke(() => SignalRService_VersionCheckConfigurationError(sender, result));
            return;
        }

        // Falls back to a generic invalid-address text when the result carries no message.
        var reason = result.ErrorMessage ?? "Indirizzo server non valido.";

        if (_lblConfigErrorMessage != null)
        {
            _lblConfigErrorMessage.Text = $"⚠ Controllo versione non funzionante: {reason} Riavvia l'applicazione dopo averlo corretto.";
        }

        if (_pnlConfigErrorBanner != null)
        {
            _pnlConfigErrorBanner.Visible = true;
        }

        // Unlike the update banner, this condition is also written to the activity log.
        AddLogEntry($"Controllo versione non funzionante: {reason}");
    }

    private void SignalRService_UpdateAvailable(object? sender, VersionCheckResult result)
    {
        if (!IsHandleCreated || InvokeRequired)
        {
            BeginInvoke(() => SignalRService_UpdateAvailable(sender, result));
            return;
        }

        if (_lblUpdateMessage != null)
        {
            _lblUpdateMessage.Text = $"⬆ Nuova versione disponibile: v{result.ServerVersion}. Aggiorna quando possibile.";
        }

        if (_btnUpdateDownload != null)
        {
            // The URL is refreshed on every event, so the button always opens the most recent
            // release notes.
            _btnUpdateDownload.Tag = result.ReleaseNotesUrl;
            // Detaching first keeps repeated events from stacking handlers. Removing a handler
            // that is not attached does nothing.
            _btnUpdateDownload.Click -= UpdateDownload_Click;
            _btnUpdateDownload.Click += UpdateDownload_Click;
        }

        if (_pnlUpdateBanner != null)
        {
            _pnlUpdateBanner.Visible = true;
        }
    }

    private void UpdateDownload_Click(object? sender, EventArgs e)
    {
        // Reads the URL from the clicked control's Tag. Only absolute http or https URLs are
        // opened through the shell; anything else is ignored without a message.
        var url = (sender as Control)?.Tag as string;
        if (!string.IsNullOrEmpty(url)
            && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// The informational version wins: for example "1.4.2+abc123" becomes "1.4.2". A '+' at index 0
    /// leaves the string whole.
    /// </summary>
    private static string ReadOwnVersion()
    {
        var informationalVersion = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrEmpty(informationalVersion))
        {
            // Strip the build metadata suffix
            var plusIndex = informationalVersion.IndexOf('+');
            return plusIndex > 0 ? informationalVersion.Substring(0, plusIndex) : informationalVersion;
        }

        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "?";
    }
}
