namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCartao
    {
        Nenhum = 0,
        Ambos = 1,
        CartaoCredito = 2,
        CartaoDebito = 3,
        Credito = 4,
        CreditoVista = 5,
        Debito = 6,
        Desconhecido = 7,
        Nulo = 8,
        OUTROS = 9,
        OutrosCastoes = 10,
        Parcelado = 11
    }
}
