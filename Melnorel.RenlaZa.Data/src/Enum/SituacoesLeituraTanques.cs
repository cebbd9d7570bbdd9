/*
 * Pendente aliases AguardandoExecucaoCaixa at 1, and the default 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesLeituraTanques
    {
        AguardandoExecucaoCaixa = 1,
        Pendente = AguardandoExecucaoCaixa
    }
}
