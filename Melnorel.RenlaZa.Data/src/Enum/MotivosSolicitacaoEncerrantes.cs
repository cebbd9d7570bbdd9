/*
 * The first five members take the implicit values 0 to 4. The aliases FechamentoCaixa (2),
 * FechamentoParcialCaixa (1) and PreecherValoresAnteriores_AbetraturaCaixa (0) reuse them. After
 * that, Normal is 7, FechamentoTurno 9, EncerrantesNaoDisponiveisWebService 10 and Nenhum 11. The
 * values 5, 6 and 8 have no member.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum MotivosSolicitacaoEncerrantes
    {
        AberturaOuEntradaCaixa,
        FechamentoCaixaParcial,
        FechamentoCaixaDefinitivo,
        EmissaoCupomRemanescenteIndependente,
        ReplicacaoPeriodicaDosEncerrantes,
        FechamentoCaixa = FechamentoCaixaDefinitivo,
        FechamentoParcialCaixa = FechamentoCaixaParcial,
        Normal = 7,
        PreecherValoresAnteriores_AbetraturaCaixa = AberturaOuEntradaCaixa,
        FechamentoTurno = 9,
        EncerrantesNaoDisponiveisWebService = 10,
        Nenhum = 11
    }
}
