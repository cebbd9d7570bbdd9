namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoFalhaInicializacao
    {
        FalhaInicializacaoImpressoraNaoFiscal = 0,
        ImpressoraNaoFiscal = 1
    }
}
