/*
 * Stand-in for the D-TEF payment driver library DPOSDRV.DLL, which part 023
 * (TEFDedicado/DTEF.partial.cs) loads at run time with LoadLibrary/GetProcAddress (served by
 * stubs/native/kernel32) and talks to through the exports below and the screen callbacks it
 * registers (RegPDV*).
 *
 * InicializaDPOS reads dpos.ini as DTEF finds it (under Mono the Windows folder is empty, so
 * dpos.ini in the current directory): [DIRETORIOS] CUPONS, the receipt folder, and
 * [Equipamento] Numero PDV, the terminal. A card transaction asks the cashier through the
 * callbacks (card number, expiry, security code and payment plan for credit, confirmation of
 * the amount), gets the next control number, builds the authorisation and host NSU from the
 * card, amount and control number, writes the receipt to <CUPONS>/<controle:000000>.<PDV:000>
 * and ULTIMO.PRN, keeps the normal and extended last-transaction logs (256 characters, fields
 * at the offsets DTEF reads) and holds the transaction pending until Confirma* or DesfazCartao.
 * Administrative functions offer reprint, cancellation and the sales summary of this session.
 *
 * Returns: 0 approved, 1 cancelled by the operator, 3 invalid data, 4 function not available,
 * 5 refused by the network, 9 driver not initialised (no dpos.ini or no receipt folder).
 * Refusal: with the environment variable DPOS_STANDIN_RECUSA set, the network refuses every
 * transaction (DisplayErro, return 5).
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define TAM_LOG 256
#define MAX_TRANSACOES 256

typedef void (*CbTexto)(const char *);
typedef void (*CbVazio)(void);
typedef int (*CbInteiro)(void);
typedef int (*CbPergunta)(const char *);
typedef int (*CbEntrada)(const char *, char *);
typedef int (*CbCodigo)(const char *, char *, int);
typedef int (*CbOpcao)(const char *, const char *, int *);
typedef int (*CbValor)(const char *, char *, const char *, const char *);
typedef int (*CbValorEspecial)(const char *, char *, const char *);
typedef int (*CbNumero)(const char *, char *, const char *, const char *, int, int, int);
typedef void (*CbCancelada)(unsigned char);
typedef int (*CbString)(const char *, char *, const char *);
typedef int (*CbAVS)(char *, char *, char *, char *, char *, char *, char *);
typedef int (*CbImagem)(int);
typedef int (*CbPlanos)(const char *, char *);
typedef int (*CbHistorico)(const char *, int, const char *, int);

static CbTexto cbDisplayTerminal, cbDisplayErro, cbMensagem, cbMensagemAlerta;
static CbVazio cbBeep, cbProcessaMensagens;
static CbInteiro cbOperacaoCancelada;
static CbPergunta cbSolicitaConfirmacao, cbMensagemAdicional, cbPreviewComprovante;
static CbEntrada cbEntraCartao, cbEntraDataValidade, cbEntraData, cbEntraCodigoBarras, cbEntraCodigoBarrasLido;
static CbCodigo cbEntraCodigoSeguranca;
static CbOpcao cbSelecionaOpcao;
static CbValor cbEntraValor;
static CbValorEspecial cbEntraValorEspecial;
static CbNumero cbEntraNumero;
static CbCancelada cbSetaOperacaoCancelada;
static CbString cbEntraString;
static CbAVS cbConsultaAVS;
static CbImagem cbImagemAdicional;
static CbPlanos cbSelecionaPlanosEx;
static CbHistorico cbDadosHistorico;

enum Estado { PENDENTE, CONFIRMADA, DESFEITA, CANCELADA };

static int iniciado = 0, numeroPDV = 0, ultimoControle = 0, quantidade = 0;
static char pastaCupons[512], automacao[64], rede[16] = "990000";
static char logNormal[TAM_LOG], logEstendido[TAM_LOG];
static struct { int controle, estado; char tipo[4]; long centavos; } transacoes[MAX_TRANSACOES];

#define REG(nome, tipo, var) void nome(tipo cb) { var = cb; }
REG(RegPDVDisplayTerminal, CbTexto, cbDisplayTerminal)
REG(RegPDVDisplayErro, CbTexto, cbDisplayErro)
REG(RegPDVMensagem, CbTexto, cbMensagem)
REG(RegPDVBeep, CbVazio, cbBeep)
REG(RegPDVSolicitaConfirmacao, CbPergunta, cbSolicitaConfirmacao)
REG(RegPDVEntraCartao, CbEntrada, cbEntraCartao)
REG(RegPDVEntraDataValidade, CbEntrada, cbEntraDataValidade)
REG(RegPDVEntraData, CbEntrada, cbEntraData)
REG(RegPDVEntraCodigoSeguranca, CbCodigo, cbEntraCodigoSeguranca)
REG(RegPDVSelecionaOpcao, CbOpcao, cbSelecionaOpcao)
REG(RegPDVEntraValor, CbValor, cbEntraValor)
REG(RegPDVEntraValorEspecial, CbValorEspecial, cbEntraValorEspecial)
REG(RegPDVEntraNumero, CbNumero, cbEntraNumero)
REG(RegPDVSetaOperacaoCancelada, CbCancelada, cbSetaOperacaoCancelada)
REG(RegPDVOperacaoCancelada, CbInteiro, cbOperacaoCancelada)
REG(RegPDVProcessaMensagens, CbVazio, cbProcessaMensagens)
REG(RegPDVEntraString, CbString, cbEntraString)
REG(RegPDVConsultaAVS, CbAVS, cbConsultaAVS)
REG(RegPDVMensagemAdicional, CbPergunta, cbMensagemAdicional)
REG(RegPDVImagemAdicional, CbImagem, cbImagemAdicional)
REG(RegPDVEntraCodigoBarras, CbEntrada, cbEntraCodigoBarras)
REG(RegPDVEntraCodigoBarrasLido, CbEntrada, cbEntraCodigoBarrasLido)
REG(RegPDVMensagemAlerta, CbTexto, cbMensagemAlerta)
REG(RegPDVPreviewComprovante, CbPergunta, cbPreviewComprovante)
REG(RegPDVSelecionaPlanosEx, CbPlanos, cbSelecionaPlanosEx)
REG(RegPDVDadosHistorico, CbHistorico, cbDadosHistorico)

static void aparar(char *s)
{
    size_t n = strlen(s);
    while (n > 0 && isspace((unsigned char)s[n - 1]))
        s[--n] = '\0';
    memmove(s, s + strspn(s, " \t"), strlen(s + strspn(s, " \t")) + 1);
}

/* Value of chave in [secao] of dpos.ini, or "" when missing. */
static void lerIni(const char *secao, const char *chave, char *valor, size_t tamanho)
{
    char linha[1024], secaoAtual[128] = "";
    FILE *ini = fopen("dpos.ini", "r");
    valor[0] = '\0';
    if (ini == NULL)
        return;
    while (fgets(linha, sizeof(linha), ini))
    {
        char *igual;
        aparar(linha);
        if (linha[0] == '[')
        {
            snprintf(secaoAtual, sizeof(secaoAtual), "%s", linha + 1);
            secaoAtual[strcspn(secaoAtual, "]")] = '\0';
        }
        else if ((igual = strchr(linha, '=')) != NULL && strcasecmp(secaoAtual, secao) == 0)
        {
            *igual = '\0';
            aparar(linha);
            if (strcasecmp(linha, chave) == 0)
            {
                snprintf(valor, tamanho, "%s", igual + 1);
                aparar(valor);
            }
        }
    }
    fclose(ini);
}

