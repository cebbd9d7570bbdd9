/*
 * Situation of a cheque (CHEQUE.SITUACAO; the procedures count open cheques as 5). The versions of
 * the till and of the replication name the same situations differently, so those share one
 * number: a cheque received at the till is open (EmAberto, also written EmSeuPoder, Retido and, by
 * the replication, Caixa); a settled cheque deleted in the back office is Baixado (Desativado); a
 * cheque of a receipt is Devolvido (Recebido); a cheque of a cancelled sale is Cancelado
 * (Extornado).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesCheque
    {
        Baixado = 0,
        Caixa = EmAberto,
        Cancelado = 2,
        Desativado = Baixado,
        Devolvido = 4,
        EmAberto = 5,
        EmSeuPoder = EmAberto,
        Extornado = Cancelado,
        Recebido = Devolvido,
        Retido = EmAberto
    }
}
