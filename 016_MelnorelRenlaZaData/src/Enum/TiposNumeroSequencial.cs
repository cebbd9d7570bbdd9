namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposNumeroSequencial
    {
        DocumentoImpressaoNaoFiscal = 0,
        DocumentosImpressos = 1,
        ValePromocao = 2
    }
}
