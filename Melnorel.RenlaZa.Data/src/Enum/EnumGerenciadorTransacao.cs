/*
 * Manager of a card transaction, compared with DetalhePagamentoCartao.GerenciadorId: the same Ids
 * as GerenciadoresTEF.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum EnumGerenciadorTransacao
    {
        QRBeltaro = (int)GerenciadoresTEF.QRBeltaro
    }
}
