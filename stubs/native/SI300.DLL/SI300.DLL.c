/*
 * Stand-in for the Sweda SI-300 non-fiscal printer library SI300.DLL (DllImport "SI300.DLL"; Mono looks
 * for libSI300.DLL.so, hence this folder's name). It exports the functions the code calls and behaves
 * like the printer behind them:
 *  - SI300_eBuscarPortaVelocidade reads the connection the code wrote into Conversor.ini (section [SI300]:
 *    METODO_DE_COMUNICACAO SERIAL with PORTA COMn and a VELOCIDADE, or ETHERNET with IP_E_PORTA) and
 *    "opens" the printer; every other call needs it open and answers 0 (no communication) otherwise.
 *  - SI300_iImprimirTexto interprets the SI-300 tags and appends what the paper would show to the output
 *    file: text, line breaks (<l></l>, <sl>NN</sl>), [QRCODE data], [CODE128 data], [IMAGEM file],
 *    [LOGOTIPO file], [CORTE TOTAL]/[CORTE PARCIAL] (<gui>T</gui>/<gui></gui>); formatting tags (<b>, <e>,
 *    <c>, <s>, <ce>, <cespl>, <altbarras>, <largbarras>) leave no text. The text comes as the code sends it:
 *    Mono passes it in UTF-8, with the length in characters (the real library gets one byte a character in
 *    the Windows code page); a length that differs from the text's characters gives -99; a missing image
 *    gives -8. The paper is written in ISO-8859-1 (the code page the programs run with; '?' outside it).
 *  - SI300_rConsultaStatusImpressora answers status types 1..6 ("1"/"0" written into the caller's buffer)
 *    from the printer's flags; SI300_iCarregarBMPMemoria/SI300_iImprimirBMPMemoria keep the logo file.
 * Files and flags (environment, read on every call):
 *  SI300_CONVERSOR  path of Conversor.ini (default: Conversor.ini in the current folder)
 *  SI300_SAIDA      file that receives the printed paper (default: SI300.txt in the current folder)
 *  SI300_STATUS     printer condition, any of: desligada, offline, sem_papel, tampa_aberta, pouco_papel
 *                   (desligada: the port is not found; desligada/offline/sem_papel/tampa_aberta: printing
 *                   answers 0). Unset means online with paper.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <unistd.h>

static int portaAberta = 0;
static char logotipo[1024] = "";

static const char *arquivo(const char *variavel, const char *padrao)
{
    const char *valor = getenv(variavel);
    return (valor && *valor) ? valor : padrao;
}

static int condicao(const char *nome)
{
    const char *status = getenv("SI300_STATUS");
    return status && strstr(status, nome) != NULL;
}

static int impressoraParada(void)
{
    return condicao("desligada") || condicao("offline") || condicao("sem_papel") || condicao("tampa_aberta");
}

static void aparar(char *s)
{
    char *p = s;
    while (isspace((unsigned char)*p)) p++;
    memmove(s, p, strlen(p) + 1);
    for (size_t n = strlen(s); n > 0 && isspace((unsigned char)s[n - 1]); n--) s[n - 1] = '\0';
}

/* Reads key of [secao] from the ini file; returns 1 when found. */
static int lerIni(const char *caminho, const char *secao, const char *chave, char *valor, size_t tamanho)
{
    FILE *f = fopen(caminho, "r");
    char linha[512], atual[128] = "";
    int achou = 0;
    if (!f) return 0;
    while (!achou && fgets(linha, sizeof linha, f)) {
        aparar(linha);
        if (linha[0] == '[') {
            char *fim = strchr(linha, ']');
            if (fim) { *fim = '\0'; snprintf(atual, sizeof atual, "%s", linha + 1); }
            continue;
        }
        char *igual = strchr(linha, '=');
        if (!igual || strcasecmp(atual, secao) != 0) continue;
        *igual = '\0';
        aparar(linha);
        if (strcasecmp(linha, chave) == 0) {
            snprintf(valor, tamanho, "%s", igual + 1);
            aparar(valor);
            achou = 1;
        }
    }
    fclose(f);
    return achou;
}

