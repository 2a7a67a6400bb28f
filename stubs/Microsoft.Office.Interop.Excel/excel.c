/* Stand-in for Excel's COM server, built as libole32.so: Mono loads "ole32.dll" through
 * LD_LIBRARY_PATH and calls CoCreateInstance, which hands out a new Application. Each object is
 * a COM object whose function table follows QueryInterface, AddRef and Release with the members
 * of its interface in Excel.cs, in the order declared there; the two must agree. Workbooks are
 * read as zip files with libzip; the stand-in changes nothing in them. */
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <zip.h>

typedef int32_t HRESULT;
typedef int16_t VARIANT_BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define XL_ERROR ((HRESULT)0x800A03EC)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_Application = {0xa1d00fe1, 0x090d, 0x4aa3, {0x89, 0x57, 0x74, 0xd4, 0x94, 0xdb, 0xfd, 0x3a}};
static const GUID IID_Workbooks = {0x4d606b1a, 0x48a1, 0x43b8, {0xa1, 0x67, 0x68, 0x83, 0xf2, 0xdc, 0x8a, 0x7e}};
static const GUID IID_Workbook = {0x6b61ed7b, 0x4caf, 0x4eb5, {0xbe, 0x1a, 0xb1, 0xd4, 0xde, 0x24, 0xf5, 0x9d}};

/* The fields every object starts with: its function table, its interface and its count. */
typedef struct Object { void **vtbl; const GUID *iid; uint32_t refs; void (*destroy)(struct Object *); } Object;

typedef struct Workbook { Object base; char *path; zip_t *zip; struct Workbook *next; } Workbook;
typedef struct { Object base; Workbook *open; } Workbooks;
typedef struct { Object base; VARIANT_BOOL displayAlerts, displayInfoWindow, interactive, visible; Workbooks *workbooks; } Application;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    self->refs++;
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self) { return ++self->refs; }

static uint32_t Release(Object *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0) {
        self->destroy(self);
        free(self);
    }
    return refs;
}

static void *NewObject(size_t size, void **vtbl, const GUID *iid, void (*destroy)(Object *))
{
    Object *self = calloc(1, size);
    if (!self) return NULL;
    self->vtbl = vtbl;
    self->iid = iid;
    self->refs = 1;
    self->destroy = destroy;
    return self;
}

/* Workbook */

static HRESULT WorkbookClose(Workbook *self)
{
    if (self->zip) zip_discard(self->zip);
    self->zip = NULL;
    return S_OK;
}

static void WorkbookDestroy(Object *self)
{
    WorkbookClose((Workbook *)self);
    free(((Workbook *)self)->path);
}

/* The Target of each relationship in xl/externalLinks/_rels/, as full paths, one a line. */
static HRESULT LinkSources(Workbook *self, char **out)
{
    static const char prefix[] = "xl/externalLinks/_rels/";
    char *text = NULL, *path = strdup(self->path);
    size_t length = 0;
    zip_int64_t count = self->zip ? zip_get_num_entries(self->zip, 0) : 0;
    *out = NULL;
    if (!self->zip || !path) return XL_ERROR;
    const char *folder = dirname(path);
    for (zip_int64_t i = 0; i < count; i++) {
        zip_stat_t stat;
        if (zip_stat_index(self->zip, i, 0, &stat) || strncmp(stat.name, prefix, sizeof prefix - 1)) continue;
        char *rels = calloc(1, stat.size + 1);
        zip_file_t *file = zip_fopen_index(self->zip, i, 0);
        if (rels && file) zip_fread(file, rels, stat.size);
        if (file) zip_fclose(file);
        for (char *target = rels ? strstr(rels, "Target=\"") : NULL; target; target = strstr(target, "Target=\"")) {
            target += 8;
            char *end = strchr(target, '"');
            if (!end) break;
            *end = 0;
            if (!strncmp(target, "file://", 7)) target += 7;
            const char *base = target[0] == '/' ? "" : folder;
            char *grown = realloc(text, length + strlen(base) + strlen(target) + 3);
            if (!grown) break;
            text = grown;
            length += sprintf(text + length, "%s%s%s\n", base, *base ? "/" : "", target);
            target = end + 1;
        }
        free(rels);
    }
    free(path);
    *out = text;
    return S_OK;
}

