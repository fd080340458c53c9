/*
 * win32stub.c - a stand-in for the few Windows API calls PriteTro makes, for running the
 * program under Mono on Linux. It is not Windows and imitates only what the program needs.
 *
 * Mono loads this one library in place of user32.dll, gdi32.dll, dwmapi.dll, kernel32.dll and
 * winspool.drv (dllmap lines in PriteTro.exe.config, written by build.sh). What it pretends:
 *   - a desktop with no foreign windows: EnumWindows finds nothing, there is no foreground
 *     window, so window capture falls back to the primary screen;
 *   - a 96 dpi screen; hot keys register but never fire; SendMessage / ReleaseCapture do nothing;
 *   - DWM calls fail (E_FAIL), so the callers take their non-DWM fallbacks;
 *   - the print spooler is the local CUPS server, spoken to over IPP with libcups: printers,
 *     the server default printer, add / delete queue, active jobs (id, title, user, originating
 *     host) and raw jobs; change notifications fail, so the print monitor polls.
 *
 * Strings: the managed side declares the W entry points with CharSet.Unicode, and Mono passes
 * those as UTF-16 (2-byte units) on Linux too; CUPS wants UTF-8, so both ways are converted here.
 * Last error: for SetLastError=true imports Mono reads errno after the call, so a Win32 error
 * code is reported by storing it in errno just before returning.
 *
 * Build: gcc -shared -fPIC -o libpritetro-win32.so win32stub.c -lcups   (see build.sh)
 */

#include <cups/cups.h>
#include <cups/ipp.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define TRUE 1
#define FALSE 0

/* Win32 error codes handed back through errno */
#define ERROR_FILE_NOT_FOUND          2
#define ERROR_ACCESS_DENIED           5
#define ERROR_INVALID_HANDLE          6
#define ERROR_NOT_SUPPORTED           50
#define ERROR_INVALID_PARAMETER       87
#define ERROR_INSUFFICIENT_BUFFER     122
#define ERROR_INVALID_LEVEL           124
#define ERROR_INVALID_PRINTER_NAME    1801
#define ERROR_PRINTER_ALREADY_EXISTS  1802
#define ERROR_SPL_NO_STARTDOC         3003

#define WAIT_FAILED 0xFFFFFFFFu
#define E_FAIL ((int32_t)0x80004005)

/* Win32 struct layouts (LP64: pointers 8 bytes, DWORD 4 bytes) */
typedef struct
{
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct
{
    DWORD JobId;
    WCHAR *pPrinterName;
    WCHAR *pMachineName;
    WCHAR *pUserName;
    WCHAR *pDocument;
    WCHAR *pDatatype;
    WCHAR *pStatus;
    DWORD Status;
    DWORD Priority;
    DWORD Position;
    DWORD TotalPages;
    DWORD PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;

typedef struct
{
    WCHAR *pServerName;
    WCHAR *pPrinterName;
    WCHAR *pShareName;
    WCHAR *pPortName;
    WCHAR *pDriverName;
    WCHAR *pComment;
    WCHAR *pLocation;
    void *pDevMode;
    WCHAR *pSepFile;
    WCHAR *pPrintProcessor;
    WCHAR *pDatatype;
    WCHAR *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes;
    DWORD Priority;
    DWORD DefaultPriority;
    DWORD StartTime;
    DWORD UntilTime;
    DWORD Status;
    DWORD cJobs;
    DWORD AveragePPM;
} PRINTER_INFO_2;

typedef struct
{
    WCHAR *pDocName;
    WCHAR *pOutputFile;
    WCHAR *pDatatype;
} DOC_INFO_1;

#define PRINTER_ATTRIBUTE_SHARED  0x00000008
#define PRINTER_ATTRIBUTE_LOCAL   0x00000040
#define PRINTER_STATUS_PAUSED     0x00000001
#define PRINTER_STATUS_PRINTING   0x00000400
#define JOB_STATUS_PAUSED         0x00000001
#define JOB_STATUS_PRINTING       0x00000010

static BOOL fail(int code)
{
    errno = code;
    return FALSE;
}

static BOOL ok(void)
{
    errno = 0;
    return TRUE;
}

/* ---------------- UTF-16 <-> UTF-8 ---------------- */

/* malloc'd UTF-8 copy of a NUL-terminated UTF-16 string; NULL in, NULL out */
static char *u16_to_u8(const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-16 units (with the terminator) needed for a UTF-8 string; writes them when dst is set */
static size_t u8_to_u16(const char *s, WCHAR *dst)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    size_t n = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int more = 0;
        if (c >= 0xF0) { c &= 0x07; more = 3; }
        else if (c >= 0xE0) { c &= 0x0F; more = 2; }
        else if (c >= 0xC0) { c &= 0x1F; more = 1; }
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            c -= 0x10000;
            if (dst) { dst[n] = 0xD800 + (c >> 10); dst[n + 1] = 0xDC00 + (c & 0x3FF); }
            n += 2;
        }
        else
        {
            if (dst) dst[n] = (WCHAR)c;
            n++;
        }
    }
    if (dst) dst[n] = 0;
    return n + 1;
}

