/*
 * TEF system of a pending TEF record (PendenciaTEF.SistemaTEF) and of a card payment
 * (TEF.ObterSistemaTEFUsadoPagamentoCartao). The record is written under one name and read back
 * under another (Auttar pending records are written as Cappta, D-TEF ones as Cliente_DTEF or
 * TEFDedicado, the checks ask for TEF_Auttar, DTEF_Resende, CliSiTef), so the spellings of one
 * system share its number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SistemasTEF
    {
        Nenhum = 0,
        Auttar = 1,
        Cappta = Auttar,
        Cliente_DTEF = DTEF,
        CliSiTef = SiTef,
        DTEF = 5,
        DTEF_Resende = DTEF,
        NaoUtilizado = Nenhum,
        PGWeb = 8,
        QRBeltaro = 9,
        SiTef = 10,
        TEF_Auttar = Auttar,
        TEFDedicado = DTEF
    }
}
