/*
 * Numbers regimes 0 to 8 except 3, and MicroEmpresaPequenoPorte aliases SimplesNacional (5), so
 * ToString of 5 may return either name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum RegimesTributarios
    {
        Isenta = 0,
        LucroPresumido = 1,
        LucroReal = 2,
        MicroEmpresaPequenoPorte = SimplesNacional,
        RegimeNormal = 4,
        SimplesNacional = 5,
        SimplesNacionalExcessoSublimite = 6,
        SimplesNacional_Exclusivo = 7,
        SimplesNacional_Inclusivo = 8
    }
}
