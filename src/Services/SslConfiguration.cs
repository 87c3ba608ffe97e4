/*
 * Supplies the HTTP handler and the SignalR certificate callback from one place; both leave the
 * platform's default certificate validation in force.
 */
using System.Net.Security;

namespace SoldeVo.WindowsPrinterService.Services;

public static class SslConfiguration
{
    // SSL certificate validation is always enforced — no opt-in switch exists.
    public static bool ShouldBypassSslValidation => false;

    /// <summary>
    /// Creates an HttpClientHandler with default certificate validation
    /// </summary>
    public static HttpClientHandler CreateHttpClientHandler()
    {
        // A fresh handler is returned on every call and the caller owns it, as CheckAsync does by
        // disposing it with using.
        return new HttpClientHandler();
    }

    /// <summary>
    /// Gets the certificate validation callback for SignalR
    /// </summary>
    public static RemoteCertificateValidationCallback? GetSignalRCertificateCallback()
    {
        // Return null to let SignalR use default certificate validation
        return null;
    }
}
