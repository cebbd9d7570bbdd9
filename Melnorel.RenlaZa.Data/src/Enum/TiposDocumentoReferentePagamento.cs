/*
 * Document that a payment refers to, numbered 0 to 7, each with one name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoReferentePagamento
    {
        ComprovanteOperacoesNaoFiscaisECF = 0,
        ComprovanteVendaECF = 1,
        NotaFiscal = 2,
        Quitacao = 3,
        Receita = 4,
        ReducaoZ = 5,
        Venda = 6,
        VendaAvulsaManual = 7
    }
}
