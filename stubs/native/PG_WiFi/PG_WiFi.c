/*
 * Stand-in for PG_WiFi.dll, the PayGo Wi-Fi library that part 005 (PayGoWiFi.cs,
 * InteracaoPayGoWiFi.cs) calls to drive Wi-Fi payment terminals. As with the real library, the
 * terminals connect to this computer: PGW_Init listens on one TCP port per terminal (first port +
 * index) and a terminal is available while a connection is open on its port; PGW_Disconnect ends
 * that connection and PGW_End closes everything.
 *
 * The terminal side speaks plain text lines. The library sends:
 *   VISOR <text>                      display (PGW_Display)
 *   BIP <type>                        beep (PGW_Beep)
 *   MENU <title>|<option>|<option>... menu; the terminal answers the chosen index (from 0)
 *   TECLA                             wait for a key; the terminal answers the key code
 *   DADO <prompt>|<format>|<min>|<max> data entry; the terminal answers the typed text
 *   CARTAO <amount in cents>          card sale; the terminal answers <type>;<brand>;<installments>
 *                                     (type 1 debit, 2 credit)
 *   ADM                               administrative operation; the terminal answers its name
 * and the terminal may answer CANCELA (cancelled by the user, -5); no answer within the time out
 * gives -4. A sale is approved with an NSU from a counter and an authorisation code made from the
 * NSU and amount, and its receipt lines (info 3000 and on) are built from those values; it stays
 * pending until PGW_EFT_Confirm. With the environment variable PGW_STANDIN_RECUSA set (a refusal
 * code, e.g. 51), the host refuses it: -10, with the code in info 100.
 * Return codes: 0 ok, -1 invalid parameter, -2 no terminal connected, -4 time out, -5 cancelled,
 * -6 no such data, -7 buffer too small, -8 connection error, -10 transaction not approved.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define MAX_TERMINAIS 32
#define MAX_CAMPOS 16
#define MAX_LINHAS 12

typedef struct
{
    int escuta, conexao;
    char menu[1024];
    int operacao;
    char valor[32];
    char campos[MAX_CAMPOS][64];
    int idCampos[MAX_CAMPOS], quantidadeCampos;
    char linhas[MAX_LINHAS][48];
    int quantidadeLinhas, pendente;
} Terminal;

static Terminal terminais[MAX_TERMINAIS];
static int quantidadeTerminais;
static long ultimoNsu;

static Terminal *terminal(uint16_t indice, int16_t *ret)
{
    Terminal *t;
    if (indice >= quantidadeTerminais)
    {
        *ret = -1;
        return NULL;
    }
    t = &terminais[indice];
    if (t->conexao < 0)
    {
        int conexao = accept(t->escuta, NULL, NULL);
        if (conexao >= 0)
            t->conexao = conexao;
    }
    if (t->conexao < 0)
    {
        *ret = -2;
        return NULL;
    }
    *ret = 0;
    return t;
}

static void fechar(Terminal *t)
{
    if (t->conexao >= 0)
        close(t->conexao);
    t->conexao = -1;
}

static int16_t enviar(Terminal *t, const char *linha)
{
    char buffer[2048];
    size_t n;
    snprintf(buffer, sizeof(buffer), "%s\n", linha);
    n = strlen(buffer);
    if (send(t->conexao, buffer, n, MSG_NOSIGNAL) != (ssize_t)n)
    {
        fechar(t);
        return -8;
    }
    return 0;
}

/* Reads one answer line within the time out; CANCELA gives -5. */
static int16_t receber(Terminal *t, unsigned segundos, char *resposta, size_t tamanho)
{
    size_t n = 0;
    time_t limite = time(NULL) + (segundos ? segundos : 60);
    for (;;)
    {
        struct pollfd p = { t->conexao, POLLIN, 0 };
        int espera = (int)(limite - time(NULL));
        char c;
        if (espera <= 0 || poll(&p, 1, espera * 1000) == 0)
            return -4;
        if (recv(t->conexao, &c, 1, 0) != 1)
        {
            fechar(t);
            return -8;
        }
        if (c == '\r')
            continue;
        if (c == '\n')
            break;
        if (n + 1 < tamanho)
            resposta[n++] = c;
    }
    resposta[n] = '\0';
    return strcmp(resposta, "CANCELA") == 0 ? -5 : 0;
}

