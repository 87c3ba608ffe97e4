/*
 * Defines two immutable event payloads keyed by printer ID. One carries a new PrinterStatus with
 * an optional message, the other the current number of queued messages. Values are set only in the
 * constructors and exposed through getter-only properties.
 */
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

/// <summary>
/// Event arguments for printer status change events.
/// </summary>
public class PrinterStatusEventArgs : EventArgs
{
    /// <summary>
    /// The printer ID.
    /// </summary>
    public string PrinterId { get; }

    /// <summary>
    /// The new printer status.
    /// </summary>
    public PrinterStatus Status { get; }

    /// <summary>
    /// Optional status message.
    /// </summary>
    public string? Message { get; }

    /// <summary>
    /// Message defaults to null, so a status change can be raised without any text.
    /// </summary>
    public PrinterStatusEventArgs(string printerId, PrinterStatus status, string? message = null)
    {
        PrinterId = printerId;
        Status = status;
        Message = message;
    }
}

/// <summary>
/// Event arguments for printer queue events.
/// </summary>
public class PrinterQueueEventArgs : EventArgs
{
    /// <summary>
    /// The printer ID.
    /// </summary>
    public string PrinterId { get; }

    /// <summary>
    /// Number of messages in the queue.
    /// </summary>
    public int QueueCount { get; }

    public PrinterQueueEventArgs(string printerId, int queueCount)
    {
        PrinterId = printerId;
        QueueCount = queueCount;
    }
}
