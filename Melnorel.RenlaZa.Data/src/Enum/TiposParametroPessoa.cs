/*
 * Person parameter: DiasParaVencer 1, RestringirVendaNota 2. The number 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposParametroPessoa
    {
        DiasParaVencer = 1,
        RestringirVendaNota = 2
    }
}
