/*
 * Identifiers of optional behaviours for reports, fueling nozzles and fiscal documents, numbered
 * explicitly from 0 to 27 without gaps. Because each value is written out, reordering lines
 * changes no number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FuncionalidadesEspeciais
    {
        /// <summary>
        /// Values 0 to 4 select managerial reports about calibration, totalizer discontinuity, and
        /// nozzles losing or regaining communication, including those without communication at Z
        /// reduction.
        /// </summary>
        ImprimirRelatorioGerencialAfericao = 0,

        ImprimirRelatorioDescontinuidadeEncerrante = 1,

        ImprimirRelatorioPerdaComunicacaoBico = 2,

        ImprimirRelatorioRetornoComunicacaoBico = 3,

        ImprimirRelatorioBicosSemComunicacaoJuntoReducaoZ = 4,

        /// <summary>
        /// No momento que fechar o caixa trazer a mensagem e bloquear no abastecimento do respectivo Bico referente a encerrante, habilitando apenas a função de recarregar do coletor, ou seja, realizar o comando MudouBomba de forma a criar uma nova sequência de encerrante, caso esteja trabalhando conforme instruções abaixo.
        /// Registro que trata descontinuidade encerrante.
        /// </summary>
        BloquearBicoDescontinuidadeEncerrante = 5,

        ImprimirInformacoesDetalhadasRelatorioControleEncerrantes = 6,

        ExigirAutorizacaoParaReplicarDadosCombustiveis = 7,

        // Registrar NFs emitidas manualmente na base do PF Win
        // Na tela separada do cupom fiscal
        RegistrarNFsEmitidasManualmenteEmTelaDiferente = 8,

        // Na tela do cupom fiscal (igual o Protheus faz)
        RegistrarNFsEmitidasManualmenteNaMesmaTelaCupomFiscal = 9,

        ImprimirMensagemComplementarNotaLegal = 10,

        /// <summary>
        /// Values 11 and 12 concern generating an official fiscal file and checking MD5 hashes
        /// against a list of authenticated files.
        /// </summary>
        GerarArquivoDFAtoCotepe3505 = 11,

        ValidarMD5ListaArquivosAutenticados = 12,

        IncluirDadosAbastecimentosNosDadosAdicionais_NFCe_e_NFe = 13,

        PermitirCalculoEncerrantesAbastecimentosSemAutomacaoBombas = 14,

        OmitirRegistrosP2E2EmArquivosGeradosJuntoSegundaRZEmDiante = 15,

        MostrarStatusAbastecimentoVendaCanceladaNoArquivoRegistrosPAFECF = 16,

        ImprimirReferenciaAbastecimentoVendaCanceladaCupomFiscalPAFECF = 17,

        /// <summary>
        /// 18 covers NFC-e authorised for fueling without both the start and end totalizer
        /// readings; 19 makes the monthly MF-e/MFD files come with the month's first Z reduction.
        /// </summary>
        SefazAutorizandoNFCeAbastecimentoSemEncerrantesInicialEFinal = 18,

        GerarArquivosMensaisMFeMFDJuntoPrimeiraRZMes = 19,

        /// <summary>
        /// Para restaurantes, por enquanto, imprimir na impressora fiscal
        /// Se indicar que pode imprimir em impressora não fiscal, não ir para o caixa digital.
        /// Ver comentários do tratamento da funcionalidade, onde concatena os cupons
        /// </summary>
        ImprimirOrdemProducaoEOrdemEntregaEmImpressoraNaoFiscal = 20,

        /// <summary>
        /// Na abertura, fechamento e durante o uso do terminal  verificar a qtde de pendências de redução Z e bloquear em caso de 10 ou mais.
        /// </summary>
        BloquearSistemaQuandoExistiremDezXMLsReducaoZComEnvioPendente = 21,

        /// <summary>
        /// Value 21 above uses a threshold of ten pending Z-reduction XMLs; 22 to 27 are
        /// restrictions on screens, missing fuelings, interstate NFC-e and fuel sales.
        /// </summary>
        MostrarMensagemMenuFiscalInacessivelNestaTela = 22,

        CriarAbastecimentosFaltantesNaSequenciaDoEncerrante = 23,

        ImpedirEmissaoNFCeInterestadual_CFOP5667 = 24,

        ImpedirCancelamentoVendaCombustivel = 25,

        /// <summary>
        /// Deve adicionar essas informações na tag obs cont e nos dados adicionais da NFC-e.
        /// </summary>
        IncluirDadosGrupoEncerranteAbastecimentoNaTagObsContENosDadosAdicionais_NFCe = 26,

        ImpedirEmissaoNFeCombustivelLubrificante = 27,

        SefazAutorizandoNFCeAbastecimentoSemTagsGrupoEncerrante = SefazAutorizandoNFCeAbastecimentoSemEncerrantesInicialEFinal,
        AlteracaoLeituraERPICMSCaixaLivre = 29,
        AutorizadoBaseRegulacaoImpostos,
        AutorizadoImunidadeAliquotasECF,
        BLOQUEIO_OPERACIONAL,
        BaixarAbastecimentosPendentesCaixa,
        BarramentoFiscal,
        BombaEncerranteCheckOutCaixa,
        BriroNia,
        CAN0655,
        COLETAR_DADOS_CHEQUE,
        COMBUSTIVELEX2019,
        COMBUSTIVEL_GEROU_TESTE,
        CONTINGENCIA_SCAN,
        CONTROLE_DIVERGENCIA_ENCERRANTE,
        CONTROLE_ENTRADA_ESTOQUE,
        CalcularEncerranteAbastecimentoManualSemAutomacao = PermitirCalculoEncerrantesAbastecimentosSemAutomacaoBombas,
        ControleEstoque = 45,
        CupomRemanescenteSomenteBicosSemDivergencias,
        ECF_CONVENIO115,
        EXIBIR_PISCOFINS_ALIQ_NULOS_PROD_CODCFOP,
        EmitirReferenciaAbastecimentoCupom,
        EmitirRelatoriosGerenciaisNaoFiscais,
        EnviarInformacoesSobreAbastecimentoDeCombustivelParaTextoComplementarDaNFCe,
        FiltrarCupomFiscalBomba,
        GERAR_RECARGA_SEG_VIA_ARQ_ESPECIFICO,
        IMPRIMIR_CHEQUES_IMPRESSORA,
        IMP_2_VIA_HOMOLOGACAO_PAF,
        ImportacaoDadosPafEcfInconsistente,
        MOBILE,
        MensagemTransmissaoArquivoBlocoXPendenteBloquearMenuFiscal,
        ModoEmergenciaPAFECF,
        NF2VENDAOLNFCE,
        NFCE_E_VENDA_DE_ITENS_COMBUSTIVEIS_PARA_MOTOCICLETAS_PRODUTORES_RURAIS_ESTADO_RJ,
        NFCeParaRestaurante,
        NFeExclusiva,
        NaoImprimirEncerranteCupom,
        OFERTANDO_PERSONALIZACOES_EM_EVOLUCAO,
        OPECF,
        PED_PRE_VENDA_COMO_COMANDA,
        PED_PRE_VENDA_COMO_DAV,
        PED_PRE_VENDA_COMO_DAV_OS,
        PED_PRE_VENDA_COMO_ORCAMENTO,
        PED_PRE_VENDA_COMO_PRE_VENDA,
        RECEBER_REAJUSTE_PRECO_AUTOMATICO,
        RECURSOS_AUTOMACAO,
        RECURSOS_FILA2,
        RECURSOS_FUT,
        REMESSA_NFCE,
        RESTRINGIR_ALTERACAO_QTDADE,
        RegistrarNotaFiscalEmitidaManualmenteMesmaTelaMensagemEspecifica = RegistrarNFsEmitidasManualmenteNaMesmaTelaCupomFiscal,
        RegistrarNotaFiscalEmitidaManualmenteTelaDiversaMensagemRG = RegistrarNFsEmitidasManualmenteEmTelaDiferente,
        RelatorioBicosSemComunicacao = ImprimirRelatorioBicosSemComunicacaoJuntoReducaoZ,
        RelatorioPerdaComunicacaoComBico = ImprimirRelatorioPerdaComunicacaoBico,
        RelatorioRetornoComunicacaoComBico = ImprimirRelatorioRetornoComunicacaoBico,
        SAT = 83,
        SolicitarCpfConsumidorCupomFiscalEletronico,
        TRATAR_CFG_PAFECF_ER_0206_PROIBICAO_DE_CANCELAR_COMBUSTIVEIS,
        USA_SETOR_NO_CONCILIAR,
        UsarLimiteAbastecimentosPorNFCe,
        UtilizarECFVirtualPAFECF,
        VestigioER0204PAFECF,
        AlertaEncerranteBicoAbastOutroTipoTela = 90,
        DocumentoCortesiaEmDini = 91,
        GeracaoArquivoDF_AC_35_05_e_SAT_GO_04_15 = 92,
        CategorizarCliente = 93,
        BlocoXPAFECF = 94,
        CondicionarRetornoBaixaComunicacaoControlePortasUSB = 95,
        CondicionarRetornoBaixaComunicacaoESC_POS = 96,
        CupomPARTodoCombustivelPAFECF = 97,
        DADOS_AUTOMACAO = 98,
        DADOS_FISCAIS_SOFTWARE_EDIT_BICOS = 99,
        DocumentosFiscaisEmitidosManualmente = 100,
        EmiteSAT = 101,
        ImpRelMedTanquesEncapsMan = 102,
        ImprimirOrdemProducaoECFPresente = 103
    }
}