/* ---------------- IPP helpers ---------------- */

static void printer_uri(const char *name, char *uri, size_t size)
{
    httpAssembleURIf(HTTP_URI_CODING_ALL, uri, (int)size, "ipp", NULL, "localhost", ippPort(),
                     "/printers/%s", name);
}

static ipp_t *printer_request(ipp_op_t op, const char *name)
{
    char uri[1024];
    ipp_t *req = ippNewRequest(op);
    printer_uri(name, uri, sizeof(uri));
    ippAddString(req, IPP_TAG_OPERATION, IPP_TAG_URI, "printer-uri", NULL, uri);
    ippAddString(req, IPP_TAG_OPERATION, IPP_TAG_NAME, "requesting-user-name", NULL, cupsUser());
    return req;
}

/* Win32 error for a failed IPP answer */
static int ipp_error(void)
{
    ipp_status_t st = cupsLastError();
    if (st == IPP_STATUS_ERROR_NOT_FOUND) return ERROR_INVALID_PRINTER_NAME;
    if (st == IPP_STATUS_ERROR_FORBIDDEN || st == IPP_STATUS_ERROR_NOT_AUTHORIZED
        || st == IPP_STATUS_ERROR_CUPS_AUTHENTICATION_CANCELED)
        return ERROR_ACCESS_DENIED;
    return ERROR_NOT_SUPPORTED;
}

/* a queue of that name exists on the server */
static int queue_exists(const char *name)
{
    static const char *const attrs[] = { "printer-name" };
    if (!name || !*name) return 0;
    ipp_t *req = printer_request(IPP_OP_GET_PRINTER_ATTRIBUTES, name);
    ippAddStrings(req, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "requested-attributes", 1, NULL, attrs);
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, req, "/");
    int found = resp && ippGetStatusCode(resp) <= IPP_STATUS_OK_CONFLICTING;
    ippDelete(resp);
    return found;
}

/* the server default printer, malloc'd, or NULL */
static char *server_default(void)
{
    static const char *const attrs[] = { "printer-name" };
    ipp_t *req = ippNewRequest(IPP_OP_CUPS_GET_DEFAULT);
    ippAddStrings(req, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "requested-attributes", 1, NULL, attrs);
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, req, "/");
    char *name = NULL;
    if (resp && ippGetStatusCode(resp) <= IPP_STATUS_OK_CONFLICTING)
    {
        ipp_attribute_t *a = ippFindAttribute(resp, "printer-name", IPP_TAG_NAME);
        if (a && ippGetString(a, 0, NULL)) name = strdup(ippGetString(a, 0, NULL));
    }
    ippDelete(resp);
    return name;
}

/* copies s as UTF-16 to *cursor, moves the cursor past it and returns where it went */
static WCHAR *put_str(WCHAR **cursor, const char *s)
{
    WCHAR *at = *cursor;
    *cursor += u8_to_u16(s, at);
    return at;
}

/* ---------------- printer handles ---------------- */

#define HANDLE_MAGIC 0x50525452u

typedef struct
{
    uint32_t magic;
    char *name;
    http_t *http;   /* own connection while a document is open */
    int job_id;
    int doc_open;
} printer_handle;

static printer_handle *get_handle(HANDLE h)
{
    printer_handle *p = (printer_handle *)h;
    if (!p || p == (printer_handle *)(intptr_t)-1 || p->magic != HANDLE_MAGIC) return NULL;
    return p;
}

