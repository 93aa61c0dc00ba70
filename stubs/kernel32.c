/* Stand-in for Windows' kernel32.dll: the two calls that the launcher makes, over dlopen and dlsym.
   Built by Setup's build as stubs/bin/kernel32.dll. Mono's own config maps kernel32 to mono itself,
   so the library is reached through LD_PRELOAD. */
#include <dlfcn.h>
#include <errno.h>
#include "utf16.h"

void *LoadLibraryExW(const unsigned short *path, void *file, unsigned flags)
{
    char name[4096];
    void *library = dlopen(utf8(path, name, sizeof name), RTLD_NOW);
    /* ERROR_MOD_NOT_FOUND, the last error that Windows leaves when the library can't be loaded. */
    if (!library) errno = 126;
    return library;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}
