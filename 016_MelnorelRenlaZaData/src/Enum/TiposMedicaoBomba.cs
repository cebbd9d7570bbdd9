namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMedicaoBomba
    {
        Continua = 0,
        Eletronica = 1,
        Litros = 2,
        Mecanica = 3,
        PulseAFIP = 4,
        Valor = 5
    }
}
