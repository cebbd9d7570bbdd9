/*
 * Printable document kinds numbered 0 to 3, with Outros as the last.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoDocumentoImprimir
    {
        Comprovante = 0,
        CupomNaoFiscal = 1,
        DANFe_NFCe_HTML = 2,
        Outros = 3
    }
}
