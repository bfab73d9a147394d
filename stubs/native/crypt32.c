/*
 * Stand-in for Windows' crypt32.dll, as far as TalreRia reaches it: DPAPI's CryptProtectData and
 * CryptUnprotectData (KeyStore keeps the Claude API key with them). Plain, not Windows' encryption:
 * the blob is a marker, the protecting user's id and the data, so that only CryptUnprotectData of a
 * blob the same user protected gives the data back; anything else fails with ERROR_INVALID_DATA.
 * The output is malloc'ed, as the kernel32 stand-in's LocalFree frees it.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_DATA 13
#define ERROR_OUTOFMEMORY 14

static const uint8_t Marker[8] = {'T', 'R', 'D', 'P', 'A', 'P', 'I', 1};
#define HEADER (sizeof Marker + 4)

/* Mono reports errno as the last Win32 error of a SetLastError import. */
static int fail(int error) { errno = error; return 0; }

int CryptProtectData(const DATA_BLOB *in, const uint16_t *description, const DATA_BLOB *entropy,
                     void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)description; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || (in->cbData && !in->pbData)) return fail(ERROR_INVALID_PARAMETER);
    uint8_t *blob = malloc(HEADER + in->cbData);
    if (!blob) return fail(ERROR_OUTOFMEMORY);
    uint32_t uid = (uint32_t)getuid();
    memcpy(blob, Marker, sizeof Marker);
    memcpy(blob + sizeof Marker, &uid, 4);
    if (in->cbData) memcpy(blob + HEADER, in->pbData, in->cbData);
    out->cbData = (uint32_t)(HEADER + in->cbData);
    out->pbData = blob;
    return 1;
}

int CryptUnprotectData(const DATA_BLOB *in, uint16_t **description, const DATA_BLOB *entropy,
                       void *reserved, void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || (in->cbData && !in->pbData)) return fail(ERROR_INVALID_PARAMETER);
    uint32_t uid = (uint32_t)getuid();
    if (in->cbData < HEADER || memcmp(in->pbData, Marker, sizeof Marker) || memcmp(in->pbData + sizeof Marker, &uid, 4))
        return fail(ERROR_INVALID_DATA);
    uint32_t n = (uint32_t)(in->cbData - HEADER);
    uint8_t *data = malloc(n ? n : 1);
    if (!data) return fail(ERROR_OUTOFMEMORY);
    memcpy(data, in->pbData + HEADER, n);
    if (description) *description = NULL;
    out->cbData = n;
    out->pbData = data;
    return 1;
}