static int16_t perguntar(Terminal *t, const char *pergunta, unsigned segundos, char *resposta, size_t tamanho)
{
    int16_t ret = enviar(t, pergunta);
    return ret ? ret : receber(t, segundos, resposta, tamanho);
}

static void guardarCampo(Terminal *t, int id, const char *valor)
{
    if (t->quantidadeCampos == MAX_CAMPOS)
        return;
    t->idCampos[t->quantidadeCampos] = id;
    snprintf(t->campos[t->quantidadeCampos++], sizeof(t->campos[0]), "%s", valor);
}

static void linhaComprovante(Terminal *t, const char *texto)
{
    if (t->quantidadeLinhas < MAX_LINHAS)
        snprintf(t->linhas[t->quantidadeLinhas++], sizeof(t->linhas[0]), "%s", texto);
}

void PGW_Init(const char *empresa, const char *versao, const char *pastaDados, uint16_t primeiraPorta, uint16_t numeroTerminais, int16_t *ret)
{
    int i;
    if (numeroTerminais == 0 || numeroTerminais > MAX_TERMINAIS)
    {
        *ret = -1;
        return;
    }
    for (i = 0; i < numeroTerminais; i++)
    {
        struct sockaddr_in endereco;
        int sim = 1, escuta = socket(AF_INET, SOCK_STREAM, 0);
        memset(&endereco, 0, sizeof(endereco));
        endereco.sin_family = AF_INET;
        endereco.sin_addr.s_addr = htonl(INADDR_ANY);
        endereco.sin_port = htons((uint16_t)(primeiraPorta + i));
        setsockopt(escuta, SOL_SOCKET, SO_REUSEADDR, &sim, sizeof(sim));
        if (escuta < 0 || bind(escuta, (struct sockaddr *)&endereco, sizeof(endereco)) != 0 || listen(escuta, 1) != 0)
        {
            if (escuta >= 0)
                close(escuta);
            while (--i >= 0)
                close(terminais[i].escuta);
            *ret = -8;
            return;
        }
        fcntl(escuta, F_SETFL, O_NONBLOCK);
        memset(&terminais[i], 0, sizeof(Terminal));
        terminais[i].escuta = escuta;
        terminais[i].conexao = -1;
    }
    quantidadeTerminais = numeroTerminais;
    *ret = 0;
}

void PGW_End(void)
{
    int i;
    for (i = 0; i < quantidadeTerminais; i++)
    {
        fechar(&terminais[i]);
        close(terminais[i].escuta);
    }
    quantidadeTerminais = 0;
}

void PGW_CheckStatus(uint16_t indice, int16_t *status, char *modelo, char *mac, int16_t *ret)
{
    Terminal *t;
    if (indice >= quantidadeTerminais)
    {
        *status = 3;
        *ret = 0;
        return;
    }
    t = terminal(indice, ret);
    if (t != NULL)
    {
        /* A connection the terminal has closed meanwhile counts as disconnected. */
        struct pollfd p = { t->conexao, POLLIN, 0 };
        char c;
        if (poll(&p, 1, 0) > 0 && recv(t->conexao, &c, 1, MSG_PEEK) <= 0)
            fechar(t);
    }
    *status = (t != NULL && t->conexao >= 0) ? 0 : 2;
    sprintf(modelo, "PGWIFI");
    sprintf(mac, "T%02u", indice + 1);
    *ret = 0;
}

void PGW_Display(uint16_t indice, const char *mensagem, int16_t *ret)
{
    char linha[1100];
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    snprintf(linha, sizeof(linha), "VISOR %s", mensagem);
    *ret = enviar(t, linha);
}

void PGW_Beep(uint16_t indice, int16_t tipo, int16_t *ret)
{
    char linha[32];
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    snprintf(linha, sizeof(linha), "BIP %d", tipo);
    *ret = enviar(t, linha);
}

