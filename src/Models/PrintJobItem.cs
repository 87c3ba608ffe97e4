/*
 * Immutable print job whose values are all set in the constructor, which stamps QueuedTime with
 * the current UTC time. ContentType defaults to application/vnd.escpos, and RawData holds the
 * array that was passed in.
 */
namespace SoldeVo.WindowsPrinterService.Models;

using System;

public class PrintJobItem
{
    public Guid JobId { get; }
    public byte[] RawData { get; }
    public string ContentType { get; }
    public string? PaperSize { get; }
    public DateTime QueuedTime { get; }

    public PrintJobItem(Guid jobId, byte[] rawData, string contentType = "application/vnd.escpos", string? paperSize = null)
    {
        JobId = jobId;
        RawData = rawData;
        ContentType = contentType;
        PaperSize = paperSize;
        QueuedTime = DateTime.UtcNow;
    }
}
