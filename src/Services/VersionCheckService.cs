/*
 * Asks the server's version endpoint for the current server version and for the minimum printer
 * version it accepts, then compares both with this client's own version under semantic-versioning
 * rules. CheckAsync builds the URL, fetches and parses the JSON, and turns every failure into a
 * VersionCheckResult instead of throwing. The result reports incompatible only when a successful
 * comparison proves the client too old. The client's own version is read once per process into a
 * static field shared by every instance. Parsing and ordering run through TryParseSemanticVersion,
 * CompareSemanticVersions and ComparePreRelease, which rank a stable release above any pre-release
 * of the same core.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SoldeVo.WindowsPrinterService.Utils;

namespace SoldeVo.WindowsPrinterService.Services;

public class VersionCheckService : IVersionCheckService
{
    private readonly ILogger<VersionCheckService> _logger;

    // Parsed once at startup from the entry assembly; any "+hash" suffix is stripped.
    public string OwnVersion => _ownVersion;

    /// <summary>
    /// Static counterpart of OwnVersion, readable without an instance; both return the same
    /// process-wide string.
    /// </summary>
    public static string CurrentVersion => _ownVersion;

    /// <summary>
    /// Accepts an optional leading v, one to three dot-separated numeric parts, an optional
    /// pre-release after a hyphen and optional build metadata after a plus, which is matched but
    /// discarded; the whole string must match. For example 'v1.2-rc.1+abc' gives core '1.2' and pre
    /// 'rc.1'.
    /// </summary>
    private static readonly Regex SemanticVersionRegex = new(
        @"^v?(?<core>\d+(?:\.\d+){0,2})(?:-(?<pre>[0-9A-Za-z.-]+))?(?:\+[0-9A-Za-z.-]+)?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Computed once when the type is first used, so every instance and the static CurrentVersion
    /// report the same value.
    /// </summary>
    private static readonly string _ownVersion = ReadOwnVersion();

    public VersionCheckService(ILogger<VersionCheckService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Network, HTTP and JSON failures never escape as exceptions: each outcome becomes a result,
    /// and IsCompatible is false only when both versions parse and the own version is below the
    /// minimum.
    /// </summary>
    public async Task<VersionCheckResult> CheckAsync(string baseUrl, CancellationToken ct = default)
    {
        _logger.LogInformation("Checking version compatibility with server at {BaseUrl}", baseUrl);

        // Fail fast on a malformed base URL (e.g. a pasted "host.port" instead of
        // "host:port") with a precise diagnostic, instead of a generic "connection error".
        if (!ServerUrlResolver.TryResolveApiUrl(baseUrl, "version", out var url))
        {
            _logger.LogError(
                "Version check aborted: the configured server address '{BaseUrl}' is not a valid http/https URL. " +
                "This is a configuration error — fix the address in the settings.", baseUrl);
            // IsConfigurationError is true here and for permanent 4xx responses; the general
            // failure path below leaves it false.
            return new VersionCheckResult(
                IsCompatible: true,   // not the printer's fault — don't hard-block
                HasNewVersion: false,
                OwnVersion: _ownVersion,
                ServerVersion: "unknown",
                MinRequiredVersion: "0.0.0",
                ReleaseNotesUrl: null,
                ErrorMessage: $"Indirizzo server non valido: '{baseUrl}'. Correggilo nelle impostazioni.",
                IsConfigurationError: true);
        }

        try
        {
            using var handler = SslConfiguration.CreateHttpClientHandler();
            // A new handler and client are created and disposed on every call, with a 10-second
            // limit on the request.
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            var response = await http.GetAsync(url, ct);

            // A deterministic 4xx (400 bad request, 404 not found, 410 gone…) means the
            // configured base URL is wrong — the server was reached but can NEVER serve
            // the version check at this URL. Retrying won't help; surface it as a
            // configuration error instead of a vague "connection error", and don't
            // enforce compatibility (the printer config is not the server's problem).
            if (IsPermanentClientError(response.StatusCode))
            {
                _logger.LogError(
                    "Version check returned HTTP {StatusCode} for {Url}. This is a configuration error, not an unreachable server — " +
                    "check the server address in the settings. Version compatibility will NOT be enforced until it is fixed.",
                    (int)response.StatusCode, url);
                return new VersionCheckResult(
                    IsCompatible: true,
                    HasNewVersion: false,
                    OwnVersion: _ownVersion,
                    ServerVersion: "unknown",
                    MinRequiredVersion: "0.0.0",
                    ReleaseNotesUrl: null,
                    ErrorMessage: $"Indirizzo server non valido ({(int)response.StatusCode} su {url}). Correggilo nelle impostazioni.",
                    IsConfigurationError: true);
            }

            // Reached for 5xx, 408, 429 and any other non-success code. The HttpRequestException
            // thrown here goes to the general catch, so these count as passing failures rather
            // than configuration errors.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Parse throws on malformed JSON and GetProperty throws if 'version' or
            // 'minPrinterVersion' is missing; both land in the general catch. A JSON null value
            // falls back to 0.0.0.
            var serverVersion = root.GetProperty("version").GetString() ?? "0.0.0";
            var minRequired = root.GetProperty("minPrinterVersion").GetString() ?? "0.0.0";
            // releaseNotesUrl is optional and stays null when absent.
            var releaseNotes = root.TryGetProperty("releaseNotesUrl", out var rn) ? rn.GetString() : null;

            // Each comparison is negative, zero or positive as the own version is lower, equal or
            // higher. Example: own 1.4.0, min 1.3.0 and server 1.5.0-beta give ownVersusMin > 0
            // (compatible) and ownVersusServer < 0 (hasNew true).
            var ownComparableToMin = TryCompareVersions(_ownVersion, minRequired, out var ownVersusMin);
            var ownComparableToServer = TryCompareVersions(_ownVersion, serverVersion, out var ownVersusServer);

            // Compatible if our version is at least the min required. If we
            // couldn't parse either side, default to "compatible" — refusing to
            // start on a parse failure would be operationally worse than just logging.
            var isCompatible = !ownComparableToMin || ownVersusMin >= 0;
            // An update is flagged only when both versions parse; an unparsable version never
            // raises it.
            var hasNew = ownComparableToServer && ownVersusServer < 0;

            if (!ownComparableToMin)
                _logger.LogWarning("Could not semver-compare own version '{OwnVersion}' with minimum required '{MinRequired}'. Assuming compatible.", _ownVersion, minRequired);
            if (!ownComparableToServer)
                _logger.LogWarning("Could not semver-compare own version '{OwnVersion}' with server version '{ServerVersion}'. Skipping update-available flag.", _ownVersion, serverVersion);

            _logger.LogInformation(
                "Version check: own={Own}, server={Server}, minRequired={Min}, compatible={Compat}, hasNew={HasNew}",
                _ownVersion, serverVersion, minRequired, isCompatible, hasNew);

            return new VersionCheckResult(
                IsCompatible: isCompatible,
                HasNewVersion: hasNew,
                OwnVersion: _ownVersion,
                ServerVersion: serverVersion,
                MinRequiredVersion: minRequired,
                ReleaseNotesUrl: releaseNotes,
                ErrorMessage: null,
                IsConfigurationError: false);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation lands here. So does the 10-second HttpClient timeout, whose
            // TaskCanceledException derives from OperationCanceledException. Either way the result
            // is compatible, without IsConfigurationError.
            return new VersionCheckResult(true, false, _ownVersion, "unknown", "0.0.0", null, "Verifica versione annullata.", false);
        }
        catch (Exception ex)
        {
            // Any other failure, such as network errors, non-success statuses or bad JSON, keeps
            // the client running by reporting compatible and passing the exception message on in
            // ErrorMessage.
            _logger.LogWarning(ex, "Version check failed — server unreachable or returned an error. Continuing anyway.");
            return new VersionCheckResult(
                IsCompatible: true,              // offline-tolerant
                HasNewVersion: false,
                OwnVersion: _ownVersion,
                ServerVersion: "unknown",
                MinRequiredVersion: "0.0.0",
                ReleaseNotesUrl: null,
                ErrorMessage: $"Impossibile verificare la versione del server: {ex.Message}",
                IsConfigurationError: false);
        }
    }

    /// <summary>
    /// True for 4xx statuses that indicate a wrong/invalid URL or a non-retryable
    /// request (400/404/410…), distinguishing them from transient conditions
    /// (408 timeout, 429 rate limit) that warrant a retry.
    /// </summary>
    private static bool IsPermanentClientError(HttpStatusCode statusCode)
    {
        // Example: 404 and 410 give true; 408, 429 and every 5xx give false and are then rejected
        // by EnsureSuccessStatusCode.
        var code = (int)statusCode;
        if (code == (int)HttpStatusCode.RequestTimeout || code == 429)
            return false; // transient
        return code is >= 400 and < 500;
    }

    private static string ReadOwnVersion()
    {
        var entry = Assembly.GetEntryAssembly();
        var info = entry?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            // .NET may append "+<sha>" suffix for source-linked builds; strip it.
            var plus = info.IndexOf('+');
            // Keeps the text before the first '+', so '1.2.3+abc' becomes '1.2.3'; a string
            // starting with '+' is returned unchanged because plus is 0.
            return plus > 0 ? info[..plus] : info;
        }
        // Without an informational version, falls back to the first three parts of the assembly
        // version, or to 0.0.0 when there is no entry assembly.
        var assemblyVersion = entry?.GetName().Version;
        return assemblyVersion is null ? "0.0.0" : $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
    }

    /// <summary>
    /// Returns false with comparison left at 0 when either string fails to parse, so callers must
    /// check the return value before using comparison.
    /// </summary>
    private static bool TryCompareVersions(string a, string b, out int comparison)
    {
        comparison = 0;
        if (!TryParseSemanticVersion(a, out var left) || !TryParseSemanticVersion(b, out var right))
        {
            return false;
        }

        comparison = CompareSemanticVersions(left, right);
        return true;
    }

    /// <summary>
    /// Build metadata is not kept, so versions that differ only after '+' compare equal.
    /// </summary>
    private readonly record struct SemanticVersion(
        int Major,
        int Minor,
        int Patch,
        string[] PreReleaseIdentifiers);

    private static bool TryParseSemanticVersion(string? raw, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var match = SemanticVersionRegex.Match(raw.Trim());
        if (!match.Success)
        {
            return false;
        }

        // The regex guarantees one to three all-digit parts, and a missing minor or patch defaults
        // to 0, so '2' and '2.0.0' compare equal. A part too large for int makes the parse fail
        // when it is the major part, but becomes 0 when it is the minor or patch part.
        var coreParts = match.Groups["core"].Value.Split('.');
        if (!int.TryParse(coreParts[0], out var major))
        {
            return false;
        }

        var minor = coreParts.Length > 1 && int.TryParse(coreParts[1], out var parsedMinor)
            ? parsedMinor
            : 0;
        var patch = coreParts.Length > 2 && int.TryParse(coreParts[2], out var parsedPatch)
            ? parsedPatch
            : 0;

        var preRelease = match.Groups["pre"].Success ? match.Groups["pre"].Value : string.Empty;
        // Empty identifiers from consecutive dots are dropped, so 'rc..1' becomes ['rc', '1'].
        var identifiers = string.IsNullOrEmpty(preRelease)
            ? []
            : preRelease.Split('.', StringSplitOptions.RemoveEmptyEntries);

        version = new SemanticVersion(major, minor, patch, identifiers);
        return true;
    }

    private static int CompareSemanticVersions(SemanticVersion left, SemanticVersion right)
    {
        var comparison = left.Major.CompareTo(right.Major);
        if (comparison != 0) return comparison;

        comparison = left.Minor.CompareTo(right.Minor);
        if (comparison != 0) return comparison;

        comparison = left.Patch.CompareTo(right.Patch);
        if (comparison != 0) return comparison;

        // The pre-release decides only when major, minor and patch are all equal.
        return ComparePreRelease(left.PreReleaseIdentifiers, right.PreReleaseIdentifiers);
    }

    private static int ComparePreRelease(string[] left, string[] right)
    {
        var leftIsStable = left.Length == 0;
        var rightIsStable = right.Length == 0;

        if (leftIsStable && rightIsStable) return 0;
        // A stable release ranks above any pre-release of the same core: 1.0.0 > 1.0.0-rc.1.
        if (leftIsStable) return 1;
        if (rightIsStable) return -1;

        var length = Math.Max(left.Length, right.Length);
        for (var i = 0; i < length; i++)
        {
            // When every shared identifier is equal, the shorter list ranks lower: 'alpha' <
            // 'alpha.1'.
            if (i >= left.Length) return -1;
            if (i >= right.Length) return 1;

            var leftPart = left[i];
            var rightPart = right[i];
            var leftIsNumeric = int.TryParse(leftPart, out var leftNumber);
            var rightIsNumeric = int.TryParse(rightPart, out var rightNumber);

            if (leftIsNumeric && rightIsNumeric)
            {
                var numericComparison = leftNumber.CompareTo(rightNumber);
                if (numericComparison != 0) return numericComparison;
                continue;
            }

            // A numeric identifier ranks below a textual one, so 'rc.1' < 'rc.beta'.
            if (leftIsNumeric) return -1;
            if (rightIsNumeric) return 1;

            // Ordinal comparison is case-sensitive and uppercase sorts before lowercase, so 'RC' <
            // 'rc'; callers use only the sign of the result.
            var stringComparison = string.CompareOrdinal(leftPart, rightPart);
            if (stringComparison != 0) return stringComparison;
        }

        return 0;
    }
}