static printer_handle *new_handle(const char *name)
{
    printer_handle *p = calloc(1, sizeof(*p));
    p->magic = HANDLE_MAGIC;
    p->name = strdup(name);
    return p;
}

/* ================= user32 ================= */

EXPORT HANDLE GetDC(HANDLE hWnd)
{
    (void)hWnd;
    return (HANDLE)(intptr_t)0x1DC;
}

EXPORT int32_t ReleaseDC(HANDLE hWnd, HANDLE hDC)
{
    (void)hWnd;
    (void)hDC;
    return 1;
}

EXPORT BOOL ReleaseCapture(void)
{
    return FALSE;
}

EXPORT intptr_t SendMessageW(HANDLE hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 0;
}

EXPORT HANDLE GetForegroundWindow(void)
{
    return NULL;
}

EXPORT DWORD GetWindowThreadProcessId(HANDLE hWnd, DWORD *pid)
{
    (void)hWnd;
    if (pid) *pid = 0;
    return 0;
}

EXPORT HANDLE GetAncestor(HANDLE hWnd, uint32_t flags)
{
    (void)hWnd;
    (void)flags;
    return NULL;
}

EXPORT BOOL EnumWindows(void *callback, intptr_t lParam)
{
    /* no foreign windows on this desktop: the callback is never called */
    (void)callback;
    (void)lParam;
    return TRUE;
}

EXPORT BOOL IsWindowVisible(HANDLE hWnd)
{
    (void)hWnd;
    return FALSE;
}

EXPORT BOOL IsIconic(HANDLE hWnd)
{
    (void)hWnd;
    return FALSE;
}

EXPORT BOOL GetWindowRect(HANDLE hWnd, int32_t *rect)
{
    (void)hWnd;
    if (rect) memset(rect, 0, 4 * sizeof(int32_t));
    return FALSE;
}

EXPORT int32_t GetWindowTextW(HANDLE hWnd, WCHAR *buf, int32_t max)
{
    (void)hWnd;
    if (buf && max > 0) buf[0] = 0;
    return 0;
}

EXPORT BOOL RegisterHotKey(HANDLE hWnd, int32_t id, uint32_t mods, uint32_t vk)
{
    /* registered, but this desktop never delivers WM_HOTKEY */
    (void)hWnd;
    (void)id;
    (void)mods;
    (void)vk;
    return ok();
}

EXPORT BOOL UnregisterHotKey(HANDLE hWnd, int32_t id)
{
    (void)hWnd;
    (void)id;
    return TRUE;
}

/* ================= gdi32 ================= */

EXPORT int32_t GetDeviceCaps(HANDLE hdc, int32_t index)
{
    (void)hdc;
    if (index == 88 || index == 90) return 96; /* LOGPIXELSX, LOGPIXELSY */
    return 0;
}

/* ================= dwmapi ================= */

EXPORT int32_t DwmGetWindowAttribute(HANDLE hwnd, DWORD attr, void *value, DWORD size)
{
    (void)hwnd;
    (void)attr;
    (void)value;
    (void)size;
    return E_FAIL;
}

EXPORT int32_t DwmSetWindowAttribute(HANDLE hwnd, DWORD attr, const void *value, DWORD size)
{
    (void)hwnd;
    (void)attr;
    (void)value;
    (void)size;
    return E_FAIL;
}

/* ================= kernel32 ================= */

EXPORT DWORD WaitForMultipleObjects(DWORD count, const HANDLE *handles, BOOL waitAll, DWORD ms)
{
    /* never reached: change notifications fail, so the monitor polls */
    (void)count;
    (void)handles;
    (void)waitAll;
    (void)ms;
    errno = ERROR_INVALID_HANDLE;
    return WAIT_FAILED;
}

/* ================= winspool ================= */

EXPORT BOOL OpenPrinterW(const WCHAR *pPrinterName, HANDLE *phPrinter, const void *pDefault)
{
    (void)pDefault;
    if (phPrinter) *phPrinter = NULL;
    if (!phPrinter) return fail(ERROR_INVALID_PARAMETER);
    char *name = u16_to_u8(pPrinterName);
    if (!name || !queue_exists(name))
    {
        free(name);
        return fail(ERROR_INVALID_PRINTER_NAME);
    }
    *phPrinter = new_handle(name);
    free(name);
    return ok();
}

