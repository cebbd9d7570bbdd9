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
        AbastecCliente = 68,
        AbastecFuncionario = 69,
        AbastecPendente = 70,
        AberturaCancelas = 71,
        AcessoRemoto = 72,
        AdministrativoTEF = 73,
        AlterarCliente = 74,
        AlterarPrecoBomba = 75,
        AlternarPDV = 76,
        App99 = 77,
        Atendente = 78,
        CPFCNPJ = 79,
        CalculadoraFrete = 80,
        CancelarDesconto = 81,
        Cliente = 82,
        ClienteAvulso = 83,
        ComboMix = 84,
        ConfigurarContasAbertas = 85,
        Confirmar = 86,
        ConfirmarConsumoAtendente = 87,
        ConsumoProprio = 88,
        DeclaracaoCortesia = 89,
        DeliveryFormasPagamento = 90,
        DescontoEncerrantes = 91,
        DescontoSubTotal = 92,
        DocumentoFiscal = 93,
        DocumentoFiscalComFalha = 94,
        FechaFicha = 95,
        FecharCaixa = 96,
        Fiscal = 97,
        GerarArquivoDFAC35e05 = 98,
        ImprimirQRBeltaro = 99,
        ModeloDanfe = 100,
        NotaPrazo = 101,
        OS99 = 102,
        ObservacoesPreConta = 103,
        ObservacoesPreferenciaProduto = 104,
        PreContasAbertas = 105,
        QRBeltaro = 106,
        RegraDeBonus = 107,
        RelatorioEstoque = 108,
        ResgateKMV = 109,
        SaldoRemoteCombustivel = 110,
        SaldoRemoteEstoque = 111,
        SeparacaoAbastecimento = 112,
        TransferenciaProdutosEntreEstoques = 113,
        TransferirItensTodasContas = 114,
        TrocaFormaPagamento = 115,
        Veloe = 116,
        Voltar = 117,
        // opções tratadas pela tela do PDV (014)
        DefinirClienteVenda = 118,
        AdiantamentoCredito = 119,
        AdiantamentoDebito = 120,
        FinalizarAfericao = 121,
        ConsultarEncerrantesIpiranga = 122,
        TransferenciaLocalEstoqueTecnicaComCTe = 123,
        ConsultaRapidaProduto = 124,
        verPedidosDeliveryPendentes = 125,
        FormasPagamentosQrBeltaro = 126,
        RegistrarVenda = 127
    }
}
