namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesReplicacaoParaPFWin
    {
        Aguardando = 0,
        AguardandoAberturaTurno = 1,
        AguardandoReplicacao = 2,
        Concluida = 3,
        EnviarPFCParaPFCBI = 4,
        NaoNecessitaReplicar = 5
    }
}
