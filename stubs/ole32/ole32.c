/* Stand-in for Windows' ole32 under Mono: CoCreateInstance hands back a DirectShow system device
 * enumerator (ICreateDevEnum) whose video-input category is always empty (S_FALSE), so
 * CameraDevices.List returns an empty list instead of Mono aborting on missing COM.
 * Build: gcc -shared -fPIC -o libole32.so ole32.c; found through LD_LIBRARY_PATH. */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct Enumerator Enumerator;
typedef struct {
    HRESULT (*QueryInterface)(Enumerator *, const GUID *, void **);
    uint32_t (*AddRef)(Enumerator *);
    uint32_t (*Release)(Enumerator *);
    HRESULT (*CreateClassEnumerator)(Enumerator *, const GUID *, void **, int32_t);
} EnumeratorTable;
struct Enumerator { const EnumeratorTable *table; uint32_t references; };

#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IUnknownId = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CreateDevEnumId = { 0x29840822, 0x5B84, 0x11D0, { 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86 } };
static const GUID SystemDeviceEnumId = { 0x62BE5D10, 0x60EB, 0x11D0, { 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86 } };

static uint32_t AddRef(Enumerator *self) { return ++self->references; }

static uint32_t Release(Enumerator *self)
{
    uint32_t left = --self->references;
    if (left == 0) free(self);
    return left;
}

static HRESULT QueryInterface(Enumerator *self, const GUID *id, void **result)
{
    if (!result) return E_POINTER;
    *result = NULL;
    if (memcmp(id, &IUnknownId, sizeof(GUID)) && memcmp(id, &CreateDevEnumId, sizeof(GUID))) return E_NOINTERFACE;
    AddRef(self);
    *result = self;
    return S_OK;
}

/* No capture device on this platform: every category is empty. */
static HRESULT CreateClassEnumerator(Enumerator *self, const GUID *category, void **monikers, int32_t flags)
{
    (void)self; (void)category; (void)flags;
    if (monikers) *monikers = NULL;
    return S_FALSE;
}

static const EnumeratorTable Table = { QueryInterface, AddRef, Release, CreateClassEnumerator };

HRESULT CoCreateInstance(const GUID *type, void *outer, uint32_t context, const GUID *id, void **result)
{
    (void)outer; (void)context;
    if (!result) return E_POINTER;
    *result = NULL;
    if (memcmp(type, &SystemDeviceEnumId, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    Enumerator *made = calloc(1, sizeof(Enumerator));
    if (!made) return (HRESULT)0x8007000E;
    made->table = &Table;
    made->references = 1;
    HRESULT answer = QueryInterface(made, id, result);
    Release(made);
    return answer;
}
