/*
 * Prints a PDF on a named printer: PDFium renders each page to a bitmap at print resolution, and
 * System.Drawing.Printing prints the pages as one document, each scaled to fit the printable
 * area. A named paper size ("A4", "A5", "Letter", "Legal") is chosen from the printer's own sizes
 * when it has it, else set by its dimensions. Every failure comes back as (false, message in
 * Italian) instead of being thrown.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace SoldeVo.WindowsPrinterService.Services;

public class PdfPrintingService : IPdfPrintingService
{
    // PDF pages are measured in points (72 per inch); pages are rendered at 200 dpi.
    private const double RenderScale = 200.0 / 72.0;

    private readonly ILogger<PdfPrintingService> _logger;

    public PdfPrintingService(ILogger<PdfPrintingService> logger)
    {
        _logger = logger;
    }

    public Task<(bool Success, string? ErrorMessage)> PrintPdfAsync(string printerName, byte[] pdfData, Guid jobId, string? paperSize = null) =>
        Task.Run(() => Print(printerName, pdfData, jobId, paperSize));

    private (bool Success, string? ErrorMessage) Print(string printerName, byte[] pdfData, Guid jobId, string? paperSize)
    {
        var pages = new List<Bitmap>();
        try
        {
            using (var docReader = DocLib.Instance.GetDocReader(pdfData, new PageDimensions(RenderScale)))
            {
                for (int i = 0; i < docReader.GetPageCount(); i++)
                {
                    using var pageReader = docReader.GetPageReader(i);
                    pages.Add(ToBitmap(pageReader.GetImage(new NaiveTransparencyRemover(), RenderFlags.RenderAnnotations),
                        pageReader.GetPageWidth(), pageReader.GetPageHeight()));
                }
            }

            if (pages.Count == 0)
            {
                return (false, "Il PDF non contiene pagine.");
            }

            if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printerName))
            {
                return (false, $"Stampante '{printerName}' non trovata.");
            }

            using var document = new PrintDocument { DocumentName = $"SoldeVo {jobId}" };
            document.PrinterSettings.PrinterName = printerName;

            var size = FindPaperSize(document.PrinterSettings, paperSize);
            if (size != null)
            {
                document.DefaultPageSettings.PaperSize = size;
            }

            int next = 0;
            document.PrintPage += (_, e) =>
            {
                var page = pages[next++];
                var area = e.MarginBounds;
                float scale = Math.Min((float)area.Width / page.Width, (float)area.Height / page.Height);
                e.Graphics!.DrawImage(page, area.X, area.Y, page.Width * scale, page.Height * scale);
                e.HasMorePages = next < pages.Count;
            };
            document.Print();

            _logger.LogInformation("Printed PDF job {JobId} ({Pages} pages) on '{Printer}', paper {Paper}",
                jobId, pages.Count, printerName, document.DefaultPageSettings.PaperSize.PaperName);
            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PDF job {JobId} failed on '{Printer}'", jobId, printerName);
            return (false, $"Errore stampa PDF: {ex.Message}");
        }
        finally
        {
            pages.ForEach(p => p.Dispose());
        }
    }

    private static Bitmap ToBitmap(byte[] bgra, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
        }
        bitmap.UnlockBits(data);
        return bitmap;
    }

    /// <summary>
    /// The printer's own size of that kind, else a custom size of the same dimensions (hundredths
    /// of an inch); null when no size is named or the name is unknown.
    /// </summary>
    private static PaperSize? FindPaperSize(PrinterSettings settings, string? paperSize)
    {
        (PaperKind Kind, int Width, int Height)? wanted = paperSize switch
        {
            "A4" => (PaperKind.A4, 827, 1169),
            "A5" => (PaperKind.A5, 583, 827),
            "Letter" => (PaperKind.Letter, 850, 1100),
            "Legal" => (PaperKind.Legal, 850, 1400),
            _ => null,
        };
        if (wanted == null)
        {
            return null;
        }

        // A printer that lists no sizes (a queue without a driver under Mono) gets the custom one.
        return settings.PaperSizes?.Cast<PaperSize>().FirstOrDefault(p => p.Kind == wanted.Value.Kind)
            ?? new PaperSize(paperSize, wanted.Value.Width, wanted.Value.Height);
    }
}
