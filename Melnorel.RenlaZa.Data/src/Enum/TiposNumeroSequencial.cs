/*
 * DocumentosImpressos shares 0 with DocumentoImpressaoNaoFiscal, and ValePromocao is 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposNumeroSequencial
    {
        DocumentoImpressaoNaoFiscal = 0,
        DocumentosImpressos = DocumentoImpressaoNaoFiscal,
        ValePromocao = 2
    }
}
