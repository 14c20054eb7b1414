/* Stand-in for the Windows print spooler's winspool.drv, for AURA Print's tests under Mono only.
 * It is not the spooler: it keeps the printer queues in a text file whose path the environment
 * variable AURAPRINT_SPOOLER_FILE names, one queue a line, its fields separated by tabs:
 *   name, driver, port, location, attributes, status, jobs, default (1 for the default printer).
 * Only the functions PrinterEngine imports: EnumPrinters (level 2), GetDefaultPrinter,
 * SetDefaultPrinter, OpenPrinter, ClosePrinter and SetPrinter with PRINTER_CONTROL_RESUME.
 * Strings cross as UTF-16, as in the spooler's Unicode API. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;
typedef int32_t BOOL;

#define MAX_QUEUES 32
#define FIELD_LEN 256
#define PRINTER_STATUS_PAUSED 0x1
#define PRINTER_CONTROL_RESUME 2

enum { F_NAME, F_DRIVER, F_PORT, F_LOCATION, F_ATTRIBUTES, F_STATUS, F_JOBS, F_DEFAULT, F_COUNT };

typedef struct { char f[F_COUNT][FIELD_LEN]; } Queue;

typedef struct
{
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

static int load(Queue *q)
{
    const char *path = getenv("AURAPRINT_SPOOLER_FILE");
    FILE *fp = path ? fopen(path, "r") : NULL;
    char line[F_COUNT * FIELD_LEN];
    int n = 0;
    if (!fp) return 0;
    while (n < MAX_QUEUES && fgets(line, sizeof line, fp))
    {
        char *p = line;
        line[strcspn(line, "\r\n")] = 0;
        if (!*line) continue;
        memset(&q[n], 0, sizeof q[n]);
        for (int i = 0; i < F_COUNT && p; i++)
        {
            char *tab = strchr(p, '\t');
            if (tab) *tab = 0;
            strncpy(q[n].f[i], p, FIELD_LEN - 1);
            p = tab ? tab + 1 : NULL;
        }
        n++;
    }
    fclose(fp);
    return n;
}

static void save(Queue *q, int n)
{
    const char *path = getenv("AURAPRINT_SPOOLER_FILE");
    FILE *fp = path ? fopen(path, "w") : NULL;
    if (!fp) return;
    for (int i = 0; i < n; i++)
        for (int j = 0; j < F_COUNT; j++)
            fprintf(fp, "%s%c", q[i].f[j], j < F_COUNT - 1 ? '\t' : '\n');
    fclose(fp);
}

/* UTF-8 to UTF-16; out may be NULL. Returns the code units written, the terminator included. */
static size_t to_utf16(const char *s, WCHAR *out)
{
    const unsigned char *u = (const unsigned char *)s;
    size_t n = 0;
    while (*u)
    {
        uint32_t c;
        int extra;
        if (*u < 0x80) { c = *u; extra = 0; }
        else if ((*u & 0xE0) == 0xC0) { c = *u & 0x1F; extra = 1; }
        else if ((*u & 0xF0) == 0xE0) { c = *u & 0x0F; extra = 2; }
        else { c = *u & 0x07; extra = 3; }
        u++;
        while (extra-- > 0 && (*u & 0xC0) == 0x80) c = (c << 6) | (*u++ & 0x3F);
        if (c >= 0x10000)
        {
            c -= 0x10000;
            if (out) { out[n] = (WCHAR)(0xD800 | (c >> 10)); out[n + 1] = (WCHAR)(0xDC00 | (c & 0x3FF)); }
            n += 2;
        }
        else
        {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static void from_utf16(const WCHAR *w, char *out, size_t cap)
{
    size_t n = 0;
    while (w && *w && n + 5 < cap)
    {
        uint32_t c = *w++;
        if (c >= 0xD800 && c < 0xDC00 && *w >= 0xDC00 && *w < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*w++ - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static int find(Queue *q, int n, const WCHAR *name)
{
    char utf8[FIELD_LEN];
    from_utf16(name, utf8, sizeof utf8);
    for (int i = 0; i < n; i++)
        if (strcasecmp(q[i].f[F_NAME], utf8) == 0) return i;
    return -1;
}

BOOL EnumPrinters(uint32_t flags, const WCHAR *name, uint32_t level, unsigned char *buf, uint32_t cbBuf, uint32_t *needed, uint32_t *returned)
{
    static const int text[] = { F_NAME, F_DRIVER, F_PORT, F_LOCATION };
    Queue q[MAX_QUEUES];
    int n = load(q);
    size_t size = n * sizeof(PRINTER_INFO_2);
    (void)flags; (void)name;
    *returned = 0;
    *needed = 0;
    if (level != 2) return 0;
    for (int i = 0; i < n; i++)
        for (int j = 0; j < 4; j++) size += to_utf16(q[i].f[text[j]], NULL) * sizeof(WCHAR);
    *needed = (uint32_t)size;
    if (!buf || cbBuf < size) return 0;

    memset(buf, 0, size);
    WCHAR *str = (WCHAR *)(buf + n * sizeof(PRINTER_INFO_2));
    for (int i = 0; i < n; i++)
    {
        PRINTER_INFO_2 *pi = (PRINTER_INFO_2 *)buf + i;
        WCHAR **target[] = { &pi->pPrinterName, &pi->pDriverName, &pi->pPortName, &pi->pLocation };
        for (int j = 0; j < 4; j++)
        {
            *target[j] = str;
            str += to_utf16(q[i].f[text[j]], str);
        }
        pi->Attributes = (uint32_t)strtoul(q[i].f[F_ATTRIBUTES], NULL, 0);
        pi->Status = (uint32_t)strtoul(q[i].f[F_STATUS], NULL, 0);
        pi->cJobs = (uint32_t)strtoul(q[i].f[F_JOBS], NULL, 0);
    }
    *returned = (uint32_t)n;
    return 1;
}

BOOL GetDefaultPrinter(WCHAR *buf, int32_t *pcch)
{
    Queue q[MAX_QUEUES];
    int n = load(q);
    for (int i = 0; i < n; i++)
    {
        if (atoi(q[i].f[F_DEFAULT]) != 1) continue;
        int32_t need = (int32_t)to_utf16(q[i].f[F_NAME], NULL);
        if (!buf || *pcch < need) { *pcch = need; return 0; }
        to_utf16(q[i].f[F_NAME], buf);
        *pcch = need;
        return 1;
    }
    *pcch = 0;
    return 0;
}

BOOL SetDefaultPrinter(const WCHAR *name)
{
    Queue q[MAX_QUEUES];
    int n = load(q), idx = find(q, n, name);
    if (idx < 0) return 0;
    for (int i = 0; i < n; i++) strcpy(q[i].f[F_DEFAULT], i == idx ? "1" : "0");
    save(q, n);
    return 1;
}

BOOL OpenPrinter(const WCHAR *name, void **handle, void *defaults)
{
    Queue q[MAX_QUEUES];
    int n = load(q), idx = find(q, n, name);
    (void)defaults;
    *handle = idx < 0 ? NULL : (void *)(intptr_t)(idx + 1);
    return idx >= 0;
}

BOOL ClosePrinter(void *handle)
{
    return handle != NULL;
}

BOOL SetPrinter(void *handle, uint32_t level, void *info, uint32_t command)
{
    Queue q[MAX_QUEUES];
    int n = load(q), idx = (int)(intptr_t)handle - 1;
    (void)level; (void)info;
    if (command != PRINTER_CONTROL_RESUME || idx < 0 || idx >= n) return 0;
    snprintf(q[idx].f[F_STATUS], FIELD_LEN, "%lu", strtoul(q[idx].f[F_STATUS], NULL, 0) & ~(unsigned long)PRINTER_STATUS_PAUSED);
    save(q, n);
    return 1;
}
