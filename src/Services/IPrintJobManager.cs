/*
 * Print-job queue contract: enqueue, dequeue (null allowed), count plus change event, and
 * processing one job to success or error.
 */
using SoldeVo.WindowsPrinterService.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public interface IPrintJobManager
{
    void EnqueueJob(PrintJobItem jobItem);
    PrintJobItem? DequeueJob();
    int GetQueueCount();
    event EventHandler<int>? QueueCountChanged;
    Task<(bool Success, string? ErrorMessage)> ProcessJobAsync(PrintJobItem jobItem, string printerName, string contentType);
}
