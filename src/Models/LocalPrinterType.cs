namespace SoldeVo.WindowsPrinterService.Models;

/// <summary>
/// Tipo di interfaccia con cui il service comunica con la stampante Windows.
/// </summary>
public enum LocalPrinterType
{
    /// <summary>
    /// Stampante generica (laser, inkjet, termica non ESC/POS). Stampa PDF renderizzati da PDFium.
    /// </summary>
    Standard = 0,

    /// <summary>
    /// Stampante termica ESC/POS.
    /// </summary>
    EscPos = 1
}
