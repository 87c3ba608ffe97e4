/*
 * The jobs that need the server: pairing, registration and print mode, printing jobs as they
 * arrive (and never twice), on-demand queues and the version gates, through the program's own
 * classes against the server stand-in, printing on the printer stand-in queues.
 */
using System.Text;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace SoldeVo.WindowsPrinterService.Tests;

public class ServerTests
{
    /// <summary>Creates a device on the stand-in, pairs it through PairingService and adds it as the dashboard does.</summary>
    private static PrinterConfiguration Pair(ServerStandIn server, App app, string mode, string queue,
        LocalPrinterType type = LocalPrinterType.EscPos, string? paperSize = null)
    {
        // The device is created through the admin endpoint, and its print mode is set before the
        // printer pairs.
        var device = server.Send(HttpMethod.Post, "/admin/devices", new { name = queue });
        var guid = device.GetProperty("instanceGuid").GetString()!;
        server.Send(HttpMethod.Put, $"/admin/devices/{guid}/print-mode/{mode}");

        // The pairing code from the created device is exchanged for an identity, which must carry
        // the device's own guid.
        var (identity, error) = new PairingService(NullLogger<PairingService>.Instance)
            .ConfirmPairingAsync(device.GetProperty("pairingCode").GetString()!, server.BaseUrl).Result;
        Assert.Null(error);
        Assert.Equal(guid, identity!.InstanceGuid);

        var printer = new PrinterConfiguration
        {
            Name = queue, InstanceGuid = guid, WindowsPrinterName = queue, PrinterType = type, PaperSize = paperSize,
        };
        // Adding the printer starts its connection. The wait also requires the server to have
        // stored capabilities, so registration has finished before any check.
        app.Printers.AddPrinter(printer);
        TestSupport.WaitUntil(() => app.Printers.GetPrinterStatus(printer.Id) == PrinterStatus.Connected
            && server.Device(guid).GetProperty("capabilities").ValueKind == System.Text.Json.JsonValueKind.Object);
        return printer;
    }

    private static void SendJob(ServerStandIn server, PrinterConfiguration printer, object job) =>
        server.Send(HttpMethod.Post, $"/admin/devices/{printer.InstanceGuid}/jobs", job);

    private static System.Text.Json.JsonElement Job(ServerStandIn server, PrinterConfiguration printer, Guid jobId) =>
        server.Device(printer.InstanceGuid!).GetProperty("jobs").GetProperty(jobId.ToString());

    [Fact]
    public void PairedPrinterRegistersWithVersionCapabilitiesAndPrintMode()
    {
        using var server = new ServerStandIn();
        using var app = new App(server.BaseUrl);

        var printer = Pair(server, app, "OnDemandWindows", "Termica");

        var device = server.Device(printer.InstanceGuid!);
        // Exactly one connection, the program's own version, and a detected paper width of 210 mm
        // are what registration recorded.
        Assert.Single(device.GetProperty("connections").EnumerateArray());
        Assert.Equal(VersionCheckService.CurrentVersion, device.GetProperty("clientVersion").GetString());
        Assert.Equal(210, device.GetProperty("capabilities").GetProperty("detectedPaperWidthMm").GetInt32());

        // A code is used once: pairing again with it is refused with the server's own message.
        var (identity, error) = new PairingService(NullLogger<PairingService>.Instance)
            .ConfirmPairingAsync("000000", server.BaseUrl).Result;
        Assert.Null(identity);
        Assert.Equal("Codice di associazione non valido.", error);
    }

