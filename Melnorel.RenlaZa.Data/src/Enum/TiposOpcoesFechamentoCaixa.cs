/*
 * FechamentoCompleto is 0, the default. The four partial closing options take 1 to 4.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOpcoesFechamentoCaixa
    {
        FechamentoCompleto = 0,
        FechamentoParcialImpressao = 1,
        FechamentoParcialPorFuncionarioImpressao = 2,
        FechamentoParcialPorFuncionarioVisualizacao = 3,
        FechamentoParcialVisualizacao = 4
    }
}
