/*
 * Stand-in for DLLCrypto.dll, the back office's library with which the back office stores secret
 * values (e.g. the CRM Bonus password, company profile 6) and the till reads them back
 * (007 Criptografia.Criptografar/Descriptografar, through Sistema.CriptografarSenhaPFWin and
 * DescriptografarSenhaPFWin). Only those two exports, each taking an ANSI string and returning a
 * pointer to an ANSI string that stays valid until the thread's next call.
 *
 * Its cipher (its own, consistent between the two): each byte of the text is XORed with a byte
 * of the key "RenlaZa-DLLCrypto" rotated by its position and with the previous cipher byte
 * (0x5A before the first), and the cipher bytes are written as upper-case hexadecimal.
 * Descriptografar undoes it; text that is not such hexadecimal gives an empty string.
 */
#include <stdlib.h>
#include <string.h>

static const char chave[] = "RenlaZa-DLLCrypto";
static __thread char *buffer;
static __thread size_t capacidade;

static char *reservar(size_t tamanho)
{
    if (tamanho > capacidade) {
        char *novo = realloc(buffer, tamanho);
        if (!novo)
            return NULL;
        buffer = novo;
        capacidade = tamanho;
    }
    return buffer;
}

static unsigned char byteChave(size_t i)
{
    unsigned char k = (unsigned char)chave[i % (sizeof chave - 1)];
    unsigned r = (unsigned)(i % 7) + 1;
    return (unsigned char)((k << r) | (k >> (8 - r)));
}

static int valorHex(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

char *Criptografar(const char *texto)
{
    static const char hex[] = "0123456789ABCDEF";
    size_t n = texto ? strlen(texto) : 0;
    char *saida = reservar(2 * n + 1);
    unsigned char anterior = 0x5A;
    if (!saida)
        return NULL;
    for (size_t i = 0; i < n; i++) {
        unsigned char c = (unsigned char)texto[i] ^ byteChave(i) ^ anterior;
        saida[2 * i] = hex[c >> 4];
        saida[2 * i + 1] = hex[c & 15];
        anterior = c;
    }
    saida[2 * n] = '\0';
    return saida;
}

char *Descriptografar(const char *texto)
{
    size_t n = texto ? strlen(texto) : 0;
    char *saida = reservar(n / 2 + 1);
    unsigned char anterior = 0x5A;
    if (!saida)
        return NULL;
    if (n % 2 != 0)
        n = 0;
    for (size_t i = 0; i < n / 2; i++) {
        int alto = valorHex(texto[2 * i]), baixo = valorHex(texto[2 * i + 1]);
        if (alto < 0 || baixo < 0) {
            n = 0;
            break;
        }
        unsigned char c = (unsigned char)(alto << 4 | baixo);
        saida[i] = (char)(c ^ byteChave(i) ^ anterior);
        anterior = c;
    }
    saida[n / 2] = '\0';
    return saida;
}