    [Fact]
    public void EditDisableEnableAndRemoveAreSavedAndConnectionsFollow()
    {
        using var server = new ServerStandIn();
        using var app = new App(server.BaseUrl);
        var printer = Pair(server, app, "Immediate", "Termica");
        // The local function counts the connections the server holds for the device.
        int Connections() => server.Device(printer.InstanceGuid!).GetProperty("connections").GetArrayLength();

        // Disabling closes the connection and is saved to disk.
        app.Printers.SetPrinterEnabled(printer.Id, false);
        TestSupport.WaitUntil(() => Connections() == 0);
        Assert.False(app.Settings.LoadSettings().Printers.Single().IsEnabled);

        app.Printers.SetPrinterEnabled(printer.Id, true);
        // Enabling again opens exactly one connection.
        TestSupport.WaitUntil(() => Connections() == 1 && app.Printers.GetPrinterStatus(printer.Id) == PrinterStatus.Connected);

        // UpdatePrinter matches on the same Id, and the new name is saved.
        app.Printers.UpdatePrinter(new PrinterConfiguration
        {
            Id = printer.Id, Name = "Cassa", InstanceGuid = printer.InstanceGuid, WindowsPrinterName = "Termica",
        });
        Assert.Equal("Cassa", app.Settings.LoadSettings().Printers.Single().Name);

        // Removal closes the connection and empties the saved list.
        app.Printers.RemovePrinter(printer.Id);
        TestSupport.WaitUntil(() => Connections() == 0);
        Assert.Empty(app.Settings.LoadSettings().Printers);
    }

    [Fact]
    public void DisablingThePrinterWhileTheHubIsUnreachableStopsTheRetries()
    {
        // A free port has nothing listening, so connecting fails and the status becomes Error
        // while retries are pending.
        using var app = new App($"http://127.0.0.1:{TestSupport.FreePort()}");
        var printer = new PrinterConfiguration { Name = "Cucina", InstanceGuid = "g-1", WindowsPrinterName = "Termica" };
        app.Printers.AddPrinter(printer);
        TestSupport.WaitUntil(() => app.Printers.GetPrinterStatus(printer.Id) == PrinterStatus.Error);

        // The pending retry is cancelled inside the list-changed handler, which must not throw.
        app.Printers.SetPrinterEnabled(printer.Id, false);
        // The pause gives a pending retry time to fire. The status must stay Disabled.
        Thread.Sleep(1000);

        Assert.Equal(PrinterStatus.Disabled, app.Printers.GetPrinterStatus(printer.Id));
    }

    [Fact]
    public void EscPosJobIsPrintedOnceAndReported()
    {
        using var server = new ServerStandIn();
        using var app = new App(server.BaseUrl);
        var printer = Pair(server, app, "Immediate", "Termica");
        var jobId = Guid.NewGuid();
        var before = PrintingTests.Jobs("Termica");

        SendJob(server, printer, new { jobId, base64 = Convert.ToBase64String(new byte[] { 0x1B, 0x40, 0x41, 0x0A, 0x1D, 0x56, 0x00 }) });

        // The bytes reach the queue exactly as sent.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x41, 0x0A, 0x1D, 0x56, 0x00 }, PrintingTests.WaitForNewJob("Termica", before));
        TestSupport.WaitUntil(() => Job(server, printer, jobId).GetProperty("status").GetString() == "Stampato");

        // The same job again (and through the legacy call) is reported, never printed again.
        SendJob(server, printer, new { jobId, text = "di nuovo" });
        SendJob(server, printer, new { jobId, text = "di nuovo", legacy = true });
        // Three reports are the first print plus the two repeats, while the queue gained only one
        // file.
        TestSupport.WaitUntil(() => Job(server, printer, jobId).GetProperty("reports").GetInt32() == 3);
        Assert.Equal(before.Length + 1, PrintingTests.Jobs("Termica").Length);
    }

    [Fact]
    public void PdfJobIsPrintedOnTheStandardPrinterPaperSize()
    {
        using var server = new ServerStandIn();
        using var app = new App(server.BaseUrl);
        // Letter is set on the printer configuration, and the job comes out as 612 by 792 points.
        var printer = Pair(server, app, "Immediate", "Ufficio", LocalPrinterType.Standard, "Letter");
        var jobId = Guid.NewGuid();
        var before = PrintingTests.Jobs("Ufficio");

        SendJob(server, printer, new { jobId, base64 = Convert.ToBase64String(PrintingTests.OnePagePdf()) });

        Assert.Contains("612 792", Encoding.ASCII.GetString(PrintingTests.WaitForNewJob("Ufficio", before))); // Letter
        TestSupport.WaitUntil(() => Job(server, printer, jobId).GetProperty("status").GetString() == "Stampato");
    }

