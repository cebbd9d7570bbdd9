namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoECF
    {
        ComprovanteCreditoDebito = 0,
        ComprovanteDeCreditoOuDebito = 1,
        ComprovanteNaoFiscal = 2,
        CupomNaoFiscal = 3,
        DocumentoNaoFiscal = 4,
        NaoFiscal = 5,
        OUTROS = 6,
        QuitacaoChequeTerceiros = 7,
        RelatorioGerencial = 8
    }
}
