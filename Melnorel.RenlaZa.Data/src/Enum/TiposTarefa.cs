/*
 * Kind of a task of the task manager (TAREFA.TIPO_TAREFA): a print task (Impressao, also ImpressaoDocumento,
 * ImpressaoFila, TarefaImpressao) or a SAT task (ComandosSAT, also ComandoSAT, MonitoramentoSAT,
 * TarefaSAT); the task creators and the queue monitors of the several versions use those names.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposTarefa
    {
        Nenhum = 0,
        ComandoSAT = ComandosSAT,
        ComandosSAT = 2,
        Impressao = 3,
        ImpressaoDocumento = Impressao,
        ImpressaoFila = Impressao,
        MonitoramentoSAT = ComandosSAT,
        TarefaImpressao = Impressao,
        TarefaSAT = ComandosSAT
    }
}
