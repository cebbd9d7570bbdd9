/*
 * Numbers payment states 0 to 4, and the other names alias 0 to 3, so aliases compare equal and
 * ToString may print any of them.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoPagamentoConta
    {
        Concluido = 0,
        ConfirmacaoCancelada = 1,
        EmAndamento = 2,
        EmEstornoConcluido = 3,
        Estornada = 4,
        EstornoPendente = EmEstornoConcluido,
        Finalizada = Concluido,
        Inativo = EmEstornoConcluido,
        Normal = Concluido,
        PAGO = Concluido,
        Pendente = EmAndamento,
        PendeteNoPfWin = ConfirmacaoCancelada
    }
}
