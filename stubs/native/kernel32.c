/* Stand-in for kernel32.dll's LoadLibrary, GetProcAddress and FreeLibrary, on the dynamic
   loader. Mono binds kernel32.dll to itself; a dllmap in the start command's Mono config sends
   it here. A library name is looked up as dlopen looks it up (LD_LIBRARY_PATH). */
#include <dlfcn.h>

void *LoadLibrary(const char *lpLibFileName)
{
    return dlopen(lpLibFileName, RTLD_NOW);
}

void *GetProcAddress(void *hModule, const char *lpProcName)
{
    return dlsym(hModule, lpProcName);
}

int FreeLibrary(void *hModule)
{
    return dlclose(hModule) == 0;
}
