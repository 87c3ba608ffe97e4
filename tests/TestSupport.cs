/*
 * Shared helpers: a fresh application data folder per test (the program keeps its settings,
 * ledger and logs under LocalApplicationData, which Mono takes from XDG_DATA_HOME), access to the
 * forms' private controls and handlers, an HttpListener on 127.0.0.1 that answers every request
 * alike, and the server stand-in (stubs/Server) started on a free loopback port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SoldeVo.WindowsPrinterService.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeVo.WindowsPrinterService.Tests;

/// <summary>
/// Test scaffolding that gives each test isolated settings, a local HTTP endpoint and a separate
/// server process, all on loopback ports. FreshSettings changes a process-wide environment variable
/// before building a SettingsService, so it only works with tests running one at a time, as the
/// assembly attribute requires. Serve and ServerStandIn both take their port from FreePort.
/// ServerStandIn also uses RepoRoot to find the server build and WaitUntil to block until that
/// server answers. App builds on FreshSettings: it writes the settings file first and only then
/// constructs the services that read it.
/// </summary>
internal static class TestSupport
{
    /// <summary>
    /// The variable must be set before the SettingsService is constructed, so that the new service
    /// resolves its folder under the new GUID directory.
    /// </summary>
    public static SettingsService FreshSettings()
    {
        var dir = Path.Combine(Path.GetTempPath(), "soldevo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return new SettingsService();
    }

    /// <summary>
    /// Looks only at instance fields found through the target's runtime type. A misspelled field
    /// name fails with a NullReferenceException rather than a clear message.
    /// </summary>
    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>
    /// The return value is discarded. An exception thrown by the invoked method arrives wrapped in
    /// a TargetInvocationException.
    /// </summary>
    public static void Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Walks up four levels from the output folder, for example from
    /// tests/bin/Debug/&lt;framework&gt;/ back to the folder that contains tests.
    /// </summary>
    public static string RepoRoot => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    /// <summary>
    /// Binding to port 0 lets the operating system choose a port. The listener is stopped at once,
    /// so the number is only known to be free at that moment.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The condition is tried before the deadline is checked, so it always runs at least once.
    /// Between failed tries the loop sleeps 100 ms.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in time");
            Thread.Sleep(100);
        }
    }

    /// <summary>Serves every request with the given status and body until disposed.</summary>
    public static (string BaseUrl, IDisposable Server) Serve(int status, string body)
    {
        var port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop ends once IsListening turns false after Dispose. Every response gets the same
        // status, JSON content type and UTF-8 body, whatever the request path.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
        return ($"http://127.0.0.1:{port}", new Stop(listener));
    }

    /// <summary>
    /// Closing the listener is what stops the background serving loop.
    /// </summary>
    private sealed class Stop(HttpListener listener) : IDisposable
    {
        public void Dispose() => listener.Close();
    }
}

/// <summary>
/// The server stand-in (stubs/Server, built with the tests) on a free loopback port. It accepts
/// the version of the test process unless the options say otherwise (the last option wins).
/// </summary>
internal sealed class ServerStandIn : IDisposable
{
    /// <summary>
    /// One client is shared by every instance and kept for the life of the test process.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly Process _process;

    public string BaseUrl { get; }

    public ServerStandIn(params string[] options)
    {
        BaseUrl = $"http://127.0.0.1:{TestSupport.FreePort()}";
        var dll = Path.Combine(TestSupport.RepoRoot, "stubs/Server/bin/Debug/net10.0/Server.dll");
        // The minimum version comes before the caller's options, so an option repeating it
        // overrides it.
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl} --min-printer-version {VersionCheckService.CurrentVersion} {string.Join(" ", options)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Standard output is redirected and then read and thrown away, so the child never blocks
        // on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        // Startup is complete once /admin/devices returns a success status. The constructor gives
        // up with a TimeoutException after 30 seconds.
        TestSupport.WaitUntil(() =>
        {
            try { return Http.GetAsync(BaseUrl + "/admin/devices").Result.IsSuccessStatusCode; }
            catch { return false; }
        }, 30);
    }

    public JsonElement Send(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, BaseUrl + path);
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        }
        // Blocks on the request. Any non-success status throws an HttpRequestException.
        var text = Http.SendAsync(request).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        // Clone lets the returned element be used independently of the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>
    /// First throws InvalidOperationException when no device has that instanceGuid.
    /// </summary>
    public JsonElement Device(string instanceGuid) =>
        Send(HttpMethod.Get, "/admin/devices").EnumerateArray().First(d => d.GetProperty("instanceGuid").GetString() == instanceGuid);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}

/// <summary>The program's services joined as Program joins them, on a fresh app-data folder.</summary>
internal sealed class App : IDisposable
{
    /// <summary>
    /// This initializer runs before the constructor body, so the fresh folder is in place before
    /// SaveSettings writes to it.
    /// </summary>
    public SettingsService Settings { get; } = TestSupport.FreshSettings();
    public PrinterManager Printers { get; }
    public PrintJobLedger Ledger { get; }
    public MultiPrinterSignalRService SignalR { get; }
    public Printing.RawPrinter RawPrinter { get; } = new(NullLogger<Printing.RawPrinter>.Instance);

    /// <summary>Printers given here are in the settings file before the services start.</summary>
    public App(string? hubUrl = null, params Models.PrinterConfiguration[] printers)
    {
        // The settings are saved before PrinterManager is created, so it reads these printers and
        // this hub address.
        Settings.SaveSettings(new Models.AppSettings { HubHostAndPort = hubUrl, Printers = printers.ToList() });
        Printers = new PrinterManager(Settings, NullLogger<PrinterManager>.Instance);
        Ledger = new PrintJobLedger(NullLogger<PrintJobLedger>.Instance, Settings);
        SignalR = new MultiPrinterSignalRService(
            NullLogger<MultiPrinterSignalRService>.Instance,
            Printers,
            RawPrinter,
            new PdfPrintingService(NullLogger<PdfPrintingService>.Instance),
            new PrinterConfigurationService(NullLogger<PrinterConfigurationService>.Instance),
            new VersionCheckService(NullLogger<VersionCheckService>.Instance),
            new PrinterCapabilityService(NullLogger<PrinterCapabilityService>.Instance),
            Ledger);
    }

    public void Dispose()
    {
        // The SignalR service is stopped and waited for before it is disposed.
        SignalR.StopAsync().Wait();
        SignalR.Dispose();
    }
}
