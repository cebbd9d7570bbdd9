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
 * amount with field 40, the cancelled amount in 146, the sale's card BIN in 136 and the sale's NSU
 * as its authorisation in 135 (what the till looks the sale's payment up by), and cancellation
 * receipts; 2 reprints the last approved transaction's receipts; 3 is the banking correspondent's
 * bill payment, described at its functions below); an NSU not confirmed here is refused (-40).
 * Transactions wait for FinalizaTransacaoSiTefInterativo; a confirmed sale joins the confirmed
 * ones, a confirmed cancellation takes its sale off them.
 *
 * Refusal: with the environment variable CLISITEF_STANDIN_RECUSA set, the SiTef side refuses
 * the transaction at the authorisation step and the continuation returns that number (for
 * example -40, transaction refused by SiTef; any non-negative value is taken as -40).
 * Without ConfiguraIntSiTefInterativo first, IniciaFuncaoSiTefInterativo returns -1.
 *
 * Extra field: with CLISITEF_STANDIN_CAMPO set to "<field>:<minimum>:<maximum>:<prompt>", the
 * client asks that field (command 30) once the amount is confirmed, before the authorisation.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <time.h>

#define MAX_PENDENTES 64

enum Passo { CABECALHO, MENU, CARTAO, VALIDADE, CODIGO, PARCELAS, ADM_MENU, ADM_NSU, CONFIRMACAO,
             CAMPO_EXTRA, PROCESSANDO, AUTORIZACAO, CAMPOS, FIM };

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

/*
 * Banking correspondent (bill payment): option 3 of the menu that function 0 without an amount
 * opens. The operator reads or types the document's code (command 35, answered "1:" + the
 * 44-digit bar code or "0:" + the typed line) and confirms the amount the code carries; the
 * approval hands out field 5501 (correspondent transaction), 50 (payment), then the document's
 * fields (607 index, 612 type, 624 code as captured, 600 due date, 602/603/604/601 amounts,
 * 611/614 NSUs, 623 number to reverse), 605 accounting date, 609 total, the SiTef NSU,
 * authorisation and the receipts. The payment waits for FinalizaTransacaoSiTefInterativo.
 */
enum PassoCB { CB_MENSAGEM, CB_CODIGO, CB_CONFIRMACAO, CB_PROCESSANDO, CB_CAMPOS, CB_FIM };

static struct
{
    int ativa, passo, aguardando, campo, concessionaria;
    long centavos;
    char cupom[16], data[16], hora[16], captura[64], codigo[48], vencimento[12], valor[32];
    char nsu[8], nsuCorrespondente[8], autorizacao[8];
} cb;

/* Starts the bill payment when the operator answers 3 to the menu of function 0 without an amount. */
static int correspondenteBancario(const char *opcao, const char *cupom, const char *data, const char *hora)
{
    memset(&cb, 0, sizeof(cb));
    if (strcmp(opcao, "3") != 0)
        return 0;
    snprintf(cb.cupom, sizeof(cb.cupom), "%s", cupom);
    snprintf(cb.data, sizeof(cb.data), "%s", data);
    snprintf(cb.hora, sizeof(cb.hora), "%s", hora);
    cb.aguardando = -1;
    cb.ativa = 1;
    return 1;
}

intptr_t ValidaCampoCodigoEmBarras(const char *dados, short *tipoDocumento);

/* Reads the captured code into the 44-digit bar code, its type, amount and due date. */
static int lerDocumento(const char *captura)
{
    const char *d = captura + 2;
    size_t n = strlen(d);
    char valor[16];
    int fator;

    if (strncmp(captura, "1:", 2) == 0 && apenasDigitos(d, 44, 44))
        snprintf(cb.codigo, sizeof(cb.codigo), "%s", d);
    else if (strncmp(captura, "0:", 2) == 0 && n == 47 && ValidaCampoCodigoEmBarras(d, &(short){ 0 }) == 0)
        snprintf(cb.codigo, sizeof(cb.codigo), "%.4s%.1s%.14s%.5s%.10s%.10s", d, d + 32, d + 33, d + 4, d + 10, d + 21);
    else if (strncmp(captura, "0:", 2) == 0 && n == 48 && ValidaCampoCodigoEmBarras(d, &(short){ 0 }) == 0)
        snprintf(cb.codigo, sizeof(cb.codigo), "%.11s%.11s%.11s%.11s", d, d + 12, d + 24, d + 36);
    else
        return 0;
    cb.concessionaria = (cb.codigo[0] == '8');
    snprintf(valor, sizeof(valor), "%.*s", cb.concessionaria ? 11 : 10, cb.codigo + (cb.concessionaria ? 4 : 9));
    cb.centavos = atol(valor);
    snprintf(cb.valor, sizeof(cb.valor), "%ld,%02ld", cb.centavos / 100, cb.centavos % 100);
    fator = cb.concessionaria ? 0 : atoi((char[5]){ cb.codigo[5], cb.codigo[6], cb.codigo[7], cb.codigo[8], 0 });
    if (fator > 0)
    {
        /* The due-date factor counts days from 07/10/1997. */
        struct tm t = { 0 };
        t.tm_year = 97; t.tm_mon = 9; t.tm_mday = 7 + fator; t.tm_hour = 12;
        mktime(&t);
        strftime(cb.vencimento, sizeof(cb.vencimento), "%d%m%Y", &t);
    }
    else
        snprintf(cb.vencimento, sizeof(cb.vencimento), "00000000");
    snprintf(cb.captura, sizeof(cb.captura), "%s", captura);
    return cb.centavos > 0;
}

