/*
 * Where a physical tank measurement stands on its way to the back office (MEDICAO_FISICA,
 * stored as a number). The measurements the tank screen gives (EnviarPFCParaPFCBI) are kept at the
 * shift's close and registered at the next opening as the ones waiting for it
 * (AguardandoAberturaTurno); older names of the other states share their value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesReplicacaoParaPFWin
    {
        Aguardando = AguardandoReplicacao,
        AguardandoAberturaTurno = 1,
        AguardandoReplicacao = 2,
        Concluida = 3,
        EnviarPFCParaPFCBI = AguardandoAberturaTurno,
        NaoNecessitaReplicar = Concluida
    }
}
