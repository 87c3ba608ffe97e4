/*
 * Reads a printer's effective print mode from the server's public print state. The entry whose
 * instance id equals the printer's instanceGuid gives the mode. A 404 or no matching entry means
 * the printer is not assigned and prints immediately, without an error. Any other failure is
 * logged and returned as Immediate with a message; nothing is thrown.
 */
using System.Net;
using System.Net.Http.Json;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Utils;

namespace SoldeVo.WindowsPrinterService.Services;

public class PrinterConfigurationService : IPrinterConfigurationService
{
    private static readonly HttpClient _httpClient =
        new(SslConfiguration.CreateHttpClientHandler()) { Timeout = TimeSpan.FromSeconds(10) };

    private readonly ILogger<PrinterConfigurationService> _logger;

    public PrinterConfigurationService(ILogger<PrinterConfigurationService> logger)
    {
        _logger = logger;
    }

    public async Task<(PrintMode Mode, string? ErrorMessage)> FetchConfigurationAsync(
        string hubHostAndPort,
        string instanceGuid,
        string localPrinterName,
        CancellationToken cancellationToken)
    {
        if (!ServerUrlResolver.TryResolveApiUrl(hubHostAndPort, "print/state/public", out var url))
        {
            _logger.LogWarning("Cannot fetch print mode for {Printer}: invalid server address '{Url}'", localPrinterName, hubHostAndPort);
            return (PrintMode.Immediate, $"Indirizzo server non valido: '{hubHostAndPort}'.");
        }

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return (PrintMode.Immediate, null);
            }

            response.EnsureSuccessStatusCode();
            var state = await response.Content.ReadFromJsonAsync<PrintStateDto>(cancellationToken: cancellationToken);
            var device = state?.Devices.FirstOrDefault(d => d.InstanceId == instanceGuid);
            var mode = device?.PrintMode ?? PrintMode.Immediate;

            _logger.LogInformation("Print mode for {Printer} ({Guid}): {Mode}", localPrinterName, instanceGuid, mode);
            return (mode, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch print mode for {Printer} ({Guid}) from {Url}", localPrinterName, instanceGuid, url);
            return (PrintMode.Immediate, $"Impossibile leggere la modalità di stampa: {ex.Message}");
        }
    }
}
