/*
 * Sale item kinds: PRODUTO and TipoItem equal Combustivel (1), and Loja equals Servico (5).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoItemVenda
    {
        Indefinido = 0,
        Combustivel = 1,
        Loja = Servico,
        NaoDefinido = Indefinido,
        PRODUTO = Combustivel,
        Servico = 5,
        TipoItem = Combustivel
    }
}