static unsigned long espalhar(const char *texto, unsigned long h)
{
    while (*texto)
        h = (h ^ (unsigned char)*texto++) * 16777619UL;
    return h;
}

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

/* Writes texto at offset inicio of a fixed-width log, cut or space-padded to tamanho. */
static void campo(char *log, int inicio, int tamanho, const char *texto)
{
    size_t n = strlen(texto);
    memset(log + inicio, ' ', (size_t)tamanho);
    memcpy(log + inicio, texto, n < (size_t)tamanho ? n : (size_t)tamanho);
}

static void gravarComprovante(int controle, const char *texto)
{
    char caminho[700];
    FILE *arquivo;
    snprintf(caminho, sizeof(caminho), "%s/%06d.%03d", pastaCupons, controle, numeroPDV);
    if ((arquivo = fopen(caminho, "w")) != NULL)
    {
        fputs(texto, arquivo);
        fclose(arquivo);
    }
    snprintf(caminho, sizeof(caminho), "%s/ULTIMO.PRN", pastaCupons);
    if ((arquivo = fopen(caminho, "w")) != NULL)
    {
        fputs(texto, arquivo);
        fclose(arquivo);
    }
}

static int novaTransacao(const char *tipo, long centavos)
{
    if (quantidade == MAX_TRANSACOES)
        quantidade = 0;
    transacoes[quantidade].controle = ++ultimoControle;
    transacoes[quantidade].estado = PENDENTE;
    transacoes[quantidade].centavos = centavos;
    snprintf(transacoes[quantidade].tipo, sizeof(transacoes[0].tipo), "%s", tipo);
    quantidade++;
    return ultimoControle;
}

