/*
 * One locally configured printer. A new instance gets a fresh random GUID string as its Id,
 * defaults to the EscPos printer type and starts enabled.
 */
namespace SoldeVo.WindowsPrinterService.Models;

using System;

public class PrinterConfiguration
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? Name { get; set; } // User-friendly name
    public string? InstanceGuid { get; set; }
    public LocalPrinterType PrinterType { get; set; } = LocalPrinterType.EscPos;
    public string? WindowsPrinterName { get; set; } // Windows printer name
    public bool IsEnabled { get; set; } = true;
    public string? PaperSize { get; set; }
}
