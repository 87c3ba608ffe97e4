/*
 * Prints PDF bytes on a named printer and returns an error message on failure.
 */
namespace SoldeVo.WindowsPrinterService.Services;

public interface IPdfPrintingService
{
    Task<(bool Success, string? ErrorMessage)> PrintPdfAsync(string printerName, byte[] pdfData, Guid jobId, string? paperSize = null);
}
