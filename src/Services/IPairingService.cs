namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Service for pairing a local printer with the SoldeVo server.
/// </summary>
public interface IPairingService
{
    /// <summary>
    /// Confirms pairing with the server using a code shown on the manager app.
    /// Returns the device identification and auth token on success.
    /// </summary>
    /// <param name="pairingCode">6-digit code from the manager app.</param>
    /// <param name="hubHostAndPort">Server host + optional port (e.g. "api.soldevo.example.com").</param>
    /// <returns>Tuple of (identity, error). Error is null on success.</returns>
    Task<(SoldeVo.WindowsPrinterService.Models.PrinterConfigDto? Identity, string? Error)> ConfirmPairingAsync(
        string pairingCode,
        string hubHostAndPort);
}
