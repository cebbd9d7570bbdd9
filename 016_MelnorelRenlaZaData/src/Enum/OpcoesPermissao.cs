/*
 * Stock-transfer permission read from a profile: opNao blocks, values below opLivre ask for a
 * password (attendant or manager), opLivre lets it through.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum OpcoesPermissao
    {
        opNao = 0,
        opSolicitarAutorizacaoAtendente = 1,
        opSolicitarAutorizacaoGerente = 2,
        opLivre = 3
    }
}
