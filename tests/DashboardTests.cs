/*
 * The dashboard's printer list, header state, version banners and activity log, the pairing input
 * of the add-printer dialog, and the tray's logs folder and exit, through the program's own forms
 * and lifetime service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using SoldeVo.WindowsPrinterService.Forms;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Services;

namespace SoldeVo.WindowsPrinterService.Tests;

public class DashboardTests
{
    /// <summary>
    /// Three printers cover the three row kinds: enabled and connected with jobs queued, enabled
    /// but not connected, and disabled with no Windows printer name. Cucina sets no PrinterType,
    /// and its row below shows ESC/POS.
    /// </summary>
    [Fact]
    public void DashboardListsPrintersWithStatusQueueAndType()
    {
        using var app = new App("http://127.0.0.1:9",
            new PrinterConfiguration { Name = "Cucina", InstanceGuid = "g-1", WindowsPrinterName = "Termica" },
            new PrinterConfiguration { Name = "Ufficio", InstanceGuid = "g-2", WindowsPrinterName = "Ufficio", PrinterType = LocalPrinterType.Standard },
            new PrinterConfiguration { Name = "Spenta", InstanceGuid = "g-3", IsEnabled = false });
        // Status and queue counts are set on the manager before the form exists, so the rows built
        // at load have to read them from the manager.
        app.Printers.UpdatePrinterStatus("g-1", PrinterStatus.Connected);
        app.Printers.UpdatePrinterQueueCount("g-1", 3);
        // The disabled printer gets a count of 2, but its row below shows "-", so a disabled row
        // does not display its queue.
        app.Printers.UpdatePrinterQueueCount("g-3", 2);
        using var dashboard = new PrinterDashboardForm(app.Printers, new PairingService(NullLogger<PairingService>.Instance),
            app.SignalR, app.RawPrinter, new ServiceCollection().BuildServiceProvider());

        // The load handler is invoked directly, so the form is never shown.
        TestSupport.Call(dashboard, "PrinterDashboardForm_Load", null, EventArgs.Empty);

        // Each row is flattened to its first five sub-item texts joined by '|', in the order
        // status glyph, name, Windows printer, queue count, type.
        var rows = TestSupport.Get<ListView>(dashboard, "listViewPrinters").Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(5).Select(s => s.Text))).ToList();
        // Connected shows ●, enabled but not connected shows ○, disabled shows ◌. A missing
        // Windows printer name shows as "(Non configurata)".
        Assert.Equal(new[] { "●|Cucina|Termica|3|ESC/POS", "○|Ufficio|Ufficio|0|Standard", "◌|Spenta|(Non configurata)|-|ESC/POS" }, rows);
        // The total of 2 counts only the enabled printers, and Cucina is the one connected; the
        // disabled printer is left out of both numbers.
        Assert.Equal("Parziale (1/2)", TestSupport.Get<Label>(dashboard, "lblServerStatus").Text);
        Assert.Equal("Server: http://127.0.0.1:9", TestSupport.Get<Label>(dashboard, "lblServerUrl").Text);
        // Only enabled printers with queued jobs are offered to "Stampa Prossimo".
        var quick = TestSupport.Get<ComboBox>(dashboard, "cboQuickPrintPrinter");
        // Ufficio has no jobs and Spenta is disabled, so only Cucina is offered, with its count of
        // 3 in parentheses.
        Assert.Equal(new[] { "Cucina (3)" }, quick.Items.Cast<object>().Select(i => i.ToString()));

        var log = TestSupport.Get<ListBox>(dashboard, "listBoxLog");
        dashboard.AddLogEntry("Stampa completata", "Cucina");
        // Only the end of the entry is fixed: the source in brackets, then the message. Whatever
        // comes before it is not checked.
        Assert.EndsWith(" [Cucina] Stampa completata", (string)log.Items[0]);
        TestSupport.Call(dashboard, "menuItemClearLogs_Click", null, EventArgs.Empty);
        Assert.Empty(log.Items);
    }

    [Fact]
    public void QueueChangeUpdatesRowAndQuickPrint()
    {
        using var app = new App("http://127.0.0.1:9",
            new PrinterConfiguration { Name = "Cucina", InstanceGuid = "g-1", WindowsPrinterName = "Termica" });
        using var dashboard = new PrinterDashboardForm(app.Printers, new PairingService(NullLogger<PairingService>.Instance),
            app.SignalR, app.RawPrinter, new ServiceCollection().BuildServiceProvider());
        TestSupport.Call(dashboard, "PrinterDashboardForm_Load", null, EventArgs.Empty);
        var quickButton = TestSupport.Get<Button>(dashboard, "btnQuickPrint");
        // With no jobs queued after load, quick print starts disabled.
        Assert.False(quickButton.Enabled);

        // Only the manager is changed, with no second load call, so the form has to follow the
        // queue change by itself.
        app.Printers.UpdatePrinterQueueCount("g-1", 2);

        // SubItems[3] is the queue column, after the glyph, the name and the Windows printer.
        Assert.Equal("2", TestSupport.Get<ListView>(dashboard, "listViewPrinters").Items[0].SubItems[3].Text);
        Assert.True(quickButton.Enabled);
    }

    [Fact]
    public void VersionBannersReachADashboardThatWasNeverShown()
    {
        // A server version of 999.0.0 is newer than the program's own, so the first start has to
        // bring up the update banner.
        using var newer = new ServerStandIn("--server-version", "999.0.0");
        using var app = new App(newer.BaseUrl);
        using var dashboard = new PrinterDashboardForm(app.Printers, new PairingService(NullLogger<PairingService>.Instance),
            app.SignalR, app.RawPrinter, new ServiceCollection().BuildServiceProvider());

        // Both events come from the connection side, off the UI thread, before the form is shown.
        Task.Run(() => app.SignalR.StartAsync()).Wait();
        // A path the server does not serve makes the next version check fail with 404, which the
        // configuration-error banner has to show.
        app.Printers.UpdateHubUrl(newer.BaseUrl + "/sbagliato");
        Task.Run(() => app.SignalR.StartAsync()).Wait();

        // Both labels are read from the form's fields, and the form never gets shown.
        var update = TestSupport.Get<Label>(dashboard, "_lblUpdateMessage");
        var configError = TestSupport.Get<Label>(dashboard, "_lblConfigErrorMessage");
        TestSupport.WaitUntil(() =>
        {
            // DoEvents pumps this thread's message queue, so work posted to the form's thread can
            // run between checks of the two labels.
            Application.DoEvents();
            return update.Text.Contains("v999.0.0") && configError.Text.Contains("404");
        });
    }

    [Fact]
    public void PairingRefusesPastedJsonWhoseCodeIsNotText()
    {
        using var app = new App("http://127.0.0.1:9");
        using var dialog = new AddEditPrinterDialog(app.Printers, new PairingService(NullLogger<PairingService>.Instance), app.RawPrinter, null);
        // The code is a JSON number, not a string, so the input is refused at parsing with the
        // format message.
        TestSupport.Get<TextBox>(dialog, "txtPairingJson").Text = "{\"pairingCode\":123456}";

        TestSupport.Call(dialog, "btnPair_Click", null, EventArgs.Empty);

        Assert.Equal("Formato JSON non valido.", TestSupport.Get<Label>(dialog, "lblPairingError").Text);
    }

    [Fact]
    public void TrayOpensLogsFolderThroughExplorerAndExits()
    {
        using var app = new App("http://127.0.0.1:9");
        // The lifetime is built here so its stopping token can be checked after exit.
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        var service = new MultiPrinterLifetimeService(NullLogger<MultiPrinterLifetimeService>.Instance, lifetime,
            new ServiceCollection().BuildServiceProvider(), app.Printers, app.SignalR);
        // desktop.log is where the programs in stubs/desktop are told to write, through
        // SOLDEVO_DESKTOP_LOG below.
        var desktopLog = Path.Combine(app.Settings.AppDataFolder, "desktop.log");
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the stubs/desktop directory first on PATH makes its explorer.exe the one the
        // service finds. ':' is the Unix PATH separator.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestSupport.RepoRoot, "stubs/desktop") + ":" + path);
        Environment.SetEnvironmentVariable("SOLDEVO_DESKTOP_LOG", desktopLog);
        try
        {
            Directory.CreateDirectory(Path.Combine(app.Settings.AppDataFolder, "logs"));
            // A file goes into logs so the folder exists, and the wait below needs its name to
            // show up in desktop.log.
            File.WriteAllText(Path.Combine(app.Settings.AppDataFolder, "logs", "service.log"), "riga");
            TestSupport.Call(service, "OnOpenLogsClicked", null, EventArgs.Empty);
            // The open does not finish within the call, so the log is polled until the file name
            // appears.
            TestSupport.WaitUntil(() => File.Exists(desktopLog) && File.ReadAllText(desktopLog).Contains("service.log"));
            // The first entry must be explorer.exe opening the logs folder itself, not the file.
            Assert.StartsWith($"explorer.exe: apri {Path.Combine(app.Settings.AppDataFolder, "logs")}", File.ReadAllText(desktopLog));
        }
        finally
        {
            // PATH and the log variable are restored in finally so later tests in the same process
            // see the original environment.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SOLDEVO_DESKTOP_LOG", null);
        }

        TestSupport.Call(service, "OnExitClicked", null, EventArgs.Empty);
        // Exit is visible only as a stop request on the host lifetime.
        Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
    }
}
