/*
 * Start, first run (fresh install and import of old profiles) and the settings dialog.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using SoldeVo.WindowsPrinterService.Forms;
using SoldeVo.WindowsPrinterService.Models;
using SoldeVo.WindowsPrinterService.Services;

namespace SoldeVo.WindowsPrinterService.Tests;

public class FirstRunTests
{
    /// <summary>Starts the program as the README does and returns its log once it holds the text.</summary>
    private static string RunUntilLogged(SettingsService settings, string text)
    {
        // The program's assembly runs under mono in its own process. The path is quoted so a
        // location with spaces stays one argument, and UseShellExecute must be false for
        // EnvironmentVariables to take effect.
        var start = new ProcessStartInfo("mono", $"\"{typeof(SettingsService).Assembly.Location}\"") { UseShellExecute = false };
        // The child gets this process's XDG_DATA_HOME, so it resolves its data folder, and with it
        // the log read below, from the same value.
        start.EnvironmentVariables["XDG_DATA_HOME"] = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        using var process = Process.Start(start)!;
        var log = Path.Combine(settings.AppDataFolder, "logs", "service.log");
        try
        {
            // The log is polled with a limit of 30 instead of the default, because the wait covers
            // a whole program start.
            TestSupport.WaitUntil(() => File.Exists(log) && ReadShared(log).Contains(text), 30);
            return ReadShared(log);
        }
        finally
        {
            // The kill sits in finally so the child is stopped whether the wait succeeds or
            // throws.
            if (!process.HasExited) process.Kill();
        }
    }

    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the open succeed while the running program still holds the log
        // open for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    [Fact]
    public void StartShowsWelcomeOnFirstRunThenDashboard()
    {
        // Fresh settings have no settings file yet, so the first start is a first run.
        var settings = TestSupport.FreshSettings();

        // The first run gets as far as the legacy profile check, but the main UI never starts.
        var firstRun = RunUntilLogged(settings, "Legacy profiles directory does not exist");
        Assert.DoesNotContain("Main UI and tray icon initialized", firstRun);

        // Once a settings file with a hub URL exists, the next start reaches the main UI and then
        // logs that no printers are enabled.
        settings.SaveSettings(new AppSettings { HubHostAndPort = "http://127.0.0.1:9" });
        var secondRun = RunUntilLogged(settings, "No enabled printers configured");
        Assert.Contains("Main UI and tray icon initialized", secondRun);
    }

    [Fact]
    public void FirstRunShowsWelcomeFromTheUiServiceAndClosingItStopsTheProgram()
    {
        using var app = new App();
        // Removing the settings file is what sends the service down its first-run path.
        File.Delete(app.Settings.SettingsFilePath);
        // The provider holds only the settings, printer and migration services, which is all the
        // first-run path resolves here.
        var services = new ServiceCollection()
            .AddSingleton<ISettingsService>(app.Settings)
            .AddSingleton<IPrinterManager>(app.Printers)
            .AddSingleton<IMigrationService>(new MigrationService(app.Settings, NullLogger<MigrationService>.Instance))
            .BuildServiceProvider();
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        var service = new MultiPrinterLifetimeService(NullLogger<MultiPrinterLifetimeService>.Instance, lifetime, services, app.Printers, app.SignalR);

        // StartAsync returns while the welcome dialog is still to appear, so the dialog is awaited
        // separately.
        service.StartAsync(CancellationToken.None).Wait();
        WelcomeDialog? welcome = null;
        // The pattern both captures the dialog and requires a handle and visibility, so Invoke
        // below has a thread to marshal onto.
        TestSupport.WaitUntil(() => (welcome = Application.OpenForms.OfType<WelcomeDialog>().FirstOrDefault()) is { IsHandleCreated: true, Visible: true });
        // Shown by the service (on its UI thread, which is blocked in the dialog), not by Program.Main.
        welcome!.Invoke(new Action(welcome.Close));

        // Closing the dialog without finishing it requests a stop and leaves no settings file
        // behind.
        TestSupport.WaitUntil(() => lifetime.ApplicationStopping.IsCancellationRequested);
        Assert.False(app.Settings.SettingsFileExists());
    }

    private static (WelcomeDialog Dialog, SettingsService Settings, PrinterManager Printers) Welcome()
    {
        var settings = TestSupport.FreshSettings();
        var printers = new PrinterManager(settings, NullLogger<PrinterManager>.Instance);
        // The dialog is never shown. Its load handler is invoked directly, and the settings and
        // manager are returned so callers can check what was saved and reloaded.
        var dialog = new WelcomeDialog(settings, new MigrationService(settings, NullLogger<MigrationService>.Instance), printers);
        TestSupport.Call(dialog, "WelcomeDialog_Load", null, EventArgs.Empty);
        return (dialog, settings, printers);
    }

    [Fact]
    public void FreshInstallChecksTheUrlThenSavesAndReloads()
    {
        var (dialog, settings, printers) = Welcome();
        TestSupport.Get<CheckBox>(dialog, "chkAutoStart").Checked = false;
        var url = TestSupport.Get<TextBox>(dialog, "txtServerUrl");

        // An ftp scheme is refused, and nothing is written.
        url.Text = "ftp://server";
        TestSupport.Call(dialog, "btnStart_Click", null, EventArgs.Empty);
        Assert.Equal("L'URL del server non e valido.", TestSupport.Get<Label>(dialog, "lblStatus").Text);
        Assert.False(settings.SettingsFileExists());

        // The surrounding spaces are trimmed. The trimmed URL is both saved to disk and present in
        // the manager's in-memory settings, so the manager was reloaded.
        url.Text = " http://127.0.0.1:5099 ";
        TestSupport.Call(dialog, "btnStart_Click", null, EventArgs.Empty);
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Equal("http://127.0.0.1:5099", settings.LoadSettings().HubHostAndPort);
        Assert.Equal("http://127.0.0.1:5099", printers.Settings.HubHostAndPort);
    }

    [Fact]
    public void ImportMigratesCheckedProfilesArchivesTheFolderAndReloads()
    {
        var settings = TestSupport.FreshSettings();
        Directory.CreateDirectory(settings.ProfilesDirectory);
        // Three legacy files: camelCase keys, PascalCase keys with a paper size, and one that is
        // not JSON. Discovery below finds two, so the broken file is skipped.
        File.WriteAllText(Path.Combine(settings.ProfilesDirectory, "cucina.json"),
            "{\"profileName\":\"Cucina\",\"selectedPrinter\":\"Termica\",\"hubHostAndPort\":\"http://a.example\",\"instanceGuid\":\"g-1\",\"printerType\":1}");
        File.WriteAllText(Path.Combine(settings.ProfilesDirectory, "sala.json"),
            "{\"ProfileName\":\"Sala\",\"SelectedPrinter\":\"Ufficio\",\"HubHostAndPort\":\"https://b.example\",\"InstanceGuid\":\"g-2\",\"PrinterType\":0,\"PaperSize\":\"A4\"}");
        File.WriteAllText(Path.Combine(settings.ProfilesDirectory, "rotto.json"), "{ non json");
        var printers = new PrinterManager(settings, NullLogger<PrinterManager>.Instance);
        var migration = new MigrationService(settings, NullLogger<MigrationService>.Instance);

        // Sorting by name puts Cucina before Sala. The hub URL checked after migration is Sala's.
        var profiles = migration.DiscoverLegacyProfiles().OrderBy(p => p.ProfileName).ToList();
        // No WMI here: the scan reports that it could not tell, and the import goes on.
        Assert.Equal(LegacyInstanceCheckResult.DetectionFailed, migration.CheckForRunningLegacyInstance());

        // A settings file that cannot be written leaves the old profiles where they were.
        Directory.CreateDirectory(settings.SettingsFilePath);
        // A directory at the settings path makes the write throw. Discovery still finding both
        // profiles shows nothing was moved or archived.
        Assert.ThrowsAny<Exception>(() => migration.MigrateFromLegacyProfiles(profiles));
        Assert.Equal(2, migration.DiscoverLegacyProfiles().Count);
        // The directory is removed so the second migration can write the settings file.
        Directory.Delete(settings.SettingsFilePath);

        var result = migration.MigrateFromLegacyProfiles(profiles);
        // Migration writes through the settings service, and the manager sees the new printers
        // only after ReloadSettings.
        printers.ReloadSettings();

        Assert.True(result.Success);
        Assert.Equal(new[] { "Cucina", "Sala" }, printers.Printers.Select(p => p.Name).OrderBy(n => n));
        Assert.Equal("https://b.example", printers.Settings.HubHostAndPort);
        // The paper size from the PascalCase profile carries over to the migrated printer.
        Assert.Equal("A4", printers.Printers.Single(p => p.Name == "Sala").PaperSize);
        Assert.False(Directory.Exists(settings.ProfilesDirectory));
        // The profiles folder is archived as exactly one Profiles_migrated_* folder, so discovery
        // afterwards finds nothing.
        Assert.Single(Directory.GetDirectories(settings.AppDataFolder, "Profiles_migrated_*"));
        Assert.Empty(migration.DiscoverLegacyProfiles());
    }

    [Fact]
    public void SettingsDialogChecksTheUrlAndSavesIt()
    {
        using var app = new App("http://127.0.0.1:9");
        using var dialog = new SettingsDialog(app.Printers, app.SignalR);
        var url = TestSupport.Get<TextBox>(dialog, "txtServerUrl");
        // The dialog opens showing the saved hub URL.
        Assert.Equal("http://127.0.0.1:9", url.Text);

        // A URL with no scheme gets the same refusal message as in the welcome dialog.
        url.Text = "server senza schema";
        TestSupport.Call(dialog, "btnSave_Click", null, EventArgs.Empty);
        Assert.Equal("L'URL del server non e valido.", TestSupport.Get<Label>(dialog, "lblStatus").Text);

        url.Text = "https://nuovo.example";
        TestSupport.Call(dialog, "btnSave_Click", null, EventArgs.Empty);
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // The accepted URL is read back from disk, not from the dialog.
        Assert.Equal("https://nuovo.example", app.Settings.LoadSettings().HubHostAndPort);
    }
}
