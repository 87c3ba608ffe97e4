/*
 * Raw-print contract: send bytes or text to a named printer, returning success.
 */
namespace SoldeVo.WindowsPrinterService.Printing;

public interface IRawPrinter
{
    Task<bool> PrintRawAsync(string printerName, byte[] rawData);
    Task<bool> PrintRawAsync(string printerName, string rawData);
}
