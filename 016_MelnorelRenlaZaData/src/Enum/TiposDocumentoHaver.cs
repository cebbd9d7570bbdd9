namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoHaver
    {
        Caixa = 0,
        Cheque = 1,
        ChequeCliente = 2,
        DevolucaoMercadoria = 3,
        Dinheiro = 4,
        EM_CHEQUE = 5,
        EM_DINHEIRO = 6,
        Nota = 7,
        QUITACAO = 8,
        RECEITA = 9,
        Troco = 10,
        VendaAPrazo = 11,
        VendaMerc = 12
    }
}
