namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSaidaLeituraMemoriaFiscal
    {
        Arquivo = 0,
        Impressa = 1,
        Impressora = 2
    }
}
