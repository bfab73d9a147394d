/*
 * Stand-in for Windows' kernel32.dll, as far as TalreRia reaches it: LocalFree, with which KeyStore
 * frees the output of DPAPI. The crypt32 stand-in allocates that output with malloc, so it is freed
 * with free.
 */
#include <stdlib.h>

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;   /* NULL: freed */
}