EXPORT BOOL ClosePrinter(HANDLE hPrinter)
{
    printer_handle *p = get_handle(hPrinter);
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (p->doc_open) cupsFinishDocument(p->http, p->name);
    if (p->http) httpClose(p->http);
    p->magic = 0;
    free(p->name);
    free(p);
    return ok();
}

/* ---- EnumJobsW, level 1: the queue's active jobs ---- */

EXPORT BOOL EnumJobsW(HANDLE hPrinter, DWORD firstJob, DWORD noJobs, DWORD level, uint8_t *pJob,
                      DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    static const char *const attrs[] = {
        "job-id", "job-name", "job-originating-user-name", "job-originating-host-name",
        "job-state", "job-priority", "time-at-creation", "job-media-sheets-completed"
    };
    printer_handle *p = get_handle(hPrinter);
    if (pcbNeeded) *pcbNeeded = 0;
    if (pcReturned) *pcReturned = 0;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (!pcbNeeded || !pcReturned) return fail(ERROR_INVALID_PARAMETER);
    if (level != 1) return fail(ERROR_INVALID_LEVEL);

    ipp_t *req = printer_request(IPP_OP_GET_JOBS, p->name);
    ippAddString(req, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "which-jobs", NULL, "not-completed");
    ippAddStrings(req, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "requested-attributes",
                  (int)(sizeof(attrs) / sizeof(attrs[0])), NULL, attrs);
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, req, "/");
    if (!resp || ippGetStatusCode(resp) > IPP_STATUS_OK_CONFLICTING)
    {
        int err = ipp_error();
        ippDelete(resp);
        return fail(err);
    }

    /* one record per job group in the answer */
    enum { MAXJ = 1024 };
    struct { int id, state, prio; time_t created; const char *title, *user, *host; } jobs[MAXJ];
    int nj = 0;
    memset(jobs, 0, sizeof(jobs));
    /* each job is one attribute group; groups are split by separators (tag zero) */
    int in_group = 0;
    for (ipp_attribute_t *a = ippFirstAttribute(resp); a; a = ippNextAttribute(resp))
    {
        if (ippGetGroupTag(a) != IPP_TAG_JOB)
        {
            in_group = 0;
            continue;
        }
        if (!in_group)
        {
            if (nj >= MAXJ) break;
            nj++;
            in_group = 1;
        }
        const char *an = ippGetName(a);
        if (!an) continue;
        if (!strcmp(an, "job-id")) jobs[nj - 1].id = ippGetInteger(a, 0);
        else if (!strcmp(an, "job-name")) jobs[nj - 1].title = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "job-originating-user-name")) jobs[nj - 1].user = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "job-originating-host-name")) jobs[nj - 1].host = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "job-state")) jobs[nj - 1].state = ippGetInteger(a, 0);
        else if (!strcmp(an, "job-priority")) jobs[nj - 1].prio = ippGetInteger(a, 0);
        else if (!strcmp(an, "time-at-creation")) jobs[nj - 1].created = ippGetInteger(a, 0);
    }
    int kept = 0;
    for (int i = 0; i < nj; i++)
    {
        if (jobs[i].id > 0) jobs[kept++] = jobs[i];
    }
    nj = kept;

    int first = (int)firstJob < nj ? (int)firstJob : nj;
    int count = nj - first;
    if ((DWORD)count > noJobs) count = (int)noJobs;

    size_t need = (size_t)count * sizeof(JOB_INFO_1);
    for (int i = first; i < first + count; i++)
    {
        need += 2 * (u8_to_u16(p->name, NULL) + u8_to_u16(jobs[i].host, NULL) + u8_to_u16(jobs[i].user, NULL)
                     + u8_to_u16(jobs[i].title, NULL) + u8_to_u16("RAW", NULL));
    }
    *pcbNeeded = (DWORD)need;
    if (count == 0)
    {
        ippDelete(resp);
        return ok();
    }
    if (!pJob || cbBuf < need)
    {
        ippDelete(resp);
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }

    memset(pJob, 0, need);
    JOB_INFO_1 *recs = (JOB_INFO_1 *)pJob;
    WCHAR *str = (WCHAR *)(pJob + (size_t)count * sizeof(JOB_INFO_1));
    for (int i = 0; i < count; i++)
    {
        JOB_INFO_1 *r = &recs[i];
        int j = first + i;
        r->JobId = (DWORD)jobs[j].id;
        r->pPrinterName = put_str(&str, p->name);
        r->pMachineName = put_str(&str, jobs[j].host);
        r->pUserName = put_str(&str, jobs[j].user);
        r->pDocument = put_str(&str, jobs[j].title);
        r->pDatatype = put_str(&str, "RAW");
        r->pStatus = NULL;
        if (jobs[j].state == IPP_JSTATE_HELD || jobs[j].state == IPP_JSTATE_STOPPED) r->Status = JOB_STATUS_PAUSED;
        else if (jobs[j].state == IPP_JSTATE_PROCESSING) r->Status = JOB_STATUS_PRINTING;
        r->Priority = jobs[j].prio > 0 ? (DWORD)jobs[j].prio : 1;
        r->Position = (DWORD)(j + 1);
        struct tm tmv;
        time_t t = jobs[j].created;
        if (t && gmtime_r(&t, &tmv))
        {
            r->Submitted.wYear = (uint16_t)(tmv.tm_year + 1900);
            r->Submitted.wMonth = (uint16_t)(tmv.tm_mon + 1);
            r->Submitted.wDayOfWeek = (uint16_t)tmv.tm_wday;
            r->Submitted.wDay = (uint16_t)tmv.tm_mday;
            r->Submitted.wHour = (uint16_t)tmv.tm_hour;
            r->Submitted.wMinute = (uint16_t)tmv.tm_min;
            r->Submitted.wSecond = (uint16_t)tmv.tm_sec;
        }
    }
    ippDelete(resp);
    *pcReturned = (DWORD)count;
    return ok();
}

