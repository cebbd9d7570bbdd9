/*
 * ECF document kinds; ComprovanteDeCreditoOuDebito shares 0, and CupomNaoFiscal,
 * DocumentoNaoFiscal, NaoFiscal and QuitacaoChequeTerceiros all share 2 with ComprovanteNaoFiscal;
 * OUTROS is 6 and RelatorioGerencial is 8.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoECF
    {
        ComprovanteCreditoDebito = 0,
        ComprovanteDeCreditoOuDebito = ComprovanteCreditoDebito,
        ComprovanteNaoFiscal = 2,
        CupomNaoFiscal = ComprovanteNaoFiscal,
        DocumentoNaoFiscal = ComprovanteNaoFiscal,
        NaoFiscal = ComprovanteNaoFiscal,
        OUTROS = 6,
        QuitacaoChequeTerceiros = ComprovanteNaoFiscal,
        RelatorioGerencial = 8
    }
}