static FILE *abrirSaida(void)
{
    return fopen(arquivo("SI300_SAIDA", "SI300.txt"), "ab");
}

int SI300_eBuscarPortaVelocidade(void)
{
    const char *ini = arquivo("SI300_CONVERSOR", "Conversor.ini");
    char metodo[64] = "", porta[64] = "", velocidade[64] = "", ip[128] = "";

    portaAberta = 0;
    if (condicao("desligada")) return 0;
    if (!lerIni(ini, "SI300", "METODO_DE_COMUNICACAO", metodo, sizeof metodo)) return 0;

    if (strcasecmp(metodo, "SERIAL") == 0) {
        lerIni(ini, "SI300", "PORTA", porta, sizeof porta);
        lerIni(ini, "SI300", "VELOCIDADE", velocidade, sizeof velocidade);
        if (strncasecmp(porta, "COM", 3) != 0 || !isdigit((unsigned char)porta[3])) return 0;
        long v = atol(velocidade);
        if (v != 9600 && v != 19200 && v != 38400 && v != 57600 && v != 115200) return 0;
    } else if (strcasecmp(metodo, "ETHERNET") == 0) {
        lerIni(ini, "SI300", "IP_E_PORTA", ip, sizeof ip);
        if (ip[0] == '\0' || strcasecmp(ip, "NULL") == 0) return 0;
    } else {
        return 0;
    }

    portaAberta = 1;
    return 1;
}

int SI300_fecharPorta(void)
{
    if (!portaAberta) return 0;
    portaAberta = 0;
    return 1;
}

/* Text of an element <tag>...</tag> starting at p (just after the opening tag); returns the end. */
static const char *conteudo(const char *p, const char *fechamento, char *destino, size_t tamanho)
{
    const char *fim = strstr(p, fechamento);
    size_t n;
    if (!fim) fim = p + strlen(p);
    n = (size_t)(fim - p);
    if (n >= tamanho) n = tamanho - 1;
    memcpy(destino, p, n);
    destino[n] = '\0';
    return *fim ? fim + strlen(fechamento) : fim;
}

/* Characters of a UTF-8 text: every byte that does not continue a sequence. */
static size_t caracteres(const char *s)
{
    size_t n = 0;
    for (; *s; s++) if (((unsigned char)*s & 0xC0) != 0x80) n++;
    return n;
}

/* Writes the UTF-8 character at p in ISO-8859-1; returns the next one. */
static const char *gravarCaractere(const char *p, FILE *saida)
{
    unsigned char c = (unsigned char)*p++;
    if (c < 0x80) { fputc(c, saida); return p; }
    if ((c == 0xC2 || c == 0xC3) && ((unsigned char)*p & 0xC0) == 0x80) { fputc(((c & 0x03) << 6) | ((unsigned char)*p & 0x3F), saida); return p + 1; }
    fputc('?', saida);
    while (((unsigned char)*p & 0xC0) == 0x80) p++;
    return p;
}

static int comeca(const char *p, const char *prefixo)
{
    return strncmp(p, prefixo, strlen(prefixo)) == 0;
}

