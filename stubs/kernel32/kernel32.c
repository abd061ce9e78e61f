/*
 * Stand-in for the part of Windows' kernel32.dll that FilterRunner uses to load a driver's
 * filter DLL: LoadLibrary, GetProcAddress and FreeLibrary, over dlopen, dlsym and dlclose.
 * Mono reaches it through the dllmap in WELTAREL.XpsFilterPipeline.dll.config.
 */
#include <dlfcn.h>
#include <string.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
}

/*
 * ELF has no stdcall names: a name in the form _Name@N that is not found is looked up as Name.
 */
void *GetProcAddress(void *module, const char *procName)
{
    void *proc = dlsym(module, procName);
    const char *at = strrchr(procName, '@');
    if (proc == NULL && procName[0] == '_' && at != NULL) {
        char plain[256];
        size_t length = (size_t)(at - procName) - 1;
        if (length < sizeof plain) {
            memcpy(plain, procName + 1, length);
            plain[length] = '\0';
            proc = dlsym(module, plain);
        }
    }
    return proc;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
