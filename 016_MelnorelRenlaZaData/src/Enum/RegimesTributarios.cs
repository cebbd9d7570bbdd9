namespace Melnorel.RenlaZa.Data.Enum
{
    public enum RegimesTributarios
    {
        Isenta = 0,
        LucroPresumido = 1,
        LucroReal = 2,
        MicroEmpresaPequenoPorte = 3,
        RegimeNormal = 4,
        SimplesNacional = 5,
        SimplesNacionalExcessoSublimite = 6,
        SimplesNacional_Exclusivo = 7,
        SimplesNacional_Inclusivo = 8
    }
}
