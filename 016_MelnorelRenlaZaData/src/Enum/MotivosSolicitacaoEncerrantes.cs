namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// No explicit values, so they run 0 to 4 in declaration order; reordering changes every stored
    /// value.
    /// </summary>
    public enum MotivosSolicitacaoEncerrantes
    {
        AberturaOuEntradaCaixa,
        FechamentoCaixaParcial,
        FechamentoCaixaDefinitivo,
        EmissaoCupomRemanescenteIndependente,
        ReplicacaoPeriodicaDosEncerrantes,
        FechamentoCaixa,
        FechamentoParcialCaixa,
        Normal,
        PreecherValoresAnteriores_AbetraturaCaixa,
        FechamentoTurno,
        EncerrantesNaoDisponiveisWebService,
        Nenhum
    }
}
