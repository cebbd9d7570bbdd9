/*
 * Partial closing option: Nenhum 0 or OpcaoVisualizacao 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOpcoesFechamentoParcialCaixa
    {
        Nenhum = 0,
        OpcaoVisualizacao = 1
    }
}
