/*
 * Settings saved under a profile name: selected printer, hub address, instance GUID, auto-start
 * flag, printer type and paper size.
 */
namespace SoldeVo.WindowsPrinterService.Models;

using System.Text.Json.Serialization;

public class ProfileSettings
{
    public string? ProfileName { get; set; }
    public string? SelectedPrinter { get; set; }
    public string? HubHostAndPort { get; set; }
    public string? InstanceGuid { get; set; }
    public bool AutoStartEnabled { get; set; }
    public LocalPrinterType PrinterType { get; set; }
    public string? PaperSize { get; set; }
}
