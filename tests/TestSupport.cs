/*
 * Shared helpers: a fresh application data folder per test (the program keeps its settings,
 * ledger and logs under LocalApplicationData, which Mono takes from XDG_DATA_HOME), access to the
 * forms' private controls and handlers, and an HttpListener on 127.0.0.1 that answers one route.
 */
using System.Net;
using System.Reflection;
using SoldeVo.WindowsPrinterService.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeVo.WindowsPrinterService.Tests;

internal static class TestSupport
{
    public static SettingsService FreshSettings()
    {
        var dir = Path.Combine(Path.GetTempPath(), "soldevo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return new SettingsService();
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static void Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>Serves every request with the given status and body until disposed.</summary>
    public static (string BaseUrl, IDisposable Server) Serve(int status, string body)
    {
        var port = new Random().Next(20000, 40000);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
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

    private sealed class Stop(HttpListener listener) : IDisposable
    {
        public void Dispose() => listener.Close();
    }
}
