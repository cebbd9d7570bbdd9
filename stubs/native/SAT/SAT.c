/*
 * Stand-in for SAT.dll, the native library of the Tanca SAT CF-e device (shipped as SAT_Tanca.dll
 * and installed as SAT.dll; the Kryptus and Urano drivers use the same name and exports).
 * It exports the seven functions that 006 (API/TANCA.cs, API/Kryptus.cs, API/URANO.cs) declares
 * and answers in the device's pipe-separated layout, keeping state as the device does: the
 * activation code, its serial number, the CF-e counter, the last CF-e (for CancelarUltimaVenda),
 * the replies of past sessions (for ConsultarNumeroSessao) and the AC signature association.
 * A sale's CF-e is built from the input sale XML: the access key is cUF + AAMM + emitter CNPJ +
 * model 59 + serial number + CF-e number + random code + check digit (modulo 11); item, total and
 * change values are computed from the items and payments; the CF-e XML goes back in Base64.
 * There is no certificate: assinaturaQRCODE is a Base64 checksum of the QR code fields.
 *
 * Settings (environment variables, read at each call):
 *   SAT_CODIGO_ATIVACAO  activation code the device was activated with (default 12345678);
 *                        another code is refused with 06001 (07001, ... per operation)
 *   SAT_NUMERO_SERIE     serial number of the device, up to 9 digits (default 900000001)
 *   SAT_CUF              IBGE code of the device's state (default 35)
 *   SAT_DESCONECTADO     set to anything but "" or "0": the device is absent, and every call
 *                        answers with a single field (no pipe), the driver's error message
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { char *p; size_t n, cap; } texto;

static void add(texto *t, const char *s, size_t n)
{
    if (t->n + n + 1 > t->cap) {
        t->cap = (t->n + n + 1) * 2;
        t->p = realloc(t->p, t->cap);
    }
    memcpy(t->p + t->n, s, n);
    t->n += n;
    t->p[t->n] = 0;
}
static void adds(texto *t, const char *s) { add(t, s, strlen(s)); }

/* ---- estado do equipamento ---- */
#define SESSOES 100
static struct { int numero; char *resposta; } sessoes[SESSOES];
static int proximaSessao;
static int ultimoCFe;
static char ultimaChave[48], primeiraChave[48], ultimoValor[24], ultimoCPF[16], dhUltimoCFe[16], dhUltimaComunicacao[16];
static char cnpjAssociado[16], signACAssociado[512];
static char *resposta;

static const char *config(const char *nome, const char *padrao)
{
    const char *v = getenv(nome);
    return (v && *v) ? v : padrao;
}
static int desconectado(void)
{
    const char *v = getenv("SAT_DESCONECTADO");
    return v && *v && strcmp(v, "0") != 0;
}
static int codigoValido(const char *codigo)
{
    return codigo && strcmp(codigo, config("SAT_CODIGO_ATIVACAO", "12345678")) == 0;
}

/* guarda a resposta da sessão (ConsultarNumeroSessao devolve-a) e a devolve ao chamador */
static char *responder(int sessao, const char *txt)
{
    int i = proximaSessao++ % SESSOES;
    free(sessoes[i].resposta);
    sessoes[i].numero = sessao;
    sessoes[i].resposta = strdup(txt);
    free(resposta);
    resposta = strdup(txt);
    return resposta;
}
static char *responderFmt(int sessao, const char *codigo, const char *cccc, const char *mensagem)
{
    char buf[512];
    if (cccc)
        snprintf(buf, sizeof buf, "%d|%s|%s|%s||", sessao, codigo, cccc, mensagem);
    else
        snprintf(buf, sizeof buf, "%d|%s|%s||", sessao, codigo, mensagem);
    return responder(sessao, buf);
}
static char *ausente(void)
{
    free(resposta);
    resposta = strdup("Erro de comunicacao: equipamento SAT nao encontrado.");
    return resposta;
}

