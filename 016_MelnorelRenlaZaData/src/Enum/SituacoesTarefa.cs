namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesTarefa
    {
        AguardandoExecucao = 0,
        Concluida = 1,
        EmExecucao = 2,
        Pendente = 3
    }
}
