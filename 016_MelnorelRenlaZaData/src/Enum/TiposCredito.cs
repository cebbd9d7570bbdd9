namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCredito
    {
        Cheque = 0,
        ChequeDevBase = 1,
        Cheques = 2,
        ChequesRestritoCliente = 3,
        Cliente = 4,
        Consignacao = 5,
        NotaPrazo = 6,
        NotasPrazo = 7,
        Prazo = 8,
        PrazoRestritoCliente = 9,
        TipoCheque = 10,
        TipoNotasPrazo = 11,
        TodosInternos = 12
    }
}