static int cancelada(const char *mensagem)
{
    cbDisplayErro(mensagem);
    return 1;
}

/*
 * One card transaction: tipo is the log's network indicator (CDB debit, CCR credit, CCV voucher,
 * FRO fleet). extra goes into the receipt (fleet vehicle data).
 */
static int transacaoCartao(const char *tipo, const char *valor, const char *cupom, char *controle, const char *extra)
{
    char cartao[64] = "", validade[64] = "", codigo[64] = "", parcelas[64] = "1", texto[128];
    char dataHora[16], agora[32], autorizacao[8], nsuHost[16], bandeira[8], comprovante[2048];
    const char *instituicao;
    long centavos = atol(valor);
    int opcao = 1, numero, credito = strcmp(tipo, "CCR") == 0;
    time_t t = time(NULL);

    if (!iniciado)
        return 9;
    cbDisplayTerminal("PASSE OU DIGITE O CARTAO");
    if (cbEntraCartao("NUMERO DO CARTAO", cartao) != 0)
        return cancelada("OPERACAO CANCELADA");
    if (!apenasDigitos(cartao, 13, 19))
    {
        cbDisplayErro("CARTAO INVALIDO");
        return 3;
    }
    if (cbEntraDataValidade("VENCIMENTO (MMAA)", validade) != 0)
        return cancelada("OPERACAO CANCELADA");
    if (!apenasDigitos(validade, 4, 4) || atoi(validade) / 100 < 1 || atoi(validade) / 100 > 12)
    {
        cbDisplayErro("DATA DE VENCIMENTO INVALIDA");
        return 3;
    }
    if (credito)
    {
        if (cbEntraCodigoSeguranca("CODIGO DE SEGURANCA", codigo, 4) != 0)
            return cancelada("OPERACAO CANCELADA");
        if (cbSelecionaOpcao("FORMA DE PAGAMENTO", "1,\"1-A VISTA\"#2,\"2-PARCELADO LOJA\"#3,\"3-PARCELADO ADM\"", &opcao) != 0)
            return cancelada("OPERACAO CANCELADA");
        if (opcao > 1)
        {
            memset(parcelas, 0, sizeof(parcelas));
            if (cbEntraNumero("NUMERO DE PARCELAS", parcelas, "2", "12", 1, 2, 0) != 0)
                return cancelada("OPERACAO CANCELADA");
        }
    }
    numero = atoi(parcelas);
    if (numero < 1 || numero > 12)
    {
        cbDisplayErro("NUMERO DE PARCELAS INVALIDO");
        return 3;
    }
    snprintf(texto, sizeof(texto), "CONFIRMA VALOR R$ %ld,%02ld ?", centavos / 100, centavos % 100);
    if (cbSolicitaConfirmacao(texto) != 0)
        return cancelada("OPERACAO CANCELADA");
    cbMensagem("AGUARDE, TRANSACAO EM ANDAMENTO");
    cbProcessaMensagens();
    if (cbOperacaoCancelada() != 0)
        return cancelada("OPERACAO CANCELADA");
    if (getenv("DPOS_STANDIN_RECUSA") != NULL)
    {
        cbDisplayErro("TRANSACAO NEGADA PELA REDE");
        return 5;
    }

    numero = novaTransacao(tipo, centavos);
    snprintf(autorizacao, sizeof(autorizacao), "%06lu", espalhar(valor, espalhar(cartao, 2166136261UL + (unsigned long)numero)) % 1000000);
    snprintf(nsuHost, sizeof(nsuHost), "%015lu", espalhar(cartao, 2166136261UL + (unsigned long)numero) % 1000000000UL);
    instituicao = cartao[0] == '4' ? "VISA" : cartao[0] == '5' ? "MAST" : cartao[0] == '3' ? "AMEX" : "ELO ";
    snprintf(bandeira, sizeof(bandeira), "%04d", cartao[0] == '4' ? 1 : cartao[0] == '5' ? 2 : cartao[0] == '3' ? 3 : 4);
    strftime(dataHora, sizeof(dataHora), "%d%m%Y%H%M%S", localtime(&t));
    strftime(agora, sizeof(agora), "%d/%m/%Y %H:%M:%S", localtime(&t));

    memset(logNormal, ' ', TAM_LOG);
    memset(logEstendido, ' ', TAM_LOG);
    campo(logNormal, 0, 10, "DPOS");
    campo(logNormal, 10, 3, tipo);
    campo(logNormal, 13, 14, dataHora);
    snprintf(texto, sizeof(texto), "%012ld", centavos);
    campo(logNormal, 46, 12, texto);
    campo(logNormal, 59, 2, "00");
    campo(logNormal, 61, 6, cartao);
    campo(logNormal, 73, 4, cartao + strlen(cartao) - 4);
    campo(logNormal, 98, 4, validade);
    campo(logNormal, 102, 2, opcao == 2 ? "FL" : opcao == 3 ? "FA" : "AV");
    snprintf(texto, sizeof(texto), "%02d", atoi(parcelas));
    campo(logNormal, 104, 2, texto);
    campo(logNormal, 128, 12, "000000000000");
    campo(logNormal, 166, 6, autorizacao);
    campo(logNormal, 192, 12, "000000000000");
    campo(logNormal, 214, 12, "000000000000");
    campo(logNormal, 226, 12, "000000000000");
    campo(logNormal, 247, 4, instituicao);
    campo(logNormal, 251, 4, rede + 2);
    campo(logEstendido, 50, 12, "000000000000");
    campo(logEstendido, 62, 12, "000000000000");
    campo(logEstendido, 74, 4, bandeira);
    campo(logEstendido, 78, 4, bandeira);
    campo(logEstendido, 82, 4, bandeira);
    campo(logEstendido, 86, 15, nsuHost);
    campo(logEstendido, 101, 2, "00");
    snprintf(texto, sizeof(texto), "%08d", atoi(rede + 2));
    campo(logEstendido, 103, 8, texto);
    snprintf(texto, sizeof(texto), "%08d", atoi(bandeira));
    campo(logEstendido, 111, 8, texto);
    campo(logEstendido, 119, 14, "00000000000000");

    snprintf(comprovante, sizeof(comprovante),
             "%s\r\nD-TEF - VIA ESTABELECIMENTO\r\nPDV %03d CUPOM %s\r\n%s %s %s\r\n"
             "CARTAO ************%s\r\nVALOR R$ %ld,%02ld PARCELAS %02d\r\n%s%sAUTORIZACAO %s\r\n"
             "(NSU D-TEF %06d)\r\n\r\nD-TEF - VIA CLIENTE\r\n%s %s\r\nCARTAO ************%s\r\n"
             "VALOR R$ %ld,%02ld PARCELAS %02d\r\nAUTORIZACAO %s NSU D-TEF %06d\r\n",
             automacao, numeroPDV, cupom, tipo, instituicao, agora, cartao + strlen(cartao) - 4,
             centavos / 100, centavos % 100, atoi(parcelas), extra, extra[0] ? "\r\n" : "",
             autorizacao, numero, instituicao, agora, cartao + strlen(cartao) - 4,
             centavos / 100, centavos % 100, atoi(parcelas), autorizacao, numero);
    gravarComprovante(numero, comprovante);
    sprintf(controle, "%06d", numero);
    cbDisplayTerminal("TRANSACAO APROVADA");
    return 0;
}

