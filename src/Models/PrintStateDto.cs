/*
 * JSON shape of the server's public print state (GET api/print/state/public): one entry per
 * server device, with its instance id and its effective print mode.
 */
namespace SoldeVo.WindowsPrinterService.Models;

using System.Text.Json.Serialization;

public class PrintStateDto
{
    [JsonPropertyName("devices")]
    public List<DevicePrintStateDto> Devices { get; set; } = new();
}

public class DevicePrintStateDto
{
    [JsonPropertyName("instanceId")]
    public string? InstanceId { get; set; }

    [JsonPropertyName("printMode")]
    public PrintMode PrintMode { get; set; }
}
