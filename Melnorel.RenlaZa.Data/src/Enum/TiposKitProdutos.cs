/*
 * Product kit kind. Five names map to 0 (Nenhum), and Promocao shares 2 with Producao.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposKitProdutos
    {
        Nenhum = 0,
        Kit = 1,
        ktpNaoEKit = Nenhum,
        NAO_E_KIT = Nenhum,
        NaoKit = Nenhum,
        NaoUtilizado = Nenhum,
        Producao = 2,
        Promocao = Producao
    }
}
