/*
 * Stand-in for the few kernel32/user32 calls the plug-in makes, for Mono on Linux, where the
 * plug-in's dllmap points kernel32.dll and user32.dll here. Strings arrive as UTF-8.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW | RTLD_LOCAL); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }

/* The same id in 0xC000-0xFFFF for the same string in every process: an FNV-1a hash of it. */
unsigned RegisterWindowMessage(const char *name)
{
    unsigned hash = 2166136261u;
    while (*name)
        hash = (hash ^ (unsigned char)*name++) * 16777619u;
    return 0xC000 + hash % 0x4000;
}