int TransacaoCartaoDebito(const char *valor, const char *cupom, char *controle)
{
    return transacaoCartao("CDB", valor, cupom, controle, "");
}

int TransacaoCartaoCredito(const char *valor, const char *cupom, char *controle)
{
    return transacaoCartao("CCR", valor, cupom, controle, "");
}

int TransacaoCartaoVoucher(const char *valor, const char *cupom, char *controle)
{
    return transacaoCartao("CCV", valor, cupom, controle, "");
}

int TransacaoCartaoFrota(const char *valor, const char *cupom, char *controle)
{
    return transacaoCartao("FRO", valor, cupom, controle, "");
}

int TransacaoCartaoFrotaCompleta(const char *valor, const char *cupom, char *controle, const char *tipoProduto,
                                 const char *codigoVeiculo, const char *codigoCondutor, const char *kilometragem,
                                 const char *dadosServicos, const char *permiteAlteracao, const char *reservado)
{
    char extra[128];
    snprintf(extra, sizeof(extra), "CONDUTOR %s KM %s", codigoCondutor, kilometragem);
    return transacaoCartao("FRO", valor, cupom, controle, extra);
}

/* Cancels an approved transaction of this session given its control number. */
static int cancelar(int original, char *controle)
{
    char texto[512];
    int i, numero;
    for (i = 0; i < quantidade; i++)
        if (transacoes[i].controle == original && transacoes[i].estado == CONFIRMADA)
            break;
    if (i == quantidade)
    {
        cbDisplayErro("TRANSACAO ORIGINAL NAO ENCONTRADA");
        return 3;
    }
    snprintf(texto, sizeof(texto), "CONFIRMA CANCELAMENTO DA TRANSACAO %06d ?", original);
    if (cbSolicitaConfirmacao(texto) != 0)
        return cancelada("OPERACAO CANCELADA");
    transacoes[i].estado = CANCELADA;
    numero = novaTransacao("CAN", transacoes[i].centavos);
    snprintf(texto, sizeof(texto), "%s\r\nD-TEF - CANCELAMENTO\r\nPDV %03d\r\nTRANSACAO CANCELADA %06d\r\n"
             "VALOR R$ %ld,%02ld\r\n(NSU D-TEF %06d)\r\n", automacao, numeroPDV, original,
             transacoes[i].centavos / 100, transacoes[i].centavos % 100, numero);
    gravarComprovante(numero, texto);
    sprintf(controle, "%06d", numero);
    return 0;
}

