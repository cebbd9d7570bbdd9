namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPagamentoCheque
    {
        Nenhum = 0,
        AVista = 1,
        AvistaPreDatado = 2,
        AvistaPreDatadoParcelado = 3,
        AvistaSimples = 4,
        ChequeBoaVista = 5,
        ChequePedido = 6,
        ChequePrazo = 7,
        ChequeVista = 8,
        Entrada = 9,
        Padrao = 10,
        Parcelado = 11,
        Parcelamento = 12,
        PosDatado = 13,
        PreDatado = 14
    }
}
