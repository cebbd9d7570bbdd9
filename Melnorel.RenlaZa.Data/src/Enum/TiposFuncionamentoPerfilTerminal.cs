/*
 * Terminal profile mode. noPDA equals ApenasCentral (0) and noPDV equals ApenasTerminal (1).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposFuncionamentoPerfilTerminal
    {
        ApenasCentral = 0,
        ApenasTerminal = 1,
        noPDA = ApenasCentral,
        noPDV = ApenasTerminal
    }
}