int TransacaoCancelamentoPagamento(char *controle)
{
    char original[16] = "";
    if (!iniciado)
        return 9;
    if (cbEntraNumero("NUMERO DE CONTROLE DA TRANSACAO", original, "1", "999999", 1, 6, 0) != 0)
        return cancelada("OPERACAO CANCELADA");
    return cancelar(atoi(original), controle);
}

int TransacaoCancelamentoPagamentoCompleta(const char *valor, const char *cupom, char *controle,
                                           const char *permiteAlteracao, const char *reservado)
{
    if (!iniciado)
        return 9;
    return cancelar(atoi(controle), controle);
}

int TransacaoReimpressaoCupom(void)
{
    char caminho[600], texto[4096];
    size_t lidos;
    FILE *arquivo;
    if (!iniciado)
        return 9;
    snprintf(caminho, sizeof(caminho), "%s/ULTIMO.PRN", pastaCupons);
    if ((arquivo = fopen(caminho, "r")) == NULL)
    {
        cbDisplayErro("NAO HA COMPROVANTE PARA REIMPRIMIR");
        return 3;
    }
    lidos = fread(texto, 1, sizeof(texto) - 1, arquivo);
    texto[lidos] = '\0';
    fclose(arquivo);
    cbPreviewComprovante(texto);
    return 0;
}

int TransacaoResumoVendas(char *controle)
{
    char texto[1024];
    long total = 0;
    int i, aprovadas = 0, numero;
    if (!iniciado)
        return 9;
    for (i = 0; i < quantidade; i++)
        if (transacoes[i].estado == CONFIRMADA && strcmp(transacoes[i].tipo, "CAN") != 0)
        {
            aprovadas++;
            total += transacoes[i].centavos;
        }
    numero = novaTransacao("RES", 0);
    snprintf(texto, sizeof(texto), "%s\r\nD-TEF - RESUMO DE VENDAS\r\nPDV %03d\r\nTRANSACOES %d\r\n"
             "TOTAL R$ %ld,%02ld\r\n(NSU D-TEF %06d)\r\n", automacao, numeroPDV, aprovadas,
             total / 100, total % 100, numero);
    gravarComprovante(numero, texto);
    sprintf(controle, "%06d", numero);
    return 0;
}

