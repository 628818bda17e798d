/*
 * Stand-in for the Windows API that HelpFunctions calls through P/Invoke (winspool.drv, shell32.dll,
 * user32.dll, dwmapi.dll). It is not Windows: it is a small spooler that knows the CUPS queues the
 * system lists and the printers added through it, keeping each added printer as a record in
 * $BELDAFEN_STUB_STATE/printers/<name>.printer (name, driver, port, print processor, data type,
 * attributes and the DEVMODE form name). Like the Windows spooler, it also registers each added
 * printer under HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers in Mono's file registry.
 * Strings are UTF-16, as Mono marshals CharSet.Unicode. The shell, window manager and broadcast
 * functions do nothing and answer as Windows does when nothing listens.
 * Built by stubs/setup.sh into one library, linked under each name that Mono probes.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int BOOL;

#define DEVMODE_SIZE      220
#define DM_FIELDS_OFFSET  72
#define DM_PAPER_OFFSET   78
#define DM_FORM_OFFSET    102
#define DM_OUT_BUFFER     2
#define DM_IN_BUFFER      8
#define ERROR_INSUFFICIENT_BUFFER   122
#define ERROR_INVALID_PRINTER_NAME  1801
#define FIELD 512

typedef struct {
    wchar16 *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    wchar16 *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct {
    char name[FIELD], driver[FIELD], port[FIELD], printproc[FIELD], datatype[FIELD], form[FIELD];
    uint32_t attributes;
} Printer;

/* ── UTF-16 ⇄ UTF-8 ─────────────────────────────────────────────────────── */

static void to_utf8(const wchar16 *w, char *out, size_t cap)
{
    size_t n = 0;
    if (!w) { out[0] = 0; return; }
    for (; *w && n + 4 < cap; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00);
            w++;
        }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Writes s as UTF-16 at out (when out is not NULL); returns the bytes it takes, NUL included. */
static size_t from_utf8(const char *s, wchar16 *out)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            c -= 0x10000;
            if (out) { out[n] = 0xD800 + (c >> 10); out[n + 1] = 0xDC00 + (c & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = (wchar16)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return (n + 1) * sizeof(wchar16);
}

/* ── Registos do spooler ────────────────────────────────────────────────── */

static const char *state_dir(void)
{
    const char *s = getenv("BELDAFEN_STUB_STATE");
    return s && *s ? s : "/var/lib/beldafen-stubs";
}

static void record_path(const char *name, char *out, size_t cap)
{
    snprintf(out, cap, "%s/printers/%s.printer", state_dir(), name);
}

static void registry_path(const char *name, char *out, size_t cap)
{
    const char *root = getenv("BELDAFEN_STUB_REGISTRY");
    int n = snprintf(out, cap, "%s/system/currentcontrolset/control/print/printers/%s",
                     root && *root ? root : "/etc/mono/registry/LocalMachine", name);
    for (int i = n - (int)strlen(name); i < n && i < (int)cap; i++)
        if (out[i] >= 'A' && out[i] <= 'Z') out[i] += 32;   /* o registo do Mono guarda chaves em minúsculas */
}

static void mkdirs(const char *path)
{
    char tmp[FIELD * 2];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0755); *p = '/'; }
    mkdir(tmp, 0755);
}

static int load_record(const char *name, Printer *pr)
{
    char path[FIELD * 2], line[FIELD + 32];
    record_path(name, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    memset(pr, 0, sizeof *pr);
    snprintf(pr->name, FIELD, "%s", name);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *v = strchr(line, '=');
        if (!v) continue;
        *v++ = 0;
        if (!strcmp(line, "driver")) snprintf(pr->driver, FIELD, "%s", v);
        else if (!strcmp(line, "port")) snprintf(pr->port, FIELD, "%s", v);
        else if (!strcmp(line, "printprocessor")) snprintf(pr->printproc, FIELD, "%s", v);
        else if (!strcmp(line, "datatype")) snprintf(pr->datatype, FIELD, "%s", v);
        else if (!strcmp(line, "attributes")) pr->attributes = (uint32_t)strtoul(v, NULL, 0);
        else if (!strcmp(line, "form")) snprintf(pr->form, FIELD, "%s", v);
    }
    fclose(f);
    return 1;
}

