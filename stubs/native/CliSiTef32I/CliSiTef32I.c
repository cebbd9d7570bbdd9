/*
 * Stand-in for the CliSiTef interactive client library (CliSiTef32I), which part 023
 * (TEFDedicado/API/CliSiTef.cs) calls to run card transactions against a SiTef server.
 *
 * It keeps the state the client would: the configuration (server, store, terminal), the
 * function in progress and the step of its continuation protocol, what the operator typed,
 * the NSU counter and the transactions waiting for FinalizaTransacaoSiTefInterativo.
 * ContinuaFuncaoSiTefInterativo hands out one command at a time (display, menu, data fields)
 * and reads the answer to the previous one from the buffer, as the client does; returns are
 * 10000 (go on), 0 (done) or a negative error code. Functions: 0 (sale, debit or credit chosen
 * from a menu), 2 (debit) and 3 (credit); any other gives -3. The approval fields (NSU,
 * authorisation, BIN, brand, receipts) are built from the card number, amount and NSU.
 * Function 0 without an amount is the till's administrative call: the client's administrative
 * menu (1 cancels a confirmed transaction whose NSU the operator types: a cancellation of its
 * amount with field 40, the cancelled amount in 146 and cancellation receipts; 2 reprints the last
 * approved transaction's receipts); an NSU not confirmed here is refused (-40). Transactions wait
 * for FinalizaTransacaoSiTefInterativo; a confirmed sale joins the confirmed ones, a confirmed
 * cancellation takes its sale off them.
 *
 * Refusal: with the environment variable CLISITEF_STANDIN_RECUSA set, the SiTef side refuses
 * the transaction at the authorisation step and the continuation returns that number (for
 * example -40, transaction refused by SiTef; any non-negative value is taken as -40).
 * Without ConfiguraIntSiTefInterativo first, IniciaFuncaoSiTefInterativo returns -1.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define MAX_PENDENTES 64

enum Passo { CABECALHO, MENU, CARTAO, VALIDADE, CODIGO, PARCELAS, ADM_MENU, ADM_NSU, CONFIRMACAO,
             PROCESSANDO, AUTORIZACAO, CAMPOS, FIM };

static int configurado = 0;
static char servidor[128], loja[64], terminal[64];

struct Funcao
{
    int ativa, passo, aguardando, debito, parcelas, campo, administrativa, opcao;
    long centavos;
    char valor[32], cupom[16], data[16], hora[16];
    char cartao[24], validade[8], nsu[8], nsuHost[8], autorizacao[8], nsuCancelado[8];
};
static struct Funcao f, ultima;
static int haUltima = 0;

static long ultimoNsu = 0;
static struct Funcao pendentes[MAX_PENDENTES], confirmadas[MAX_PENDENTES];
static int quantidadePendentes = 0, quantidadeConfirmadas = 0;

static int apenasDigitos(const char *s, size_t minimo, size_t maximo)
{
    size_t n = strlen(s), i;
    if (n < minimo || n > maximo)
        return 0;
    for (i = 0; i < n; i++)
        if (!isdigit((unsigned char)s[i]))
            return 0;
    return 1;
}

static unsigned long espalhar(const char *texto, unsigned long h)
{
    while (*texto)
        h = (h ^ (unsigned char)*texto++) * 16777619UL;
    return h;
}

static void responder(intptr_t *comando, intptr_t *tipoCampo, intptr_t *minimo, intptr_t *maximo,
                      char *buffer, intptr_t tamanho, int cmd, int campo, int tamMin, int tamMax,
                      const char *texto)
{
    *comando = cmd;
    *tipoCampo = campo;
    *minimo = tamMin;
    *maximo = tamMax;
    memset(buffer, 0, (size_t)tamanho);
    snprintf(buffer, (size_t)tamanho, "%s", texto);
}

static void comprovante(char *saida, size_t tamanho, const char *via)
{
    size_t n = strlen(f.cartao);
    int n2 = snprintf(saida, tamanho,
             "%sSITEF - %s\n%s\nLOJA %s TERMINAL %s\n%s %s\n"
             "CARTAO ************%s\nVALOR R$ %s\nPARCELAS %02d\nDATA %s HORA %s\n"
             "NSU SITEF %s NSU HOST %s\nAUTORIZACAO %s\n",
             f.opcao == 2 ? "REIMPRESSAO\n" : "", f.nsuCancelado[0] ? "CANCELAMENTO DE VENDA" : "COMPROVANTE DE PAGAMENTO",
             via, loja, terminal, f.debito ? "DEBITO" : "CREDITO",
             f.parcelas > 1 ? "PARCELADO" : "A VISTA", n >= 4 ? f.cartao + n - 4 : f.cartao,
             f.valor, f.parcelas, f.data, f.hora, f.nsu, f.nsuHost, f.autorizacao);
    if (f.nsuCancelado[0] && n2 > 0 && (size_t)n2 < tamanho)
        snprintf(saida + n2, tamanho - (size_t)n2, "NSU CANCELADO %s\n", f.nsuCancelado);
}

intptr_t ConfiguraIntSiTefInterativoEx(const char *enderecoSiTef, const char *identificacaoLoja,
                                       const char *identificacaoTerminal, intptr_t reservado,
                                       const char *parametrosAdicionais)
{
    if (enderecoSiTef == NULL || enderecoSiTef[0] == '\0')
        return 1;
    if (identificacaoLoja == NULL || identificacaoLoja[0] == '\0')
        return 2;
    if (identificacaoTerminal == NULL || identificacaoTerminal[0] == '\0')
        return 3;
    snprintf(servidor, sizeof(servidor), "%s", enderecoSiTef);
    snprintf(loja, sizeof(loja), "%s", identificacaoLoja);
    snprintf(terminal, sizeof(terminal), "%s", identificacaoTerminal);
    configurado = 1;
    return 0;
}

intptr_t ConfiguraIntSiTefInterativo(const char *enderecoSiTef, const char *identificacaoLoja,
                                     const char *identificacaoTerminal, intptr_t reservado)
{
    return ConfiguraIntSiTefInterativoEx(enderecoSiTef, identificacaoLoja, identificacaoTerminal, reservado, "");
}

intptr_t IniciaFuncaoSiTefInterativo(intptr_t funcao, const char *valor, const char *cupom,
                                     const char *data, const char *hora, const char *operador,
                                     const char *parametrosAdicionais)
{
    char digitos[32];
    size_t i, n = 0;

    if (!configurado)
        return -1;
    if (funcao != 0 && funcao != 2 && funcao != 3)
        return -3;
    memset(&f, 0, sizeof(f));
    /* The amount comes as text with a decimal separator ("12,50"); kept in cents. */
    for (i = 0; valor[i] && n < sizeof(digitos) - 1; i++)
        if (isdigit((unsigned char)valor[i]))
            digitos[n++] = valor[i];
    digitos[n] = '\0';
    f.centavos = atol(digitos);
    f.administrativa = (funcao == 0 && f.centavos <= 0);
    if (f.centavos <= 0 && !f.administrativa)
        return -41;
    snprintf(f.valor, sizeof(f.valor), "%ld,%02ld", f.centavos / 100, f.centavos % 100);
    snprintf(f.cupom, sizeof(f.cupom), "%s", cupom);
    snprintf(f.data, sizeof(f.data), "%s", data);
    snprintf(f.hora, sizeof(f.hora), "%s", hora);
    f.debito = (funcao == 2);
    f.parcelas = 1;
    f.passo = f.administrativa ? ADM_MENU : (funcao == 0) ? CABECALHO : CARTAO;
    f.aguardando = -1;
    f.ativa = 1;
    return 10000;
}

