/*
 * Dial-up TEF modules by CodigoInterno, as GerenciadoresTEFDiscado.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ModulosTEFDiscado
    {
        TicketCar = (int)GerenciadoresTEFDiscado.TicketCar
    }
}
