namespace SoldeVo.WindowsPrinterService.Models;

/// <summary>
/// Stato di connessione di una stampante al Hub.
/// </summary>
public enum PrinterStatus
{
    /// <summary>Stampante non connessa / disconnesso.</summary>
    Disconnected,

    /// <summary>In fase di connessione al Hub.</summary>
    Connecting,

    /// <summary>Connessa e in ascolto del Hub.</summary>
    Connected,

    /// <summary>Errore non recuperabile (stampante non trovata, device failure, ...).</summary>
    Error,

    /// <summary>Stampante disabilitata dall'utente — non si connette.</summary>
    Disabled
}
