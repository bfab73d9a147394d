/* Part of the native stand-ins (ole32.c, wintrust.c): Windows' UTF-16 strings (uint16_t, not
 * wchar_t) measured, and turned into UTF-8 for the Linux calls. A header, not a .c file: the App
 * build makes a library of every .c file in this folder. */
#include <stdint.h>
#include <stdlib.h>

static size_t len16(const uint16_t *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* A UTF-16 string as UTF-8, malloc'd (free it); NULL when out of memory. */
static char *utf8(const uint16_t *s)
{
    size_t n = len16(s);
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}
