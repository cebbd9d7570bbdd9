/*
 * Specific TEF functions: 0 means none, and 1 to 9 cover card, administrative, cancellation,
 * balance, Pix and wallet operations. Keep this list in step with the classes the note names.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    // *************** ATENÇÃO: ***************
    // ao alterar essa classe, alterar a classe FuncoesEspecificasTefDC e a classe AuxiliarFuncoesEspecificasTEF
    public enum FuncoesEspecificasTEF
    {
        Nenhuma = 0,
        Debito = 1,
        Credito = 2,
        Voucher = 3,
        Frota = 4,
        Administrativa = 5,
        Cancelamento = 6,
        Saldo = 7,
        Pix = 8,
        CarteiraDigital = 9
    }
}