intptr_t ContinuaFuncaoSiTefInterativo(intptr_t *comando, intptr_t *tipoCampo, intptr_t *tamMinimo,
                                       intptr_t *tamMaximo, char *buffer, intptr_t tamBuffer,
                                       intptr_t continua)
{
    static const int campos[] = { 100, 105, 131, 132, 133, 134, 135, 136, 505, 121, 122 };
    static const int camposCancelamento[] = { 40, 146, 105, 133, 134, 135, 136, 121, 122 };
    static const int camposReimpressao[] = { 121, 122 };
    const int *lista = campos;
    int quantidadeCampos = (int)(sizeof(campos) / sizeof(campos[0])), i;
    char resposta[64], texto[2048];
    const char *recusa;
    int valido = 1;

    if (!f.ativa)
        return -1;
    if (continua == -1 || continua == 1)
    {
        f.ativa = 0;
        return continua == -1 ? -2 : -6;
    }

    /* The buffer answers the command handed out by the previous call. */
    snprintf(resposta, sizeof(resposta), "%s", buffer);
    switch (f.aguardando)
    {
    case MENU:
        valido = strcmp(resposta, "1") == 0 || strcmp(resposta, "2") == 0;
        f.debito = (resposta[0] == '1');
        break;
    case CARTAO:
        valido = apenasDigitos(resposta, 13, 19);
        snprintf(f.cartao, sizeof(f.cartao), "%s", resposta);
        break;
    case VALIDADE:
        valido = apenasDigitos(resposta, 4, 4) && atoi(resposta) / 100 >= 1 && atoi(resposta) / 100 <= 12;
        snprintf(f.validade, sizeof(f.validade), "%s", resposta);
        break;
    case CODIGO:
        valido = apenasDigitos(resposta, 3, 4);
        break;
    case PARCELAS:
        f.parcelas = atoi(resposta);
        valido = apenasDigitos(resposta, 1, 2) && f.parcelas >= 1 && f.parcelas <= 12;
        break;
    case ADM_MENU:
        f.opcao = atoi(resposta);
        valido = (f.opcao == 1 || (f.opcao == 2 && haUltima));
        if (valido && f.opcao == 2)
        {
            /* The reprint gives the last approved transaction's receipts again. */
            char cupom[16], data[16], hora[16];
            memcpy(cupom, f.cupom, sizeof(cupom)); memcpy(data, f.data, sizeof(data)); memcpy(hora, f.hora, sizeof(hora));
            f = ultima;
            memcpy(f.cupom, cupom, sizeof(cupom)); memcpy(f.data, data, sizeof(data)); memcpy(f.hora, hora, sizeof(hora));
            f.ativa = 1; f.administrativa = 1; f.opcao = 2; f.campo = 0; f.passo = CAMPOS;
        }
        break;
    case ADM_NSU:
        for (i = 0; i < quantidadeConfirmadas && atol(confirmadas[i].nsu) != atol(resposta); i++)
            ;
        if (!apenasDigitos(resposta, 1, 6) || i == quantidadeConfirmadas)
        {
            f.ativa = 0;
            return -40;
        }
        /* The cancellation is of the sale's amount, card and kind. */
        f.centavos = confirmadas[i].centavos;
        f.debito = confirmadas[i].debito;
        f.parcelas = confirmadas[i].parcelas;
        memcpy(f.valor, confirmadas[i].valor, sizeof(f.valor));
        memcpy(f.cartao, confirmadas[i].cartao, sizeof(f.cartao));
        memcpy(f.nsuCancelado, confirmadas[i].nsu, sizeof(f.nsuCancelado));
        f.passo = CONFIRMACAO;
        break;
    case CONFIRMACAO:
        if (strcmp(resposta, "0") != 0)
        {
            f.ativa = 0;
            return -2;
        }
        break;
    }
    f.aguardando = -1;
    if (!valido)
    {
        f.ativa = 0;
        return -41;
    }
    if (f.passo == PARCELAS && f.debito)
        f.passo = CONFIRMACAO;
    if ((f.passo == ADM_MENU || f.passo == ADM_NSU) && !f.administrativa)
        f.passo = CONFIRMACAO;
    if (f.nsuCancelado[0])
    {
        lista = camposCancelamento;
        quantidadeCampos = (int)(sizeof(camposCancelamento) / sizeof(camposCancelamento[0]));
    }
    else if (f.opcao == 2)
    {
        lista = camposReimpressao;
        quantidadeCampos = (int)(sizeof(camposReimpressao) / sizeof(camposReimpressao[0]));
    }

    switch (f.passo)
    {
    case CABECALHO:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 4, -1, 0, 0, "Forma de pagamento");
        break;
    case MENU:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 21, -1, 1, 1, "1:Debito;2:Credito;");
        break;
    case CARTAO:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 30, 512, 13, 19, "Digite o numero do cartao");
        break;
    case VALIDADE:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 30, 513, 4, 4, "Data de vencimento (MMAA)");
        break;
    case CODIGO:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 30, 514, 3, 4, "Codigo de seguranca");
        break;
    case PARCELAS:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 30, 505, 1, 2, "Numero de parcelas");
        break;
    case ADM_MENU:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 21, -1, 1, 1, "1:Cancelamento de transacao;2:Reimpressao do ultimo comprovante;");
        break;
    case ADM_NSU:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 30, -1, 1, 6, "NSU SiTef da transacao a cancelar");
        break;
    case CONFIRMACAO:
        snprintf(texto, sizeof(texto), f.nsuCancelado[0] ? "Confirma o cancelamento de R$ %s?" : "Confirma o valor de R$ %s?", f.valor);
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 20, -1, 0, 0, texto);
        break;
    case PROCESSANDO:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 3, -1, 0, 0, "Aguarde, consultando o SiTef...");
        break;
    case AUTORIZACAO:
        recusa = getenv("CLISITEF_STANDIN_RECUSA");
        if (recusa != NULL)
        {
            f.ativa = 0;
            return atoi(recusa) < 0 ? atoi(recusa) : -40;
        }
        ultimoNsu++;
        snprintf(f.nsu, sizeof(f.nsu), "%06ld", ultimoNsu % 1000000);
        snprintf(f.nsuHost, sizeof(f.nsuHost), "%06lu", espalhar(f.nsu, espalhar(servidor, 2166136261UL)) % 1000000);
        snprintf(f.autorizacao, sizeof(f.autorizacao), "%06lu",
                 espalhar(f.nsu, espalhar(f.valor, espalhar(f.cartao, 2166136261UL))) % 1000000);
        f.campo = 0;
        f.passo = CAMPOS;
        /* fall through */
    case CAMPOS:
        if (f.campo < quantidadeCampos)
        {
            int campo = lista[f.campo++];
            if (campo == 505 && f.debito)
                campo = lista[f.campo++];
            switch (campo)
            {
            case 40: snprintf(texto, sizeof(texto), "%s", f.nsuCancelado); break;
            case 146: snprintf(texto, sizeof(texto), "%ld", f.centavos); break;
            case 100: snprintf(texto, sizeof(texto), "%s", f.debito ? "0101" : (f.parcelas > 1 ? "0202" : "0201")); break;
            case 105: snprintf(texto, sizeof(texto), "%.8s%.6s", f.data, f.hora); break;
            case 131: snprintf(texto, sizeof(texto), "%05d", 5); break;
            case 132: snprintf(texto, sizeof(texto), "%05d", f.cartao[0] == '4' ? 1 : f.cartao[0] == '5' ? 2 : f.cartao[0] == '3' ? 3 : 4); break;
            case 133: snprintf(texto, sizeof(texto), "%s", f.nsu); break;
            case 134: snprintf(texto, sizeof(texto), "%s", f.nsuHost); break;
            case 135: snprintf(texto, sizeof(texto), "%s", f.autorizacao); break;
            case 136: snprintf(texto, sizeof(texto), "%.6s", f.cartao); break;
            case 505: snprintf(texto, sizeof(texto), "%d", f.parcelas); break;
            case 121: comprovante(texto, sizeof(texto), "VIA ESTABELECIMENTO"); break;
            default: comprovante(texto, sizeof(texto), "VIA CLIENTE"); break;
            }
            responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 0, campo, 0, 0, texto);
            return 10000;
        }
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 1, -1, 0, 0, f.opcao == 2 ? "Reimpressao efetuada" : "Transacao aprovada");
        f.passo = FIM;
        return 10000;
    default:
        /* FIM: the approved transaction waits for FinalizaTransacaoSiTefInterativo. */
        if (quantidadePendentes < MAX_PENDENTES)
            pendentes[quantidadePendentes++] = f;
        if (!f.administrativa)
        {
            ultima = f;
            haUltima = 1;
        }
        f.ativa = 0;
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 0, 0, 0, 0, "");
        return 0;
    }
    f.aguardando = f.passo++;
    return 10000;
}