/* ---- change notifications: not available, the caller polls ---- */

EXPORT HANDLE FindFirstPrinterChangeNotification(HANDLE hPrinter, DWORD filter, DWORD options, void *notifyOptions)
{
    (void)hPrinter;
    (void)filter;
    (void)options;
    (void)notifyOptions;
    errno = ERROR_NOT_SUPPORTED;
    return (HANDLE)(intptr_t)-1; /* INVALID_HANDLE_VALUE */
}

EXPORT BOOL FindNextPrinterChangeNotification(HANDLE hChange, DWORD *pdwChange, void *options, void **info)
{
    (void)hChange;
    (void)options;
    if (pdwChange) *pdwChange = 0;
    if (info) *info = NULL;
    return fail(ERROR_INVALID_HANDLE);
}

EXPORT BOOL FindClosePrinterChangeNotification(HANDLE hChange)
{
    (void)hChange;
    return ok();
}

/* ---- EnumPrintersW, level 2: the server's queues ---- */

EXPORT BOOL EnumPrintersW(DWORD flags, const WCHAR *name, DWORD level, uint8_t *pPrinterEnum, DWORD cbBuf,
                          DWORD *pcbNeeded, DWORD *pcReturned)
{
    static const char *const attrs[] = {
        "printer-name", "device-uri", "printer-make-and-model", "printer-info", "printer-location",
        "printer-state", "printer-is-shared", "queued-job-count"
    };
    (void)flags;
    (void)name;
    if (pcbNeeded) *pcbNeeded = 0;
    if (pcReturned) *pcReturned = 0;
    if (!pcbNeeded || !pcReturned) return fail(ERROR_INVALID_PARAMETER);
    if (level != 2) return fail(ERROR_INVALID_LEVEL);

    ipp_t *req = ippNewRequest(IPP_OP_CUPS_GET_PRINTERS);
    ippAddString(req, IPP_TAG_OPERATION, IPP_TAG_NAME, "requesting-user-name", NULL, cupsUser());
    ippAddStrings(req, IPP_TAG_OPERATION, IPP_TAG_KEYWORD, "requested-attributes",
                  (int)(sizeof(attrs) / sizeof(attrs[0])), NULL, attrs);
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, req, "/");
    if (!resp || ippGetStatusCode(resp) > IPP_STATUS_OK_CONFLICTING)
    {
        /* no printers (client-error-not-found) is an empty list */
        int empty = cupsLastError() == IPP_STATUS_ERROR_NOT_FOUND;
        ippDelete(resp);
        return empty ? ok() : fail(ERROR_NOT_SUPPORTED);
    }

    enum { MAXP = 256 };
    struct { const char *name, *uri, *model, *info, *loc; int state, shared, jobs; } pr[MAXP];
    int np = 0;
    memset(pr, 0, sizeof(pr));
    int in_group = 0;
    for (ipp_attribute_t *a = ippFirstAttribute(resp); a; a = ippNextAttribute(resp))
    {
        if (ippGetGroupTag(a) != IPP_TAG_PRINTER)
        {
            in_group = 0;
            continue;
        }
        if (!in_group)
        {
            if (np >= MAXP) break;
            np++;
            in_group = 1;
        }
        const char *an = ippGetName(a);
        if (!an) continue;
        if (!strcmp(an, "printer-name")) pr[np - 1].name = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "device-uri")) pr[np - 1].uri = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "printer-make-and-model")) pr[np - 1].model = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "printer-info")) pr[np - 1].info = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "printer-location")) pr[np - 1].loc = ippGetString(a, 0, NULL);
        else if (!strcmp(an, "printer-state")) pr[np - 1].state = ippGetInteger(a, 0);
        else if (!strcmp(an, "printer-is-shared")) pr[np - 1].shared = ippGetBoolean(a, 0);
        else if (!strcmp(an, "queued-job-count")) pr[np - 1].jobs = ippGetInteger(a, 0);
    }
    int kept = 0;
    for (int i = 0; i < np; i++)
    {
        if (!pr[i].name || !*pr[i].name) continue;
        if (!pr[i].model || !*pr[i].model) pr[i].model = "CUPS";
        pr[kept++] = pr[i];
    }
    np = kept;

    size_t need = (size_t)np * sizeof(PRINTER_INFO_2);
    for (int i = 0; i < np; i++)
    {
        need += 2 * (u8_to_u16(pr[i].name, NULL) + u8_to_u16(pr[i].uri, NULL) + u8_to_u16(pr[i].model, NULL)
                     + u8_to_u16(pr[i].info, NULL) + u8_to_u16(pr[i].loc, NULL) + u8_to_u16("RAW", NULL));
    }
    *pcbNeeded = (DWORD)need;
    if (np == 0)
    {
        ippDelete(resp);
        return ok();
    }
    if (!pPrinterEnum || cbBuf < need)
    {
        ippDelete(resp);
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }

    memset(pPrinterEnum, 0, need);
    PRINTER_INFO_2 *recs = (PRINTER_INFO_2 *)pPrinterEnum;
    WCHAR *str = (WCHAR *)(pPrinterEnum + (size_t)np * sizeof(PRINTER_INFO_2));
    for (int i = 0; i < np; i++)
    {
        PRINTER_INFO_2 *r = &recs[i];
        r->pPrinterName = put_str(&str, pr[i].name);
        r->pPortName = put_str(&str, pr[i].uri);
        r->pDriverName = put_str(&str, pr[i].model);
        r->pComment = put_str(&str, pr[i].info);
        r->pLocation = put_str(&str, pr[i].loc);
        r->pDatatype = put_str(&str, "RAW");
        r->Attributes = PRINTER_ATTRIBUTE_LOCAL | (pr[i].shared ? PRINTER_ATTRIBUTE_SHARED : 0);
        r->Priority = 1;
        r->DefaultPriority = 1;
        if (pr[i].state == IPP_PSTATE_STOPPED) r->Status = PRINTER_STATUS_PAUSED;
        else if (pr[i].state == IPP_PSTATE_PROCESSING) r->Status = PRINTER_STATUS_PRINTING;
        r->cJobs = (DWORD)pr[i].jobs;
    }
    ippDelete(resp);
    *pcReturned = (DWORD)np;
    return ok();
}

