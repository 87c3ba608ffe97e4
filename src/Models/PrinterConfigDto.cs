/*
 * JSON shape of a printer configuration with camelCase property names: print mode, instance GUID
 * and hub address.
 */
namespace SoldeVo.WindowsPrinterService.Models;

using System.Text.Json.Serialization;

public class PrinterConfigDto
{
    [JsonPropertyName("printMode")]
    public PrintMode PrintMode { get; set; }

    [JsonPropertyName("instanceGuid")]
    public string? InstanceGuid { get; set; }

    [JsonPropertyName("hubHostAndPort")]
    public string? HubHostAndPort { get; set; }
}
