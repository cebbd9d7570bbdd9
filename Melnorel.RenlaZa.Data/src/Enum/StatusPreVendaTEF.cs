/*
 * Situation of a TEF pre-sale of a POS terminal (PRE_VENDA_TEF). The terminal controllers (D-TEF,
 * SiTef and PayGo Wi-Fi, Auttar) and the till's finishing code name the same situation
 * differently, so the spellings share one number: a pre-sale finished with its fiscal document is
 * Finalizada (FinalizadoComSucesso, FinalizadaComComprovantes, VendaEfetivada, ImpressaoTEFConcluida,
 * Aprovada, which the terminal confirms); still waiting for the fiscal receipt is
 * AguardandoComprovanteFiscal (FinalizadaSemComprovantes); issuing it is EmAndamento
 * (ProcessandoEmissaoComprovanteFiscal); a failed print is ErroNaImpressao (ErroImpressaoVenda,
 * ImpressaoFalhaDevidoErro); a payment registered and waiting to be finished is
 * PagamentoProcessadoTEF (PagamentoEfetuado); a capture in progress is EmCaptura
 * (CapturandoPagamento).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StatusPreVendaTEF
    {
        Indefinido = 0,
        Aberta = 1,
        AguardandoComprovanteFiscal = 2,
        AguardandoPagamento = 3,
        Aprovada = Finalizada,
        AutorizacaoRejeitadaAguardandoEstorno = 5,
        AutorizacaoRejeitadaFinalizar = 6,
        Cancelado = 7,
        CapturandoPagamento = EmCaptura,
        CapturaTransacaoOk = 9,
        ComCapturaTransacao = 10,
        EmAndamento = 11,
        EmCaptura = 12,
        ErroImpressaoVenda = ErroNaImpressao,
        ErroNaImpressao = 14,
        Finalizada = 15,
        FinalizadaComComprovantes = Finalizada,
        FinalizadaComErroPOS = 17,
        FinalizadaSemComprovantes = AguardandoComprovanteFiscal,
        FinalizadoComSucesso = Finalizada,
        ImpressaoComprovanteTEFPendenteImpressoraCaixa = 20,
        ImpressaoComprovanteTEFPendenteImpressoraPOS = 21,
        ImpressaoFalhaDevidoErro = ErroNaImpressao,
        ImpressaoNecessitaDeChecagemManual = 23,
        ImpressaoTEFCancelada = 24,
        ImpressaoTEFConcluida = Finalizada,
        NaoAutorizada = 26,
        OutroErro = 27,
        PagamentoEfetuado = PagamentoProcessadoTEF,
        PagamentoProcessadoTEF = 29,
        PreVendaAbortadaPeloCaixa = 30,
        PreVendaDescartada = 31,
        PreVendaSalva = 32,
        PreVendaUsadaOutroTEF = 33,
        ProcessandoEmissaoComprovanteFiscal = EmAndamento,
        TransacaoTEFCancelada = 35,
        TransacaoTEFNaoIdentificada = 36,
        VendaEfetivada = Finalizada
    }
}