void PGW_StartMenu(uint16_t indice, int16_t *ret)
{
    Terminal *t = terminal(indice, ret);
    if (t != NULL)
        t->menu[0] = '\0';
}

void PGW_AddMenuOption(uint16_t indice, const char *opcao, int16_t *ret)
{
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    if (strlen(t->menu) + strlen(opcao) + 2 >= sizeof(t->menu))
    {
        *ret = -7;
        return;
    }
    strcat(t->menu, "|");
    strcat(t->menu, opcao);
}

void PGW_ExecMenu(uint16_t indice, const char *titulo, uint16_t segundos, uint16_t *selecao, int16_t *ret)
{
    char pergunta[1200], resposta[16];
    Terminal *t = terminal(indice, ret);
    int opcoes = 0;
    const char *p;
    if (t == NULL)
        return;
    for (p = t->menu; *p; p++)
        opcoes += *p == '|';
    snprintf(pergunta, sizeof(pergunta), "MENU %s%s", titulo, t->menu);
    *ret = perguntar(t, pergunta, segundos, resposta, sizeof(resposta));
    if (*ret == 0)
    {
        int escolha = atoi(resposta);
        if (escolha < 0 || escolha >= opcoes)
            *ret = -1;
        else
            *selecao = (uint16_t)escolha;
    }
}

void PGW_WaitKey(uint16_t indice, uint16_t segundos, int16_t *tecla, int16_t *ret)
{
    char resposta[16];
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    *ret = perguntar(t, "TECLA", segundos, resposta, sizeof(resposta));
    if (*ret == 0)
        *tecla = (int16_t)atoi(resposta);
}

void PGW_ClearKey(uint16_t indice, int16_t *ret)
{
    terminal(indice, ret);
}

void PGW_Disconnect(uint16_t indice, int16_t *ret)
{
    if (indice >= quantidadeTerminais)
    {
        *ret = -1;
        return;
    }
    fechar(&terminais[indice]);
    *ret = 0;
}

void PGW_GetData(uint16_t indice, const char *prompt, const char *formato, uint16_t minimo, uint16_t maximo,
                 int daEsquerda, int alfanumerico, int mascarar, uint16_t segundos, char *dado, int16_t *ret)
{
    char pergunta[1200], resposta[256];
    size_t n, tamanho = maximo > strlen(formato) ? maximo : strlen(formato);
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    snprintf(pergunta, sizeof(pergunta), "DADO %s|%s|%u|%u", prompt, formato, minimo, maximo);
    *ret = perguntar(t, pergunta, segundos, resposta, sizeof(resposta));
    if (*ret != 0)
        return;
    /* The caller's buffer holds the larger of the maximum and the format length (at least 1). */
    n = strlen(resposta);
    if (n < minimo || (maximo > 0 && n > maximo) || n > (tamanho ? tamanho : 1))
    {
        *ret = -1;
        return;
    }
    memcpy(dado, resposta, n);
    if (n < tamanho)
        dado[n] = '\0';
}

void PGW_EFT_Start(uint16_t indice, int16_t operacao, int16_t *ret)
{
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    if (operacao != 1 && operacao != 2)
    {
        *ret = -1;
        return;
    }
    t->operacao = operacao;
    t->valor[0] = '\0';
    t->quantidadeCampos = 0;
    t->quantidadeLinhas = 0;
}

void PGW_EFT_AddParam(uint16_t indice, int16_t parametro, const char *valor, int16_t *ret)
{
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    if (t->operacao == 0)
        *ret = -1;
    else if (parametro == 6)
        snprintf(t->valor, sizeof(t->valor), "%s", valor);
}

