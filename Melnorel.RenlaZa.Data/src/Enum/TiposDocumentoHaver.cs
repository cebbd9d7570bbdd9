/*
 * Values 0, 1, 3, 4, 10 and 12 with aliases. VendaAPrazo is Caixa (0), QUITACAO and EM_CHEQUE are
 * Cheque (1), and Nota is Troco (10).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoHaver
    {
        Caixa = 0,
        Cheque = 1,
        ChequeCliente = Cheque,
        DevolucaoMercadoria = 3,
        Dinheiro = 4,
        EM_CHEQUE = Cheque,
        EM_DINHEIRO = Dinheiro,
        Nota = Troco,
        QUITACAO = Cheque,
        RECEITA = VendaMerc,
        Troco = 10,
        VendaAPrazo = Caixa,
        VendaMerc = 12
    }
}
