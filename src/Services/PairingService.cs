/*
 * Sends a printer's pairing code to the central hub and turns the reply into either a printer
 * configuration or an Italian error message for the user. ConfirmPairingAsync first reduces the
 * configured address to a bare scheme, host and optional port. It then posts the code as JSON to a
 * fixed confirm-pairing path on that base. Every failure, from a blank or malformed address to a
 * non-success status or an exception, comes back in the error half of the tuple instead of being
 * thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Service for handling printer pairing process.
/// </summary>
public class PairingService : IPairingService
{
    private readonly ILogger<PairingService> _logger;
    /// <summary>
    /// Created once in the static constructor and shared by every instance, so repeated pairing
    /// attempts reuse one client instead of building a new one per call.
    /// </summary>
    private static readonly HttpClient _httpClient;

    static PairingService()
    {
        _httpClient = new HttpClient(SslConfiguration.CreateHttpClientHandler());
    }

    public PairingService(ILogger<PairingService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Confirms the pairing for a printer by sending its code to the server.
    /// </summary>
    /// <param name="pairingCode">The pairing code displayed on the printer.</param>
    /// <param name="hubHostAndPort">The host and port of the SoldeVo hub.</param>
    /// <returns>A tuple containing the printer config and/or an error message.</returns>
    public async Task<(PrinterConfigDto? Identity, string? Error)> ConfirmPairingAsync(string pairingCode, string hubHostAndPort)
    {
        if (string.IsNullOrWhiteSpace(hubHostAndPort))
        {
            return (null, "L'URL del server non è configurato.");
        }

        string normalizedUrl = hubHostAndPort.Trim();

        // Normalize the URL to ensure it has the proper scheme.
        try
        {
            if (!normalizedUrl.Contains("://"))
            {
                if (normalizedUrl.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) ||
                    normalizedUrl.StartsWith("127.0.0.1"))
                {
                    normalizedUrl = "http://" + normalizedUrl;
                }
                else
                {
                    normalizedUrl = "https://" + normalizedUrl;
                }
            }

            var uri = new Uri(normalizedUrl);
            normalizedUrl = $"{uri.Scheme}://{uri.DnsSafeHost}";
            if (!uri.IsDefaultPort)
            {
                normalizedUrl += $":{uri.Port}";
            }
        }
        catch (UriFormatException)
        {
            return (null, $"Il formato dell'URL del server '{hubHostAndPort}' non è valido.");
        }

        if (!Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var baseUri))
        {
            return (null, "Il formato dell'URL del server non è valido dopo la normalizzazione.");
        }

        var requestUrl = new Uri(baseUri, "/api/printers/confirm-pairing");
        _logger.LogInformation("Sending pairing confirmation to {RequestUrl}", requestUrl);

        try
        {
            var response = await _httpClient.PostAsJsonAsync(requestUrl, new { pairingCode });

            if (response.IsSuccessStatusCode)
            {
                var printerConfig = await response.Content.ReadFromJsonAsync<PrinterConfigDto>();
                _logger.LogInformation("Pairing confirmed successfully for code {PairingCode}", pairingCode);
                return (printerConfig, null);
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to confirm pairing. Status: {StatusCode}, Response: {ErrorContent}",
                    response.StatusCode, errorContent);

                // Provide a more user-friendly error message
                try
                {
                    // A body that is empty, not JSON or not a JSON object throws here and is
                    // swallowed by the empty catch, so the reply falls back to the HTTP reason
                    // phrase.
                    var errorJson = JsonSerializer.Deserialize<JsonElement>(errorContent);
                    if (errorJson.TryGetProperty("message", out var messageElement))
                    {
                        return (null, messageElement.GetString());
                    }
                }
                catch { }

                return (null, $"Errore dal server: {response.ReasonPhrase}");
            }
        }
        catch (Exception ex)
        {
            // Covers connection and timeout failures as well as a success body that cannot be read
            // as PrinterConfigDto, and hands the exception text to the caller.
            _logger.LogError(ex, "Exception during pairing confirmation.");
            return (null, $"Errore di connessione: {ex.Message}");
        }
    }
}
