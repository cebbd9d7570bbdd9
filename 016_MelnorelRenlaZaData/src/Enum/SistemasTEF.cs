namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SistemasTEF
    {
        Nenhum = 0,
        Auttar = 1,
        Cappta = 2,
        Cliente_DTEF = 3,
        CliSiTef = 4,
        DTEF = 5,
        DTEF_Resende = 6,
        NaoUtilizado = 7,
        PGWeb = 8,
        QRBeltaro = 9,
        SiTef = 10,
        TEF_Auttar = 11,
        TEFDedicado = 12
    }
}
