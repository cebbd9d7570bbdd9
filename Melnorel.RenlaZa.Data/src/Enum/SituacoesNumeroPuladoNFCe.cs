/*
 * Holds one member, Pulado, at 0, so it equals the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesNumeroPuladoNFCe
    {
        Pulado = 0
    }
}
