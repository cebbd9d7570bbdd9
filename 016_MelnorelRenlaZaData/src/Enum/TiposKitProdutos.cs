namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposKitProdutos
    {
        Nenhum = 0,
        Kit = 1,
        ktpNaoEKit = 2,
        NAO_E_KIT = 3,
        NaoKit = 4,
        NaoUtilizado = 5,
        Producao = 6,
        Promocao = 7
    }
}