/* ---- leitura do XML de entrada ---- */
/* copia para out o trecho <tag ...>...</tag> (ou <tag/>) de xml; devolve o início ou NULL */
static const char *trecho(const char *xml, const char *tag, char **out)
{
    char abre[64], fecha[64];
    const char *p = xml, *ini, *fim;
    size_t lt = strlen(tag);
    snprintf(fecha, sizeof fecha, "</%s>", tag);
    snprintf(abre, sizeof abre, "<%s", tag);
    while ((p = strstr(p, abre)) && p[1 + lt] != '>' && p[1 + lt] != ' ' && p[1 + lt] != '/')
        p++;
    if (!p)
        return NULL;
    ini = p;
    fim = strchr(p, '>');
    if (fim && fim[-1] != '/') {
        fim = strstr(p, fecha);
        if (!fim)
            return NULL;
        fim += strlen(fecha);
    } else if (fim)
        fim++;
    else
        return NULL;
    if (out) {
        *out = malloc(fim - ini + 1);
        memcpy(*out, ini, fim - ini);
        (*out)[fim - ini] = 0;
    }
    return ini;
}
/* valor de <tag> (dentro de <pai>, se informado); "" quando não existe */
static void valor(const char *xml, const char *pai, const char *tag, char *out, size_t n)
{
    char *bloco = NULL, *conteudo = NULL;
    out[0] = 0;
    if (pai && !trecho(xml, pai, &bloco))
        return;
    if (trecho(bloco ? bloco : xml, tag, &conteudo)) {
        char *ini = strchr(conteudo, '>') + 1, *fim = strrchr(conteudo, '<');
        if (ini[-2] != '/' && fim > ini) {
            size_t l = fim - ini < (long)n - 1 ? (size_t)(fim - ini) : n - 1;
            memcpy(out, ini, l);
            out[l] = 0;
        }
    }
    free(conteudo);
    free(bloco);
}
static void atributo(const char *xml, const char *tag, const char *nome, char *out, size_t n)
{
    char *bloco = NULL, chave[64];
    const char *p, *fim;
    out[0] = 0;
    if (!trecho(xml, tag, &bloco))
        return;
    *strchr(bloco, '>') = 0;
    snprintf(chave, sizeof chave, " %s=\"", nome);
    if ((p = strstr(bloco, chave)) && (fim = strchr(p + strlen(chave), '"'))) {
        p += strlen(chave);
        snprintf(out, n, "%.*s", (int)(fim - p), p);
    }
    free(bloco);
}
/* número com ponto decimal, sem depender da localidade do processo */
static double numero(const char *s)
{
    double v = 0, f = 0.1;
    int neg = 0;
    while (*s == ' ')
        s++;
    if (*s == '-') { neg = 1; s++; }
    while (isdigit((unsigned char)*s))
        v = v * 10 + (*s++ - '0');
    if (*s == '.' || *s == ',')
        for (s++; isdigit((unsigned char)*s); f /= 10)
            v += (*s++ - '0') * f;
    return neg ? -v : v;
}
/* ao centavo como a ABNT NBR 5891 (o SAT e o caixa): meio centavo exato vai ao centavo par (66.045 -> 66.04);
 * a folga de um milionésimo de centavo absorve o erro do double */
static long long centavos(double v)
{
    double c = (v < 0 ? -v : v) * 100, r;
    long long i = (long long)c;
    r = c - i;
    if (r > 0.5 + 1e-6 || (r > 0.5 - 1e-6 && i % 2))
        i++;
    return v < 0 ? -i : i;
}
static void moeda(long long c, char *out)
{
    sprintf(out, "%s%lld.%02lld", c < 0 ? "-" : "", llabs(c) / 100, llabs(c) % 100);
}
static int soDigitos(const char *s, size_t n)
{
    if (strlen(s) != n)
        return 0;
    for (; *s; s++)
        if (!isdigit((unsigned char)*s))
            return 0;
    return 1;
}

