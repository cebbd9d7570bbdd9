namespace Melnorel.RenlaZa.Data.Enum
{
    public enum GerenciadoresTEF
    {
        CliSiTefTickCar = 1,
        CliSiTefValeCard = 2,
        QRBeltaro = 3
    }
}
