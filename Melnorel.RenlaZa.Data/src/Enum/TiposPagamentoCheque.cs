/*
 * How cheques are taken: the cheque screen configures itself for AVista, PreDatado, Entrada and
 * Parcelamento, and the callers and the permission check name the same ways AvistaSimples/
 * ChequeVista/ChequePedido, AvistaPreDatado/PosDatado/ChequeBoaVista/ChequePrazo and
 * AvistaPreDatadoParcelado/Parcelado, so those share one number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPagamentoCheque
    {
        Nenhum = 0,
        AVista = 1,
        AvistaPreDatado = PreDatado,
        AvistaPreDatadoParcelado = Parcelamento,
        AvistaSimples = AVista,
        ChequeBoaVista = PreDatado,
        ChequePedido = AVista,
        ChequePrazo = PreDatado,
        ChequeVista = AVista,
        Entrada = 9,
        Padrao = Nenhum,
        Parcelado = Parcelamento,
        Parcelamento = 12,
        PosDatado = PreDatado,
        PreDatado = 14
    }
}
