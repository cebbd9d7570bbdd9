namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ModulosTEFDiscado
    {
        TicketCar = 1
    }
}