/* ---- chave, Base64 e assinatura ---- */
static void montarChave(const char *cnpj, int nCFe, struct tm *agora, char *chave)
{
    int soma = 0, peso = 2, resto, i;
    long serie = atol(config("SAT_NUMERO_SERIE", "900000001"));
    int cNF = 100000 + rand() % 900000;
    sprintf(chave, "%02d%02d%02d%s59%09ld%06d%06d", atoi(config("SAT_CUF", "35")), agora->tm_year % 100,
            agora->tm_mon + 1, cnpj, serie, nCFe, cNF);
    for (i = (int)strlen(chave) - 1; i >= 0; i--) {
        soma += (chave[i] - '0') * peso;
        peso = peso == 9 ? 2 : peso + 1;
    }
    resto = soma % 11;
    sprintf(chave + 43, "%d", resto < 2 ? 0 : 11 - resto);
}
static char *base64(const unsigned char *s, size_t n)
{
    static const char a[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    char *out = malloc((n + 2) / 3 * 4 + 1), *o = out;
    size_t i;
    for (i = 0; i < n; i += 3) {
        unsigned v = s[i] << 16 | (i + 1 < n ? s[i + 1] << 8 : 0) | (i + 2 < n ? s[i + 2] : 0);
        *o++ = a[v >> 18 & 63];
        *o++ = a[v >> 12 & 63];
        *o++ = i + 1 < n ? a[v >> 6 & 63] : '=';
        *o++ = i + 2 < n ? a[v & 63] : '=';
    }
    *o = 0;
    return out;
}
static char *assinarQRCode(const char *conteudo)
{
    unsigned char digest[32];
    int k;
    for (k = 0; k < 4; k++) {
        unsigned long long h = 1469598103934665603ULL ^ (unsigned long long)(k + 1) * 0x9E3779B97F4A7C15ULL;
        const char *c;
        int b;
        for (c = conteudo; *c; c++)
            h = (h ^ (unsigned char)*c) * 1099511628211ULL;
        for (b = 0; b < 8; b++)
            digest[k * 8 + b] = (unsigned char)(h >> (8 * b));
    }
    return base64(digest, sizeof digest);
}

/* ---- emissão do CF-e ---- */
typedef struct {
    char chave[48], dEmi[9], hEmi[7], vCFe[24], vTroco[24], cpfCnpj[16], *assinatura, *xml64;
} cfe;

/* Copia o XML de entrada acrescentando o que o equipamento preenche. */
static char *montarXml(const char *entrada, const char *raiz, const char *atributos, const char *ide,
                       char **vItens, int nItens, const char *vCFe, const char *vTroco, const char *assinatura)
{
    texto t = {0};
    char *bloco;
    const char *p, *fim;
    int item = 0;
    if (!trecho(entrada, raiz, &bloco))
        return NULL;
    for (p = bloco; *p;) {
        if (!strncmp(p, "<infCFe", 7) && (fim = strchr(p, '>'))) {
            adds(&t, "<infCFe");
            adds(&t, atributos);
            adds(&t, fim[-1] == '/' ? "/>" : ">");
            p = fim + 1;
        } else if (!strncmp(p, "<ide>", 5) || !strncmp(p, "<ide/>", 6)) {
            adds(&t, "<ide>");
            adds(&t, ide);
            if (p[4] == '/') {
                adds(&t, "<assinaturaQRCODE>"); adds(&t, assinatura); adds(&t, "</assinaturaQRCODE></ide>");
            }
            p += p[4] == '/' ? 6 : 5;
        } else if (!strncmp(p, "</ide>", 6)) {
            adds(&t, "<assinaturaQRCODE>"); adds(&t, assinatura); adds(&t, "</assinaturaQRCODE></ide>");
            p += 6;
        } else if (!strncmp(p, "</prod>", 7) && item < nItens) {
            adds(&t, vItens[item++]);
            adds(&t, "</prod>");
            p += 7;
        } else if (!strncmp(p, "<total/>", 8) || !strncmp(p, "<total />", 9) || !strncmp(p, "</total>", 8)) {
            adds(&t, p[1] == '/' ? "" : "<total>");
            adds(&t, "<vCFe>"); adds(&t, vCFe); adds(&t, "</vCFe></total>");
            p += p[6] == ' ' ? 9 : 8;
        } else if (vTroco && !strncmp(p, "</pgto>", 7)) {
            adds(&t, "<vTroco>"); adds(&t, vTroco); adds(&t, "</vTroco></pgto>");
            p += 7;
        } else
            add(&t, p++, 1);
    }
    free(bloco);
    return t.p;
}

static void camposIde(texto *ide, const char *chave, int nCFe, const char *dEmi, const char *hEmi)
{
    char buf[256];
    snprintf(buf, sizeof buf, "<cUF>%.2s</cUF><cNF>%.6s</cNF><mod>59</mod><nserieSAT>%.9s</nserieSAT><nCFe>%06d</nCFe>"
             "<dEmi>%s</dEmi><hEmi>%s</hEmi><cDV>%c</cDV><tpAmb>2</tpAmb>",
             chave, chave + 37, chave + 22, nCFe, dEmi, hEmi, chave[43]);
    adds(ide, buf);
}

/* Emite o CF-e de venda (teste = TesteFimAFim: não numera). Devolve 0 e preenche erro se o conteúdo é recusado. */
static int emitirVenda(const char *dadosVenda, int teste, cfe *c, char *erro)
{
    char cnpj[32], signAC[512], v[64], **vItens = NULL, *det, *xml;
    const char *p;
    long long totalItens = 0, totalPagamentos = 0, vCFe;
    int nItens = 0, nCFe, i;
    time_t t = time(NULL);
    struct tm agora;
    texto ide = {0}, qr = {0};
    char versao[16], atributos[160];

    localtime_r(&t, &agora);
    valor(dadosVenda, "emit", "CNPJ", cnpj, sizeof cnpj);
    if (!trecho(dadosVenda, "CFe", NULL) || !trecho(dadosVenda, "infCFe", NULL) || !soDigitos(cnpj, 14)) {
        strcpy(erro, "Erro de validacao do conteudo: CF-e sem infCFe ou CNPJ do emitente invalido.");
        return 0;
    }
    valor(dadosVenda, "ide", "signAC", signAC, sizeof signAC);
    if (cnpjAssociado[0] && strcmp(signAC, signACAssociado) != 0) {
        strcpy(erro, "Erro de validacao do conteudo: assinatura do AC nao confere com a associada ao SAT.");
        return 0;
    }
    for (p = dadosVenda; (p = trecho(p, "det", &det)); p = strstr(p, "</det>") + 6) {
        long long vProd, vItem;
        double qCom, vBruto;
        char a[24], b[24];
        valor(det, "prod", "qCom", v, sizeof v);
        qCom = numero(v);
        valor(det, "prod", "vUnCom", v, sizeof v);
        vBruto = qCom * numero(v);
        /* indRegra T: the item's value truncated to the cent (as fuel pumps charge), else rounded. */
        valor(det, "prod", "indRegra", v, sizeof v);
        vProd = strcmp(v, "T") == 0 ? (long long)(vBruto * 100 + 1e-6) : centavos(vBruto);
        valor(det, "prod", "vDesc", v, sizeof v);
        vItem = vProd - centavos(numero(v));
        valor(det, "prod", "vOutro", v, sizeof v);
        vItem += centavos(numero(v));
        moeda(vProd, a);
        moeda(vItem, b);
        vItens = realloc(vItens, sizeof(char *) * (nItens + 1));
        vItens[nItens] = malloc(80);
        sprintf(vItens[nItens++], "<vProd>%s</vProd><vItem>%s</vItem>", a, b);
        totalItens += vItem;
        free(det);
    }
    if (nItens == 0) {
        strcpy(erro, "Erro de validacao do conteudo: CF-e sem itens.");
        return 0;
    }
    valor(dadosVenda, "DescAcrEntr", "vDescSubtot", v, sizeof v);
    vCFe = totalItens - centavos(numero(v));
    valor(dadosVenda, "DescAcrEntr", "vAcresSubtot", v, sizeof v);
    vCFe += centavos(numero(v));
    for (p = dadosVenda; (p = strstr(p, "<vMP>")); p += 5)
        totalPagamentos += centavos(numero(p + 5));
    if (totalPagamentos < vCFe) {
        strcpy(erro, "Erro de validacao do conteudo: total dos pagamentos menor que o total do CF-e.");
        for (i = 0; i < nItens; i++) free(vItens[i]);
        free(vItens);
        return 0;
    }

    nCFe = teste ? 0 : ultimoCFe + 1;
    montarChave(cnpj, nCFe, &agora, c->chave);
    strftime(c->dEmi, sizeof c->dEmi, "%Y%m%d", &agora);
    strftime(c->hEmi, sizeof c->hEmi, "%H%M%S", &agora);
    moeda(vCFe, c->vCFe);
    moeda(totalPagamentos - vCFe, c->vTroco);
    valor(dadosVenda, "dest", "CPF", c->cpfCnpj, sizeof c->cpfCnpj);
    if (!c->cpfCnpj[0])
        valor(dadosVenda, "dest", "CNPJ", c->cpfCnpj, sizeof c->cpfCnpj);

    snprintf(v, sizeof v, "%s%s", c->dEmi, c->hEmi);
    adds(&qr, c->chave); adds(&qr, "|"); adds(&qr, v); adds(&qr, "|"); adds(&qr, c->vCFe); adds(&qr, "|"); adds(&qr, c->cpfCnpj);
    c->assinatura = assinarQRCode(qr.p);
    free(qr.p);

    camposIde(&ide, c->chave, nCFe, c->dEmi, c->hEmi);
    atributo(dadosVenda, "infCFe", "versaoDadosEnt", versao, sizeof versao);
    snprintf(atributos, sizeof atributos, " Id=\"CFe%s\" versao=\"0.07\" versaoDadosEnt=\"%s\" versaoSB=\"010000\"", c->chave, versao);
    xml = montarXml(dadosVenda, "CFe", atributos, ide.p, vItens, nItens, c->vCFe, c->vTroco, c->assinatura);
    c->xml64 = base64((unsigned char *)xml, strlen(xml));
    free(xml);
    free(ide.p);
    for (i = 0; i < nItens; i++) free(vItens[i]);
    free(vItens);

    if (!teste) {
        ultimoCFe = nCFe;
        strcpy(ultimaChave, c->chave);
        if (!primeiraChave[0]) strcpy(primeiraChave, c->chave);
        strcpy(ultimoValor, c->vCFe);
        strcpy(ultimoCPF, c->cpfCnpj);
        strcpy(dhUltimoCFe, v);
        strcpy(dhUltimaComunicacao, v);
    }
    return 1;
}

static void semente(void)
{
    static int feito;
    if (!feito) { srand((unsigned)time(NULL) ^ (unsigned)getpid()); feito = 1; }
}

/* ---- funções exportadas ---- */
char *EnviarDadosVenda(int numeroSessao, const char *codigoAtivacao, const char *dadosVenda)
{
    cfe c = {0};
    char erro[256], *buf;
    semente();
    if (desconectado())
        return ausente();
    if (!codigoValido(codigoAtivacao))
        return responderFmt(numeroSessao, "06001", "0000", "Codigo de ativacao invalido.");
    if (!dadosVenda || !emitirVenda(dadosVenda, 0, &c, erro))
        return responderFmt(numeroSessao, "06010", "1999", dadosVenda ? erro : "Erro de validacao do conteudo.");
    buf = malloc(strlen(c.xml64) + strlen(c.assinatura) + 512);
    sprintf(buf, "%d|06000|0000|Emitido com sucesso + conteudo notas.|||%s|%s%s|CFe%s|%s|%s|%s",
            numeroSessao, c.xml64, c.dEmi, c.hEmi, c.chave, c.vCFe, c.cpfCnpj, c.assinatura);
    responder(numeroSessao, buf);
    free(buf); free(c.xml64); free(c.assinatura);
    return resposta;
}

char *TesteFimAFim(int numeroSessao, const char *codigoAtivacao, const char *dadosVenda)
{
    cfe c = {0};
    char erro[256], *buf;
    semente();
    if (desconectado())
        return ausente();
    if (!codigoValido(codigoAtivacao))
        return responderFmt(numeroSessao, "09001", NULL, "Codigo de ativacao invalido.");
    if (!dadosVenda || !emitirVenda(dadosVenda, 1, &c, erro))
        return responderFmt(numeroSessao, "09098", NULL, dadosVenda ? erro : "Erro de validacao do conteudo.");
    buf = malloc(strlen(c.xml64) + 512);
    sprintf(buf, "%d|09000|Emitido com sucesso em modo de teste.|||%s|%s%s|000000|CFe%s",
            numeroSessao, c.xml64, c.dEmi, c.hEmi, c.chave);
    responder(numeroSessao, buf);
    free(buf); free(c.xml64); free(c.assinatura);
    return resposta;
}

char *CancelarUltimaVenda(int numeroSessao, const char *codigoAtivacao, const char *chaveAcessoCFe, const char *dadosCancelamento)
{
    char chCanc[64], cnpj[32], atributos[200], dEmi[9], ts[16], *xml, *xml64, *assinatura, *buf, novaChave[48];
    texto campos = {0}, qr = {0};
    time_t t = time(NULL);
    struct tm agora;
    const char *digitos = chaveAcessoCFe ? chaveAcessoCFe + (strncmp(chaveAcessoCFe, "CFe", 3) ? 0 : 3) : "";
    semente();
    if (desconectado())
        return ausente();
    if (!codigoValido(codigoAtivacao))
        return responderFmt(numeroSessao, "07001", "0000", "Codigo de ativacao invalido.");
    if (!ultimaChave[0] || strcmp(digitos, ultimaChave) != 0)
        return responderFmt(numeroSessao, "07007", "1412", "Chave de acesso nao corresponde ao ultimo CF-e emitido.");
    atributo(dadosCancelamento ? dadosCancelamento : "", "infCFe", "chCanc", chCanc, sizeof chCanc);
    if (strcmp(chCanc + (strncmp(chCanc, "CFe", 3) ? 0 : 3), ultimaChave) != 0)
        return responderFmt(numeroSessao, "07007", "1412", "chCanc do CF-e de cancelamento nao corresponde ao ultimo CF-e.");

    localtime_r(&t, &agora);
    /* o CNPJ da chave é o do emitente do CF-e cancelado */
    snprintf(cnpj, sizeof cnpj, "%.14s", ultimaChave + 6);
    montarChave(cnpj, ultimoCFe + 1, &agora, novaChave);
    strftime(ts, sizeof ts, "%Y%m%d%H%M%S", &agora);
    adds(&qr, novaChave); adds(&qr, "|"); adds(&qr, ts); adds(&qr, "|"); adds(&qr, ultimoValor); adds(&qr, "|"); adds(&qr, ultimoCPF);
    assinatura = assinarQRCode(qr.p);
    free(qr.p);
    snprintf(dEmi, sizeof dEmi, "%.8s", ts);
    camposIde(&campos, novaChave, ultimoCFe + 1, dEmi, ts + 8);
    snprintf(atributos, sizeof atributos, " Id=\"CFe%s\" chCanc=\"CFe%s\" versao=\"0.07\"", novaChave, ultimaChave);
    xml = montarXml(dadosCancelamento, "CFeCanc", atributos, campos.p, NULL, 0, ultimoValor, NULL, assinatura);
    free(campos.p);
    if (!xml) {
        free(assinatura);
        return responderFmt(numeroSessao, "07098", "1999", "Erro de validacao do conteudo: CFeCanc ausente.");
    }
    xml64 = base64((unsigned char *)xml, strlen(xml));
    free(xml);
    buf = malloc(strlen(xml64) + strlen(assinatura) + 512);
    sprintf(buf, "%d|07000|0000|Cupom cancelado com sucesso + conteudo CF-eSAT cancelado.|||%s|%s|CFe%s|%s|%s|%s",
            numeroSessao, xml64, ts, novaChave, ultimoValor, ultimoCPF, assinatura);
    ultimoCFe++;
    ultimaChave[0] = 0;
    strcpy(dhUltimaComunicacao, ts);
    responder(numeroSessao, buf);
    free(buf); free(xml64); free(assinatura);
    return resposta;
}

char *ConsultarStatusOperacional(int numeroSessao, const char *codigoAtivacao)
{
    char buf[1024], agora[16];
    time_t t = time(NULL);
    struct tm tm;
    if (desconectado())
        return ausente();
    if (!codigoValido(codigoAtivacao))
        return responderFmt(numeroSessao, "10001", NULL, "Codigo de ativacao invalido.");
    localtime_r(&t, &tm);
    strftime(agora, sizeof agora, "%Y%m%d%H%M%S", &tm);
    snprintf(buf, sizeof buf,
             "%d|10000|Resposta com Sucesso.|||%09ld|DHCP|0.0.0.0|00:00:00:00:00:00|0.0.0.0|0.0.0.0|0.0.0.0|0.0.0.0|"
             "NAO_CONECTADO|ALTO|1 GB|%d KB|%s|01.00.00|00.07|%s|%s|%s|%s|%s|20240101|20290101|0",
             numeroSessao, atol(config("SAT_NUMERO_SERIE", "900000001")), ultimoCFe * 4, agora, ultimaChave,
             primeiraChave, ultimaChave, dhUltimoCFe, dhUltimaComunicacao[0] ? dhUltimaComunicacao : agora);
    return responder(numeroSessao, buf);
}

char *ConsultarNumeroSessao(int numeroSessao, const char *codigoAtivacao, int numeroSessaoConsultar)
{
    int i;
    if (desconectado())
        return ausente();
    if (!codigoValido(codigoAtivacao))
        return responderFmt(numeroSessao, "11001", NULL, "Codigo de ativacao invalido.");
    for (i = 0; i < SESSOES; i++)
        if (sessoes[i].resposta && sessoes[i].numero == numeroSessaoConsultar) {
            free(resposta);
            resposta = strdup(sessoes[i].resposta);
            return resposta;
        }
    return responderFmt(numeroSessao, "11003", NULL, "Sessao nao existe.");
}

char *AssociarAssinatura(int numeroSessao, const char *codigoAtivacao, const char *cnpjValue, const char *assinaturaCNPJs)
{
    if (desconectado())
        return ausente();
    if (!codigoValido(codigoAtivacao))
        return responderFmt(numeroSessao, "13001", NULL, "Codigo de ativacao invalido.");
    if (!cnpjValue || !soDigitos(cnpjValue, 28) || !assinaturaCNPJs || !*assinaturaCNPJs)
        return responderFmt(numeroSessao, "13002", NULL, "Erro de validacao: CNPJs ou assinatura invalidos.");
    snprintf(cnpjAssociado, sizeof cnpjAssociado, "%.14s", cnpjValue + 14);
    snprintf(signACAssociado, sizeof signACAssociado, "%s", assinaturaCNPJs);
    return responderFmt(numeroSessao, "13000", NULL, "Assinatura do AC Registrada.");
}

char *AtualizarSoftwareSAT(int numeroSessao, const char *codigoAtivacao)
{
    if (desconectado())
        return ausente();
    if (!codigoValido(codigoAtivacao))
        return responderFmt(numeroSessao, "14001", NULL, "Codigo de ativacao invalido.");
    return responderFmt(numeroSessao, "14000", NULL, "Software atualizado com sucesso.");
}
