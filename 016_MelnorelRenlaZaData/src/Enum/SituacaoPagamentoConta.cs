namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoPagamentoConta
    {
        Concluido = 0,
        ConfirmacaoCancelada = 1,
        EmAndamento = 2,
        EmEstornoConcluido = 3,
        Estornada = 4,
        EstornoPendente = 5,
        Finalizada = 6,
        Inativo = 7,
        Normal = 8,
        PAGO = 9,
        Pendente = 10,
        PendeteNoPfWin = 11
    }
}
