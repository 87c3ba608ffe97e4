/*
 * Sends bytes unchanged to a named printer as one RAW document through the Windows spooler
 * (winspool.drv): open the printer, start a document and a page, write, then end and close.
 * Returns false when the printer cannot be opened or the spooler takes fewer bytes than were
 * given. The string overload sends the text's UTF-8 bytes.
 */
using System.Runtime.InteropServices;

namespace SoldeVo.WindowsPrinterService.Printing;

public class RawPrinter : IRawPrinter
{
    private readonly ILogger<RawPrinter> _logger;

    public RawPrinter(ILogger<RawPrinter> logger)
    {
        _logger = logger;
    }

    public Task<bool> PrintRawAsync(string printerName, string rawData) =>
        PrintRawAsync(printerName, System.Text.Encoding.UTF8.GetBytes(rawData));

    public Task<bool> PrintRawAsync(string printerName, byte[] rawData) =>
        Task.Run(() => SendBytes(printerName, rawData));

    private bool SendBytes(string printerName, byte[] rawData)
    {
        if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
        {
            _logger.LogError("Cannot open printer '{Printer}' (error {Error})", printerName, Marshal.GetLastWin32Error());
            return false;
        }

        int written = 0;
        try
        {
            var docInfo = new DOC_INFO_1 { pDocName = "SoldeVo Print Job", pDataType = "RAW" };
            if (StartDocPrinter(hPrinter, 1, docInfo) == 0)
            {
                _logger.LogError("Cannot start a document on '{Printer}' (error {Error})", printerName, Marshal.GetLastWin32Error());
                return false;
            }

            try
            {
                if (StartPagePrinter(hPrinter))
                {
                    WritePrinter(hPrinter, rawData, rawData.Length, out written);
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                EndDocPrinter(hPrinter);
            }
        }
        finally
        {
            ClosePrinter(hPrinter);
        }

        if (written != rawData.Length)
        {
            _logger.LogError("Printer '{Printer}' took {Written} of {Length} bytes", printerName, written, rawData.Length);
            return false;
        }

        _logger.LogInformation("Sent {Length} bytes to printer '{Printer}'", rawData.Length, printerName);
        return true;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOC_INFO_1
    {
        public string? pDocName;
        public string? pOutputFile;
        public string? pDataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);
}
