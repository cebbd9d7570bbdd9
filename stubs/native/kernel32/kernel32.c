/*
 * Stand-in for the dynamic-loading calls of the Windows kernel32 library (LoadLibrary,
 * GetProcAddress, FreeLibrary), done with dlopen/dlsym/dlclose. A Windows library name such as
 * "DPOSDRV.DLL" (any folder in front of it dropped, ".dll" in any case dropped) is opened as
 * libDPOSDRV.so from LD_LIBRARY_PATH, where stubs/native/build.sh puts the device stand-ins, so
 * code that loads a vendor DLL at run time (DTEF in part 023) reaches its stand-in. A library
 * that is not there gives a null handle, as LoadLibrary does on Windows.
 *
 * Also the waitable timers and the system clock that the Service Bus client's TimerManager
 * (Microsoft.ServiceBus, IOThreadTimer) calls for the POS DTEF queue: CreateWaitableTimer,
 * SetWaitableTimer, GetSystemTimeAsFileTime and GetSystemTimeAdjustment. A timer is a Mono event
 * handle (made by the runtime's own NativeEventCalls, reached through Mono's embedding API), so
 * WaitHandle.WaitAny waits on it as on Windows; SetWaitableTimer clears it and a timer thread
 * signals it when the due time (FILETIME, absolute or negative = relative) arrives.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>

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

/* Windows FILETIME: 100 ns units since 1601-01-01 UTC. */
#define FILETIME_UNIX_1970 116444736000000000LL

void GetSystemTimeAsFileTime(int64_t *tempo)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    *tempo = FILETIME_UNIX_1970 + (int64_t)ts.tv_sec * 10000000LL + ts.tv_nsec / 100;
}

uint32_t GetSystemTimeAdjustment(int32_t *ajuste, uint32_t *incremento, uint32_t *ajusteDesligado)
{
    struct timespec resolucao;
    clock_getres(CLOCK_REALTIME, &resolucao);
    *ajuste = 0;
    *incremento = (uint32_t)((int64_t)resolucao.tv_sec * 10000000LL + resolucao.tv_nsec / 100);
    if (*incremento == 0)
        *incremento = 1;
    *ajusteDesligado = 1;
    return 1;
}

/* The Mono embedding API, found in the running mono process. */
static void *(*mono_get_corlib_)(void);
static void *(*mono_get_root_domain_)(void);
static void *(*mono_class_from_name_)(void *, const char *, const char *);
static void *(*mono_class_get_method_from_name_)(void *, const char *, int);
static void *(*mono_runtime_invoke_)(void *, void *, void **, void **);
static void *(*mono_object_unbox_)(void *);
static void *(*mono_thread_attach_)(void *);
static void (*mono_thread_detach_)(void *);
static void *criarEvento, *sinalizarEvento, *limparEvento;

#define MAX_TIMERS 64
static struct { intptr_t evento; int64_t vencimento; int armado; } timers[MAX_TIMERS];
static int quantidadeTimers;
static pthread_mutex_t trava = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t mudanca = PTHREAD_COND_INITIALIZER;
static int threadIniciada;

static int carregarMono(void)
{
    void *classe;
    if (criarEvento)
        return 1;
    mono_get_corlib_ = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    mono_get_root_domain_ = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    mono_class_from_name_ = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    mono_class_get_method_from_name_ = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    mono_runtime_invoke_ = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    mono_object_unbox_ = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    mono_thread_attach_ = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    mono_thread_detach_ = dlsym(RTLD_DEFAULT, "mono_thread_detach");
    if (!mono_get_corlib_ || !mono_class_from_name_ || !mono_class_get_method_from_name_ || !mono_runtime_invoke_ ||
        !mono_object_unbox_ || !mono_thread_attach_ || !mono_thread_detach_ || !mono_get_root_domain_)
        return 0;
    classe = mono_class_from_name_(mono_get_corlib_(), "System.Threading", "NativeEventCalls");
    if (classe == NULL)
        return 0;
    sinalizarEvento = mono_class_get_method_from_name_(classe, "SetEvent_internal", 1);
    limparEvento = mono_class_get_method_from_name_(classe, "ResetEvent_internal", 1);
    criarEvento = mono_class_get_method_from_name_(classe, "CreateEvent_internal", 4);
    return criarEvento && sinalizarEvento && limparEvento;
}