void PGW_EFT_Exec(uint16_t indice, int16_t *ret)
{
    char pergunta[64], resposta[128], texto[64], nsu[16], autorizacao[16], dataHora[16], *bandeira, *parcelas;
    const char *recusa = getenv("PGW_STANDIN_RECUSA");
    long centavos;
    time_t agora = time(NULL);
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    if (t->operacao == 0 || (t->operacao == 1 && atol(t->valor) <= 0))
    {
        *ret = -1;
        return;
    }
    centavos = atol(t->valor);
    if (t->operacao == 1)
        snprintf(pergunta, sizeof(pergunta), "CARTAO %ld", centavos);
    else
        snprintf(pergunta, sizeof(pergunta), "ADM");
    *ret = perguntar(t, pergunta, 120, resposta, sizeof(resposta));
    if (*ret != 0)
        return;
    if (recusa != NULL)
    {
        guardarCampo(t, 100, *recusa ? recusa : "05");
        *ret = -10;
        return;
    }
    strftime(dataHora, sizeof(dataHora), "%y%m%d%H%M%S", localtime(&agora));
    snprintf(nsu, sizeof(nsu), "%06ld", ++ultimoNsu);
    snprintf(autorizacao, sizeof(autorizacao), "%06ld", (ultimoNsu * 7919 + centavos * 31) % 1000000);
    guardarCampo(t, 53, nsu);
    guardarCampo(t, 54, autorizacao);
    guardarCampo(t, 55, dataHora);
    guardarCampo(t, 50, "TRANSACAO APROVADA");
    linhaComprovante(t, "PAYGO WI-FI");
    if (t->operacao == 1)
    {
        bandeira = strchr(resposta, ';');
        if (bandeira)
            *bandeira++ = '\0';
        parcelas = bandeira ? strchr(bandeira, ';') : NULL;
        if (parcelas)
            *parcelas++ = '\0';
        guardarCampo(t, 56, t->valor);
        guardarCampo(t, 58, resposta);
        guardarCampo(t, 59, "1");
        guardarCampo(t, 60, parcelas && *parcelas ? parcelas : "1");
        guardarCampo(t, 62, bandeira && *bandeira ? bandeira : (atoi(resposta) == 1 ? "DEBITO" : "CREDITO"));
        guardarCampo(t, 66, "PAYGO");
        snprintf(texto, sizeof(texto), "%s %s", atoi(resposta) == 1 ? "DEBITO" : "CREDITO", bandeira ? bandeira : "");
        linhaComprovante(t, texto);
        snprintf(texto, sizeof(texto), "VALOR: R$ %ld,%02ld", centavos / 100, centavos % 100);
        linhaComprovante(t, texto);
    }
    else
    {
        snprintf(texto, sizeof(texto), "OPERACAO: %s", resposta);
        linhaComprovante(t, texto);
    }
    snprintf(texto, sizeof(texto), "NSU: %s AUT: %s", nsu, autorizacao);
    linhaComprovante(t, texto);
    snprintf(texto, sizeof(texto), "DATA: %.2s/%.2s/%.2s %.2s:%.2s", dataHora + 4, dataHora + 2, dataHora, dataHora + 6, dataHora + 8);
    linhaComprovante(t, texto);
    t->pendente = t->operacao == 1;
}

void PGW_EFT_GetInfo(uint16_t indice, int16_t info, uint16_t tamanho, char *valor, int16_t *ret)
{
    const char *texto = NULL;
    int i;
    Terminal *t = terminal(indice, ret);
    if (t == NULL)
        return;
    if (info >= 3000 && info - 3000 < t->quantidadeLinhas)
        texto = t->linhas[info - 3000];
    for (i = 0; texto == NULL && i < t->quantidadeCampos; i++)
        if (t->idCampos[i] == info)
            texto = t->campos[i];
    if (texto == NULL)
    {
        *ret = -6;
        return;
    }
    if (strlen(texto) >= tamanho)
    {
        *ret = -7;
        return;
    }
    strcpy(valor, texto);
}

/* 1 confirms the pending sale; any other result undoes it (with none pending there is nothing to do). */
void PGW_EFT_Confirm(uint16_t indice, int16_t resultado, int16_t *ret)
{
    Terminal *t = terminal(indice, ret);
    if (t == NULL || !t->pendente)
        return;
    t->pendente = 0;
    if (resultado != 1)
        t->quantidadeCampos = t->quantidadeLinhas = 0;
}
