/*
 * Specific TEF functions: 0 means none, and 1 to 9 cover card, administrative, cancellation,
 * balance, Pix and wallet operations. Keep this list in step with the classes the note names.
 * The same function is written under other names: NenhumaFuncao is Nenhuma, the cancellation and
 * administrative functions the drivers record are read back as FuncaoCancelamento and
 * DTEFTransacaoAdministrativa, and the QR payments of the SmartPOS (PAGAMENTO_QRLINX_*) are the QR
 * Beltaro functions of the till.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    // *************** ATENÇÃO: ***************
    // ao alterar essa classe, alterar a classe FuncoesEspecificasTefDC e a classe AuxiliarFuncoesEspecificasTEF
    public enum FuncoesEspecificasTEF
    {
        Nenhuma = 0,
        Debito = 1,
        Credito = 2,
        Voucher = 3,
        Frota = 4,
        Administrativa = 5,
        Cancelamento = 6,
        Saldo = 7,
        Pix = 8,
        CarteiraDigital = 9,
        CFP_Win = 10,
        CancelamentoPagamentoQRBeltaro = 11,
        CreditoAVistaLojista = 12,
        DebitoAVista = 13,
        FE_ADM_VENDA_CREDITO = 14,
        FE_ADM_VENDA_DEBITO_CDC = 15,
        FE_DESCONHECIDA = 16,
        NenhumaFuncao = Nenhuma,
        PagamentoParcelado = 18,
        PixQrBeltaro = 19,
        PreAutorizacaoChequeGarantido = 20,
        Presente = 21,
        SaldoQrBeltaro = 22,
        TransacaoDelivery = 23,
        ValeCombustivel = 24,
        ValeRefeicao = 25,
        CC_CanceladaVendaCredito = 26,
        CD_CanceladaVendaDebito = 27,
        CV_CanceladaVendaVoucher = 28,
        CX_CanceladaPix = 29,
        PAGAMENTO_QRLINX_CREDITO = CreditoAVistaLojista,
        PAGAMENTO_QRLINX_DEBITO = DebitoAVista,
        PAGAMENTO_QRLINX_PIX = PixQrBeltaro,
        PAGAMENTO_QRLINX_SALDO = SaldoQrBeltaro,
        DTEFTransacaoAdministrativa = Administrativa,
        FuncaoCancelamento = Cancelamento
    }
}
