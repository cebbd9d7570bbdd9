/*
 * API kinds: NaoInformada is 0, the default, and Fidelidade is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposApi
    {
        NaoInformada = 0,
        Fidelidade = 1
    }
}