static int indisponivel(void)
{
    if (!iniciado)
        return 9;
    cbDisplayErro("FUNCAO NAO DISPONIVEL");
    return 4;
}

int TransacaoConsultaSaldo(const char *cupom, char *controle) { return indisponivel(); }
int TransacaoResgatePremio(const char *cupom, char *controle) { return indisponivel(); }
int TransacaoAtualizacaoParametrosCartao(char *controle) { return indisponivel(); }

int TransacaoFuncoesAdministrativas(const char *valor, const char *cupom, char *controle, const char *reservado)
{
    int opcao = 1;
    if (!iniciado || reservado[0] == 'P')
        return indisponivel();
    if (cbSelecionaOpcao("FUNCOES ADMINISTRATIVAS", "1,\"1-CANCELAMENTO\"#2,\"2-REIMPRESSAO\"#3,\"3-RESUMO DE VENDAS\"", &opcao) != 0)
        return cancelada("OPERACAO CANCELADA");
    if (opcao == 1)
        return TransacaoCancelamentoPagamento(controle);
    if (opcao == 2)
        return TransacaoReimpressaoCupom();
    return TransacaoResumoVendas(controle);
}

void ObtemLogUltimaTransacao(char *log)
{
    memcpy(log, strncmp(log, "LOGESTENDIDO", 12) == 0 ? logEstendido : logNormal, TAM_LOG);
}

/* Confirms or undoes a pending transaction; 1 when there is none with that control number. */
static int resolver(const char *controle, int estado)
{
    int i, numero = atoi(controle);
    for (i = 0; i < quantidade; i++)
        if (transacoes[i].controle == numero && transacoes[i].estado == PENDENTE)
        {
            transacoes[i].estado = estado;
            return 0;
        }
    return 1;
}

int ConfirmaCartaoDebito(const char *controle) { return resolver(controle, CONFIRMADA); }
int ConfirmaCartaoCredito(const char *controle) { return resolver(controle, CONFIRMADA); }
int ConfirmaCartaoVoucher(const char *controle) { return resolver(controle, CONFIRMADA); }
int ConfirmaCartaoFrota(const char *controle) { return resolver(controle, CONFIRMADA); }
int DesfazCartao(const char *controle) { return resolver(controle, DESFEITA); }

int FinalizaTransacao(void)
{
    char texto[64];
    if (!iniciado)
        return 9;
    snprintf(texto, sizeof(texto), "D-TEF PDV %03d LIVRE", numeroPDV);
    cbDisplayTerminal(texto);
    return 0;
}

int DefineRedeTransacao(const char *codigoRede)
{
    snprintf(rede, sizeof(rede), "%s", codigoRede);
    return 0;
}

int IdentificacaoAutomacaoComercial(const char *nome, const char *versao, const char *reservado)
{
    snprintf(automacao, sizeof(automacao), "%.20s %.20s", nome, versao);
    aparar(automacao);
    return 0;
}

void VersaoDPOS(char *versao)
{
    strcpy(versao, "8.23.1.0");
}

int ConfiguraFluxoExternoDTEF5(void)
{
    return 0;
}

int InicializaDPOS(void)
{
    char valor[512];
    FILE *teste;
    lerIni("DIRETORIOS", "CUPONS", pastaCupons, sizeof(pastaCupons));
    lerIni("Equipamento", "Numero PDV", valor, sizeof(valor));
    numeroPDV = atoi(valor);
    snprintf(valor, sizeof(valor), "%s/ULTIMO.TMP", pastaCupons);
    if (pastaCupons[0] == '\0' || (teste = fopen(valor, "w")) == NULL)
        return 9;
    fclose(teste);
    remove(valor);
    iniciado = 1;
    return 0;
}

int FinalizaDPOS(void)
{
    iniciado = 0;
    return 0;
}