EXPORT BOOL EnumPrinterDriversW(const WCHAR *name, const WCHAR *env, DWORD level, uint8_t *pDriverInfo,
                                DWORD cbBuf, DWORD *pcbNeeded, DWORD *pcReturned)
{
    /* CUPS has no Windows printer drivers: always an empty list */
    (void)name;
    (void)env;
    (void)level;
    (void)pDriverInfo;
    (void)cbBuf;
    if (pcbNeeded) *pcbNeeded = 0;
    if (pcReturned) *pcReturned = 0;
    return ok();
}

/* ---- default printer = the CUPS server default ---- */

EXPORT BOOL GetDefaultPrinterW(WCHAR *pszBuffer, DWORD *pcchBuffer)
{
    if (!pcchBuffer) return fail(ERROR_INVALID_PARAMETER);
    char *name = server_default();
    if (!name)
    {
        *pcchBuffer = 0;
        return fail(ERROR_FILE_NOT_FOUND);
    }
    DWORD need = (DWORD)u8_to_u16(name, NULL);
    if (!pszBuffer || *pcchBuffer < need)
    {
        *pcchBuffer = need;
        free(name);
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    u8_to_u16(name, pszBuffer);
    *pcchBuffer = need;
    free(name);
    return ok();
}

EXPORT BOOL SetDefaultPrinterW(const WCHAR *pszPrinter)
{
    char *name = u16_to_u8(pszPrinter);
    if (!name || !*name)
    {
        /* Windows: with no name, nothing changes when a default already exists */
        free(name);
        char *cur = server_default();
        free(cur);
        return cur ? ok() : fail(ERROR_INVALID_PRINTER_NAME);
    }
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, printer_request(IPP_OP_CUPS_SET_DEFAULT, name), "/admin/");
    free(name);
    int good = resp && ippGetStatusCode(resp) <= IPP_STATUS_OK_CONFLICTING;
    int err = good ? 0 : ipp_error();
    ippDelete(resp);
    return good ? ok() : fail(err);
}

