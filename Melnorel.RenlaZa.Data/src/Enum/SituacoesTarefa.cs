/*
 * Situation of a task (TAREFA.SITUACAO). A new task waits for execution: the production queue writes
 * it Pendente, the task manager reads it back as AguardandoExecucao, so they share one number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesTarefa
    {
        AguardandoExecucao = 0,
        Concluida = 1,
        EmExecucao = 2,
        Pendente = AguardandoExecucao
    }
}
