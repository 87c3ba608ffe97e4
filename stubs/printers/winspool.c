/*
 * Stand-in for the Windows spooler (winspool.drv), which is not here. Mono loads it as
 * libwinspool.drv.so from the folder of the exe; the build compiles it there on Linux. It holds
 * exactly the entry points that RawPrinter imports and hands each RAW document to the CUPS queue
 * of the same name: opening a queue that CUPS does not have fails, as on Windows.
 * Strings arrive as UTF-16, as the program marshals them (CharSet.Unicode).
 */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    char name[512];
    int job_id;
} printer_handle;

typedef struct
{
    const uint16_t *pDocName;
    const uint16_t *pOutputFile;
    const uint16_t *pDatatype;
} DOC_INFO_1;

/* UTF-16 to UTF-8, truncated to size. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

int OpenPrinterW(const uint16_t *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    printer_handle *h = calloc(1, sizeof(printer_handle));
    to_utf8(pPrinterName, h->name, sizeof(h->name));

    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, h->name, NULL);
    if (!dest)
    {
        free(h);
        *phPrinter = NULL;
        return 0;
    }
    cupsFreeDests(1, dest);
    *phPrinter = h;
    return 1;
}

int ClosePrinter(void *hPrinter)
{
    free(hPrinter);
    return 1;
}

int StartDocPrinterW(void *hPrinter, uint32_t level, const DOC_INFO_1 *pDocInfo)
{
    printer_handle *h = hPrinter;
    char title[256] = "RAW";
    (void)level;
    if (pDocInfo && pDocInfo->pDocName)
        to_utf8(pDocInfo->pDocName, title, sizeof(title));

    h->job_id = cupsCreateJob(CUPS_HTTP_DEFAULT, h->name, title, 0, NULL);
    if (h->job_id <= 0)
        return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, h->name, h->job_id, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
        return 0;
    return h->job_id;
}

int StartPagePrinter(void *hPrinter)
{
    return ((printer_handle *)hPrinter)->job_id > 0;
}

int EndPagePrinter(void *hPrinter)
{
    (void)hPrinter;
    return 1;
}

int WritePrinter(void *hPrinter, const void *pBuf, uint32_t cbBuf, uint32_t *pcWritten)
{
    (void)hPrinter;
    *pcWritten = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, pBuf, cbBuf) != HTTP_STATUS_CONTINUE)
        return 0;
    *pcWritten = cbBuf;
    return 1;
}

int EndDocPrinter(void *hPrinter)
{
    printer_handle *h = hPrinter;
    if (h->job_id <= 0)
        return 0;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, h->name) == IPP_STATUS_OK;
}
