/*
 * Turns a configured server base address into an absolute API address. The base must be an
 * absolute http or https URI, a trailing api segment is dropped to reach the server root, and api
 * plus the relative path is appended to that root.
 */
namespace SoldeVo.WindowsPrinterService.Utils;

public static class ServerUrlResolver
{
    private const string ApiSegment = "api";

    public static bool TryResolveApiUrl(string configuredBaseUrl, string apiRelativePath, out Uri resolved)
    {
        resolved = null;

        if (String.IsNullOrWhiteSpace(configuredBaseUrl))
        {
            return false;
        }

        if (!Uri.TryCreate(configuredBaseUrl.Trim(), UriKind.Absolute, out Uri configuredUri) ||
            (configuredUri.Scheme != Uri.UriSchemeHttp && configuredUri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        Uri serverRoot = GetServerRoot(configuredUri);
        resolved = new Uri(serverRoot, $"{ApiSegment}/{apiRelativePath.TrimStart('/')}");
        return true;
    }

    private static Uri GetServerRoot(Uri baseUri)
    {
        string path = baseUri.AbsolutePath.TrimEnd('/');
        int lastSlashIndex = path.LastIndexOf('/');
        string lastSegment = lastSlashIndex >= 0 ? path[(lastSlashIndex + 1)..] : path;

        if (String.Equals(lastSegment, ApiSegment, StringComparison.OrdinalIgnoreCase))
        {
            path = lastSlashIndex >= 0 ? path[..lastSlashIndex] : string.Empty;
        }

        return new UriBuilder(baseUri) { Path = path + '/', Query = string.Empty, Fragment = string.Empty }.Uri;
    }
}
