/*
 * Uses three values, Aberta 0, Baixada 1 and Cancelada 2, and the other nine names alias them, so
 * Paga equals Baixada.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesNotaPrazo
    {
        Aberta = 0,
        Baixada = 1,
        Cancelada = 2,
        Cancelado_Abatido = Cancelada,
        EmAberto = Aberta,
        Excluida = Cancelada,
        Liberada = Aberta,
        Liquidada = Baixada,
        Paga = Baixada,
        Pendente = Aberta,
        Quitado = Baixada,
        RECEBIDA = Baixada
    }
}
