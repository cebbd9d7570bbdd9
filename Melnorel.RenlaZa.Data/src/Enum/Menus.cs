/*
 * Gives each menu action a numeric code; the entries after Cancelar mix new codes with alias names
 * that reuse an earlier code, so several names can stand for one action. An alias is the same
 * constant as its target, so a switch over Menus can hold only one case per value. Enum.ToString
 * or Enum.GetName on a shared value returns one of its names with no set choice, so compare values
 * rather than name strings.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Terminal menu actions. The values run from 0 to 67 with no gaps and are likely persisted or
    /// mapped to keys, so add new actions at the end instead of inserting, which would shift every
    /// later value.
    /// </summary>
    public enum Menus
    {
        /// <summary>
        /// Menu RDV - Alterna entre Documento Fiscal e Cupom Nãofiscal 
        /// </summary>
        AlternarDocumentoFiscal = 0,

        /// <summary>
        /// Menu RDV - Alterna entre o tipo de modelo de impressão para Documento Fiscal quando utilizado NFe e NFCe
        /// </summary>
        AlternarModeloImpressaoDocumentoFiscal = 1,


        MenuFiscal = 2,
        VincularNotaFiscalManual = 3,
        GerenciarDocumentosFiscaisEmSituacaoAlerta = 4,

        PagamentoRapidoDinheiro = 5,

        PagamentoRapidoTEF = 6,

        PagamentoRapidoPOS = 7,


        PagamentoRapidoCheque = 8,
        PagamentoRapidoNotaPrazo = 9,

        /// <summary>
        /// Value 10 also answers to FechaFicha and RegistrarVenda, so code that tests any of the
        /// three sees the same action.
        /// </summary>
        FormasPagamento = 10,
        ConsultarPreContasAbertas = 11,
        ImprimirConferenciaConta = 12,
        TransferenciaItensEntreContas = 13,
        IncluirObservacaoPreConta = 14,
        IncluirObservacaoItem = 15,

        Sangria = 16,
        Despesa = 17,

        Suprimento = 18,

        Receita = 19,

        CorrespondenteBancario = 20,

        RecargaCelular = 21,

        ColetaSangria = 22,

        PerdaOuConsumoProprio = 23,
        DescontoSubtotal = 24,
        CancelarDescontoSubtotal = 25,
        
        CancelarVenda = 26,
        CancelarItem = 27,

        UltimosLancamentos = 28,
        Reimpressao = 29,
        Fechamentos = 30,

        /// <summary>
        /// Codes 31, 32 and 33 are reused further down by AbastecPendente, AbastecFuncionario and
        /// AbastecCliente.
        /// </summary>
        AbastecimentosPendentes = 31,
        AbastecimentosPendentesPorFuncionario = 32,
        AbastecimentosPendentesPorCliente = 33,
        DivisaoAbastecimentoPendente = 34,

        Haver = 35,
        AdiantamentoVale = 36,
        Quitacao = 37,

                
        Afericao = 38,

        MedicaoTanqueTurno = 39,

        ConsultaMedicao = 40,


        CalculoAutomaticoFrete = 41,

        TrocaFormaPgto = 42,
        HistoricoVendas = 43,
        InformarAtendente = 44,
        InformarCliente = 45,
        InformarCPFCNPJ = 46,
        IdentificacaoClienteAvulso = 47,
        AlterarClientePreConta = 48,
        ReducaoZ = 49,
        AdministracaoTEF = 50,
        ImprimirCupomRemanescente = 51,
        SaldoRemanescenteEstoque = 52,
        RelatorioEncerrantes = 53,
        TransferenciaLocalEstoque = 54,
        RelatorioEstoquePrateleira = 55,
        AbrirGaveta=56,
        ConsultarCPFCNPJ = 57,
        DescargaTanque = 58,


        DescontinuidadeEncerrante = 59,

        AlternarEntrePDVePDA = 60,
        Calculadora = 61,
        
        ConfirmarEntradaDados = 62,
        ConfirmarOperacao = 63,
        VoltarPasso = 64,

        GerarArquivoDFAtoCotepe3505 = 65,
        ImportarPreContaServicoIntegradorExterno = 66,

        Cancelar = 67,
        /// <summary>
        /// Alias of 33. This line and the two after it take no new code, so the next new code,
        /// AberturaCancelas, is 71, and 68 to 70 belong to no member.
        /// </summary>
        AbastecCliente = AbastecimentosPendentesPorCliente,
        AbastecFuncionario = AbastecimentosPendentesPorFuncionario,
        AbastecPendente = AbastecimentosPendentes,
        AberturaCancelas = 71,
        AcessoRemoto = 72,
        AdministrativoTEF = AdministracaoTEF,
        AlterarCliente = AlterarClientePreConta,
        AlterarPrecoBomba = 75,
        AlternarPDV = AlternarEntrePDVePDA,
        App99 = 77,
        Atendente = InformarAtendente,
        CPFCNPJ = InformarCPFCNPJ,
        CalculadoraFrete = CalculoAutomaticoFrete,
        CancelarDesconto = CancelarDescontoSubtotal,
        Cliente = InformarCliente,
        ClienteAvulso = IdentificacaoClienteAvulso,
        ComboMix = 84,
        ConfigurarContasAbertas = ImprimirConferenciaConta,
        Confirmar = 86,
        /// <summary>
        /// Refers forward to FinalizarAfericao, which itself equals PerdaOuConsumoProprio, so this
        /// resolves to 23; it is not ConsumoProprio, which is 88.
        /// </summary>
        ConfirmarConsumoAtendente = FinalizarAfericao,
        ConsumoProprio = 88,
        DeclaracaoCortesia = VincularNotaFiscalManual,
        DeliveryFormasPagamento = 90,
        DescontoEncerrantes = DescontinuidadeEncerrante,
        DescontoSubTotal = DescontoSubtotal,
        DocumentoFiscal = AlternarDocumentoFiscal,
        DocumentoFiscalComFalha = GerenciarDocumentosFiscaisEmSituacaoAlerta,
        FechaFicha = FormasPagamento,
        FecharCaixa = 96,
        Fiscal = MenuFiscal,
        GerarArquivoDFAC35e05 = GerarArquivoDFAtoCotepe3505,
        /// <summary>
        /// Resolves through the later FormasPagamentosQrBeltaro to 126, a different value from
        /// QRBeltaro (106).
        /// </summary>
        ImprimirQRBeltaro = FormasPagamentosQrBeltaro,
        ModeloDanfe = AlternarModeloImpressaoDocumentoFiscal,
        NotaPrazo = PagamentoRapidoNotaPrazo,
        OS99 = ImportarPreContaServicoIntegradorExterno,
        ObservacoesPreConta = IncluirObservacaoPreConta,
        ObservacoesPreferenciaProduto = IncluirObservacaoItem,
        PreContasAbertas = ConsultarPreContasAbertas,
        QRBeltaro = 106,
        RegraDeBonus = 107,
        RelatorioEstoque = RelatorioEstoquePrateleira,
        ResgateKMV = 109,
        /// <summary>
        /// Code 51 has three names: ImprimirCupomRemanescente, this one and another alias further
        /// down.
        /// </summary>
        SaldoRemoteCombustivel = ImprimirCupomRemanescente,
        SaldoRemoteEstoque = SaldoRemanescenteEstoque,
        SeparacaoAbastecimento = DivisaoAbastecimentoPendente,
        TransferenciaProdutosEntreEstoques = TransferenciaLocalEstoque,
        TransferirItensTodasContas = TransferenciaItensEntreContas,
        TrocaFormaPagamento = TrocaFormaPgto,
        Veloe = 116,
        Voltar = VoltarPasso,
        // opções tratadas pela tela do PDV (014)
        DefinirClienteVenda = 118,
        /// <summary>
        /// AdiantamentoCredito maps to AdiantamentoVale (36) while AdiantamentoDebito maps to Haver
        /// (35), so these two aliases do not share a value.
        /// </summary>
        AdiantamentoCredito = AdiantamentoVale,
        AdiantamentoDebito = Haver,
        FinalizarAfericao = PerdaOuConsumoProprio,
        ConsultarEncerrantesIpiranga = ImprimirCupomRemanescente,
        TransferenciaLocalEstoqueTecnicaComCTe = 123,
        ConsultaRapidaProduto = 124,
        /// <summary>
        /// Equals DeliveryFormasPagamento, 90.
        /// </summary>
        verPedidosDeliveryPendentes = DeliveryFormasPagamento,
        FormasPagamentosQrBeltaro = 126,
        /// <summary>
        /// C# allows two members with the same value, so a new entry whose code repeats one already
        /// used becomes an alias without any warning.
        /// </summary>
        RegistrarVenda = FormasPagamento
    }
}
