/*
 * Exposes this build's version and checks it against a server base URL.
 */
namespace SoldeVo.WindowsPrinterService.Services;

using System.Threading;
using System.Threading.Tasks;

public interface IVersionCheckService
{
    string OwnVersion { get; }

    Task<VersionCheckResult> CheckAsync(string baseUrl, CancellationToken ct = default);
}
