/*
 * The rules the print and version jobs rest on: the job ledger's once-only admission and its
 * buffered reports, the version check's outcomes, and the pairing service's error replies.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SoldeVo.WindowsPrinterService.Services;

namespace SoldeVo.WindowsPrinterService.Tests;

public class LedgerAndVersionTests
{
    [Fact]
    public void LedgerAdmitsAJobOnceAndKeepsItAcrossRestarts()
    {
        var settings = TestSupport.FreshSettings();
        var ledger = new PrintJobLedger(NullLogger<PrintJobLedger>.Instance, settings);
        var failed = Guid.NewGuid();
        var printed = Guid.NewGuid();

        // Tracing one job: the first call proceeds, a second call while it runs gets InProgress,
        // and after a failed end it may proceed again.
        Assert.Equal(PrintJobAdmission.Proceed, ledger.TryBeginExecution(failed));
        Assert.Equal(PrintJobAdmission.InProgress, ledger.TryBeginExecution(failed));
        ledger.EndExecution(failed, success: false);
        Assert.Equal(PrintJobAdmission.Proceed, ledger.TryBeginExecution(failed)); // a failure may be retried

        Assert.Equal(PrintJobAdmission.Proceed, ledger.TryBeginExecution(printed));
        ledger.EndExecution(printed, success: true);

        // A new ledger on the same settings acts as a restart. The success persists as
        // AlreadyExecuted, but the job that failed was begun again without ending and still
        // proceeds, so the in-progress state does not persist.
        var restarted = new PrintJobLedger(NullLogger<PrintJobLedger>.Instance, settings);
        Assert.Equal(PrintJobAdmission.AlreadyExecuted, restarted.TryBeginExecution(printed));
        Assert.Equal(PrintJobAdmission.Proceed, restarted.TryBeginExecution(failed));
    }

    [Fact]
    public void BufferedReportsReplayInOrderAndOnlyTheReadVersionIsConfirmed()
    {
        var settings = TestSupport.FreshSettings();
        var ledger = new PrintJobLedger(NullLogger<PrintJobLedger>.Instance, settings);
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        // Two reports are buffered in order: a failure with a message and a success without one.
        ledger.BufferStatusReport(first, false, "carta finita");
        ledger.BufferStatusReport(second, true, null);

        // The read returns a snapshot in which each report carries its sequence.
        var read = ledger.GetPendingReports();
        Assert.Equal(new[] { first, second }, read.Select(r => r.JobId));
        ledger.BufferStatusReport(first, true, null); // buffered again after it was read
        // The confirm uses the sequence from the snapshot, so only that version is cleared. The
        // success buffered for first after the read stays pending.
        ledger.ConfirmReported(first, read[0].Sequence);
        ledger.ConfirmReported(second, read[1].Sequence);

        // A fresh ledger still sees the pending report, so reports are persisted, and the
        // surviving one is the later success.
        var pending = new PrintJobLedger(NullLogger<PrintJobLedger>.Instance, settings).GetPendingReports();
        Assert.Equal(first, Assert.Single(pending).JobId);
        Assert.True(pending[0].Success);
    }

    private static VersionCheckResult Check(int status, string body, string path = "")
    {
        var (url, server) = TestSupport.Serve(status, body);
        // The server is disposed as soon as the single check has returned.
        using (server)
        {
            return new VersionCheckService(NullLogger<VersionCheckService>.Instance).CheckAsync(url + path).Result;
        }
    }

    /// <summary>
    /// The braces are doubled to be literal in the interpolated string, giving a body with version,
    /// minimum and release-notes fields.
    /// </summary>
    private static string Json(string server, string min) =>
        $"{{\"version\":\"{server}\",\"minPrinterVersion\":\"{min}\",\"releaseNotesUrl\":\"https://note.example\"}}";

    [Fact]
    public void VersionCheckComparesSemanticVersions()
    {
        var own = VersionCheckService.CurrentVersion;
        var parts = own.Split('.').Select(int.Parse).ToArray();
        // The next minor of the own version, for example 1.4.2 giving 1.5.0, is above it whatever
        // the patch number.
        var nextMinor = $"{parts[0]}.{parts[1] + 1}.0";

        // A minimum above the own version makes it incompatible, and the minimum is passed back.
        var tooOld = Check(200, Json(nextMinor, nextMinor));
        Assert.False(tooOld.IsCompatible);
        Assert.Equal(nextMinor, tooOld.MinRequiredVersion);

        // The "v" prefix and the pre-release tag still parse: v1.5.0-beta.2 against 1.4.2 is newer
        // because the minor is higher, and the own version meets the minimum.
        var newer = Check(200, Json($"v{nextMinor}-beta.2", own));
        Assert.True(newer.IsCompatible);
        Assert.True(newer.HasNewVersion);
        Assert.Equal("https://note.example", newer.ReleaseNotesUrl);

        // A pre-release of this version is older than it, build metadata is ignored, and a
        // version that does not parse never blocks.
        var same = Check(200, Json($"{own}-rc.1", $"{own}+build.7"));
        Assert.True(same.IsCompatible);
        Assert.False(same.HasNewVersion);
        Assert.True(Check(200, Json("ultima", "non-numerica")).IsCompatible);
    }

    [Fact]
    public void VersionCheckTellsConfigurationErrorsFromPassingFailures()
    {
        // A 404 on a wrong path counts as a configuration error, yet stays compatible and so does
        // not block.
        var notFound = Check(404, "{}", "/altro");
        Assert.True(notFound.IsConfigurationError);
        Assert.True(notFound.IsCompatible);

        // An address with no scheme also counts as a configuration error.
        var badAddress = new VersionCheckService(NullLogger<VersionCheckService>.Instance).CheckAsync("host.5099").Result;
        Assert.True(badAddress.IsConfigurationError);

        // 429 and 503 count as passing failures: they are not configuration errors, and a message
        // is still given.
        var busy = Check(429, "{}");
        Assert.False(busy.IsConfigurationError);
        Assert.NotNull(busy.ErrorMessage);
        Assert.False(Check(503, "{}").IsConfigurationError);
    }

    [Fact]
    public void PairingReturnsTheServerMessageOrItsStatus()
    {
        var pairing = new PairingService(NullLogger<PairingService>.Instance);

        var (url, server) = TestSupport.Serve(400, "{\"message\":\"Codice scaduto.\"}");
        using (server)
        {
            // A 400 with a JSON message yields no identity and the server's own message.
            Assert.Equal((null, "Codice scaduto."), pairing.ConfirmPairingAsync("123456", url).Result);
        }

        (url, server) = TestSupport.Serve(500, "non json");
        using (server)
        {
            // A body that is not JSON falls back to a generic error starting "Errore dal server:".
            Assert.StartsWith("Errore dal server:", pairing.ConfirmPairingAsync("123456", url).Result.Error);
        }

        // A blank URL is refused before any request, with a local message.
        Assert.Equal("L'URL del server non è configurato.", pairing.ConfirmPairingAsync("123456", " ").Result.Error);
    }
}
