/* Stand-in for winspool.drv on CUPS, the print system of this machine: OpenPrinter,
   GetPrinterA and GetPrinterW (level 2), ClosePrinter and EnumPrinterDrivers (level 2), the
   calls the uninstaller makes. A printer's driver name is its CUPS make and model, and its job count
   the jobs not yet done. The installed drivers are the driver store of the stand-in machine,
   %SYSTEMROOT%/System32/spool/drivers, one "<driver name>.ppd" file a driver, from which CUPS
   printers are made. Strings are UTF-8 where the callers marshal them as ANSI (Mono's
   CharSet.Auto off Windows, and GetPrinterA) and UTF-16 where GetPrinterW writes them. */
#include <cups/cups.h>
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124

typedef struct
{
    void *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    void *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct
{
    uint32_t cVersion;
    char *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile;
} DRIVER_INFO_2;

int OpenPrinter(const char *pPrinterName, void **phPrinter, void *pDefault)
{
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, pPrinterName, NULL);
    if (dest == NULL)
    {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    cupsFreeDests(1, dest);
    *phPrinter = strdup(pPrinterName);
    return 1;
}

int ClosePrinter(void *hPrinter)
{
    free(hPrinter);
    return 1;
}

/* Writes s at *next, as UTF-16 when wide and as it is otherwise, and returns where it starts. */
static void *put_string(const char *s, char **next, int wide)
{
    if (!wide)
    {
        char *start = strcpy(*next, s);
        *next += strlen(s) + 1;
        return start;
    }
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)s, *start = *next;
    size_t inleft = strlen(s), outleft = inleft * 2 + 2;
    iconv(cd, &in, &inleft, next, &outleft);
    iconv_close(cd);
    memset(*next, 0, 2);
    *next += 2;
    return start;
}

static int get_printer(void *hPrinter, int Level, void *pPrinter, int cbBuf, int *pcbNeeded, int wide)
{
    const char *name = hPrinter;
    if (Level != 2)
    {
        errno = ERROR_INVALID_LEVEL;
        return 0;
    }
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL);
    if (dest == NULL)
    {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    const char *model = cupsGetOption("printer-make-and-model", dest->num_options, dest->options);
    if (model == NULL)
        model = "";
    cups_job_t *jobs;
    int njobs = cupsGetJobs(&jobs, name, 0, CUPS_WHICHJOBS_ACTIVE);
    cupsFreeJobs(njobs, jobs);

    *pcbNeeded = sizeof(PRINTER_INFO_2) + (strlen(name) + 1) * 4 + (strlen(model) + 1) * 4;
    int fits = pPrinter != NULL && cbBuf >= *pcbNeeded;
    if (fits)
    {
        PRINTER_INFO_2 *info = pPrinter;
        char *next = (char *)(info + 1);
        memset(info, 0, *pcbNeeded);
        info->pPrinterName = put_string(name, &next, wide);
        info->pDriverName = put_string(model, &next, wide);
        info->cJobs = njobs < 0 ? 0 : njobs;
    }
    else
        errno = ERROR_INSUFFICIENT_BUFFER;
    cupsFreeDests(1, dest);
    return fits;
}

int GetPrinterA(void *hPrinter, int Level, void *pPrinter, int cbBuf, int *pcbNeeded)
{
    return get_printer(hPrinter, Level, pPrinter, cbBuf, pcbNeeded, 0);
}

int GetPrinterW(void *hPrinter, int Level, void *pPrinter, int cbBuf, int *pcbNeeded)
{
    return get_printer(hPrinter, Level, pPrinter, cbBuf, pcbNeeded, 1);
}

static int is_driver(const struct dirent *entry)
{
    size_t len = strlen(entry->d_name);
    return len > 4 && strcmp(entry->d_name + len - 4, ".ppd") == 0;
}

int EnumPrinterDrivers(const char *pName, const char *pEnvironment, unsigned int Level, void *pDriverInfo,
                       unsigned int cbBuf, unsigned int *pcbNeeded, unsigned int *pcReturned)
{
    char store[4096];
    const char *root = getenv("SYSTEMROOT");
    struct dirent **drivers;
    if (Level != 2)
    {
        errno = ERROR_INVALID_LEVEL;
        return 0;
    }
    snprintf(store, sizeof store, "%s/System32/spool/drivers", root ? root : "");
    int n = scandir(store, &drivers, is_driver, alphasort);
    if (n < 0)
        n = 0;

    unsigned int needed = n * sizeof(DRIVER_INFO_2);
    for (int i = 0; i < n; i++)
        needed += strlen(drivers[i]->d_name) - 3;
    *pcbNeeded = needed;
    *pcReturned = 0;

    int fits = cbBuf >= needed && (needed == 0 || pDriverInfo != NULL);
    if (fits)
    {
        DRIVER_INFO_2 *info = pDriverInfo;
        char *next = (char *)(info + n);
        for (int i = 0; i < n; i++)
        {
            memset(&info[i], 0, sizeof info[i]);
            info[i].cVersion = 3;
            info[i].pName = next;
            next += sprintf(next, "%.*s", (int)strlen(drivers[i]->d_name) - 4, drivers[i]->d_name) + 1;
        }
        *pcReturned = n;
    }
    else
        errno = ERROR_INSUFFICIENT_BUFFER;
    for (int i = 0; i < n; i++)
        free(drivers[i]);
    if (n > 0)
        free(drivers);
    return fits;
}