static intptr_t continuarCorrespondenteBancario(intptr_t *comando, intptr_t *tipoCampo, intptr_t *minimo, intptr_t *maximo,
                                                char *buffer, intptr_t tamanho, intptr_t continua)
{
    static const int campos[] = { 5501, 50, 607, 612, 624, 600, 602, 603, 604, 601, 611, 614, 623, 605, 609, 133, 135, 121, 122 };
    char resposta[64], texto[2048];
    int valido = 1;

    if (continua == -1 || continua == 1)
    {
        cb.ativa = 0;
        return continua == -1 ? -2 : -6;
    }
    snprintf(resposta, sizeof(resposta), "%s", buffer);
    switch (cb.aguardando)
    {
    case CB_CODIGO:
        valido = lerDocumento(resposta);
        break;
    case CB_CONFIRMACAO:
        if (strcmp(resposta, "0") != 0)
        {
            cb.ativa = 0;
            return -2;
        }
        break;
    }
    cb.aguardando = -1;
    if (!valido)
    {
        cb.ativa = 0;
        return -41;
    }

    switch (cb.passo)
    {
    case CB_MENSAGEM:
        responder(comando, tipoCampo, minimo, maximo, buffer, tamanho, 3, -1, 0, 0, "Leia ou digite o codigo de barras");
        break;
    case CB_CODIGO:
        responder(comando, tipoCampo, minimo, maximo, buffer, tamanho, 35, -1, 44, 48, "Pagamento de contas");
        break;
    case CB_CONFIRMACAO:
        snprintf(texto, sizeof(texto), "Confirma o pagamento de R$ %s?", cb.valor);
        responder(comando, tipoCampo, minimo, maximo, buffer, tamanho, 20, -1, 0, 0, texto);
        break;
    case CB_PROCESSANDO:
        ultimoNsu++;
        snprintf(cb.nsu, sizeof(cb.nsu), "%06ld", ultimoNsu % 1000000);
        snprintf(cb.nsuCorrespondente, sizeof(cb.nsuCorrespondente), "%06lu", espalhar(cb.nsu, espalhar(cb.codigo, 2166136261UL)) % 1000000);
        snprintf(cb.autorizacao, sizeof(cb.autorizacao), "%06lu", espalhar(cb.nsu, espalhar(servidor, espalhar(cb.codigo, 2166136261UL))) % 1000000);
        cb.campo = 0;
        cb.passo = CB_CAMPOS;
        responder(comando, tipoCampo, minimo, maximo, buffer, tamanho, 3, -1, 0, 0, "Aguarde, consultando o SiTef...");
        return 10000;
    case CB_CAMPOS:
        if (cb.campo < (int)(sizeof(campos) / sizeof(campos[0])))
        {
            int campo = campos[cb.campo++];
            switch (campo)
            {
            case 607: snprintf(texto, sizeof(texto), "1"); break;
            case 612: snprintf(texto, sizeof(texto), "%d", cb.concessionaria); break;
            case 624: snprintf(texto, sizeof(texto), "%s", cb.captura); break;
            case 600: snprintf(texto, sizeof(texto), "%s", cb.vencimento); break;
            case 602: case 601: case 609: snprintf(texto, sizeof(texto), "%ld", cb.centavos); break;
            case 603: case 604: snprintf(texto, sizeof(texto), "0"); break;
            case 611: snprintf(texto, sizeof(texto), "%s", cb.nsuCorrespondente); break;
            case 614: case 133: snprintf(texto, sizeof(texto), "%s", cb.nsu); break;
            case 623: case 135: snprintf(texto, sizeof(texto), "%s", cb.autorizacao); break;
            case 605: snprintf(texto, sizeof(texto), "%.8s", cb.data); break;
            case 121: case 122:
                snprintf(texto, sizeof(texto),
                         "SITEF - CORRESPONDENTE BANCARIO\n%s\nLOJA %s TERMINAL %s\nPAGAMENTO DE %s\n%s\n"
                         "VENCIMENTO %s\nVALOR PAGO R$ %s\nDATA %s HORA %s\nNSU SITEF %s NSU CORRESP %s\nAUTENTICACAO %s\n",
                         campo == 121 ? "VIA ESTABELECIMENTO" : "VIA CLIENTE", loja, terminal,
                         cb.concessionaria ? "CONTA DE CONSUMO" : "BOLETO", cb.codigo, cb.vencimento, cb.valor,
                         cb.data, cb.hora, cb.nsu, cb.nsuCorrespondente, cb.autorizacao);
                break;
            default: texto[0] = '\0'; break;
            }
            responder(comando, tipoCampo, minimo, maximo, buffer, tamanho, 0, campo, 0, 0, texto);
            return 10000;
        }
        responder(comando, tipoCampo, minimo, maximo, buffer, tamanho, 1, -1, 0, 0, "Pagamento realizado");
        cb.passo = CB_FIM;
        return 10000;
    default:
        if (quantidadePendentes < MAX_PENDENTES)
        {
            /* Pending as a sale is, though not a card sale that the cancellation could take. */
            memset(&pendentes[quantidadePendentes], 0, sizeof(pendentes[0]));
            pendentes[quantidadePendentes].administrativa = 1;
            snprintf(pendentes[quantidadePendentes].cupom, sizeof(pendentes[0].cupom), "%s", cb.cupom);
            snprintf(pendentes[quantidadePendentes].data, sizeof(pendentes[0].data), "%s", cb.data);
            snprintf(pendentes[quantidadePendentes].hora, sizeof(pendentes[0].hora), "%s", cb.hora);
            quantidadePendentes++;
        }
        cb.ativa = 0;
        responder(comando, tipoCampo, minimo, maximo, buffer, tamanho, 0, 0, 0, 0, "");
        return 0;
    }
    cb.aguardando = cb.passo++;
    return 10000;
}