int SI300_iImprimirTexto(const char *texto, int tamanho)
{
    static const char *formatacao[] = { "<b>", "</b>", "<e>", "</e>", "<c>", "</c>", "<s>", "</s>", "<ce>", "</ce>", NULL };
    char valor[4096];
    const char *p;
    FILE *saida;

    if (!portaAberta || impressoraParada()) return 0;
    if (texto == NULL || tamanho <= 0 || (size_t)tamanho != caracteres(texto)) return -99;

    /* images must exist before anything of this text is printed */
    for (p = strstr(texto, "<ibmp>"); p; p = strstr(p, "<ibmp>")) {
        p = conteudo(p + 6, "</ibmp>", valor, sizeof valor);
        if (valor[0] == '\0' || access(valor, R_OK) != 0) return -8;
    }

    if (!(saida = abrirSaida())) return 0;
    for (p = texto; *p; ) {
        int i, tratado = 0;
        for (i = 0; formatacao[i]; i++)
            if (comeca(p, formatacao[i])) { p += strlen(formatacao[i]); tratado = 1; break; }
        if (tratado) continue;

        if (comeca(p, "<l></l>")) { fputc('\n', saida); p += 7; }
        else if (comeca(p, "<sl>")) { p = conteudo(p + 4, "</sl>", valor, sizeof valor); for (i = atoi(valor); i > 0; i--) fputc('\n', saida); }
        else if (comeca(p, "<gui>")) { p = conteudo(p + 5, "</gui>", valor, sizeof valor); fprintf(saida, "\n[%s]\n", strcmp(valor, "T") == 0 ? "CORTE TOTAL" : "CORTE PARCIAL"); }
        else if (comeca(p, "<qrcode>")) { p = conteudo(p + 8, "</qrcode>", valor, sizeof valor); fprintf(saida, "[QRCODE %s]", valor); }
        else if (comeca(p, "<code128>")) { p = conteudo(p + 9, "</code128>", valor, sizeof valor); fprintf(saida, "[CODE128 %s]", valor); }
        else if (comeca(p, "<ibmp>")) { p = conteudo(p + 6, "</ibmp>", valor, sizeof valor); fprintf(saida, "[IMAGEM %s]", valor); }
        else if (comeca(p, "<cespl>")) p = conteudo(p + 7, "</cespl>", valor, sizeof valor);
        else if (comeca(p, "<altbarras>")) p = conteudo(p + 11, "</altbarras>", valor, sizeof valor);
        else if (comeca(p, "<largbarras>")) p = conteudo(p + 12, "</largbarras>", valor, sizeof valor);
        else if (*p == '\r') p++;
        else p = gravarCaractere(p, saida);
    }
    fclose(saida);
    return 1;
}

int SI300_iCarregarBMPMemoria(const char *caminho, int tipo)
{
    if (!portaAberta) return 0;
    if (caminho == NULL || (tipo != 0 && tipo != 1)) return -99;
    if (access(caminho, R_OK) != 0) return -8;
    snprintf(logotipo, sizeof logotipo, "%s", caminho);
    return 1;
}

int SI300_iImprimirBMPMemoria(void)
{
    FILE *saida;
    if (!portaAberta || impressoraParada()) return 0;
    if (logotipo[0] == '\0') return -8;
    if (!(saida = abrirSaida())) return 0;
    fprintf(saida, "[LOGOTIPO %s]\n", logotipo);
    fclose(saida);
    return 1;
}

int SI300_iAcionarGaveta(void)
{
    FILE *saida;
    if (!portaAberta) return 0;
    if (!(saida = abrirSaida())) return 0;
    fprintf(saida, "[GAVETA ACIONADA]\n");
    fclose(saida);
    return 1;
}

/* Status types: 1 off/no communication, 2 on-line, 3 out of paper, 4 cutter present, 5 cover open,
   6 paper enough (0 = near the end). The answer is written into the caller's buffer. */
int SI300_rConsultaStatusImpressora(int indice, int retorno, char *resposta)
{
    int valor;
    (void)retorno;
    if (resposta == NULL) return -99;
    if (!portaAberta) return 0;
    switch (indice) {
        case 1: valor = condicao("desligada"); break;
        case 2: valor = !condicao("offline"); break;
        case 3: valor = condicao("sem_papel"); break;
        case 4: valor = 1; break;
        case 5: valor = condicao("tampa_aberta"); break;
        case 6: valor = !condicao("pouco_papel"); break;
        default: return -99;
    }
    size_t n = strlen(resposta);
    if (n == 0) return -99;
    memset(resposta, ' ', n);
    resposta[0] = valor ? '1' : '0';
    return 1;
}
