/*
 * Stand-in for the four kernel32 calls that src/Shimmy.cs declares, built as kernel32.dll beside
 * the assemblies so that DllImport("kernel32.dll") resolves here. Each hands on to the dynamic
 * loader: LoadLibrary to dlopen, GetProcAddress to dlsym, FreeLibrary to dlclose. Strings arrive
 * as UTF-8.
 */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibrary(const char *lpFileName)
{
	return dlopen(lpFileName, RTLD_NOW);
}

void SetDllDirectory(const char *lpPathName)
{
	/* Nothing to do: a module that dlopen loads finds its own dependencies through the loader's
	   search path, and the engine stand-in has none beside it. */
}

intptr_t FreeLibrary(void *hModule)
{
	return dlclose(hModule) == 0;
}

void *GetProcAddress(void *hModule, const char *lpProcName)
{
	return dlsym(hModule, lpProcName);
}