intptr_t IniciaFuncaoSiTefInterativo(intptr_t funcao, const char *valor, const char *cupom,
                                     const char *data, const char *hora, const char *operador,
                                     const char *parametrosAdicionais)
{
    char digitos[32];
    size_t i, n = 0;

    if (!configurado)
        return -1;
    cb.ativa = 0;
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
    int quantidadeCampos = (int)(sizeof(campos) / sizeof(campos[0])), i, extra[3];
    char resposta[64], texto[2048];
    const char *recusa, *campoExtra;
    int valido = 1;

    if (cb.ativa)
        return continuarCorrespondenteBancario(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, continua);
    if (!f.ativa)
        return -1;
    if (continua == -1 || continua == 1)
    {
        f.ativa = 0;
        return continua == -1 ? -2 : -6;
    }

    /* The buffer answers the command handed out by the previous call. */
    snprintf(resposta, sizeof(resposta), "%s", buffer);
    if (f.aguardando == ADM_MENU && correspondenteBancario(resposta, f.cupom, f.data, f.hora))
    {
        f.ativa = 0;
        return continuarCorrespondenteBancario(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, continua);
    }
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
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 21, -1, 1, 1, "1:Cancelamento de transacao;2:Reimpressao do ultimo comprovante;3:Pagamento de contas;");
        break;
    case ADM_NSU:
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 30, -1, 1, 6, "NSU SiTef da transacao a cancelar");
        break;
    case CONFIRMACAO:
        snprintf(texto, sizeof(texto), f.nsuCancelado[0] ? "Confirma o cancelamento de R$ %s?" : "Confirma o valor de R$ %s?", f.valor);
        responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 20, -1, 0, 0, texto);
        break;
    case CAMPO_EXTRA:
        campoExtra = getenv("CLISITEF_STANDIN_CAMPO");
        if (campoExtra != NULL && sscanf(campoExtra, "%d:%d:%d:%255[^\n]", &extra[0], &extra[1], &extra[2], texto) == 4)
        {
            responder(comando, tipoCampo, tamMinimo, tamMaximo, buffer, tamBuffer, 30, extra[0], extra[1], extra[2], texto);
            break;
        }
        f.passo = PROCESSANDO;
        /* fall through */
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
        if (f.nsuCancelado[0])
            memcpy(f.autorizacao, f.nsuCancelado, sizeof(f.autorizacao));
        else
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