static int save_record(const Printer *pr)
{
    char path[FIELD * 2];
    snprintf(path, sizeof path, "%s/printers", state_dir());
    mkdirs(path);
    record_path(pr->name, path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    fprintf(f, "name=%s\ndriver=%s\nport=%s\nprintprocessor=%s\ndatatype=%s\nattributes=0x%08x\nform=%s\n",
            pr->name, pr->driver, pr->port, pr->printproc, pr->datatype, pr->attributes, pr->form);
    fclose(f);
    registry_path(pr->name, path, sizeof path);
    mkdirs(path);
    return 1;
}

/* Lê um valor de "lpoptions -p fila" (chave=valor ou chave='valor com espaços'). */
static void lpoption(const char *all, const char *key, char *out, size_t cap)
{
    char pat[64];
    snprintf(pat, sizeof pat, " %s=", key);
    const char *p = strstr(all, pat);
    out[0] = 0;
    if (!p) return;
    p += strlen(pat);
    char end = ' ';
    if (*p == '\'') { end = '\''; p++; }
    size_t n = 0;
    while (*p && *p != end && *p != '\n' && n + 1 < cap) out[n++] = *p++;
    out[n] = 0;
}

/* Uma fila CUPS vista como impressora local do spooler. */
static int load_cups_queue(const char *name, Printer *pr)
{
    for (const char *c = name; *c; c++)
        if (*c == '\'' || *c == '/' || *c == ' ') return 0;
    char cmd[FIELD + 64], all[8192] = " ";
    snprintf(cmd, sizeof cmd, "lpoptions -p '%s' 2>/dev/null", name);
    FILE *f = popen(cmd, "r");
    if (!f) return 0;
    size_t n = fread(all + 1, 1, sizeof all - 2, f);
    all[n + 1] = 0;
    pclose(f);
    memset(pr, 0, sizeof *pr);
    lpoption(all, "device-uri", pr->port, FIELD);
    if (!pr->port[0]) return 0;
    snprintf(pr->name, FIELD, "%s", name);
    lpoption(all, "printer-make-and-model", pr->driver, FIELD);
    snprintf(pr->printproc, FIELD, "winprint");
    snprintf(pr->datatype, FIELD, "RAW");
    pr->attributes = 0x40;   /* PRINTER_ATTRIBUTE_LOCAL */
    return 1;
}

static Printer *open_printer(const wchar16 *wname)
{
    char name[FIELD];
    to_utf8(wname, name, sizeof name);
    Printer *pr = calloc(1, sizeof *pr);
    if (load_record(name, pr) || load_cups_queue(name, pr)) return pr;
    free(pr);
    errno = ERROR_INVALID_PRINTER_NAME;
    return NULL;
}

static void fill_devmode(unsigned char *dm, const Printer *pr)
{
    memset(dm, 0, DEVMODE_SIZE);
    wchar16 tmp[FIELD];
    char name[32];
    snprintf(name, sizeof name, "%s", pr->name);
    from_utf8(name, tmp);
    memcpy(dm, tmp, 62);
    *(uint16_t *)(dm + 64) = 0x0401;          /* dmSpecVersion */
    *(uint16_t *)(dm + 68) = DEVMODE_SIZE;    /* dmSize */
    *(uint32_t *)(dm + DM_FIELDS_OFFSET) = 0x00010000;   /* DM_FORMNAME */
    char form[32];
    snprintf(form, sizeof form, "%s", pr->form);
    from_utf8(form, tmp);
    memcpy(dm + DM_FORM_OFFSET, tmp, 62);
}

static void set_form_from_devmode(Printer *pr, const unsigned char *dm)
{
    wchar16 form[33] = { 0 };
    if (!dm) return;
    memcpy(form, dm + DM_FORM_OFFSET, 64);
    to_utf8(form, pr->form, FIELD);
    save_record(pr);
}

/* ── winspool.drv ───────────────────────────────────────────────────────── */

BOOL OpenPrinterW(const wchar16 *name, void **handle, void *defaults)
{
    (void)defaults;
    *handle = open_printer(name);
    return *handle != NULL;
}

BOOL OpenPrinter(const wchar16 *name, void **handle, void *defaults)
{
    return OpenPrinterW(name, handle, defaults);
}

BOOL ClosePrinter(void *handle)
{
    free(handle);
    return 1;
}

BOOL DeletePrinter(void *handle)
{
    Printer *pr = handle;
    char path[FIELD * 2];
    record_path(pr->name, path, sizeof path);
    if (unlink(path) != 0) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    registry_path(pr->name, path, sizeof path);
    char cmd[FIELD * 2 + 16];
    snprintf(cmd, sizeof cmd, "rm -rf '%s'", path);
    if (!strchr(path, '\'')) system(cmd);
    return 1;
}

BOOL GetPrinterW(void *handle, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed)
{
    Printer *pr = handle;
    const char *strings[] = { pr->name, pr->port, pr->driver, pr->printproc, pr->datatype, "" };
    size_t size = sizeof(PRINTER_INFO_2) + DEVMODE_SIZE;
    for (int i = 0; i < 6; i++) size += from_utf8(strings[i], NULL);
    *needed = (uint32_t)size;
    if (level != 2 || !buf || cb < size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }

    memset(buf, 0, size);
    PRINTER_INFO_2 *pi = (PRINTER_INFO_2 *)buf;
    unsigned char *dm = buf + sizeof *pi;
    fill_devmode(dm, pr);
    unsigned char *p = dm + DEVMODE_SIZE;
    wchar16 **fields[] = { &pi->pPrinterName, &pi->pPortName, &pi->pDriverName, &pi->pPrintProcessor, &pi->pDatatype, &pi->pComment };
    for (int i = 0; i < 6; i++) {
        *fields[i] = (wchar16 *)p;
        p += from_utf8(strings[i], (wchar16 *)p);
    }
    pi->pLocation = pi->pSepFile = pi->pParameters = pi->pComment;
    pi->pDevMode = dm;
    pi->Attributes = pr->attributes;
    pi->Priority = pi->DefaultPriority = 1;
    return 1;
}

BOOL GetPrinter(void *handle, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed)
{
    return GetPrinterW(handle, level, buf, cb, needed);
}

void *AddPrinterW(const wchar16 *server, uint32_t level, const PRINTER_INFO_2 *pi)
{
    (void)server;
    if (level != 2 || !pi || !pi->pPrinterName) { errno = 87; return NULL; }   /* ERROR_INVALID_PARAMETER */
    Printer *pr = calloc(1, sizeof *pr);
    to_utf8(pi->pPrinterName, pr->name, FIELD);
    if (load_record(pr->name, pr)) { free(pr); errno = 1802; return NULL; }  /* ERROR_PRINTER_ALREADY_EXISTS */
    to_utf8(pi->pDriverName, pr->driver, FIELD);
    to_utf8(pi->pPortName, pr->port, FIELD);
    to_utf8(pi->pPrintProcessor, pr->printproc, FIELD);
    to_utf8(pi->pDatatype, pr->datatype, FIELD);
    pr->attributes = pi->Attributes;
    if (!save_record(pr)) { free(pr); errno = 5; return NULL; }
    return pr;
}

void *AddPrinter(const wchar16 *server, uint32_t level, const PRINTER_INFO_2 *pi)
{
    return AddPrinterW(server, level, pi);
}

int DocumentPropertiesW(void *hwnd, void *handle, const wchar16 *device, unsigned char *out, const unsigned char *in, uint32_t mode)
{
    (void)hwnd; (void)device;
    if (mode == 0) return DEVMODE_SIZE;
    if (!(mode & DM_OUT_BUFFER) || !out) return 1;
    if ((mode & DM_IN_BUFFER) && in) memcpy(out, in, DEVMODE_SIZE);
    else fill_devmode(out, handle);
    return 1;   /* IDOK */
}

int DocumentProperties(void *hwnd, void *handle, const wchar16 *device, unsigned char *out, const unsigned char *in, uint32_t mode)
{
    return DocumentPropertiesW(hwnd, handle, device, out, in, mode);
}

BOOL SetPrinterW(void *handle, uint32_t level, unsigned char *buf, uint32_t command)
{
    (void)command;
    if (!buf) return 1;
    if (level == 2) set_form_from_devmode(handle, ((PRINTER_INFO_2 *)buf)->pDevMode);
    else if (level == 9) set_form_from_devmode(handle, *(unsigned char **)buf);
    return 1;
}

BOOL SetPrinter(void *handle, uint32_t level, unsigned char *buf, uint32_t command)
{
    return SetPrinterW(handle, level, buf, command);
}

/* ── shell32.dll / user32.dll / dwmapi.dll ──────────────────────────────── */

void SHChangeNotify(int event, uint32_t flags, void *item1, void *item2)
{
    (void)event; (void)flags; (void)item1; (void)item2;
}

intptr_t SendMessageTimeoutW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam,
                             uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 1;
}

intptr_t SendMessageTimeout(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam,
                            uint32_t flags, uint32_t timeout, intptr_t *result)
{
    return SendMessageTimeoutW(hwnd, msg, wparam, lparam, flags, timeout, result);
}

int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;   /* S_OK */
}
