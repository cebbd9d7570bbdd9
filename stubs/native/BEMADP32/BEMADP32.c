/*
 * Stand-in for the Bematech DP-20 cheque printer library BEMADP32.dll. It exports the functions the code
 * calls and keeps the printer's state: the serial port opened by Bematech_DP_IniciaPorta ("COMn"), the
 * document lock (Bematech_DP_TravaDocumento) and a count of cheques printed. Every call but IniciaPorta
 * needs the port open and answers 0 (no communication) otherwise; a cheque needs the document locked
 * (0 otherwise) and is released after printing, as the printer ejects it.
 * Bematech_DP_ImprimeCheque checks its fields as the printer would: the bank must be three digits other
 * than 000 (-3, bank not found), the amount a positive "0,00"/"0.00" value and the date dd/mm/yyyy (-2,
 * invalid data otherwise). What is printed is appended to the output file: each cheque as a block
 * "CHEQUE n" with BANCO, VALOR, FAVORECIDO, CIDADE, DATA and MENSAGEM lines; free text as given.
 * Files and flags (environment, read on every call):
 *  BEMADP32_SAIDA   file that receives the printed documents (default: BemaDP32.txt in the current folder)
 *  BEMADP32_STATUS  "desligada": the printer does not answer on the port (IniciaPorta gives 0);
 *                   "sem_documento": no cheque in the printer, so TravaDocumento(1) gives 0.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

static int portaAberta = 0;
static int documentoTravado = 0;
static int chequesImpressos = 0;
static char porta[32] = "";

static int condicao(const char *nome)
{
    const char *status = getenv("BEMADP32_STATUS");
    return status && strstr(status, nome) != NULL;
}

static FILE *abrirSaida(void)
{
    const char *caminho = getenv("BEMADP32_SAIDA");
    return fopen((caminho && *caminho) ? caminho : "BemaDP32.txt", "ab");
}

static int somenteDigitos(const char *s, size_t n)
{
    size_t i;
    if (strlen(s) != n) return 0;
    for (i = 0; i < n; i++) if (!isdigit((unsigned char)s[i])) return 0;
    return 1;
}

int Bematech_DP_IniciaPorta(const char *Porta)
{
    if (Porta == NULL || strncasecmp(Porta, "COM", 3) != 0 || atoi(Porta + 3) <= 0) return 0;
    if (condicao("desligada")) return 0;
    snprintf(porta, sizeof porta, "%s", Porta);
    portaAberta = 1;
    documentoTravado = 0;
    return 1;
}

int Bematech_DP_FechaPorta(void)
{
    if (!portaAberta) return 0;
    portaAberta = 0;
    documentoTravado = 0;
    return 1;
}

int Bematech_DP_TravaDocumento(int Trava)
{
    if (!portaAberta) return 0;
    if (Trava == 1 && condicao("sem_documento")) return 0;
    documentoTravado = (Trava == 1);
    return 1;
}

int Bematech_DP_ImprimeCheque(const char *NumBanco, const char *Valor, const char *Favorecido, const char *Cidade, const char *Data, const char *Msg)
{
    int dia, mes, ano, centavos;
    char inteiros[32], separador, sobra;
    FILE *saida;

    if (!portaAberta || !documentoTravado) return 0;
    if (NumBanco == NULL || Valor == NULL || Favorecido == NULL || Cidade == NULL || Data == NULL) return -2;
    if (!somenteDigitos(NumBanco, 3) || strcmp(NumBanco, "000") == 0) return -3;
    if (sscanf(Valor, "%31[0-9]%c%2d%c", inteiros, &separador, &centavos, &sobra) != 3
        || (separador != ',' && separador != '.') || strlen(strchr(Valor, separador) + 1) != 2
        || (atol(inteiros) == 0 && centavos == 0)) return -2;
    if (strlen(Data) != 10 || sscanf(Data, "%2d/%2d/%4d", &dia, &mes, &ano) != 3
        || dia < 1 || dia > 31 || mes < 1 || mes > 12 || ano < 1900) return -2;
    if (Favorecido[0] == '\0') return -2;

    if (!(saida = abrirSaida())) return 0;
    chequesImpressos++;
    fprintf(saida, "CHEQUE %d (%s)\nBANCO=%s\nVALOR=%s\nFAVORECIDO=%s\nCIDADE=%s\nDATA=%s\nMENSAGEM=%s\n\n",
            chequesImpressos, porta, NumBanco, Valor, Favorecido, Cidade, Data, Msg ? Msg : "");
    fclose(saida);
    documentoTravado = 0;
    return 1;
}

int Bematech_DP_ImprimeTexto(const char *BufTrans, int AvancaLinha)
{
    FILE *saida;
    if (!portaAberta) return 0;
    if (BufTrans == NULL || AvancaLinha < 0) return -2;
    if (!(saida = abrirSaida())) return 0;
    fputs(BufTrans, saida);
    for (; AvancaLinha > 0; AvancaLinha--) fputc('\n', saida);
    fclose(saida);
    documentoTravado = 0;
    return 1;
}
