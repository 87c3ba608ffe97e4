/*
 * Printing through the printer stand-ins: CUPS queues "Termica" and "Ufficio" whose backend
 * writes each job to a file (stubs/printers/start-printers.sh must have run).
 */
using Microsoft.Extensions.Logging.Abstractions;
using SoldeVo.WindowsPrinterService.Printing;
using SoldeVo.WindowsPrinterService.Services;

namespace SoldeVo.WindowsPrinterService.Tests;

public class PrintingTests
{
    /// <summary>
    /// SOLDEVO_PRINTER_OUT overrides the folder where each queue's backend writes its jobs.
    /// </summary>
    private static readonly string OutputRoot =
        Environment.GetEnvironmentVariable("SOLDEVO_PRINTER_OUT") ?? "/var/spool/soldevo-printers";

    internal static byte[] WaitForNewJob(string queue, ICollection<string> before)
    {
        // The loop makes up to 100 checks 100 ms apart, about 10 seconds, comparing the files
        // against the snapshot taken before printing.
        for (int i = 0; i < 100; i++)
        {
            var added = Directory.GetFiles(Path.Combine(OutputRoot, queue)).Except(before).ToList();
            if (added.Count > 0)
            {
                // The extra 200 ms gives the backend time to finish writing before the file is
                // read. Only the first new file is returned.
                Thread.Sleep(200);
                return File.ReadAllBytes(added[0]);
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException($"No job arrived at queue {queue}");
    }

    /// <summary>
    /// Taking the snapshot before printing lets WaitForNewJob tell the new job from older ones.
    /// </summary>
    internal static string[] Jobs(string queue) => Directory.GetFiles(Path.Combine(OutputRoot, queue));

    [Fact]
    public async Task RawJobArrivesUnchanged()
    {
        var data = new byte[256];
        // Every byte value from 0 to 255 is sent, so any change made on the way shows up in the
        // comparison.
        for (int i = 0; i < data.Length; i++) data[i] = (byte)i;
        var before = Jobs("Termica");

        Assert.True(await new RawPrinter(NullLogger<RawPrinter>.Instance).PrintRawAsync("Termica", data));

        Assert.Equal(data, WaitForNewJob("Termica", before));
    }

    [Fact]
    public async Task RawJobToMissingQueueFails()
    {
        // A queue that does not exist gives false, not an exception.
        Assert.False(await new RawPrinter(NullLogger<RawPrinter>.Instance).PrintRawAsync("NonEsiste", new byte[] { 1 }));
    }

    [Fact]
    public async Task PdfJobArrivesAsPrintedDocumentOnChosenPaper()
    {
        var before = Jobs("Ufficio");

        var (success, error) = await new PdfPrintingService(NullLogger<PdfPrintingService>.Instance)
            .PrintPdfAsync("Ufficio", OnePagePdf(), Guid.NewGuid(), "A5");

        Assert.True(success, error);
        var job = System.Text.Encoding.ASCII.GetString(WaitForNewJob("Ufficio", before));
        // The PDF reaches the queue as PostScript, not as the PDF bytes.
        Assert.StartsWith("%!PS", job);
        Assert.Contains("420 595", job); // A5 in points
    }

    [Fact]
    public async Task PdfJobFailsWithMessageOnMissingPrinterOrBadPdf()
    {
        var service = new PdfPrintingService(NullLogger<PdfPrintingService>.Instance);

        var (missingOk, missingError) = await service.PrintPdfAsync("NonEsiste", OnePagePdf(), Guid.NewGuid());
        var (badOk, badError) = await service.PrintPdfAsync("Ufficio", new byte[] { 1, 2, 3 }, Guid.NewGuid());

        Assert.False(missingOk);
        // The missing-printer error names the printer, and a corrupt PDF gets the generic PDF
        // error prefix.
        Assert.Contains("NonEsiste", missingError);
        Assert.False(badOk);
        Assert.StartsWith("Errore stampa PDF", badError);
    }

    /// <summary>A one-page A4 PDF with a filled rectangle, xref offsets computed.</summary>
    internal static byte[] OnePagePdf()
    {
        // The objects are numbered 1 to 4 by position. The page's MediaBox of 595 by 842 points is
        // A4.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>",
            "<< /Length 33 >>\nstream\n0 0 0 rg 100 600 300 100 re f\nendstream",
        };
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // Each offset is taken before its object is written. Because the text is ASCII, the
            // StringBuilder length equals the byte offset.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // The position where the xref starts is what startxref at the end points to.
        int xref = pdf.Length;
        // The count is objects plus one, for the free entry 0 that heads every xref table.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // D10 pads each offset to the ten digits that fixed-width xref entries use.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // With four objects, Size is 5, and Root names object 1, the catalog.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
