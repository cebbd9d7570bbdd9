/*
 * Stand-in for the Bematech ECF library BemaFi32 (fiscal printer with MFD and a cash drawer
 * connected to it), for the functions that Melnorel.RenlaZa.ECF.Bematech calls.
 *
 * It keeps what an ECF keeps: COO, CCF, CRZ, CRO, GNF (CONF), CRG, CDC, grand total (GT), the
 * day's totals per tax rate, payment form and non-fiscal totalizer, the open document with its
 * items, the movement date, the Z reduction history and the drawer state. Every command leaves
 * ACK/ST1/ST2/ST3 for Bematech_FI_RetornoImpressoraMFD: refused commands set ST2 1 ("comando
 * não executado") and the ST3 error number, or ST1 2 when a fiscal coupon is open.
 *
 * Files, in the folder given by the environment variable BEMAFI32_PASTA (default: the current
 * folder): BemaFi32_Bobina.txt is the paper (every printed document is appended), Retorno.txt
 * the answer of the serial readings, BemaFi32.estado the state (kept between runs).
 *
 * Printer absent: with BEMAFI32_DESLIGADA=1 in the environment every function returns 0 (no
 * communication), as the library does when the printer is off or unplugged.
 *
 * Identity programmed in the device (overridable): BEMAFI32_SERIE, BEMAFI32_CNPJ, BEMAFI32_IE,
 * BEMAFI32_IM.
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define MAX_ITENS 300
#define MAX_RZ 64

enum { DOC_NENHUM, DOC_CF, DOC_CNF, DOC_CCD, DOC_RG };

typedef struct { char nome[20]; long long dia; } Forma;
typedef struct { char nome[20]; } TotalizadorNF;
typedef struct { char nome[18]; int contador; } RelatorioGerencial;
typedef struct {
    int indice;        /* 1..16 tax rate, or 0 for the special ones */
    char especial;     /* 'I', 'N', 'F' (ICMS) or 'i', 'n', 'f' (ISS); 0 for a rate */
    long long valor;   /* net item value, cents */
    int cancelado;
} Item;
/* totals of the fiscal day (cents); [0] ICMS, [1] ISS */
typedef struct {
    long long bases[16], isento[2], naoIncidente[2], substituicao[2];
    long long cancelamentos[2], descontos[2], acrescimos[2], vendaBruta;
    long long tnf[30];
    int tnfContador[30];
} Totais;
typedef struct {
    int crz, coo, cro, ccf;
    long long gt;
    time_t emissao, movimento;
    Totais totais;
} RegistroRZ;

typedef struct {
    int iniciado;
    int coo, ccf, crz, cro, gnf, crg, cdc, usuario;
    long long gt;
    int aliquotas[16];          /* percent x 100, 0 = free slot */
    int iss[16];
    Forma formas[20];
    TotalizadorNF tnf[30];
    RelatorioGerencial rg[30];
    Totais t;
    time_t movimento;           /* movement date of the open day, 0 = none */
    int cooInicialDia;
    RegistroRZ rz[MAX_RZ];
    int nrz;
    /* open document */
    int doc, fase, cooDoc, cancelavel;
    Item itens[MAX_ITENS];
    int nitens;
    long long ajuste, pago;     /* subtotal surcharge(+)/discount(-), amount paid */
    long long pagoForma[20];
    int tnfDoc;                 /* non-fiscal totalizer of the open receipt */
    int formaCCD;
    /* last coupon, for cancelling it after it is closed */
    Item ultimoItens[MAX_ITENS];
    int ultimoNitens;
    long long ultimoAjuste, ultimoPagoForma[20];
    /* device */
    int gaveta;                 /* 1 = fechada, 0 = aberta */
    int horarioVerao;
    time_t ultimoDocumento, gravacaoUsuario;
    char mensagemAplicativo[100];
    int ack, st1, st2, st3;
} Estado;

static Estado e;
static char pastaCarregada[1024] = "";

/* ---------------------------------------------------------------- utilities */

static const char *pasta(void)
{
    const char *p = getenv("BEMAFI32_PASTA");
    return (p && *p) ? p : ".";
}

static void caminho(char *destino, size_t tamanho, const char *arquivo)
{
    snprintf(destino, tamanho, "%s/%s", pasta(), arquivo);
}

static int desligada(void)
{
    const char *d = getenv("BEMAFI32_DESLIGADA");
    return d && *d && strcmp(d, "0") != 0;
}

static void salvar(void)
{
    char arq[1100];
    caminho(arq, sizeof arq, "BemaFi32.estado");
    FILE *f = fopen(arq, "wb");
    if (f) { fwrite(&e, sizeof e, 1, f); fclose(f); }
}

static void iniciarEstado(void)
{
    memset(&e, 0, sizeof e);
    e.iniciado = 1;
    e.cro = 1;
    e.usuario = 1;
    e.gaveta = 1;
    e.gravacaoUsuario = time(NULL);
    int aliq[] = { 1800, 1200, 700, 500 };
    for (int i = 0; i < 4; i++) e.aliquotas[i] = aliq[i];
    e.iss[3] = 1;
    strcpy(e.formas[0].nome, "Dinheiro");
    strcpy(e.tnf[0].nome, "Sangria");
    strcpy(e.tnf[1].nome, "Suprimento");
    strcpy(e.rg[0].nome, "Relatorio Geral");
}

/* Loads the state of the current folder (each folder is one printer). */
static void carregar(void)
{
    if (strcmp(pastaCarregada, pasta()) == 0 && e.iniciado) return;
    snprintf(pastaCarregada, sizeof pastaCarregada, "%s", pasta());
    mkdir(pasta(), 0777);
    char arq[1100];
    caminho(arq, sizeof arq, "BemaFi32.estado");
    FILE *f = fopen(arq, "rb");
    if (f && fread(&e, sizeof e, 1, f) == 1 && e.iniciado) { fclose(f); return; }
    if (f) fclose(f);
    iniciarEstado();
    salvar();
}

/* Start of every exported function: 0 when the printer does not answer. */
#define INICIO() do { if (desligada()) return 0; carregar(); e.ack = 6; e.st1 = e.st2 = e.st3 = 0; } while (0)

static int recusar(int st3)
{
    e.st2 |= 1;
    e.st3 = st3;
    return 1;
}

static int ok(void)
{
    salvar();
    return 1;
}

/* Copies the answer into a buffer sized by the caller, padding with spaces. */
static void responder(char *buffer, const char *valor)
{
    if (!buffer) return;
    size_t n = strlen(buffer), v = strlen(valor);
    for (size_t i = 0; i < n; i++) buffer[i] = i < v ? valor[i] : ' ';
}

static void responderf(char *buffer, const char *formato, ...)
{
    char tmp[8192];
    va_list ap;
    va_start(ap, formato);
    vsnprintf(tmp, sizeof tmp, formato, ap);
    va_end(ap);
    responder(buffer, tmp);
}

/* "1.234,56", "12,5" or "12.50" -> value */
static double numero(const char *s)
{
    char t[64];
    size_t j = 0;
    int virgula = s && strchr(s, ',') != NULL;
    for (size_t i = 0; s && s[i] && j < sizeof t - 1; i++) {
        if (s[i] == '.' && virgula) continue;
        t[j++] = s[i] == ',' ? '.' : s[i];
    }
    t[j] = 0;
    /* parsed by hand: strtod follows the process locale, where the decimal mark may be a comma */
    double v = 0, escala = 1;
    int fracao = 0, negativo = 0;
    for (const char *c = t; *c; c++) {
        if (*c == '-') negativo = 1;
        else if (*c == '.') fracao = 1;
        else if (isdigit((unsigned char)*c)) {
            if (fracao) { escala /= 10; v += (*c - '0') * escala; }
            else v = v * 10 + (*c - '0');
        }
    }
    return negativo ? -v : v;
}

