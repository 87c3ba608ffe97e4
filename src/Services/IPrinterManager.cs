/*
 * Owns the printer configurations and live state that the UI and services share. Printers are
 * addressed by two keys: printerId for local edits, and instanceGuid for the hub link. Status has
 * an update method for each key. Changes are published through events for status, queue, list and
 * app settings.
 */
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public interface IPrinterManager
{
    AppSettings Settings { get; }

    /// <summary>
    /// EnabledPrinters is a read-only view; changes go through AddPrinter, UpdatePrinter,
    /// RemovePrinter and SetPrinterEnabled.
    /// </summary>
    IReadOnlyList<PrinterConfiguration> Printers { get; }

    IReadOnlyList<PrinterConfiguration> EnabledPrinters { get; }

    void AddPrinter(PrinterConfiguration printer);

    void UpdatePrinter(PrinterConfiguration printer);

    void RemovePrinter(string printerId);

    void SetPrinterEnabled(string printerId, bool enabled);

    PrinterStatus GetPrinterStatus(string printerId);

    /// <summary>
    /// Read by printerId, while UpdatePrinterQueueCount writes by instanceGuid.
    /// </summary>
    int GetPrinterQueueCount(string printerId);

    /// <summary>
    /// Aggiorna lo stato di una stampante fisica tramite il suo instanceGuid (chiave link col Hub).
    /// Viene chiamato dal SignalR service quando cambia lo stato di connessione al Hub.
    /// </summary>
    void UpdatePrinterStatus(string instanceGuid, PrinterStatus status, string? message = null);

    /// <summary>
    /// Aggiorna lo stato di una stampante tramite il suo printerId.
    /// </summary>
    void UpdatePrinterStatusById(string printerId, PrinterStatus status, string? message = null);

    /// <summary>
    /// Aggiorna il numero di job in coda per una stampante fisica (chiave instanceGuid).
    /// </summary>
    void UpdatePrinterQueueCount(string instanceGuid, int count);

    /// <summary>
    /// Ritorna la stampante locale associata a un instanceGuid, oppure null.
    /// </summary>
    PrinterConfiguration? GetPrinterByInstanceGuid(string instanceGuid);

    /// <summary>
    /// Ritorna la stampante locale corrispondente a <paramref name="printerId"/>, oppure null.
    /// </summary>
    PrinterConfiguration? GetPrinterById(string printerId);

    void UpdateHubUrl(string hubUrl);

    void UpdateAutoStart(bool enabled);

    int GetTotalQueueCount();

    int GetConnectedPrinterCount();

    /// <summary>
    /// WelcomeDialog calls this after writing new settings through ISettingsService or the
    /// migration service.
    /// </summary>
    void ReloadSettings();

    event EventHandler<PrinterStatusEventArgs>? PrinterStatusChanged;

    /// <summary>
    /// Evento sollevato quando cambia il numero di job in coda di una stampante.
    /// </summary>
    event EventHandler<PrinterQueueEventArgs>? PrinterQueueChanged;

    event EventHandler? PrintersListChanged;

    event EventHandler? AppSettingsChanged;
}
