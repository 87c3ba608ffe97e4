/*
 * Returns a capabilities DTO for a printer named by its Windows name.
 */
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public interface IPrinterCapabilityService
{
    PrinterCapabilitiesDto GetCapabilities(string windowsPrinterName);
}
