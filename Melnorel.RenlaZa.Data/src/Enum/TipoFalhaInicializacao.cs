/*
 * Start-up failure kinds; both names share the value 1, and none is 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoFalhaInicializacao
    {
        FalhaInicializacaoImpressoraNaoFiscal = ImpressoraNaoFiscal,
        ImpressoraNaoFiscal = 1
    }
}
