/*
 * Stand-in for the server that the printer program talks to (the real server is not here). It
 * keeps everything in memory and answers only what the program calls: the version endpoint, the
 * pairing confirmation, the public print state and the SignalR hub at api/orderHub. A small admin
 * API on the same address stands in for the web administration: create a device and its pairing
 * code, set its print mode, send it print jobs and read back what the program reported.
 *
 *   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5099
 *       [--server-version 2.0.0] [--min-printer-version 1.0.0] [--release-notes-url URL]
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using SoldeVo.WindowsPrinterService.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton<ServerState>();
var app = builder.Build();

var config = app.Configuration;
var state = app.Services.GetRequiredService<ServerState>();
var hub = app.Services.GetRequiredService<IHubContext<OrderHub>>();

app.MapGet("/api/version", (HttpRequest http) => Results.Json(new
{
    version = config["server-version"] ?? "2.0.0",
    minPrinterVersion = config["min-printer-version"] ?? "1.0.0",
    releaseNotesUrl = config["release-notes-url"] ?? $"{http.Scheme}://{http.Host}/release-notes",
}));

app.MapPost("/api/printers/confirm-pairing", (PairingRequest request, HttpRequest http) =>
{
    var device = state.Devices.Values.FirstOrDefault(d => d.PairingCode != null && d.PairingCode == request.PairingCode);
    if (device == null)
    {
        return Results.Json(new { message = "Codice di associazione non valido." }, statusCode: 404);
    }
    if (device.PairingCodeExpiresUtc < DateTime.UtcNow)
    {
        device.PairingCode = null;
        return Results.Json(new { message = "Codice di associazione scaduto. Generane uno nuovo." }, statusCode: 410);
    }

    device.PairingCode = null;
    device.PairedAtUtc = DateTime.UtcNow;
    return Results.Json(new PrinterConfigDto
    {
        InstanceGuid = device.InstanceGuid,
        PrintMode = device.PrintMode,
        HubHostAndPort = $"{http.Scheme}://{http.Host}",
    });
});

app.MapGet("/api/print/state/public", () => Results.Json(new PrintStateDto
{
    Devices = state.Devices.Values
        .Select(d => new DevicePrintStateDto { InstanceId = d.InstanceGuid, PrintMode = d.PrintMode })
        .ToList(),
}));

app.MapHub<OrderHub>("/api/orderHub");

// ---- Admin API (stand-in for the web administration) ----

app.MapGet("/admin/devices", () => Results.Json(state.Devices.Values));

app.MapPost("/admin/devices", (NewDeviceRequest? request) =>
{
    var device = new Device { Name = request?.Name ?? "Stampante", InstanceGuid = Guid.NewGuid().ToString() };
    device.NewPairingCode();
    state.Devices[device.InstanceGuid] = device;
    return Results.Json(device);
});

app.MapPost("/admin/devices/{instanceGuid}/pairing-code", (string instanceGuid) =>
{
    if (!state.Devices.TryGetValue(instanceGuid, out var device)) return Results.NotFound();
    device.NewPairingCode();
    return Results.Json(device);
});

app.MapPut("/admin/devices/{instanceGuid}/print-mode/{mode}", (string instanceGuid, PrintMode mode) =>
{
    if (!state.Devices.TryGetValue(instanceGuid, out var device)) return Results.NotFound();
    device.PrintMode = mode;
    return Results.Json(device);
});

app.MapPost("/admin/devices/{instanceGuid}/jobs", async (string instanceGuid, JobRequest request) =>
{
    if (!state.Devices.TryGetValue(instanceGuid, out var device)) return Results.NotFound();

    byte[] data = request.Base64 != null ? Convert.FromBase64String(request.Base64) : Encoding.UTF8.GetBytes(request.Text ?? "");
    var jobId = request.JobId ?? Guid.NewGuid();
    var orderInfo = request.OrderInfo ?? $"Ordine {jobId.ToString()[..8]}";
    var job = device.Jobs.GetOrAdd(jobId, _ => new JobRecord { JobId = jobId, OrderInfo = orderInfo, Bytes = data.Length, Status = "Inviato" });
    job.Sent++;

    if (request.Legacy)
    {
        await hub.Clients.All.SendAsync("PrintJobLegacy", jobId, data, orderInfo);
    }
    else
    {
        await hub.Clients.Group(instanceGuid).SendAsync("PrintJob", instanceGuid, jobId, data, orderInfo);
    }
    return Results.Json(job);
});

app.Run();

public class ServerState
{
    public ConcurrentDictionary<string, Device> Devices { get; } = new();

    public JobRecord? FindJob(Guid jobId) =>
        Devices.Values.Select(d => d.Jobs.GetValueOrDefault(jobId)).FirstOrDefault(j => j != null);
}

public class Device
{
    public string Name { get; set; } = "";
    public string InstanceGuid { get; set; } = "";
    public string? PairingCode { get; set; }
    public DateTime PairingCodeExpiresUtc { get; set; }
    public DateTime? PairedAtUtc { get; set; }
    public PrintMode PrintMode { get; set; }
    public List<string> Connections { get; } = new();
    public string? ClientVersion { get; set; }
    public PrinterCapabilitiesDto? Capabilities { get; set; }
    public ConcurrentDictionary<Guid, JobRecord> Jobs { get; } = new();

    public void NewPairingCode()
    {
        PairingCode = Random.Shared.Next(0, 1_000_000).ToString("D6");
        PairingCodeExpiresUtc = DateTime.UtcNow.AddMinutes(5);
    }
}

public class JobRecord
{
    public Guid JobId { get; set; }
    public string OrderInfo { get; set; } = "";
    public int Bytes { get; set; }
    public string Status { get; set; } = "";
    public string? ErrorMessage { get; set; }
    public int Sent { get; set; }
    public int Reports { get; set; }
}

public record PairingRequest(string? PairingCode);
public record NewDeviceRequest(string? Name);
public record JobRequest(Guid? JobId, string? Text, string? Base64, string? OrderInfo, bool Legacy);

public class OrderHub(ServerState state, ILogger<OrderHub> logger) : Hub
{
    public async Task RegisterPrinterClient(string instanceGuid)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, instanceGuid);
        if (state.Devices.TryGetValue(instanceGuid, out var device))
        {
            lock (device.Connections)
            {
                if (!device.Connections.Contains(Context.ConnectionId)) device.Connections.Add(Context.ConnectionId);
            }
        }
        logger.LogInformation("RegisterPrinterClient {Guid} on {Connection}", instanceGuid, Context.ConnectionId);
    }

    public void SetPrinterClientVersion(string instanceGuid, string version)
    {
        if (state.Devices.TryGetValue(instanceGuid, out var device)) device.ClientVersion = version;
        logger.LogInformation("SetPrinterClientVersion {Guid}: {Version}", instanceGuid, version);
    }

    public void ReportPrinterCapabilities(string instanceGuid, PrinterCapabilitiesDto capabilities)
    {
        if (state.Devices.TryGetValue(instanceGuid, out var device)) device.Capabilities = capabilities;
        logger.LogInformation("ReportPrinterCapabilities {Guid}: {Width} mm, driver {Driver}",
            instanceGuid, capabilities.DetectedPaperWidthMm, capabilities.DriverName);
    }

    public void ReportPrintJobStatus(string jobId, bool success, string? errorMessage)
    {
        var job = Guid.TryParse(jobId, out var id) ? state.FindJob(id) : null;
        if (job != null)
        {
            job.Status = success ? "Stampato" : "Fallito";
            job.ErrorMessage = errorMessage;
            job.Reports++;
        }
        logger.LogInformation("ReportPrintJobStatus {JobId}: success={Success} {Error}", jobId, success, errorMessage);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var device in state.Devices.Values)
        {
            lock (device.Connections) device.Connections.Remove(Context.ConnectionId);
        }
        return base.OnDisconnectedAsync(exception);
    }
}