static long long arredondar(double v) { return (long long)(v >= 0 ? v + 0.5 : v - 0.5); }

static long long centavos(const char *s) { return arredondar(numero(s) * 100.0); }

static int iguais(const char *a, const char *b)
{
    while (*a == ' ') a++;
    while (*b == ' ') b++;
    size_t la = strlen(a), lb = strlen(b);
    while (la && a[la - 1] == ' ') la--;
    while (lb && b[lb - 1] == ' ') lb--;
    if (la != lb) return 0;
    for (size_t i = 0; i < la; i++)
        if (tolower((unsigned char)a[i]) != tolower((unsigned char)b[i])) return 0;
    return 1;
}

static int mesmoDia(time_t a, time_t b)
{
    struct tm x, y;
    localtime_r(&a, &x);
    localtime_r(&b, &y);
    return x.tm_year == y.tm_year && x.tm_yday == y.tm_yday;
}

static void formatar(char *d, size_t n, const char *fmt, time_t t)
{
    struct tm r;
    localtime_r(&t, &r);
    strftime(d, n, fmt, &r);
}

static const char *identidade(const char *variavel, const char *padrao)
{
    const char *v = getenv(variavel);
    return (v && *v) ? v : padrao;
}

static const char *serie(void) { return identidade("BEMAFI32_SERIE", "BE091010100011200001"); }

static char *moeda(long long c, char *buf)
{
    long long a = c < 0 ? -c : c;
    sprintf(buf, "%s%lld,%02lld", c < 0 ? "-" : "", a / 100, a % 100);
    return buf;
}

/* ---------------------------------------------------------------- paper */

#define SEPARADOR "------------------------------------------------\n"

static FILE *bobina(void)
{
    char arq[1100];
    caminho(arq, sizeof arq, "BemaFi32_Bobina.txt");
    return fopen(arq, "a");
}

/* Opens a document on the paper: header with the COO, as the ECF prints it. */
static void imprimirCabecalho(const char *titulo)
{
    FILE *f = bobina();
    if (!f) return;
    char dh[32];
    formatar(dh, sizeof dh, "%d/%m/%Y %H:%M:%S", time(NULL));
    fputs(SEPARADOR, f);
    fprintf(f, "CNPJ:%s IE:%s\n", identidade("BEMAFI32_CNPJ", "00.000.000/0001-91"), identidade("BEMAFI32_IE", "ISENTO"));
    fprintf(f, "%s  COO:%06d\n", dh, e.coo);
    fprintf(f, "%s\n", titulo);
    fclose(f);
    e.ultimoDocumento = time(NULL);
}