/* ---- add / delete queue ---- */

EXPORT HANDLE AddPrinterW(const WCHAR *pName, DWORD level, const uint8_t *pPrinter)
{
    (void)pName;
    if (level != 2 || !pPrinter)
    {
        errno = ERROR_INVALID_LEVEL;
        return NULL;
    }
    const PRINTER_INFO_2 *info = (const PRINTER_INFO_2 *)pPrinter;
    char *name = u16_to_u8(info->pPrinterName);
    if (!name || !*name)
    {
        free(name);
        errno = ERROR_INVALID_PRINTER_NAME;
        return NULL;
    }
    if (queue_exists(name))
    {
        free(name);
        errno = ERROR_PRINTER_ALREADY_EXISTS;
        return NULL;
    }

    /* a Unix path port becomes a file: device, anything else (C:\...) goes to /dev/null */
    char *port = u16_to_u8(info->pPortName);
    char device[1024] = "file:///dev/null";
    if (port && port[0] == '/') httpAssembleURI(HTTP_URI_CODING_ALL, device, sizeof(device), "file", NULL, "", 0, port);
    char *comment = u16_to_u8(info->pComment);

    ipp_t *req = printer_request(IPP_OP_CUPS_ADD_MODIFY_PRINTER, name);
    ippAddString(req, IPP_TAG_PRINTER, IPP_TAG_URI, "device-uri", NULL, device);
    if (comment && *comment) ippAddString(req, IPP_TAG_PRINTER, IPP_TAG_TEXT, "printer-info", NULL, comment);
    ippAddInteger(req, IPP_TAG_PRINTER, IPP_TAG_ENUM, "printer-state", IPP_PSTATE_IDLE);
    ippAddBoolean(req, IPP_TAG_PRINTER, "printer-is-accepting-jobs", 1);
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, req, "/admin/");
    int good = resp && ippGetStatusCode(resp) <= IPP_STATUS_OK_CONFLICTING;
    int err = good ? 0 : ipp_error();
    ippDelete(resp);
    free(port);
    free(comment);

    if (!good)
    {
        free(name);
        errno = err == ERROR_INVALID_PRINTER_NAME ? ERROR_NOT_SUPPORTED : err;
        return NULL;
    }
    printer_handle *h = new_handle(name);
    free(name);
    errno = 0;
    return h;
}