intptr_t FinalizaTransacaoSiTefInterativo(short confirma, const char *cupom, const char *data, const char *hora)
{
    int i, encontradas = 0;
    for (i = 0; i < quantidadePendentes; )
    {
        if (strcmp(pendentes[i].cupom, cupom) == 0 && strcmp(pendentes[i].data, data) == 0 &&
            strcmp(pendentes[i].hora, hora) == 0)
        {
            /* Confirmed or undone, the transaction leaves the pending list; a confirmed sale joins
               the confirmed ones, a confirmed cancellation takes its sale off them. */
            if (confirma == 1 && pendentes[i].nsuCancelado[0])
            {
                int j;
                for (j = 0; j < quantidadeConfirmadas; j++)
                    if (strcmp(confirmadas[j].nsu, pendentes[i].nsuCancelado) == 0)
                    {
                        confirmadas[j] = confirmadas[--quantidadeConfirmadas];
                        break;
                    }
            }
            else if (confirma == 1 && !pendentes[i].administrativa && quantidadeConfirmadas < MAX_PENDENTES)
                confirmadas[quantidadeConfirmadas++] = pendentes[i];
            pendentes[i] = pendentes[--quantidadePendentes];
            encontradas++;
        }
        else
            i++;
    }
    return encontradas > 0 ? 0 : 1;
}

