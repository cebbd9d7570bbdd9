/*
 * Aliases share their base value: Cheques, ChequesRestritoCliente and TipoCheque are Cheque (0);
 * Consignacao, Prazo and other prazo names are NotaPrazo (6).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCredito
    {
        Cheque = 0,
        ChequeDevBase = 1,
        Cheques = Cheque,
        ChequesRestritoCliente = Cheque,
        Cliente = 4,
        Consignacao = NotaPrazo,
        NotaPrazo = 6,
        NotasPrazo = NotaPrazo,
        Prazo = NotaPrazo,
        PrazoRestritoCliente = NotaPrazo,
        TipoCheque = Cheque,
        TipoNotasPrazo = NotaPrazo,
        TodosInternos = 12
    }
}
