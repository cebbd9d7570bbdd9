namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CodigosSituacaoTributaria
    {
        SubstituicaoTributaria = 0
    }
}
