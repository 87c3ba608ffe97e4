/*
 * Application-wide settings: the hub address, the configured printers and the auto-start flag.
 */
namespace SoldeVo.WindowsPrinterService.Models;


public class AppSettings
{
    public string? HubHostAndPort { get; set; }
    public List<PrinterConfiguration> Printers { get; set; } = new();
    public bool AutoStartEnabled { get; set; }
}
