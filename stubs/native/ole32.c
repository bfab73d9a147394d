/*
 * Stand-in for Windows' ole32.dll, as far as TalreRia reaches it: CoCreateInstance for the shell's
 * ShellLink object (CLSID 00021401-0000-0000-C000-000000000046), which Native.CreateShortcut and
 * Native.ReadShortcut drive through IShellLinkW + IPersistFile. Mono creates a [ComImport] class by
 * calling CoCreateInstance(clsid, NULL, ctx, IID_IUnknown, &p), then QueryInterface per interface
 * and Release (also from its finalizer thread, hence the atomic reference count). Strings are
 * UTF-16. The object saves and loads a .lnk-like file: the shell link header (size 0x4C and the
 * ShellLink CLSID), then the description, the target (as the relative-path string) and the
 * arguments as counted UTF-16 strings. Any other class is "not registered".
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_ShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersist = {0x0000010C, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

typedef void *Fn;   /* a vtable slot */

typedef struct ShellLink {
    Fn *link_vtbl;      /* IShellLinkW (also IUnknown) */
    Fn *file_vtbl;      /* IPersistFile */
    int refs;
    uint16_t *path, *args, *desc;
} ShellLink;

#define FROM_FILE(p) ((ShellLink *)((char *)(p) - offsetof(ShellLink, file_vtbl)))

#include "utf16.h"

static uint16_t *dup16(const uint16_t *s)
{
    size_t n = len16(s);
    uint16_t *d = malloc((n + 1) * 2);
    if (d) { if (n) memcpy(d, s, n * 2); d[n] = 0; }
    return d;
}

/* Copies into a caller's buffer of cch characters, truncating like the shell does. */
static HRESULT get16(const uint16_t *s, uint16_t *buf, int cch)
{
    if (!buf || cch <= 0) return E_POINTER;
    size_t n = len16(s);
    if (n >= (size_t)cch) n = (size_t)cch - 1;
    if (n) memcpy(buf, s, n * 2);
    buf[n] = 0;
    return S_OK;
}

static HRESULT set16(uint16_t **field, const uint16_t *s)
{
    uint16_t *d = dup16(s);
    if (!d) return E_OUTOFMEMORY;
    free(*field);
    *field = d;
    return S_OK;
}

static HRESULT qi(ShellLink *o, const GUID *iid, void **ppv)
{
    if (!ppv) return E_POINTER;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
        *ppv = &o->link_vtbl;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)) || !memcmp(iid, &IID_IPersist, sizeof(GUID)))
        *ppv = &o->file_vtbl;
    else { *ppv = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    return S_OK;
}

static uint32_t add_ref(ShellLink *o) { return (uint32_t)__atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t release(ShellLink *o)
{
    int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) { free(o->path); free(o->args); free(o->desc); free(o); }
    return (uint32_t)left;
}

/* ---- IShellLinkW ---- */
static HRESULT L_QueryInterface(void *t, const GUID *iid, void **ppv) { return qi(t, iid, ppv); }
static uint32_t L_AddRef(void *t) { return add_ref(t); }
static uint32_t L_Release(void *t) { return release(t); }
static HRESULT L_GetPath(void *t, uint16_t *buf, int cch, void *pfd, uint32_t flags)
{
    (void)flags;
    if (pfd) memset(pfd, 0, 592);   /* WIN32_FIND_DATAW: nothing known about the target */
    return get16(((ShellLink *)t)->path, buf, cch);
}
static HRESULT L_GetDescription(void *t, uint16_t *buf, int cch) { return get16(((ShellLink *)t)->desc, buf, cch); }
static HRESULT L_SetDescription(void *t, const uint16_t *s) { return set16(&((ShellLink *)t)->desc, s); }
static HRESULT L_GetArguments(void *t, uint16_t *buf, int cch) { return get16(((ShellLink *)t)->args, buf, cch); }
static HRESULT L_SetArguments(void *t, const uint16_t *s) { return set16(&((ShellLink *)t)->args, s); }
static HRESULT L_SetPath(void *t, const uint16_t *s) { return set16(&((ShellLink *)t)->path, s); }
static HRESULT NotImpl(void) { return E_NOTIMPL; }

/* In IShellLinkW's order: IUnknown's three, then GetPath .. SetPath. */
static Fn link_vtbl[] = {
    (Fn)L_QueryInterface, (Fn)L_AddRef, (Fn)L_Release,
    (Fn)L_GetPath, (Fn)NotImpl /* GetIDList */, (Fn)NotImpl /* SetIDList */,
    (Fn)L_GetDescription, (Fn)L_SetDescription,
    (Fn)NotImpl /* GetWorkingDirectory */, (Fn)NotImpl /* SetWorkingDirectory */,
    (Fn)L_GetArguments, (Fn)L_SetArguments,
    (Fn)NotImpl /* GetHotkey */, (Fn)NotImpl /* SetHotkey */,
    (Fn)NotImpl /* GetShowCmd */, (Fn)NotImpl /* SetShowCmd */,
    (Fn)NotImpl /* GetIconLocation */, (Fn)NotImpl /* SetIconLocation */,
    (Fn)NotImpl /* SetRelativePath */, (Fn)NotImpl /* Resolve */,
    (Fn)L_SetPath,
};

/* ---- IPersistFile ---- */

