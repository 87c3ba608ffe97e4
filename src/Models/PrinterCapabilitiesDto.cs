/*
 * Carries a detected paper width in millimetres and the printer driver name.
 */
namespace SoldeVo.WindowsPrinterService.Models;


public class PrinterCapabilitiesDto
{
    public int? DetectedPaperWidthMm { get; set; }
    public string? DriverName { get; set; }
}
