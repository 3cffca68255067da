/* Stand-in for Windows' COM activation (ole32's CoCreateInstance) and the shell's
 * ApplicationActivationManager, which only Windows has. It starts no app: ActivateApplication checks
 * the AppUserModelId and reports on standard error the id and the arguments it was handed. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT) 0x80004002)
#define E_INVALIDARG ((HRESULT) 0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT) 0x80040154)

static const GUID CLSID_ApplicationActivationManager = { 0x45BA127D, 0x10A8, 0x46EA, { 0x8A, 0xB7, 0x56, 0xEA, 0x90, 0x78, 0x94, 0x3C } };
static const GUID IID_IApplicationActivationManager = { 0x2e941141, 0x7f97, 0x4756, { 0xba, 0x1d, 0x9d, 0xec, 0xde, 0x89, 0x4a, 0x3d } };
static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct Manager Manager;

/* Slots in the interface's order; the library never calls ActivateForFile or ActivateForProtocol. */
typedef struct
{
    HRESULT (*QueryInterface)(Manager *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(Manager *self);
    uint32_t (*Release)(Manager *self);
    HRESULT (*ActivateApplication)(Manager *self, const WCHAR *appUserModelId, const WCHAR *arguments, int options, uint32_t *processId);
    void *ActivateForFile;
    void *ActivateForProtocol;
} ManagerVtbl;

struct Manager { const ManagerVtbl *vtbl; uint32_t refs; };

static uint32_t AddRef(Manager *self)
{
    return ++self->refs;
}

static uint32_t Release(Manager *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

static HRESULT QueryInterface(Manager *self, const GUID *iid, void **object)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_IApplicationActivationManager, sizeof(GUID)))
    {
        *object = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *object = self;
    return S_OK;
}

/* Strings come as UTF-16; what is not ASCII is written as \uXXXX. */
static void Report(const WCHAR *text)
{
    for (; text && *text; text++)
        fprintf(stderr, *text < 0x80 ? "%c" : "\\u%04x", *text);
}

/* An AppUserModelId is family!appid, with text on both sides of the '!'. No app process is
 * started, so this process's own id is handed back. */
static HRESULT ActivateApplication(Manager *self, const WCHAR *appUserModelId, const WCHAR *arguments, int options, uint32_t *processId)
{
    const WCHAR *bang = appUserModelId;
    while (bang && *bang && *bang != '!')
        bang++;
    if (!bang || bang == appUserModelId || !*bang || !bang[1])
        return E_INVALIDARG;
    fputs("ApplicationActivationManager stand-in: ActivateApplication ", stderr);
    Report(appUserModelId);
    fputs(" arguments: ", stderr);
    Report(arguments);
    fputc('\n', stderr);
    *processId = (uint32_t) getpid();
    return S_OK;
}

static const ManagerVtbl Vtbl = { QueryInterface, AddRef, Release, ActivateApplication, NULL, NULL };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **object)
{
    if (memcmp(clsid, &CLSID_ApplicationActivationManager, sizeof(GUID)))
    {
        *object = NULL;
        return REGDB_E_CLASSNOTREG;
    }
    Manager *manager = malloc(sizeof *manager);
    manager->vtbl = &Vtbl;
    manager->refs = 1;
    HRESULT result = QueryInterface(manager, iid, object);
    Release(manager);
    return result;
}