/* Header flags of the shell link format for the strings written. */
#define HAS_NAME 0x04
#define HAS_RELATIVE_PATH 0x08
#define HAS_ARGUMENTS 0x20
#define IS_UNICODE 0x80

static int write16(FILE *f, const uint16_t *s)
{
    size_t n = len16(s);
    if (n > 0xFFFF) n = 0xFFFF;
    uint8_t c[2] = {(uint8_t)n, (uint8_t)(n >> 8)};
    if (fwrite(c, 1, 2, f) != 2) return 0;
    for (size_t i = 0; i < n; i++) {
        uint8_t b[2] = {(uint8_t)s[i], (uint8_t)(s[i] >> 8)};
        if (fwrite(b, 1, 2, f) != 2) return 0;
    }
    return 1;
}

static uint16_t *read16(FILE *f)
{
    uint8_t c[2];
    if (fread(c, 1, 2, f) != 2) return NULL;
    size_t n = c[0] | (c[1] << 8);
    uint16_t *s = malloc((n + 1) * 2);
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint8_t b[2];
        if (fread(b, 1, 2, f) != 2) { free(s); return NULL; }
        s[i] = (uint16_t)(b[0] | (b[1] << 8));
    }
    s[n] = 0;
    return s;
}

static HRESULT F_QueryInterface(void *t, const GUID *iid, void **ppv) { return qi(FROM_FILE(t), iid, ppv); }
static uint32_t F_AddRef(void *t) { return add_ref(FROM_FILE(t)); }
static uint32_t F_Release(void *t) { return release(FROM_FILE(t)); }
static HRESULT F_GetClassID(void *t, GUID *clsid) { (void)t; if (!clsid) return E_POINTER; *clsid = CLSID_ShellLink; return S_OK; }

static HRESULT F_Load(void *t, const uint16_t *name, uint32_t mode)
{
    ShellLink *o = FROM_FILE(t);
    (void)mode;
    char *path = utf8(name);
    if (!path) return E_OUTOFMEMORY;
    FILE *f = fopen(path, "rb");
    free(path);
    if (!f) return E_FILE_NOT_FOUND;
    uint8_t h[76];
    HRESULT hr = E_FAIL;
    if (fread(h, 1, sizeof h, f) == sizeof h && h[0] == 0x4C && !memcmp(h + 4, &CLSID_ShellLink, sizeof(GUID))) {
        uint32_t flags = h[20] | h[21] << 8 | h[22] << 16 | (uint32_t)h[23] << 24;
        uint16_t *desc = NULL, *p = NULL, *args = NULL;
        int ok = 1;
        if (ok && (flags & HAS_NAME)) ok = (desc = read16(f)) != NULL;
        if (ok && (flags & HAS_RELATIVE_PATH)) ok = (p = read16(f)) != NULL;
        if (ok && (flags & HAS_ARGUMENTS)) ok = (args = read16(f)) != NULL;
        if (ok) {
            free(o->desc); free(o->path); free(o->args);
            o->desc = desc; o->path = p; o->args = args;
            hr = S_OK;
        } else { free(desc); free(p); free(args); }
    }
    fclose(f);
    return hr;
}

static HRESULT F_Save(void *t, const uint16_t *name, int remember)
{
    ShellLink *o = FROM_FILE(t);
    (void)remember;
    if (!name) return E_NOTIMPL;   /* saving to the file it was loaded from is not used */
    char *path = utf8(name);
    if (!path) return E_OUTOFMEMORY;
    FILE *f = fopen(path, "wb");
    free(path);
    if (!f) return E_FAIL;
    uint8_t h[76] = {0};
    uint32_t flags = HAS_NAME | HAS_RELATIVE_PATH | HAS_ARGUMENTS | IS_UNICODE;
    h[0] = 0x4C;
    memcpy(h + 4, &CLSID_ShellLink, sizeof(GUID));
    h[20] = (uint8_t)flags; h[21] = (uint8_t)(flags >> 8);
    h[60] = 1;   /* ShowCommand: SW_SHOWNORMAL */
    int ok = fwrite(h, 1, sizeof h, f) == sizeof h && write16(f, o->desc) && write16(f, o->path) && write16(f, o->args);
    ok = (fclose(f) == 0) && ok;
    return ok ? S_OK : E_FAIL;
}

/* In IPersistFile's order: IUnknown's three, IPersist's GetClassID, then IsDirty .. GetCurFile. */
static Fn file_vtbl[] = {
    (Fn)F_QueryInterface, (Fn)F_AddRef, (Fn)F_Release,
    (Fn)F_GetClassID, (Fn)NotImpl /* IsDirty */,
    (Fn)F_Load, (Fn)F_Save,
    (Fn)NotImpl /* SaveCompleted */, (Fn)NotImpl /* GetCurFile */,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **ppv)
{
    (void)ctx;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (outer) return (HRESULT)0x80040110;   /* CLASS_E_NOAGGREGATION */
    if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    ShellLink *o = calloc(1, sizeof *o);
    if (!o) return E_OUTOFMEMORY;
    o->link_vtbl = link_vtbl;
    o->file_vtbl = file_vtbl;
    o->refs = 1;
    HRESULT hr = qi(o, iid, ppv);
    release(o);   /* the reference QueryInterface took is the caller's */
    return hr;
}
