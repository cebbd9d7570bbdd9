/*
 * Stand-in for the dynamic-loading calls of the Windows kernel32 library (LoadLibrary,
 * GetProcAddress, FreeLibrary), done with dlopen/dlsym/dlclose. A Windows library name such as
 * "DPOSDRV.DLL" (any folder in front of it dropped, ".dll" in any case dropped) is opened as
 * libDPOSDRV.so from LD_LIBRARY_PATH, where stubs/native/build.sh puts the device stand-ins, so
 * code that loads a vendor DLL at run time (DTEF in part 023) reaches its stand-in. A library
 * that is not there gives a null handle, as LoadLibrary does on Windows.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

void *LoadLibrary(const char *nomeArquivo)
{
    char nome[512], caminho[600];
    const char *inicio = nomeArquivo, *p;
    size_t tamanho;

    if (nomeArquivo == NULL)
        return NULL;
    for (p = nomeArquivo; *p; p++)
        if (*p == '\\' || *p == '/')
            inicio = p + 1;
    snprintf(nome, sizeof(nome), "%s", inicio);
    tamanho = strlen(nome);
    if (tamanho > 4 && strcasecmp(nome + tamanho - 4, ".dll") == 0)
        nome[tamanho - 4] = '\0';
    snprintf(caminho, sizeof(caminho), "lib%s.so", nome);
    return dlopen(caminho, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *modulo, const char *nomeFuncao)
{
    if (modulo == NULL || nomeFuncao == NULL)
        return NULL;
    return dlsym(modulo, nomeFuncao);
}

intptr_t FreeLibrary(void *modulo)
{
    return modulo != NULL && dlclose(modulo) == 0;
}
