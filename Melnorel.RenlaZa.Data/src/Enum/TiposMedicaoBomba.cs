/*
 * Mecanica, PulseAFIP and Valor are 0. Eletronica, Continua and Litros are 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMedicaoBomba
    {
        Continua = Eletronica,
        Eletronica = 1,
        Litros = Eletronica,
        Mecanica = 0,
        PulseAFIP = Mecanica,
        Valor = Mecanica
    }
}
