namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoItemVenda
    {
        Indefinido = 0,
        Combustivel = 1,
        Loja = 2,
        NaoDefinido = 3,
        PRODUTO = 4,
        Servico = 5,
        TipoItem = 6
    }
}