static void imprimir(const char *formato, ...)
{
    FILE *f = bobina();
    if (!f) return;
    va_list ap;
    va_start(ap, formato);
    vfprintf(f, formato, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static void imprimirRodape(void)
{
    if (*e.mensagemAplicativo) imprimir("%s", e.mensagemAplicativo);
    imprimir("BEMATECH MP-4000 TH FI   ECF:001   Lj:0001");
    imprimir("FAB:%s", serie());
}

/* ---------------------------------------------------------------- day and documents */

static int rzPendente(void)
{
    return e.movimento != 0 && !mesmoDia(e.movimento, time(NULL)) && e.movimento < time(NULL);
}

static int rzDoDiaEmitida(void)
{
    return e.nrz > 0 && mesmoDia(e.rz[e.nrz - 1].emissao, time(NULL)) && mesmoDia(e.rz[e.nrz - 1].movimento, time(NULL));
}

/* Fiscal day checks before a coupon or receipt: no open document, no pending Z. */
static int podeAbrir(void)
{
    if (e.doc == DOC_CF) { e.st1 |= 2; e.st3 = 7; return 0; }
    if (e.doc != DOC_NENHUM) { recusar(e.doc == DOC_CNF ? 33 : 101); return 0; }
    if (rzPendente()) { recusar(66); return 0; }
    if (rzDoDiaEmitida()) { recusar(63); return 0; }
    return 1;
}

static void novoDocumento(int tipo)
{
    e.coo++;
    if (e.movimento == 0 && (tipo == DOC_CF || tipo == DOC_CNF)) {
        e.movimento = time(NULL);
        e.cooInicialDia = e.coo;
    }
    e.doc = tipo;
    e.fase = 0;
    e.cooDoc = e.coo;
    e.nitens = 0;
    e.ajuste = e.pago = 0;
    memset(e.pagoForma, 0, sizeof e.pagoForma);
    e.cancelavel = 0;
}

static long long subtotal(void)
{
    long long s = 0;
    for (int i = 0; i < e.nitens; i++)
        if (!e.itens[i].cancelado) s += e.itens[i].valor;
    return s + e.ajuste;
}

static int iss(const Item *it)
{
    return it->indice ? e.iss[it->indice - 1] : islower((unsigned char)it->especial) != 0;
}

/* Adds (sinal 1) or removes (sinal -1) the coupon's items from the day's totals. */
static void acumular(const Item *itens, int n, long long ajuste, int sinal)
{
    for (int i = 0; i < n; i++) {
        const Item *it = &itens[i];
        if (it->cancelado) continue;
        long long v = sinal * it->valor;
        if (it->indice) e.t.bases[it->indice - 1] += v;
        else {
            int s = iss(it);
            switch (toupper((unsigned char)it->especial)) {
                case 'I': e.t.isento[s] += v; break;
                case 'N': e.t.naoIncidente[s] += v; break;
                default: e.t.substituicao[s] += v; break;
            }
        }
    }
    if (ajuste < 0) e.t.descontos[0] += sinal * -ajuste;
    else e.t.acrescimos[0] += sinal * ajuste;
}

static int formaPagamento(const char *nome)
{
    int indice = atoi(nome);
    if (indice >= 1 && indice <= 20 && e.formas[indice - 1].nome[0] && strspn(nome, "0123456789 ") == strlen(nome))
        return indice - 1;
    for (int i = 0; i < 20; i++)
        if (e.formas[i].nome[0] && iguais(e.formas[i].nome, nome)) return i;
    return -1;
}

/* ---------------------------------------------------------------- status */

int Bematech_FI_RetornoImpressoraMFD(int *ack, int *st1, int *st2, int *st3)
{
    if (desligada()) return 0;
    carregar();
    *ack = e.ack; *st1 = e.st1; *st2 = e.st2; *st3 = e.st3;
    return 1;
}

int Bematech_FI_VerificaEstadoImpressoraMFD(int *ack, int *st1, int *st2, int *st3)
{
    INICIO();
    *ack = 6;
    *st1 = e.doc == DOC_CF ? 2 : 0;
    *st2 = 0;
    *st3 = rzPendente() ? 66 : 0;
    return 1;
}

int Bematech_FI_FlagsFiscais(int *flag)
{
    INICIO();
    *flag = (e.doc == DOC_CF ? 1 : 0) | (e.doc == DOC_CF && e.fase >= 1 ? 2 : 0) | (e.horarioVerao ? 4 : 0)
          | (rzDoDiaEmitida() ? 8 : 0) | (e.doc == DOC_CF || e.cancelavel ? 32 : 0);
    return 1;
}

int Bematech_FI_StatusEstendidoMFD(int *status)
{
    INICIO();
    *status = (e.doc == DOC_CNF ? 1 : 0) | (e.doc == DOC_CCD ? 2 : 0) | (e.doc == DOC_RG ? 4 : 0);
    return 1;
}

int Bematech_FI_AbrePortaSerial(void) { INICIO(); return 1; }
int Bematech_FI_FechaPortaSerial(void) { INICIO(); return 1; }

/* ---------------------------------------------------------------- fiscal coupon */

int Bematech_FI_AbreCupomMFD(const char *cgc, const char *nome, const char *endereco)
{
    INICIO();
    if (!podeAbrir()) return 1;
    novoDocumento(DOC_CF);
    e.ccf++;
    imprimirCabecalho("CUPOM FISCAL");
    if (cgc && *cgc) imprimir("CPF/CNPJ consumidor: %s", cgc);
    if (nome && *nome) imprimir("Nome: %s", nome);
    if (endereco && *endereco) imprimir("Endereco: %s", endereco);
    imprimir("ITEM CODIGO DESCRICAO QTD UN VL UNIT(R$) ST VL ITEM(R$)");
    return ok();
}

int Bematech_FI_VendeItemDepartamento(const char *codigo, const char *descricao, const char *aliquota, const char *valorUnitario,
                                      const char *quantidade, const char *acrescimo, const char *desconto, const char *departamento,
                                      const char *unidade)
{
    INICIO();
    if (e.doc != DOC_CF) return recusar(8);
    if (e.fase > 0) return recusar(22);
    if (e.nitens >= MAX_ITENS) return recusar(183);

    Item it = { 0 };
    char a[8];
    snprintf(a, sizeof a, "%s", aliquota ? aliquota : "");
    if (strlen(a) == 2 && strchr("INF", toupper((unsigned char)a[1])) && strchr("INFS", toupper((unsigned char)a[0]))) {
        int servico = toupper((unsigned char)a[0]) == 'S';
        it.especial = servico ? tolower((unsigned char)a[1]) : toupper((unsigned char)a[1]);
    } else if (strlen(a) == 2 && isdigit((unsigned char)a[0]) && isdigit((unsigned char)a[1])) {
        it.indice = atoi(a);
        if (it.indice < 1 || it.indice > 16 || e.aliquotas[it.indice - 1] == 0) it.indice = -1;
    } else {
        int valor = atoi(a);
        it.indice = -1;
        for (int i = 0; i < 16 && valor > 0; i++)
            if (e.aliquotas[i] == valor) { it.indice = i + 1; break; }
    }
    if (it.indice < 0) { e.st2 |= 16; return recusar(14); }

    long long bruto = arredondar(numero(quantidade) * numero(valorUnitario) * 100.0);
    long long ac = centavos(acrescimo), de = centavos(desconto);
    if (bruto <= 0) return recusar(85);
    if (de > bruto + ac) return recusar(119);
    it.valor = bruto + ac - de;
    e.itens[e.nitens++] = it;
    e.gt += bruto + ac;
    e.t.vendaBruta += bruto + ac;
    e.t.descontos[iss(&it)] += de;
    e.t.acrescimos[iss(&it)] += ac;

    char vu[32], vi[32];
    imprimir("%03d %s %s %s %s X %s %s %s", e.nitens, codigo ? codigo : "", descricao ? descricao : "", quantidade ? quantidade : "",
             unidade ? unidade : "", valorUnitario ? valorUnitario : "", a, moeda(bruto, vi));
    if (ac) imprimir("    acrescimo item %s", moeda(ac, vu));
    if (de) imprimir("    desconto item -%s", moeda(de, vu));
    return ok();
}

int Bematech_FI_CancelaItemGenerico(const char *numeroItem)
{
    INICIO();
    if (e.doc != DOC_CF) return recusar(8);
    if (e.fase > 0) return recusar(22);
    int n = atoi(numeroItem ? numeroItem : "");
    if (n < 1 || n > e.nitens || e.itens[n - 1].cancelado) return recusar(115);
    e.itens[n - 1].cancelado = 1;
    e.t.cancelamentos[iss(&e.itens[n - 1])] += e.itens[n - 1].valor;
    char v[32];
    imprimir("cancelamento item %03d -%s", n, moeda(e.itens[n - 1].valor, v));
    return ok();
}

static int iniciarFechamento(const char *acrescimoDesconto, const char *tipo, long long valor)
{
    long long s = subtotal();
    if (tipo && *tipo == '%') valor = arredondar((double)s * (double)valor / 10000.0);
    int desconto = acrescimoDesconto && toupper((unsigned char)*acrescimoDesconto) == 'D';
    if (desconto && valor >= s) return recusar(16);
    e.ajuste = desconto ? -valor : valor;
    e.fase = 1;
    char v[32];
    imprimir("SUBTOTAL R$ %s", moeda(s, v));
    if (valor) imprimir("%s R$ %s", desconto ? "DESCONTO" : "ACRESCIMO", moeda(valor, v));
    imprimir("TOTAL R$ %s", moeda(subtotal(), v));
    return ok();
}

int Bematech_FI_IniciaFechamentoCupom(const char *acrescimoDesconto, const char *tipo, const char *valor)
{
    INICIO();
    if (e.doc != DOC_CF) return recusar(8);
    if (e.fase > 0) return recusar(170);
    if (subtotal() <= 0) return recusar(17);
    if (!e.nitens) return recusar(25);
    return iniciarFechamento(acrescimoDesconto, tipo, centavos(valor));
}

int Bematech_FI_EfetuaFormaPagamentoMFD(const char *forma, const char *valor, const char *parcelas, const char *descricao)
{
    INICIO();
    if (e.doc != DOC_CF && e.doc != DOC_CNF) return recusar(8);
    if (e.fase < 1) return recusar(23);
    if (e.fase > 1) return recusar(22);
    int f = formaPagamento(forma ? forma : "");
    if (f < 0) return recusar(20);
    long long v = centavos(valor);
    if (v <= 0) return recusar(90);
    e.pago += v;
    e.pagoForma[f] += v;
    e.formas[f].dia += v;
    char t[32];
    imprimir("%-16s %s", e.formas[f].nome, moeda(v, t));
    if (descricao && *descricao) imprimir("%s", descricao);
    if (e.pago >= subtotal()) e.fase = 2;
    return ok();
}

static void terminarCupom(const char *mensagem)
{
    char t[32];
    long long troco = e.pago - subtotal();
    if (troco > 0) {
        imprimir("TROCO R$ %s", moeda(troco, t));
        e.formas[0].dia -= troco;
        e.pagoForma[0] -= troco;
    }
    if (mensagem && *mensagem) imprimir("%s", mensagem);
    imprimirRodape();
}

int Bematech_FI_TerminaFechamentoCupom(const char *mensagem)
{
    INICIO();
    if (e.doc != DOC_CF) return recusar(8);
    if (e.fase < 1) return recusar(23);
    if (e.fase < 2) return recusar(37);
    terminarCupom(mensagem);
    acumular(e.itens, e.nitens, e.ajuste, 1);
    memcpy(e.ultimoItens, e.itens, sizeof e.itens);
    e.ultimoNitens = e.nitens;
    e.ultimoAjuste = e.ajuste;
    memcpy(e.ultimoPagoForma, e.pagoForma, sizeof e.pagoForma);
    e.doc = DOC_NENHUM;
    e.cancelavel = 1;
    return ok();
}

/* Cancels the open coupon, or the last one when nothing was printed after it. */
int Bematech_FI_CancelaCupom(void)
{
    INICIO();
    char t[32];
    if (e.doc == DOC_CF) {
        long long s = subtotal();
        for (int i = 0; i < e.nitens; i++)
            if (!e.itens[i].cancelado) e.t.cancelamentos[iss(&e.itens[i])] += e.itens[i].valor;
        for (int i = 0; i < 20; i++) e.formas[i].dia -= e.pagoForma[i];
        imprimir("CUPOM FISCAL CANCELADO  R$ %s", moeda(s, t));
        imprimirRodape();
        e.doc = DOC_NENHUM;
        return ok();
    }
    if (!e.cancelavel) return recusar(26);
    long long s = 0;
    for (int i = 0; i < e.ultimoNitens; i++)
        if (!e.ultimoItens[i].cancelado) { s += e.ultimoItens[i].valor; e.t.cancelamentos[iss(&e.ultimoItens[i])] += e.ultimoItens[i].valor; }
    acumular(e.ultimoItens, e.ultimoNitens, e.ultimoAjuste, -1);
    for (int i = 0; i < 20; i++) e.formas[i].dia -= e.ultimoPagoForma[i];
    novoDocumento(DOC_NENHUM);
    imprimirCabecalho("CUPOM FISCAL CANCELADO");
    imprimir("COO do cupom: %06d  VALOR R$ %s", e.coo - 1, moeda(s + e.ultimoAjuste, t));
    imprimirRodape();
    e.doc = DOC_NENHUM;
    e.cancelavel = 0;
    return ok();
}

int Bematech_FI_SubTotal(char *subTotal)
{
    INICIO();
    responderf(subTotal, "%014lld", e.doc == DOC_NENHUM ? 0LL : subtotal());
    return 1;
}

/* ---------------------------------------------------------------- non-fiscal receipt */

int Bematech_FI_AbreRecebimentoNaoFiscalMFD(const char *cgc, const char *nome, const char *endereco)
{
    INICIO();
    if (!podeAbrir()) return 1;
    novoDocumento(DOC_CNF);
    e.gnf++;
    e.tnfDoc = -1;
    imprimirCabecalho("COMPROVANTE NAO-FISCAL");
    if (cgc && *cgc) imprimir("CPF/CNPJ consumidor: %s", cgc);
    return ok();
}

int Bematech_FI_EfetuaRecebimentoNaoFiscalMFD(const char *indice, const char *valor)
{
    INICIO();
    if (e.doc != DOC_CNF) return recusar(30);
    if (e.fase > 0) return recusar(22);
    int i = atoi(indice ? indice : "") - 1;
    if (i < 0 || i >= 30 || !e.tnf[i].nome[0]) return recusar(34);
    long long v = centavos(valor);
    if (v <= 0) return recusar(70);
    Item it = { 0 };
    it.indice = 0;
    it.especial = 'I';
    it.valor = v;
    e.itens[e.nitens++] = it;
    e.tnfDoc = i;
    char t[32];
    imprimir("%02d %-19s %s", i + 1, e.tnf[i].nome, moeda(v, t));
    return ok();
}

int Bematech_FI_IniciaFechamentoRecebimentoNaoFiscalMFD(const char *acrescimoDesconto, const char *tipo, const char *acrescimo, const char *desconto)
{
    INICIO();
    if (e.doc != DOC_CNF) return recusar(30);
    if (e.fase > 0) return recusar(170);
    if (!e.nitens) return recusar(35);
    int d = acrescimoDesconto && toupper((unsigned char)*acrescimoDesconto) == 'D';
    return iniciarFechamento(acrescimoDesconto, tipo, centavos(d ? desconto : acrescimo));
}

int Bematech_FI_SubTotalizaRecebimentoMFD(void)
{
    INICIO();
    if (e.doc != DOC_CNF) return recusar(30);
    if (!e.nitens) return recusar(35);
    if (e.fase > 0) return recusar(170);
    e.fase = 1;
    char t[32];
    imprimir("SUBTOTAL R$ %s", moeda(subtotal(), t));
    return ok();
}

int Bematech_FI_TotalizaRecebimentoMFD(void)
{
    INICIO();
    if (e.doc != DOC_CNF) return recusar(30);
    if (e.fase < 1) return recusar(171);
    char t[32];
    imprimir("TOTAL R$ %s", moeda(subtotal(), t));
    return ok();
}

int Bematech_FI_FechaRecebimentoNaoFiscalMFD(const char *mensagem)
{
    INICIO();
    if (e.doc != DOC_CNF) return recusar(30);
    if (e.fase < 2) return recusar(37);
    terminarCupom(mensagem);
    if (e.tnfDoc >= 0) { e.t.tnf[e.tnfDoc] += subtotal(); e.t.tnfContador[e.tnfDoc]++; }
    e.doc = DOC_NENHUM;
    return ok();
}

int Bematech_FI_CancelaRecebimentoNaoFiscalMFD(const char *cgc, const char *nome, const char *endereco)
{
    INICIO();
    if (e.doc != DOC_CNF) return recusar(30);
    char t[32];
    for (int i = 0; i < 20; i++) e.formas[i].dia -= e.pagoForma[i];
    imprimir("COMPROVANTE NAO-FISCAL CANCELADO R$ %s", moeda(subtotal(), t));
    imprimirRodape();
    e.doc = DOC_NENHUM;
    return ok();
}

/* Cash drop and supply: one-line non-fiscal receipts on the fixed totalizers. */
static int operacaoCaixa(int tnf, const char *titulo, const char *valor, const char *forma)
{
    if (!podeAbrir()) return 1;
    long long v = centavos(valor);
    if (v <= 0) return recusar(90);
    int f = formaPagamento(forma && *forma ? forma : "Dinheiro");
    if (f < 0) return recusar(20);
    novoDocumento(DOC_CNF);
    e.gnf++;
    imprimirCabecalho(titulo);
    char t[32];
    imprimir("%-16s R$ %s", e.formas[f].nome, moeda(v, t));
    imprimirRodape();
    e.t.tnf[tnf] += v;
    e.t.tnfContador[tnf]++;
    e.formas[f].dia += tnf == 0 ? -v : v;
    e.doc = DOC_NENHUM;
    return ok();
}

int Bematech_FI_Sangria(const char *valor) { INICIO(); return operacaoCaixa(0, "SANGRIA", valor, "Dinheiro"); }
int Bematech_FI_Suprimento(const char *valor, const char *forma) { INICIO(); return operacaoCaixa(1, "SUPRIMENTO", valor, forma); }

/* ---------------------------------------------------------------- credit/debit voucher and reports */

int Bematech_FI_AbreComprovanteNaoFiscalVinculado(const char *forma, const char *valor, const char *numeroCupom)
{
    INICIO();
    if (e.doc != DOC_NENHUM) return recusar(e.doc == DOC_CCD ? 31 : 7);
    int f = formaPagamento(forma ? forma : "");
    if (f < 0) return recusar(20);
    int coo = atoi(numeroCupom ? numeroCupom : "");
    if (coo <= 0 || coo > e.coo || centavos(valor) <= 0) return recusar(28);
    novoDocumento(DOC_CCD);
    e.cdc++;
    e.gnf++;
    e.formaCCD = f;
    imprimirCabecalho("COMPROVANTE CREDITO OU DEBITO");
    char t[32];
    imprimir("COO do documento vinculado: %06d  %s R$ %s", coo, e.formas[f].nome, moeda(centavos(valor), t));
    return ok();
}

int Bematech_FI_UsaComprovanteNaoFiscalVinculado(const char *texto)
{
    INICIO();
    if (e.doc != DOC_CCD) return recusar(101);
    imprimir("%s", texto ? texto : "");
    return ok();
}

int Bematech_FI_FechaComprovanteNaoFiscalVinculado(void)
{
    INICIO();
    if (e.doc != DOC_CCD) return recusar(101);
    imprimirRodape();
    e.doc = DOC_NENHUM;
    return ok();
}

static int estornar(const char *titulo)
{
    if (e.doc != DOC_NENHUM) return recusar(e.doc == DOC_CF ? 7 : 101);
    if (e.cdc == 0) return recusar(152);
    novoDocumento(DOC_CCD);
    e.gnf++;
    imprimirCabecalho(titulo);
    return ok();
}

int Bematech_FI_EstornoNaoFiscalVinculadoMFD(const char *cpf, const char *nome, const char *endereco)
{
    INICIO();
    return estornar("ESTORNO DE COMPROVANTE CREDITO OU DEBITO");
}

int Bematech_FI_EstornoNaoFiscalVinculadoPosteriorMFD(const char *forma, const char *valor, const char *cooCupom, const char *cooCDC,
                                                      const char *cpf, const char *nome, const char *endereco)
{
    INICIO();
    if (atoi(cooCDC ? cooCDC : "") <= 0 || atoi(cooCDC) > e.coo) return recusar(152);
    return estornar("ESTORNO DE COMPROVANTE CREDITO OU DEBITO");
}

int Bematech_FI_AbreRelatorioGerencialMFD(const char *indice)
{
    INICIO();
    if (e.doc != DOC_NENHUM) return recusar(e.doc == DOC_CF ? 7 : 33);
    int i = atoi(indice ? indice : "") - 1;
    if (i < 0 || i >= 30 || !e.rg[i].nome[0]) return recusar(41);
    novoDocumento(DOC_RG);
    e.crg++;
    e.rg[i].contador++;
    imprimirCabecalho("RELATORIO GERENCIAL");
    imprimir("%s", e.rg[i].nome);
    return ok();
}

int Bematech_FI_UsaRelatorioGerencialMFD(const char *texto)
{
    INICIO();
    if (e.doc != DOC_RG) return recusar(101);
    imprimir("%s", texto ? texto : "");
    return ok();
}

int Bematech_FI_FechaRelatorioGerencial(void)
{
    INICIO();
    if (e.doc != DOC_RG) return recusar(101);
    imprimirRodape();
    e.doc = DOC_NENHUM;
    return ok();
}

/* ---------------------------------------------------------------- readings and Z reduction */

static void escreverTotais(FILE *f)
{
    char t[32];
    fprintf(f, "GT R$ %s\n", moeda(e.gt, t));
    fprintf(f, "VENDA BRUTA DIARIA R$ %s\n", moeda(e.t.vendaBruta, t));
    for (int i = 0; i < 16; i++)
        if (e.aliquotas[i]) fprintf(f, "%02d %s%02d,%02d%% R$ %s\n", i + 1, e.iss[i] ? "S" : "T", e.aliquotas[i] / 100, e.aliquotas[i] % 100, moeda(e.t.bases[i], t));
    fprintf(f, "ISENTO R$ %s\n", moeda(e.t.isento[0], t));
    fprintf(f, "NAO INCIDENCIA R$ %s\n", moeda(e.t.naoIncidente[0], t));
    fprintf(f, "SUBSTITUICAO TRIBUTARIA R$ %s\n", moeda(e.t.substituicao[0], t));
    fprintf(f, "CANCELAMENTOS R$ %s\n", moeda(e.t.cancelamentos[0] + e.t.cancelamentos[1], t));
    fprintf(f, "DESCONTOS R$ %s\n", moeda(e.t.descontos[0] + e.t.descontos[1], t));
    fprintf(f, "ACRESCIMOS R$ %s\n", moeda(e.t.acrescimos[0] + e.t.acrescimos[1], t));
    for (int i = 0; i < 20; i++)
        if (e.formas[i].nome[0]) fprintf(f, "%-16s R$ %s\n", e.formas[i].nome, moeda(e.formas[i].dia, t));
    for (int i = 0; i < 30; i++)
        if (e.tnf[i].nome[0]) fprintf(f, "%-19s %04d R$ %s\n", e.tnf[i].nome, e.t.tnfContador[i], moeda(e.t.tnf[i], t));
    fprintf(f, "COO:%06d CCF:%06d CRZ:%04d CRO:%04d GNF:%06d CRG:%06d CDC:%04d\n", e.coo, e.ccf, e.crz, e.cro, e.gnf, e.crg, e.cdc);
}

static int leituraX(FILE *f)
{
    if (!f) return -8;
    fprintf(f, "LEITURA X\n");
    escreverTotais(f);
    return 1;
}

int Bematech_FI_LeituraX(void)
{
    INICIO();
    if (e.doc != DOC_NENHUM) { if (e.doc == DOC_CF) { e.st1 |= 2; e.st3 = 7; return 1; } return recusar(33); }
    novoDocumento(DOC_NENHUM);
    imprimirCabecalho("LEITURA X");
    FILE *f = bobina();
    if (f) { escreverTotais(f); fclose(f); }
    imprimirRodape();
    return ok();
}

int Bematech_FI_LeituraXSerial(void)
{
    INICIO();
    char arq[1100];
    caminho(arq, sizeof arq, "Retorno.txt");
    FILE *f = fopen(arq, "w");
    int r = leituraX(f);
    if (f) fclose(f);
    return r;
}

int Bematech_FI_ReducaoZ(const char *data, const char *hora)
{
    INICIO();
    if (rzDoDiaEmitida() && e.movimento == 0) return recusar(63);
    if (e.doc == DOC_CF) {
        for (int i = 0; i < e.nitens; i++)
            if (!e.itens[i].cancelado) e.t.cancelamentos[iss(&e.itens[i])] += e.itens[i].valor;
        imprimir("CUPOM FISCAL CANCELADO");
    }
    e.doc = DOC_NENHUM;
    novoDocumento(DOC_NENHUM);
    e.crz++;
    imprimirCabecalho("REDUCAO Z");
    FILE *f = bobina();
    if (f) { escreverTotais(f); fclose(f); }
    imprimirRodape();

    if (e.nrz == MAX_RZ) { memmove(e.rz, e.rz + 1, sizeof(RegistroRZ) * (MAX_RZ - 1)); e.nrz--; }
    RegistroRZ *rz = &e.rz[e.nrz++];
    rz->crz = e.crz; rz->coo = e.coo; rz->cro = e.cro; rz->ccf = e.ccf; rz->gt = e.gt;
    rz->emissao = time(NULL);
    rz->movimento = e.movimento ? e.movimento : time(NULL);
    rz->totais = e.t;

    /* the fiscal day's totals are zeroed, the movement closed */
    memset(&e.t, 0, sizeof e.t);
    for (int i = 0; i < 20; i++) e.formas[i].dia = 0;
    e.movimento = 0;
    e.cancelavel = 0;
    return ok();
}

/* Fiscal memory reading: one block per Z reduction in the range, by date (ddMMyy) or number. */
static int leituraMemoriaFiscal(FILE *f, const char *inicial, const char *final, int porData)
{
    if (!f) return -8;
    char t[32], d[16];
    fprintf(f, "LEITURA DA MEMORIA FISCAL\n");
    for (int i = 0; i < e.nrz; i++) {
        RegistroRZ *rz = &e.rz[i];
        if (porData) {
            char dm[16];
            formatar(dm, sizeof dm, "%Y%m%d", rz->movimento);
            char ini[16], fim[16];
            snprintf(ini, sizeof ini, "20%.2s%.2s%.2s", inicial + 6, inicial + 3, inicial);
            snprintf(fim, sizeof fim, "20%.2s%.2s%.2s", final + 6, final + 3, final);
            if (strlen(inicial) < 8 || strlen(final) < 8 || strcmp(dm, ini) < 0 || strcmp(dm, fim) > 0) continue;
        } else if (rz->crz < atoi(inicial) || rz->crz > atoi(final)) continue;
        formatar(d, sizeof d, "%d/%m/%Y", rz->movimento);
        fprintf(f, "%s CRZ:%04d COO:%06d CRO:%04d\nR$  %s\n", d, rz->crz, rz->coo, rz->cro, moeda(rz->totais.vendaBruta, t));
    }
    return 1;
}

static int leituraMemoriaFiscalImpressa(const char *inicial, const char *final, int porData)
{
    if (e.doc != DOC_NENHUM) return recusar(e.doc == DOC_CF ? 7 : 33);
    novoDocumento(DOC_NENHUM);
    imprimirCabecalho("LEITURA DA MEMORIA FISCAL");
    FILE *f = bobina();
    leituraMemoriaFiscal(f, inicial ? inicial : "", final ? final : "", porData);
    if (f) fclose(f);
    imprimirRodape();
    return ok();
}

static int leituraMemoriaFiscalSerial(const char *inicial, const char *final, int porData)
{
    char arq[1100];
    caminho(arq, sizeof arq, "Retorno.txt");
    FILE *f = fopen(arq, "w");
    int r = leituraMemoriaFiscal(f, inicial ? inicial : "", final ? final : "", porData);
    if (f) fclose(f);
    return r;
}

int Bematech_FI_LeituraMemoriaFiscalDataMFD(const char *i, const char *f, const char *flag) { INICIO(); return leituraMemoriaFiscalImpressa(i, f, 1); }
int Bematech_FI_LeituraMemoriaFiscalReducaoMFD(const char *i, const char *f, const char *flag) { INICIO(); return leituraMemoriaFiscalImpressa(i, f, 0); }
int Bematech_FI_LeituraMemoriaFiscalSerialDataMFD(const char *i, const char *f, const char *flag) { INICIO(); return leituraMemoriaFiscalSerial(i, f, 1); }
int Bematech_FI_LeituraMemoriaFiscalSerialReducaoMFD(const char *i, const char *f, const char *flag) { INICIO(); return leituraMemoriaFiscalSerial(i, f, 0); }

/* Last Z reduction as comma-separated fields (layout read by LerDadosUltimaReducaoZ): 1 CRO,
 * 2 CRZ, 3 COO, 5 CCF, 10 non-fiscal counters (4 digits per totalizer), 15 GT, 16 bases per tax
 * rate (14 digits), 17-28 fixed totalizers, 29-31 non-fiscal values (14 digits per totalizer),
 * 35 tax rates (4 digits), 36 movement date, 39-68 ISS flag per rate. Non-fiscal totalizers are
 * numbered as the application numbers them: the others first, cash drop 29 and supply 30. */
int Bematech_FI_DadosUltimaReducaoMFD(char *dados)
{
    INICIO();
    if (e.nrz == 0) { responder(dados, "00,0000,0000,000000"); return 1; }
    RegistroRZ *rz = &e.rz[e.nrz - 1];
    Totais *t = &rz->totais;
    static char campos[40][600];
    for (int i = 0; i < 40; i++) strcpy(campos[i], "0");
    sprintf(campos[1], "%04d", rz->cro);
    sprintf(campos[2], "%04d", rz->crz);
    sprintf(campos[3], "%06d", rz->coo);
    sprintf(campos[5], "%06d", rz->ccf);
    sprintf(campos[15], "%018lld", rz->gt);
    campos[16][0] = campos[35][0] = 0;
    for (int i = 0; i < 16; i++) {
        sprintf(campos[16] + strlen(campos[16]), "%014lld", t->bases[i]);
        sprintf(campos[35] + strlen(campos[35]), "%04d", e.aliquotas[i]);
    }
    long long fixos[][2] = { { 17, t->isento[0] }, { 18, t->naoIncidente[0] }, { 23, t->substituicao[0] }, { 25, t->cancelamentos[0] },
                             { 27, t->descontos[0] }, { 28, t->descontos[1] }, { 33, t->cancelamentos[1] }, { 34, t->isento[1] } };
    for (size_t i = 0; i < sizeof fixos / sizeof fixos[0]; i++) sprintf(campos[fixos[i][0]], "%014lld", fixos[i][1]);
    long long valores[30] = { 0 };
    int contadores[30] = { 0 }, seq = 0;
    for (int i = 0; i < 30; i++) {
        if (!e.tnf[i].nome[0]) continue;
        int slot = iguais(e.tnf[i].nome, "Sangria") ? 28 : iguais(e.tnf[i].nome, "Suprimento") ? 29 : seq++;
        if (slot < 30) { valores[slot] = t->tnf[i]; contadores[slot] = t->tnfContador[i]; }
    }
    campos[10][0] = campos[29][0] = campos[30][0] = campos[31][0] = 0;
    for (int i = 0; i < 30; i++) {
        sprintf(campos[10] + strlen(campos[10]), "%04d", contadores[i]);
        sprintf(campos[29 + i / 10] + strlen(campos[29 + i / 10]), "%014lld", valores[i]);
    }
    formatar(campos[36], 16, "%d%m%y", rz->movimento);
    static char saida[16384];
    saida[0] = 0;
    for (int i = 0; i < 39; i++) { strcat(saida, campos[i]); strcat(saida, ","); }
    for (int i = 0; i < 30; i++) { strcat(saida, i < 16 && e.iss[i] ? "1" : "0"); if (i < 29) strcat(saida, ","); }
    responder(dados, saida);
    return 1;
}

int Bematech_FI_DataHoraReducao(char *data, char *hora)
{
    INICIO();
    time_t t = e.nrz ? e.rz[e.nrz - 1].emissao : 0;
    char d[16], h[16];
    if (t) { formatar(d, sizeof d, "%d%m%y", t); formatar(h, sizeof h, "%H%M%S", t); }
    else { strcpy(d, "000000"); strcpy(h, "000000"); }
    responder(data, d);
    responder(hora, h);
    return 1;
}

int Bematech_FI_DataMovimentoUltimaReducaoMFD(char *data)
{
    INICIO();
    char d[16] = "000000";
    if (e.nrz) formatar(d, sizeof d, "%d%m%y", e.rz[e.nrz - 1].movimento);
    responder(data, d);
    return 1;
}

int Bematech_FI_DataMovimento(char *data)
{
    INICIO();
    char d[16] = "000000";
    if (e.movimento) formatar(d, sizeof d, "%d%m%y", e.movimento);
    responder(data, d);
    return 1;
}

int Bematech_FI_InicioFimCOOsMFD(char *inicial, char *final)
{
    INICIO();
    responderf(inicial, "%06d", e.movimento ? e.cooInicialDia : (e.nrz ? e.rz[e.nrz - 1].coo : 0));
    responderf(final, "%06d", e.coo);
    return 1;
}

int Bematech_FI_VerificaTotalizadoresParciaisMFD(char *totalizadores)
{
    INICIO();
    char s[2048] = "";
    for (int i = 0; i < 16; i++) sprintf(s + strlen(s), "%014lld", e.t.bases[i]);
    long long campos[17] = { 0 };
    campos[1] = e.t.isento[0]; campos[2] = e.t.naoIncidente[0]; campos[7] = e.t.substituicao[0];
    campos[8] = e.t.cancelamentos[0]; campos[9] = e.t.descontos[0]; campos[12] = e.t.descontos[1];
    for (int i = 0; i < 30; i++) campos[13] += e.t.tnf[i];
    campos[14] = e.t.cancelamentos[1]; campos[15] = e.t.isento[1];
    for (int i = 1; i < 17; i++) sprintf(s + strlen(s), ",%014lld", campos[i]);
    responder(totalizadores, s);
    return 1;
}

/* ---------------------------------------------------------------- counters and device data */

int Bematech_FI_NumeroCupom(char *v) { INICIO(); responderf(v, "%06d", e.coo); return 1; }
int Bematech_FI_ContadorCupomFiscalMFD(char *v) { INICIO(); responderf(v, "%06d", e.ccf); return 1; }
int Bematech_FI_ContadorRelatoriosGerenciaisMFD(char *v) { INICIO(); responderf(v, "%06d", e.crg); return 1; }
int Bematech_FI_ContadorComprovantesCreditoMFD(char *v) { INICIO(); responderf(v, "%04d", e.cdc); return 1; }
int Bematech_FI_NumeroOperacoesNaoFiscais(char *v) { INICIO(); responderf(v, "%06d", e.gnf); return 1; }
int Bematech_FI_NumeroReducoes(char *v) { INICIO(); responderf(v, "%04d", e.crz); return 1; }
int Bematech_FI_NumeroIntervencoes(char *v) { INICIO(); responderf(v, "%04d", e.cro); return 1; }
int Bematech_FI_NumeroSubstituicoesProprietario(char *v) { INICIO(); responderf(v, "%04d", e.usuario); return 1; }
int Bematech_FI_ReducoesRestantesMFD(char *v) { INICIO(); responderf(v, "%04d", 3700 - e.crz); return 1; }
int Bematech_FI_GrandeTotal(char *v) { INICIO(); responderf(v, "%018lld", e.gt); return 1; }
int Bematech_FI_NumeroCaixa(char *v) { INICIO(); responder(v, "001"); return 1; }
int Bematech_FI_NumeroLoja(char *v) { INICIO(); responder(v, "0001"); return 1; }
int Bematech_FI_NumeroSerieMFD(char *v) { INICIO(); responder(v, serie()); return 1; }
int Bematech_FI_CNPJMFD(char *v) { INICIO(); responder(v, identidade("BEMAFI32_CNPJ", "00.000.000/0001-91")); return 1; }
int Bematech_FI_InscricaoEstadualMFD(char *v) { INICIO(); responder(v, identidade("BEMAFI32_IE", "ISENTO")); return 1; }
int Bematech_FI_InscricaoMunicipalMFD(char *v) { INICIO(); responder(v, identidade("BEMAFI32_IM", "")); return 1; }
int Bematech_FI_VersaoFirmwareMFD(char *v) { INICIO(); responder(v, "010101"); return 1; }
int Bematech_FI_VersaoDll(char *v) { INICIO(); responder(v, "7,0,0,0"); return 1; }

int Bematech_FI_MarcaModeloTipoImpressoraMFD(char *marca, char *modelo, char *tipo)
{
    INICIO();
    responder(marca, "BEMATECH");
    responder(modelo, "MP-4000 TH FI");
    responder(tipo, "ECF-IF");
    return 1;
}

int Bematech_FI_DataHoraGravacaoUsuarioSWBasicoMFAdicional(char *usuario, char *firmware, char *mfAdicional)
{
    INICIO();
    char d[32];
    formatar(d, sizeof d, "%d/%m/%Y %H:%M:%S", e.gravacaoUsuario);
    responder(usuario, d);
    responder(firmware, "01/01/2010 10:00:00");
    responder(mfAdicional, " ");
    return 1;
}

int Bematech_FI_DataHoraImpressora(char *data, char *hora)
{
    INICIO();
    char d[16], h[16];
    formatar(d, sizeof d, "%d%m%y", time(NULL));
    formatar(h, sizeof h, "%H%M%S", time(NULL));
    responder(data, d);
    responder(hora, h);
    return 1;
}

int Bematech_FI_DataHoraUltimoDocumentoMFD(char *dataHora)
{
    INICIO();
    char d[32] = "000000000000";
    if (e.ultimoDocumento) formatar(d, sizeof d, "%d%m%y%H%M%S", e.ultimoDocumento);
    responder(dataHora, d);
    return 1;
}

/* ---------------------------------------------------------------- programming */

int Bematech_FI_RetornoAliquotas(char *aliquotas)
{
    INICIO();
    char s[256] = "";
    for (int i = 0; i < 16; i++) sprintf(s + strlen(s), "%s%04d", i ? "," : "", e.aliquotas[i]);
    responder(aliquotas, s);
    return 1;
}

int Bematech_FI_VerificaIndiceAliquotasIss(char *indices)
{
    INICIO();
    char s[128] = "";
    for (int i = 0; i < 16; i++)
        if (e.aliquotas[i] && e.iss[i]) sprintf(s + strlen(s), "%s%02d", *s ? "," : "", i + 1);
    responder(indices, s);
    return 1;
}

int Bematech_FI_VerificaFormasPagamentoMFD(char *formas)
{
    INICIO();
    char s[4096] = "";
    for (int i = 0; i < 20 && e.formas[i].nome[0]; i++)
        sprintf(s + strlen(s), "%s%-16s%020lld%020lld0", i ? "," : "", e.formas[i].nome, e.formas[i].dia, e.formas[i].dia);
    responder(formas, s);
    return 1;
}

int Bematech_FI_ProgramaFormaPagamentoMFD(const char *forma, const char *tef)
{
    INICIO();
    if (!forma || !*forma) return recusar(111);
    if (formaPagamento(forma) >= 0) return recusar(155);
    for (int i = 0; i < 20; i++)
        if (!e.formas[i].nome[0]) { snprintf(e.formas[i].nome, sizeof e.formas[i].nome, "%.16s", forma); return ok(); }
    return recusar(19);
}

int Bematech_FI_VerificaTotalizadoresNaoFiscaisMFD(char *totalizadores)
{
    INICIO();
    char s[2048] = "";
    for (int i = 0; i < 30; i++) sprintf(s + strlen(s), "%s%s", i ? "," : "", e.tnf[i].nome);
    responder(totalizadores, s);
    return 1;
}

int Bematech_FI_VerificaRecebimentoNaoFiscalMFD(char *recebimentos)
{
    INICIO();
    char s[4096] = "";
    for (int i = 0; i < 30; i++)
        sprintf(s + strlen(s), "%s%-19s%04d%014lld", i ? "," : "", e.tnf[i].nome, e.t.tnfContador[i], e.t.tnf[i]);
    responder(recebimentos, s);
    return 1;
}

int Bematech_FI_NomeiaTotalizadorNaoSujeitoIcms(int indice, const char *nome)
{
    INICIO();
    if (indice < 1 || indice > 30) return recusar(102);
    if (!nome || !*nome) return recusar(111);
    if (e.tnf[indice - 1].nome[0]) return recusar(6);
    snprintf(e.tnf[indice - 1].nome, sizeof e.tnf[0].nome, "%.19s", nome);
    return ok();
}

int Bematech_FI_VerificaRelatorioGerencialMFD(char *relatorios)
{
    INICIO();
    char s[2048] = "";
    for (int i = 0; i < 30; i++) sprintf(s + strlen(s), "%s%04d%-17s", i ? "," : "", e.rg[i].contador, e.rg[i].nome);
    responder(relatorios, s);
    return 1;
}

int Bematech_FI_NomeiaRelatorioGerencialMFD(const char *indice, const char *nome)
{
    INICIO();
    int i = atoi(indice ? indice : "");
    if (i < 1 || i > 30) return recusar(105);
    if (!nome || !*nome) return recusar(111);
    if (e.rg[i - 1].nome[0]) return recusar(40);
    snprintf(e.rg[i - 1].nome, sizeof e.rg[0].nome, "%.17s", nome);
    return ok();
}

int Bematech_FI_ProgramaHorarioVerao(void)
{
    INICIO();
    if (e.movimento) return recusar(156);
    e.horarioVerao = !e.horarioVerao;
    return ok();
}

int Bematech_FI_ProgramaIdAplicativoMFD(const char *mensagem)
{
    INICIO();
    snprintf(e.mensagemAplicativo, sizeof e.mensagemAplicativo, "%s", mensagem ? mensagem : "");
    return ok();
}

/* ---------------------------------------------------------------- drawer and cutter */

int Bematech_FI_AcionaGaveta(void)
{
    INICIO();
    e.gaveta = 0;
    return ok();
}

/* 0 = aberta, 1 = fechada */
int Bematech_FI_VerificaEstadoGaveta(short *estado)
{
    INICIO();
    *estado = (short)e.gaveta;
    return 1;
}

int Bematech_FI_AcionaGuilhotinaMFD(int tipoCorte)
{
    INICIO();
    imprimir("%s", tipoCorte ? "---------------- corte total ----------------" : "--------------- corte parcial ---------------");
    return ok();
}

/* ---------------------------------------------------------------- fiscal files (MF / MFD) */

/* Copies the paper's documents whose COO (tipo "C"/"2") or date (dd/MM/yyyy) is in the range;
 * -3 when none is. */
static int copiarMFD(const char *destino, const char *tipo, const char *inicial, const char *final)
{
    if (!destino || !*destino) return -2;
    char arq[1100], linha[4096];
    caminho(arq, sizeof arq, "BemaFi32_Bobina.txt");
    FILE *o = fopen(arq, "r");
    FILE *d = fopen(destino, "w");
    if (!d) { if (o) fclose(o); return -8; }
    int porCOO = tipo && (toupper((unsigned char)*tipo) == 'C' || *tipo == '2');
    long ini = atol(inicial ? inicial : ""), fim = atol(final ? final : "");
    char dIni[16] = "", dFim[16] = "";
    if (!porCOO && inicial && final && strlen(inicial) >= 10 && strlen(final) >= 10) {
        snprintf(dIni, sizeof dIni, "%.4s%.2s%.2s", inicial + 6, inicial + 3, inicial);
        snprintf(dFim, sizeof dFim, "%.4s%.2s%.2s", final + 6, final + 3, final);
    }
    size_t tamanho = 0, capacidade = 65536;
    char *bloco = malloc(capacidade);
    int copiar = 0, encontrou = 0, fimArquivo = 0;
    bloco[0] = 0;
    while (!fimArquivo) {
        fimArquivo = !o || !fgets(linha, sizeof linha, o);
        if (fimArquivo || strcmp(linha, SEPARADOR) == 0) {
            if (copiar) { fputs(bloco, d); encontrou = 1; }
            tamanho = 0; bloco[0] = 0; copiar = 0;
            if (fimArquivo) break;
        }
        char *c = strstr(linha, "COO:");
        if (c && linha[2] == '/' && linha[5] == '/') {
            if (porCOO) { long coo = atol(c + 4); copiar = coo >= ini && coo <= fim; }
            else {
                char dl[16];
                snprintf(dl, sizeof dl, "%.4s%.2s%.2s", linha + 6, linha + 3, linha);
                copiar = *dIni && strcmp(dl, dIni) >= 0 && strcmp(dl, dFim) <= 0;
            }
        }
        size_t n = strlen(linha);
        if (tamanho + n + 1 > capacidade) { capacidade = (tamanho + n + 1) * 2; bloco = realloc(bloco, capacidade); }
        memcpy(bloco + tamanho, linha, n + 1);
        tamanho += n;
    }
    free(bloco);
    if (o) fclose(o);
    fclose(d);
    return encontrou ? 1 : -3;
}

int Bematech_FI_DownloadMFD(const char *arquivo, const char *tipo, const char *inicial, const char *final, const char *usuario)
{
    INICIO();
    return copiarMFD(arquivo, tipo, inicial, final);
}

int Bematech_FI_EspelhoMFD(const char *arquivo, const char *inicial, const char *final, const char *tipo, const char *usuario,
                           const char *chavePublica, const char *chavePrivada)
{
    INICIO();
    return copiarMFD(arquivo, tipo, inicial, final);
}

int Bematech_FI_FormatoDadosMFD(const char *origem, const char *destino, const char *formato, const char *tipo,
                                const char *inicial, const char *final, const char *usuario)
{
    INICIO();
    FILE *o = origem && *origem ? fopen(origem, "r") : NULL;
    if (!o) return -2;
    FILE *d = fopen(destino, "w");
    if (!d) { fclose(o); return -8; }
    char linha[4096];
    fprintf(d, "MFD ECF %s USUARIO %s\n", serie(), usuario ? usuario : "");
    while (fgets(linha, sizeof linha, o)) fputs(linha, d);
    fclose(o);
    fclose(d);
    return 1;
}

static int arquivoMF(const char *destino)
{
    FILE *d = destino && *destino ? fopen(destino, "w") : NULL;
    if (!d) return -8;
    fprintf(d, "MF ECF %s\n", serie());
    int r = leituraMemoriaFiscal(d, "0000", "9999", 0);
    fclose(d);
    return r;
}

int Bematech_FI_DownloadMF(const char *arquivo)
{
    INICIO();
    return arquivoMF(arquivo);
}

/* TipoGeracao 1 = MF, 2 = MFD (Ato COTEPE 17/04). */
int Bematech_FI_ArquivoMFDPath(const char *origem, const char *destino, const char *inicial, const char *final, const char *tipo,
                               const char *usuario, int tipoGeracao, const char *chavePublica, const char *chavePrivada, int unico)
{
    INICIO();
    if (tipoGeracao == 1) return arquivoMF(destino);
    return copiarMFD(destino, tipo, inicial, final);
}

int Bematech_FI_ArquivoMFD(const char *destino, const char *inicial, const char *final, const char *tipo, const char *usuario,
                           int tipoGeracao, const char *chavePublica, const char *chavePrivada, int unico)
{
    INICIO();
    if (tipoGeracao == 1) return arquivoMF(destino);
    return copiarMFD(destino, tipo, inicial, final);
}
