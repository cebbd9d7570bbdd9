namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CodigosTributariosPAF
    {
        NaoTributado = 0,
        SubstituicaoTributaria = 1,
        Tributado = 2
    }
}
