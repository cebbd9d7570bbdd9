/*
 * Stock-transfer permission read from a profile: opNao blocks, values below opLivre ask for a
 * password (attendant 1, cashier 2, manager 3), opLivre (4) lets it through.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum OpcoesPermissao
    {
        opNao = 0,
        opSolicitarAutorizacaoAtendente = 1,
        opSolicitarAutorizacaoGerente = 3,
        opLivre = 4
    }
}
