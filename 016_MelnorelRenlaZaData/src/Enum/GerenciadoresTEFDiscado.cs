namespace Melnorel.RenlaZa.Data.Enum
{
    public enum GerenciadoresTEFDiscado
    {
        CarSiTef = 1,
        ConveniosSO31 = 2,
        SEMPARAR = 3,
        TicketCar = 4
    }
}