static HRESULT GetReadOnly(Workbook *self, VARIANT_BOOL *out)
{
    *out = access(self->path, W_OK) ? -1 : 0;
    return S_OK;
}

static HRESULT Save(Workbook *self) { return self->zip ? S_OK : XL_ERROR; }

static HRESULT SaveCopyAs(Workbook *self, const char *filename)
{
    FILE *from = fopen(self->path, "rb"), *to = from ? fopen(filename, "wb") : NULL;
    char buffer[65536];
    size_t read;
    int failed = !to;
    while (to && (read = fread(buffer, 1, sizeof buffer, from)) > 0)
        failed |= fwrite(buffer, 1, read, to) != read;
    if (from) failed |= ferror(from), fclose(from);
    if (to) failed |= fclose(to) != 0;
    return failed ? XL_ERROR : S_OK;
}

static void *WorkbookTable[] = {QueryInterface, AddRef, Release, LinkSources, GetReadOnly, Save, SaveCopyAs, WorkbookClose};

/* Workbooks */

static HRESULT Open(Workbooks *self, const char *filename, int32_t updateLinks, VARIANT_BOOL readOnly,
                    VARIANT_BOOL ignoreReadOnlyRecommended, Workbook **out)
{
    int error;
    zip_t *zip = zip_open(filename, ZIP_RDONLY, &error);
    *out = NULL;
    if (!zip) return XL_ERROR;
    Workbook *book = NewObject(sizeof(Workbook), WorkbookTable, &IID_Workbook, WorkbookDestroy);
    if (!book || !(book->path = strdup(filename))) {
        zip_discard(zip);
        free(book);
        return E_OUTOFMEMORY;
    }
    book->zip = zip;
    book->next = self->open;
    self->open = book;
    AddRef(&book->base);
    *out = book;
    return S_OK;
}

/* Closes every workbook that the collection opened and lets go of them. */
static HRESULT WorkbooksClose(Workbooks *self)
{
    while (self->open) {
        Workbook *book = self->open;
        self->open = book->next;
        WorkbookClose(book);
        Release(&book->base);
    }
    return S_OK;
}

static void WorkbooksDestroy(Object *self) { WorkbooksClose((Workbooks *)self); }

static void *WorkbooksTable[] = {QueryInterface, AddRef, Release, Open, WorkbooksClose};

/* Application */

static HRESULT SetDisplayAlerts(Application *self, VARIANT_BOOL value) { self->displayAlerts = value; return S_OK; }
static HRESULT SetDisplayInfoWindow(Application *self, VARIANT_BOOL value) { self->displayInfoWindow = value; return S_OK; }
static HRESULT SetInteractive(Application *self, VARIANT_BOOL value) { self->interactive = value; return S_OK; }
static HRESULT SetVisible(Application *self, VARIANT_BOOL value) { self->visible = value; return S_OK; }

static HRESULT GetWorkbooks(Application *self, Workbooks **out)
{
    if (!self->workbooks)
        self->workbooks = NewObject(sizeof(Workbooks), WorkbooksTable, &IID_Workbooks, WorkbooksDestroy);
    if (!(*out = self->workbooks)) return E_OUTOFMEMORY;
    AddRef(&self->workbooks->base);
    return S_OK;
}

/* Ends the application: its workbooks are closed and the collection let go. */
static HRESULT Quit(Application *self)
{
    if (self->workbooks) {
        WorkbooksClose(self->workbooks);
        Release(&self->workbooks->base);
        self->workbooks = NULL;
    }
    return S_OK;
}

static void ApplicationDestroy(Object *self) { Quit((Application *)self); }

static void *ApplicationTable[] = {QueryInterface, AddRef, Release, SetDisplayAlerts, SetDisplayInfoWindow,
                                   SetInteractive, SetVisible, GetWorkbooks, Quit};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    Application *app = NewObject(sizeof(Application), ApplicationTable, &IID_Application, ApplicationDestroy);
    if (!app) return E_OUTOFMEMORY;
    HRESULT result = QueryInterface(&app->base, iid, out);
    Release(&app->base);
    return result;
}
