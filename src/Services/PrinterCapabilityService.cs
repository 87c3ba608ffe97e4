/*
 * Reads two facts about a named Windows printer into a PrinterCapabilitiesDto: its default paper
 * width in millimetres and its driver name. The two reads are independent, each in its own try
 * block. A failure in one leaves its field unset while the other still fills. A blank name returns
 * the empty DTO at once.
 */
using System.Management;
using Microsoft.Extensions.Logging;
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Service for reading printer capabilities (paper width, driver name) from Windows.
/// </summary>
public class PrinterCapabilityService : IPrinterCapabilityService
{
    private readonly ILogger<PrinterCapabilityService> _logger;

    public PrinterCapabilityService(ILogger<PrinterCapabilityService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets capabilities for a Windows printer by name.
    /// Returns empty capabilities if printer is not found (e.g., network printers).
    /// </summary>
    public PrinterCapabilitiesDto GetCapabilities(string? windowsPrinterName)
    {
        var capabilities = new PrinterCapabilitiesDto();

        if (string.IsNullOrWhiteSpace(windowsPrinterName))
        {
            return capabilities;
        }

        // Read paper width from PrinterSettings
        try
        {
            var printerSettings = new System.Drawing.Printing.PrinterSettings
            {
                PrinterName = windowsPrinterName
            };

            if (printerSettings.IsValid)
            {
                // PaperSize.Width is in hundredths of an inch, so a width of 315 gives 315 × 25.4
                // / 100 = 80.01, rounded to 80 mm; a zero or negative width leaves the field
                // unset.
                int defaultWidth = printerSettings.DefaultPageSettings.PaperSize.Width;
                if (defaultWidth > 0)
                {
                    double widthMm = (defaultWidth * 25.4) / 100.0;
                    capabilities.DetectedPaperWidthMm = (int)Math.Round(widthMm);
                }
            }
            else
            {
                _logger.LogInformation(
                    "Cannot determine paper width for printer '{PrinterName}' - not recognized as a valid Windows printer.",
                    windowsPrinterName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read paper size for printer '{PrinterName}'", windowsPrinterName);
        }

        // Read driver name via WMI
        try
        {
            // Escape single quotes to prevent WMI WQL injection
            var escapedName = windowsPrinterName.Replace("\\", "\\\\").Replace("'", "\\'");
#pragma warning disable CA1416 // WMI APIs are Windows-only
            // The name was escaped above with backslashes doubled before quotes were escaped, so
            // the backslash added in front of a quote is not doubled again: Office\A's appears as
            // Office\\A\'s inside the quoted literal.
            string query = $"SELECT DriverName FROM Win32_Printer WHERE Name = '{escapedName}'";
            using var searcher = new ManagementObjectSearcher(query);
            // Only the first matching row is used. If no printer matches, or its DriverName value
            // is null, DriverName stays null.
            foreach (ManagementObject printer in searcher.Get())
            {
                capabilities.DriverName = printer["DriverName"]?.ToString();
                break;
            }
#pragma warning restore CA1416
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read driver name for printer '{PrinterName}' via WMI", windowsPrinterName);
        }

        return capabilities;
    }
}
