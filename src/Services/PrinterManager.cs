/*
 * Keeps the printer list from the loaded settings and, beside it, two concurrent maps keyed by
 * printer Id that hold each printer's live status and queue count. The maps are seeded when the
 * manager is built and brought in line again on reload. Every change to the printer list or app
 * settings follows the same path: take _settingsLock, edit the in-memory settings, persist the
 * whole object through SaveSettings, then raise an event once the lock is released. Status and
 * queue reports from the printing side arrive keyed by InstanceGuid and are mapped to the
 * printer's Id. A disabled printer is always recorded as Disabled, whatever status is reported for
 * it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Manages printer instances and their status
/// </summary>
public class PrinterManager : IPrinterManager
{
    private readonly ISettingsService _settingsService;
    private readonly ILogger<PrinterManager> _logger;
    /// <summary>
    /// Only ReloadSettings swaps this reference; every other access to it and to its Printers list
    /// happens under _settingsLock.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// Keyed by printer Id. Status reads such as GetPrinterStatus and GetConnectedPrinterCount use
    /// this map without taking the lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrinterStatus> _printerStatuses = new();
    /// <summary>
    /// Holds the latest total reported per printer, keyed by Id; values are replaced, never
    /// incremented.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _printerQueueCounts = new();
    private readonly object _settingsLock = new();

    public event EventHandler<PrinterStatusEventArgs>? PrinterStatusChanged;
    public event EventHandler<PrinterQueueEventArgs>? PrinterQueueChanged;
    public event EventHandler? PrintersListChanged;
    public event EventHandler? AppSettingsChanged;

    public AppSettings Settings
    {
        get
        {
            lock (_settingsLock)
            {
                // Returns the live settings object, not a copy, so later in-place edits made by
                // this class are visible through it.
                return _settings;
            }
        }
    }

    public IReadOnlyList<PrinterConfiguration> Printers
    {
        get
        {
            lock (_settingsLock)
            {
                // Copies the list under the lock so callers can enumerate it while printers are
                // added or removed; the PrinterConfiguration objects themselves are shared, not
                // cloned.
                return _settings.Printers.ToList().AsReadOnly();
            }
        }
    }

    public IReadOnlyList<PrinterConfiguration> EnabledPrinters
    {
        get
        {
            lock (_settingsLock)
            {
                return _settings.Printers.Where(p => p.IsEnabled).ToList().AsReadOnly();
            }
        }
    }

    public PrinterManager(ISettingsService settingsService, ILogger<PrinterManager> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
        _settings = _settingsService.LoadSettings();

        // Initialize status for all printers
        foreach (var printer in _settings.Printers)
        {
            // Starts enabled printers as Disconnected until a status report arrives; disabled ones
            // start as Disabled.
            _printerStatuses[printer.Id] = printer.IsEnabled ? PrinterStatus.Disconnected : PrinterStatus.Disabled;
            _printerQueueCounts[printer.Id] = 0;
        }

        _logger.LogInformation("PrinterManager initialized with {Count} printers", _settings.Printers.Count);
    }

    public void AddPrinter(PrinterConfiguration printer)
    {
        lock (_settingsLock)
        {
            // Ids are not checked for duplicates: a repeated Id is appended as a second entry, and
            // its status and count are reset to the initial values.
            _settings.Printers.Add(printer);
            _printerStatuses[printer.Id] = printer.IsEnabled ? PrinterStatus.Disconnected : PrinterStatus.Disabled;
            _printerQueueCounts[printer.Id] = 0;
            _settingsService.SaveSettings(_settings);
        }

        _logger.LogInformation("Added printer: {Name} ({Guid})", printer.Name, printer.InstanceGuid);
        // Raised after the lock is released, so a handler on another thread that calls back into
        // the manager does not wait on it.
        PrintersListChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UpdatePrinter(PrinterConfiguration printer)
    {
        lock (_settingsLock)
        {
            // An unknown Id changes nothing, but the method still logs and raises
            // PrintersListChanged.
            var index = _settings.Printers.FindIndex(p => p.Id == printer.Id);
            if (index >= 0)
            {
                // Captured before the replacement so an enable toggle can be detected. The status
                // is reset only on a toggle, so a Connected status survives edits to other fields.
                var wasEnabled = _settings.Printers[index].IsEnabled;
                _settings.Printers[index] = printer;
                _settingsService.SaveSettings(_settings);

                // Update status if enabled state changed
                if (wasEnabled != printer.IsEnabled)
                {
                    _printerStatuses[printer.Id] = printer.IsEnabled ? PrinterStatus.Disconnected : PrinterStatus.Disabled;
                    // Unlike the other events, this one is raised while _settingsLock is still
                    // held.
                    PrinterStatusChanged?.Invoke(this, new PrinterStatusEventArgs(printer.Id, _printerStatuses[printer.Id]));
                }
            }
        }

        _logger.LogInformation("Updated printer: {Name}", printer.Name);
        PrintersListChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RemovePrinter(string printerId)
    {
        PrinterConfiguration? printer = null;
        lock (_settingsLock)
        {
            printer = _settings.Printers.FirstOrDefault(p => p.Id == printerId);
            if (printer != null)
            {
                _settings.Printers.Remove(printer);
                // Both maps are cleared for the Id so the removed printer drops out of the totals
                // and counts.
                _printerStatuses.TryRemove(printerId, out _);
                _printerQueueCounts.TryRemove(printerId, out _);
                _settingsService.SaveSettings(_settings);
            }
        }

        if (printer != null)
        {
            _logger.LogInformation("Removed printer: {Name}", printer.Name);
            PrintersListChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetPrinterEnabled(string printerId, bool enabled)
    {
        PrinterConfiguration? printer = null;
        lock (_settingsLock)
        {
            printer = _settings.Printers.FirstOrDefault(p => p.Id == printerId);
            if (printer != null)
            {
                // Changes the shared configuration object in place. The status resets to
                // Disconnected even if the printer was Connected, so it waits for a fresh report.
                printer.IsEnabled = enabled;
                _printerStatuses[printerId] = enabled ? PrinterStatus.Disconnected : PrinterStatus.Disabled;
                _settingsService.SaveSettings(_settings);
            }
        }

        if (printer != null)
        {
            _logger.LogInformation("Printer {Name} enabled: {Enabled}", printer.Name, enabled);
            // The status set above is announced without reading the map again, where a removal
            // meanwhile would leave no entry.
            PrinterStatusChanged?.Invoke(this, new PrinterStatusEventArgs(printerId, enabled ? PrinterStatus.Disconnected : PrinterStatus.Disabled));
            PrintersListChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public PrinterStatus GetPrinterStatus(string printerId)
    {
        // An unknown Id reads as Disconnected rather than throwing.
        return _printerStatuses.GetValueOrDefault(printerId, PrinterStatus.Disconnected);
    }

    public int GetPrinterQueueCount(string printerId)
    {
        return _printerQueueCounts.GetValueOrDefault(printerId, 0);
    }

    public void UpdatePrinterStatus(string instanceGuid, PrinterStatus status, string? message = null)
    {
        PrinterConfiguration? printer = null;
        var newStatus = status;
        // The printer is looked up, checked and its status stored under one lock, so a printer
        // disabled or removed meanwhile on another thread is never written from a stale lookup.
        lock (_settingsLock)
        {
            // An InstanceGuid that matches no printer is ignored silently, with no event.
            printer = _settings.Printers.FirstOrDefault(p => p.InstanceGuid == instanceGuid);

            if (printer != null)
            {
                // Don't allow overriding Disabled status with Connected
                if (!printer.IsEnabled && status == PrinterStatus.Connected)
                {
                    _logger.LogDebug("Ignoring Connected status for disabled printer {Name}", printer.Name);
                    return;
                }

                // A disabled printer that reports Error, for example, is stored and announced as
                // Disabled. Connected was already returned early above, with no event.
                newStatus = printer.IsEnabled ? status : PrinterStatus.Disabled;
                _printerStatuses[printer.Id] = newStatus;
            }
        }

        if (printer != null)
        {
            _logger.LogDebug("Printer {Name} status changed to {Status}", printer.Name, newStatus);
            PrinterStatusChanged?.Invoke(this, new PrinterStatusEventArgs(printer.Id, newStatus, message));
        }
    }

    public void UpdatePrinterStatusById(string printerId, PrinterStatus status, string? message = null)
    {
        PrinterConfiguration? printer = null;
        var newStatus = status;
        lock (_settingsLock)
        {
            printer = _settings.Printers.FirstOrDefault(p => p.Id == printerId);

            // There is no early return here, so a disabled printer reported as Connected is stored
            // as Disabled and still raises PrinterStatusChanged. Stored under the lock, as above.
            if (printer != null)
            {
                newStatus = printer.IsEnabled ? status : PrinterStatus.Disabled;
                _printerStatuses[printer.Id] = newStatus;
            }
        }

        if (printer != null)
        {
            _logger.LogDebug("Printer {Name} status changed to {Status} (by ID)", printer.Name, newStatus);
            PrinterStatusChanged?.Invoke(this, new PrinterStatusEventArgs(printer.Id, newStatus, message));
        }
    }

    public void UpdatePrinterQueueCount(string instanceGuid, int count)
    {
        PrinterConfiguration? printer = null;
        lock (_settingsLock)
        {
            printer = _settings.Printers.FirstOrDefault(p => p.InstanceGuid == instanceGuid);
            // The reported count is stored as given, with no clamping, under the lock, so a printer
            // removed meanwhile does not get its count back.
            if (printer != null) _printerQueueCounts[printer.Id] = count;
        }

        if (printer != null)
        {
            PrinterQueueChanged?.Invoke(this, new PrinterQueueEventArgs(printer.Id, count));
        }
    }

    public PrinterConfiguration? GetPrinterByInstanceGuid(string instanceGuid)
    {
        lock (_settingsLock)
        {
            return _settings.Printers.FirstOrDefault(p => p.InstanceGuid == instanceGuid);
        }
    }

    public PrinterConfiguration? GetPrinterById(string printerId)
    {
        lock (_settingsLock)
        {
            return _settings.Printers.FirstOrDefault(p => p.Id == printerId);
        }
    }

    public void UpdateHubUrl(string hubUrl)
    {
        lock (_settingsLock)
        {
            _settings.HubHostAndPort = hubUrl;
            _settingsService.SaveSettings(_settings);
        }

        _logger.LogInformation("Hub URL updated to: {Url}", hubUrl);
        AppSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateAutoStart(bool enabled)
    {
        lock (_settingsLock)
        {
            _settings.AutoStartEnabled = enabled;
            _settingsService.SaveSettings(_settings);
        }

        _logger.LogInformation("Auto-start updated to: {Enabled}", enabled);
        AppSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public int GetTotalQueueCount()
    {
        // Enumerable.Sum over int uses checked arithmetic, so a total past int.MaxValue throws
        // OverflowException.
        return _printerQueueCounts.Values.Sum();
    }

    public int GetConnectedPrinterCount()
    {
        return _printerStatuses.Values.Count(s => s == PrinterStatus.Connected);
    }

    public void ReloadSettings()
    {
        lock (_settingsLock)
        {
            // Printers whose Ids are already known keep their current status and count, except that
            // one disabled in the reloaded file is recorded as Disabled.
            _settings = _settingsService.LoadSettings();

            // Reinitialize statuses for any new printers and clean up removed ones
            foreach (var printer in _settings.Printers)
            {
                if (!_printerStatuses.ContainsKey(printer.Id))
                {
                    _printerStatuses[printer.Id] = printer.IsEnabled ? PrinterStatus.Disconnected : PrinterStatus.Disabled;
                    _printerQueueCounts[printer.Id] = 0;
                }
                else if (!printer.IsEnabled)
                {
                    _printerStatuses[printer.Id] = PrinterStatus.Disabled;
                }
            }

            // Remove status for printers that no longer exist
            var currentPrinterIds = _settings.Printers.Select(p => p.Id).ToHashSet();
            // Snapshots the stale keys with ToList before removing them, rather than deleting
            // while enumerating the live key set.
            var staleIds = _printerStatuses.Keys.Where(id => !currentPrinterIds.Contains(id)).ToList();
            foreach (var id in staleIds)
            {
                _printerStatuses.TryRemove(id, out _);
                _printerQueueCounts.TryRemove(id, out _);
            }
        }

        _logger.LogInformation("Settings reloaded with {Count} printers", _settings.Printers.Count);
        PrintersListChanged?.Invoke(this, EventArgs.Empty);
    }
}
