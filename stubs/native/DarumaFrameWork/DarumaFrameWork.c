/*
 * Stand-in for the Daruma NFC-e library DarumaFrameWork.dll (with its GNE_Framework part), as far as the
 * till's NFC-e start (001 NFCe.Inicializar, configurarNFCe) calls it. The library keeps its settings in
 * two XML files beside the program, DarumaFramework.xml and GNE_Framework.xml; here they are kept as
 * "tag path = value" entries for the process's life and each change rewrites its file, one element chain
 * a setting (<CONFIGURACAO><TipoAmbiente>2</TipoAmbiente></CONFIGURACAO>), in the folder $DARUMA_PASTA
 * (default: the current folder):
 *  regAlterarValor_Daruma (DarumaFramework settings) and regAlterarValor_NFCe_Daruma (GNE_Framework
 *  settings) store a value under its path ("CONFIGURACAO\TipoAmbiente"); regRetornarValor_NFCe_Daruma
 *  copies a stored GNE value into the caller's buffer (as many characters as the buffer holds; empty
 *  when never set); eDefinirProduto_Daruma selects the product ("NFCE") the settings apply to.
 * These answer 1 (success), as the library does; an empty path answers -1.
 * rValidadeCertificado_NFCe_Daruma reads the digital certificate's expiry: see below.
 */
#include <string.h>
#include <stdlib.h>
#include <stdio.h>

#define MAXIMO 256

static struct { int gne; char caminho[128]; char valor[512]; } valores[MAXIMO];
static int quantidade = 0;
static char produto[32] = "";

static void escreverArquivo(int gne)
{
    char nome[1024], tags[128], *tag, *resto;
    const char *pasta = getenv("DARUMA_PASTA");
    const char *abertas[16];
    int i, n;
    FILE *arquivo;
    snprintf(nome, sizeof nome, "%s/%s", pasta && *pasta ? pasta : ".", gne ? "GNE_Framework.xml" : "DarumaFramework.xml");
    arquivo = fopen(nome, "w");
    if (!arquivo)
        return;
    fprintf(arquivo, "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\r\n<%s>\r\n", gne ? "GNE" : "DARUMA");
    for (i = 0; i < quantidade; i++)
    {
        if (valores[i].gne != gne)
            continue;
        strcpy(tags, valores[i].caminho);
        n = 0;
        for (tag = strtok_r(tags, "\\", &resto); tag && n < 16; tag = strtok_r(NULL, "\\", &resto))
        {
            abertas[n++] = tag;
            fprintf(arquivo, "<%s>", tag);
        }
        fputs(valores[i].valor, arquivo);
        while (n > 0)
            fprintf(arquivo, "</%s>", abertas[--n]);
        fputs("\r\n", arquivo);
    }
    fprintf(arquivo, "</%s>\r\n", gne ? "GNE" : "DARUMA");
    fclose(arquivo);
}

static int gravar(int gne, const char *caminho, const char *valor)
{
    int i;
    if (!caminho || !*caminho)
        return -1;
    for (i = 0; i < quantidade; i++)
        if (valores[i].gne == gne && strcmp(valores[i].caminho, caminho) == 0)
            break;
    if (i == quantidade)
    {
        if (quantidade == MAXIMO)
            return -1;
        quantidade++;
    }
    valores[i].gne = gne;
    strncpy(valores[i].caminho, caminho, sizeof valores[i].caminho - 1);
    strncpy(valores[i].valor, valor ? valor : "", sizeof valores[i].valor - 1);
    escreverArquivo(gne);
    return 1;
}

int regAlterarValor_Daruma(const char *caminho, const char *valor)
{
    return gravar(0, caminho, valor);
}

int regAlterarValor_NFCe_Daruma(const char *caminho, const char *valor)
{
    return gravar(1, caminho, valor);
}

int regRetornarValor_NFCe_Daruma(const char *caminho, char *valor)
{
    int i;
    size_t tamanho;
    if (!caminho || !*caminho)
        return -1;
    if (!valor)
        return 1;
    /* The caller's buffer holds at least one character (a one-character string of '\0' reads one). */
    tamanho = strlen(valor);
    if (tamanho == 0)
        tamanho = 1;
    memset(valor, 0, tamanho);
    for (i = 0; i < quantidade; i++)
        if (valores[i].gne && strcmp(valores[i].caminho, caminho) == 0)
        {
            strncpy(valor, valores[i].valor, tamanho);
            break;
        }
    return 1;
}

int eDefinirProduto_Daruma(const char *nome)
{
    strncpy(produto, nome ? nome : "", sizeof produto - 1);
    return 1;
}

/* The till holds no digital certificate here (the MID-e client signs the notes): the library finds none
 * and answers 0, leaving the expiry date and the days remaining empty. */
int rValidadeCertificado_NFCe_Daruma(char *dataVencimento, char *diasRestantes)
{
    if (dataVencimento)
        memset(dataVencimento, 0, strlen(dataVencimento));
    if (diasRestantes)
        memset(diasRestantes, 0, strlen(diasRestantes));
    return 0;
}

/* Notes and cancellations waiting in offline contingency: the library emits none here (the notes go
 * through the MID-e client), so none wait. */
int rNumDocsContingencia_NFCe_Daruma(void)
{
    return 0;
}

int rNumDocsContingenciaCanc_NFCe_Daruma(void)
{
    return 0;
}