static void chamarEvento(void *metodo, intptr_t evento)
{
    void *argumentos[1] = { &evento };
    mono_runtime_invoke_(metodo, NULL, argumentos, NULL);
}

static void *executarTimers(void *nada)
{
    pthread_mutex_lock(&trava);
    for (;;)
    {
        int i, proximo = -1;
        int64_t agora;
        for (i = 0; i < quantidadeTimers; i++)
            if (timers[i].armado && (proximo < 0 || timers[i].vencimento < timers[proximo].vencimento))
                proximo = i;
        if (proximo < 0)
        {
            pthread_cond_wait(&mudanca, &trava);
            continue;
        }
        GetSystemTimeAsFileTime(&agora);
        if (timers[proximo].vencimento > agora)
        {
            int64_t vencimento = timers[proximo].vencimento - FILETIME_UNIX_1970;
            struct timespec limite = { (time_t)(vencimento / 10000000LL), (long)(vencimento % 10000000LL) * 100 };
            pthread_cond_timedwait(&mudanca, &trava, &limite);
            continue;
        }
        {
            intptr_t evento = timers[proximo].evento;
            void *thread;
            timers[proximo].armado = 0;
            pthread_mutex_unlock(&trava);
            thread = mono_thread_attach_(mono_get_root_domain_());
            chamarEvento(sinalizarEvento, evento);
            mono_thread_detach_(thread);
            pthread_mutex_lock(&trava);
        }
    }
    return NULL;
}

void *CreateWaitableTimer(void *atributos, int reinicioManual, const char *nome)
{
    unsigned char manual = reinicioManual != 0, inicial = 0;
    int32_t erro = 0;
    void *argumentos[4] = { &manual, &inicial, NULL, &erro };
    void *retorno;
    intptr_t evento;

    if (!carregarMono())
        return NULL;
    retorno = mono_runtime_invoke_(criarEvento, NULL, argumentos, NULL);
    evento = retorno ? *(intptr_t *)mono_object_unbox_(retorno) : 0;
    if (evento == 0)
        return NULL;
    pthread_mutex_lock(&trava);
    if (quantidadeTimers == MAX_TIMERS)
    {
        pthread_mutex_unlock(&trava);
        return NULL;
    }
    timers[quantidadeTimers].evento = evento;
    timers[quantidadeTimers].armado = 0;
    quantidadeTimers++;
    if (!threadIniciada)
    {
        pthread_t thread;
        threadIniciada = pthread_create(&thread, NULL, executarTimers, NULL) == 0;
        if (threadIniciada)
            pthread_detach(thread);
    }
    pthread_mutex_unlock(&trava);
    return (void *)evento;
}

/* The period, completion routine and resume flag are not used by the callers (always 0). */
int SetWaitableTimer(void *timer, const int64_t *vencimento, int32_t periodo, void *rotina, void *argumento, int retomar)
{
    int i;
    int64_t agora;

    if (!carregarMono())
        return 0;
    chamarEvento(limparEvento, (intptr_t)timer);
    GetSystemTimeAsFileTime(&agora);
    pthread_mutex_lock(&trava);
    for (i = 0; i < quantidadeTimers && timers[i].evento != (intptr_t)timer; i++)
        ;
    if (i == quantidadeTimers)
    {
        pthread_mutex_unlock(&trava);
        return 0;
    }
    timers[i].vencimento = *vencimento < 0 ? agora - *vencimento : *vencimento;
    timers[i].armado = 1;
    pthread_cond_signal(&mudanca);
    pthread_mutex_unlock(&trava);
    return 1;
}