/* Checks a typed bank-slip (47 digits) or collection (48 digits) line block by block. */
intptr_t ValidaCampoCodigoEmBarras(const char *dados, short *tipoDocumento)
{
    static const int blocos47[3][2] = { { 0, 9 }, { 10, 20 }, { 21, 31 } };
    size_t n = strlen(dados);
    int b, i;

    if (!apenasDigitos(dados, 47, 48))
        return 5;
    if (n == 47)
    {
        *tipoDocumento = 0;
        for (b = 0; b < 3; b++)
        {
            int soma = 0, peso = 2;
            for (i = blocos47[b][1] - 1; i >= blocos47[b][0]; i--, peso = 3 - peso)
            {
                int p = (dados[i] - '0') * peso;
                soma += p / 10 + p % 10;
            }
            if ((10 - soma % 10) % 10 != dados[blocos47[b][1]] - '0')
                return b + 1;
        }
        return 0;
    }
    *tipoDocumento = 1;
    for (b = 0; b < 4; b++)
    {
        int soma = 0, peso = 2, dv;
        for (i = b * 12 + 10; i >= b * 12; i--)
        {
            if (dados[2] == '6' || dados[2] == '7')
            {
                int p = (dados[i] - '0') * peso;
                soma += p / 10 + p % 10;
                peso = 3 - peso;
            }
            else
            {
                soma += (dados[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
        }
        if (dados[2] == '6' || dados[2] == '7')
            dv = (10 - soma % 10) % 10;
        else
            dv = (soma % 11 < 2) ? 0 : 11 - soma % 11;
        if (dv != dados[b * 12 + 11] - '0')
            return b + 1;
    }
    return 0;
}
