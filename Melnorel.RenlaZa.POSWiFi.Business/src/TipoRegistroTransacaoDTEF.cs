/*
 * Kind of card transaction a DTEF terminal reports (InteracaoPOSDTEF.obterDadosTransacaoTEF),
 * numbered like the terminal's own transaction codes where it gives one.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public enum TipoRegistroTransacaoDTEF
    {
        UnidentifiedCard = 0,
        Credit = 1,
        Debit = 2,
        Voucher = 4,
        PIX = 25
    }
}