EXPORT BOOL DeletePrinter(HANDLE hPrinter)
{
    printer_handle *p = get_handle(hPrinter);
    if (!p) return fail(ERROR_INVALID_HANDLE);
    ipp_t *resp = cupsDoRequest(CUPS_HTTP_DEFAULT, printer_request(IPP_OP_CUPS_DELETE_PRINTER, p->name), "/admin/");
    int good = resp && ippGetStatusCode(resp) <= IPP_STATUS_OK_CONFLICTING;
    int err = good ? 0 : ipp_error();
    ippDelete(resp);
    return good ? ok() : fail(err);
}

EXPORT BOOL XcvDataW(HANDLE hXcv, const WCHAR *dataName, const uint8_t *in, DWORD cbIn, uint8_t *out,
                     DWORD cbOut, DWORD *pcbOutNeeded, DWORD *pdwStatus)
{
    /* there is no port monitor behind CUPS */
    (void)hXcv;
    (void)dataName;
    (void)in;
    (void)cbIn;
    (void)out;
    (void)cbOut;
    if (pcbOutNeeded) *pcbOutNeeded = 0;
    if (pdwStatus) *pdwStatus = ERROR_NOT_SUPPORTED;
    return fail(ERROR_NOT_SUPPORTED);
}

/* ---- raw job: one CUPS job, one raw document ---- */

EXPORT DWORD StartDocPrinterW(HANDLE hPrinter, DWORD level, const DOC_INFO_1 *doc)
{
    printer_handle *p = get_handle(hPrinter);
    if (!p)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (level != 1 || !doc)
    {
        errno = ERROR_INVALID_LEVEL;
        return 0;
    }
    if (p->doc_open)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!p->http)
        p->http = httpConnect2(cupsServer(), ippPort(), NULL, AF_UNSPEC, cupsEncryption(), 1, 30000, NULL);
    if (!p->http)
    {
        errno = ERROR_NOT_SUPPORTED;
        return 0;
    }
    char *title = u16_to_u8(doc->pDocName);
    int id = cupsCreateJob(p->http, p->name, title && *title ? title : "Untitled", 0, NULL);
    http_status_t st = HTTP_STATUS_ERROR;
    if (id > 0) st = cupsStartDocument(p->http, p->name, id, title, CUPS_FORMAT_RAW, 1);
    free(title);
    if (id <= 0 || st != HTTP_STATUS_CONTINUE)
    {
        int err = ipp_error();
        if (id > 0) cupsCancelJob2(p->http, p->name, id, 0);
        errno = err;
        return 0;
    }
    p->job_id = id;
    p->doc_open = 1;
    errno = 0;
    return (DWORD)id;
}

EXPORT BOOL StartPagePrinter(HANDLE hPrinter)
{
    printer_handle *p = get_handle(hPrinter);
    if (!p) return fail(ERROR_INVALID_HANDLE);
    return p->doc_open ? ok() : fail(ERROR_SPL_NO_STARTDOC);
}

EXPORT BOOL WritePrinter(HANDLE hPrinter, const void *buf, DWORD cbBuf, DWORD *pcWritten)
{
    printer_handle *p = get_handle(hPrinter);
    if (pcWritten) *pcWritten = 0;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (!p->doc_open) return fail(ERROR_SPL_NO_STARTDOC);
    if (cbBuf > 0 && cupsWriteRequestData(p->http, (const char *)buf, cbBuf) != HTTP_STATUS_CONTINUE)
        return fail(ERROR_NOT_SUPPORTED);
    if (pcWritten) *pcWritten = cbBuf;
    return ok();
}

EXPORT BOOL EndPagePrinter(HANDLE hPrinter)
{
    printer_handle *p = get_handle(hPrinter);
    if (!p) return fail(ERROR_INVALID_HANDLE);
    return p->doc_open ? ok() : fail(ERROR_SPL_NO_STARTDOC);
}

EXPORT BOOL EndDocPrinter(HANDLE hPrinter)
{
    printer_handle *p = get_handle(hPrinter);
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (!p->doc_open) return fail(ERROR_SPL_NO_STARTDOC);
    p->doc_open = 0;
    ipp_status_t st = cupsFinishDocument(p->http, p->name);
    return st <= IPP_STATUS_OK_CONFLICTING ? ok() : fail(ipp_error());
}
