/*
 * Current account kinds with a single member, CaixaFisico, at 3.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposContaCorrente
    {
        CaixaFisico = 3
    }
}