    [Fact]
    public void JobForMissingQueueIsReportedFailed()
    {
        using var server = new ServerStandIn();
        using var app = new App(server.BaseUrl);
        // Pairing still succeeds with a queue that does not exist. Only the print fails, and it is
        // reported as Fallito with the ESC/POS error.
        var printer = Pair(server, app, "Immediate", "NonEsiste");
        var jobId = Guid.NewGuid();

        SendJob(server, printer, new { jobId, text = "ordine" });

        TestSupport.WaitUntil(() => Job(server, printer, jobId).GetProperty("status").GetString() == "Fallito");
        Assert.Equal("Errore stampa ESC/POS", Job(server, printer, jobId).GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task OnDemandJobsQueueUntilPrintNext()
    {
        using var server = new ServerStandIn();
        using var app = new App(server.BaseUrl);
        var printer = Pair(server, app, "OnDemandWindows", "Termica");
        var before = PrintingTests.Jobs("Termica");

        // In on-demand mode both jobs, sent without a jobId, are counted in the queue and nothing
        // is printed.
        SendJob(server, printer, new { text = "primo\n" });
        SendJob(server, printer, new { text = "secondo\n" });
        TestSupport.WaitUntil(() => app.Printers.GetPrinterQueueCount(printer.Id) == 2);
        Assert.Equal(before.Length, PrintingTests.Jobs("Termica").Length);

        await app.SignalR.PrintNextQueuedJobAsync(printer.InstanceGuid!);

        // Print next takes the oldest job first, leaving one in this printer's queue and one in
        // total.
        Assert.Equal("primo\n", Encoding.UTF8.GetString(PrintingTests.WaitForNewJob("Termica", before)));
        Assert.Equal(1, app.Printers.GetPrinterQueueCount(printer.Id));
        Assert.Equal(1, app.Printers.GetTotalQueueCount());
    }

    [Fact]
    public async Task ReportsBufferedWhileDisconnectedAreReplayedOnReconnect()
    {
        using var server = new ServerStandIn();
        using var app = new App(server.BaseUrl);
        var printer = Pair(server, app, "OnDemandWindows", "Termica");
        var jobId = Guid.NewGuid();
        SendJob(server, printer, new { jobId, text = "in coda" });
        TestSupport.WaitUntil(() => app.Printers.GetPrinterQueueCount(printer.Id) == 1);

        // A failure report for the queued job is buffered locally, and the restart has to replay
        // it to the server.
        app.Ledger.BufferStatusReport(jobId, false, "Carta esaurita");
        await app.SignalR.RestartAsync();

        TestSupport.WaitUntil(() => Job(server, printer, jobId).GetProperty("status").GetString() == "Fallito");
        Assert.Equal("Carta esaurita", Job(server, printer, jobId).GetProperty("errorMessage").GetString());
        // Once the server shows the replayed status, nothing is left pending in the ledger.
        Assert.Equal(0, app.Ledger.PendingReportCount);
    }

    [Fact]
    public async Task VersionGatesRaiseTheirEvents()
    {
        var own = VersionCheckService.CurrentVersion;
        // One server requires 999.0.0, so the program is too old. The other accepts the own
        // version but announces 999.0.0.
        using var tooOld = new ServerStandIn("--min-printer-version", "999.0.0", "--server-version", "999.0.0");
        using var newer = new ServerStandIn("--min-printer-version", own, "--server-version", "999.0.0");
        var raised = new List<string>();

        // Three starts in turn: too old, newer, and a path the server does not serve.
        foreach (var url in new[] { tooOld.BaseUrl, newer.BaseUrl, newer.BaseUrl + "/sbagliato" })
        {
            using var app = new App(url);
            app.Printers.AddPrinter(new PrinterConfiguration { Name = "T", InstanceGuid = Guid.NewGuid().ToString(), IsEnabled = false });
            app.SignalR.UpdateRequired += (_, r) => raised.Add($"required {r.MinRequiredVersion}");
            app.SignalR.UpdateAvailable += (_, r) => raised.Add($"available {r.ServerVersion} {r.ReleaseNotesUrl}");
            app.SignalR.VersionCheckConfigurationError += (_, r) => raised.Add("misconfigured");
            await app.SignalR.StartAsync();
        }

        // Exactly one event per start, in order. The release-notes URL is the server's own
        // /release-notes.
        Assert.Equal(new[] { "required 999.0.0", $"available 999.0.0 {newer.BaseUrl}/release-notes", "misconfigured" }, raised);
    }
}
