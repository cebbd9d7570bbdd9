/*
 * IDs of the general system information records, one per stored item: controls for one-time
 * migrations, activation dates for tax-rule changes, version markers and integration parameters.
 * Only the first member has an explicit value, 1; every other member takes the previous value plus
 * one, so a line's position is its ID. Inserting, removing or reordering a member shifts every
 * later ID, so the code would then read a different stored row.
 */
using System.ComponentModel;
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Enumeração lista IDs da entidade InformcoesGeraisSistemaLocal
    /// Qualquer novo adicionado aqui, precisa adicionar seu conteúdo inicial na entidade
    /// </summary>
    public enum InformacoesGeraisSistema
    {
        DataHoraUltimaAlteracaoParametrosPerfil = 1,

        /// <summary>
        /// Implicit 2; the entries below continue at 3, 4, 5 and so on, in line order.
        /// </summary>
        DiaUltimoRegistroEstoqueInicial,

        /// <summary>
        /// Guardar a versão da CFWin que preencheu tabelas para hashcode na base de dados do posto se preencheu.
        /// Importante mantar isso, porque versões mais antigas podem ter preenchido e causar problemas em decidir comparar hashcodes, etc
        /// </summary>
        VersaoCFWinPreenchimentoHashCodesPAFECF_TotalTabelas,

        /// <summary>
        /// Preferência de visualização dos bicos quando abre a tela de automação de bombas (PFCBI)
        /// </summary>
        PreferenciaVisualizacaoAutomacaoBicos,

        /// <summary>
        /// Value 5. With DiaUltimoRegistroEstoqueInicial at 2, the two hash-code version entries
        /// sit at 3 and 18, far apart although they share a subject.
        /// </summary>
        JaAtualizouCampoTipoDespesaReceitaPFWin,

        /// <summary>
        /// Caso esse dado não exsitir ou estiver inválido, o sistema deve baixar o arquivo oficial:
        /// http://www.fazenda.sp.gov.br/sintegra/legislacao/tabelas/AliquotasTotais.pdf
        /// </summary>
        VersaoArquivoAliquotasTotais,

        EmProcessoQuitacaoChequesUsadosTroco,

        /// <summary>
        /// Executar o recalculo do campo Credito para os clientes na base apenas, sem registros em mobile client, apenas.
        /// </summary>
        RecalculoPosicaoCreditoClientesExecutada,

        /// <summary>
        /// Value 9; 9 and 12 are update markers for tank measurement parameters and for the points
        /// voucher configuration.
        /// </summary>
        AtualizacaoParametrosPFCBIMedicaoTanques,

        /// <summary>
        /// O dia do movimento que foi tratado o saldo remanescente, do contrário, se consultando um movimento menor, que a data do ultimo caixa com saldo remanecente executado, tratar novamente os PAGs de pendência, conforme chamada do relatório novamente.
        /// </summary>
        DataMovimentoUltimoTratamentoSaldoRemanescentePAFECF,

        /// <summary>
        /// Value 11. The PAF-ECF feature switches for nozzle status monitoring, divergent totalizer
        /// handling and creating missing fuelings are 11, 35 and 36.
        /// </summary>
        FuncionalidadePAFECFMonitoramentoStatusBicoAtiva,

        AtualizacaoConfiguracaoValePontosResolvida,

        /// <summary>
        /// Onde será preenchido o registro do controle de quais dos dois modelos imprimir a cada operação.
        /// </summary>
        ControleUltimoRelatorioMensalImpresso_MedicaoFisicaTanquesPAFECF,

        DataHoraUltimoTratamentoContingenciaNFCeConcluido,

        /// <summary>
        /// Trata a liberação da rota tabela NT2019.201 para emissão de NF agregando as NF-es referente a venda Pai dos Abastecimentos (Insumos).
        /// Na homologação não faremos testes de emissão de modelo 1 para pessoa física (CPF), pois exigirá certificado e-CPF para homologação.
        /// Posteriormente trataremos a leitura do certificado e-CPF na loja em produção para essa NF de agregar gerada.        
        ///
        /// Como será tratado, que somente a CFWin conseguira leiaute 4.00 da NFe, os demais produtos continuarão emitindo leiaute 3.10
        /// </summary>
        ControleEmissaoNFAgregacaoInsumos,

        ControleVerificacaoPFWinPreparadoNFCe_e_SAT,

        /// <summary>
        /// Executar em um processo em segundo plano, os hashcodes da base, fazendo o update um a um das tabelas e seus registros para atualizar HashCodes que não está atualizado.
        /// </summary>
        ControleAtualizacaoGradualHashCodesLinhasTabelas,

        /// <summary>
        /// Value 18, the per-row counterpart of the per-table version at 3.
        /// </summary>
        VersaoCFWinPreenchimentoHashCodesPAFECF_IndividualLinhas,

        /// <summary>
        /// Registrar código de qual PDV está com a fila de processo de atualização dos hashcodes ainda processando.
        /// </summary>
        NumeroPDVExecutandoAtualizacaoHashCodesTotalTabelas,

        /// <summary>
        /// Armazena a restrição se pode ou não seguir para comunicação com os integradores de Olho no Imposto.
        /// Restrição definida ao receber XML com Erro para limite de chamadas...
        /// </summary>
        ControleVerificacaoRetaguardaPreparadoDeOlhoNoImposto,

        DataHoraUltimaChamadaPFSOAParaGeracaoNFe,

        DataHoraUltimaAutorizacaoNFSe,

        /// <summary>
        /// Value 23; most of the entries from 24 to 32 after it are migration controls for NFC-e,
        /// NFSe, payment methods and drawer parameters.
        /// </summary>
        ControleAlteracaoPerfilAutorizacaoDescontoAcrescimoAcimaLimite,

        /// <summary>
        /// Serve principalmente para executar uma única vez para postos antigos que já atualizaram o banco de dados que tem as situaçãoes de NFCe canceladas e consultar a NFCe no webservice na forma nova.
        /// </summary>
        ControleMigracaoSituacoesAutorizacaoCancelamentoNFCe,

        /// <summary>
        /// Value 25. The NFC-e migration controls are 24, 25, 27, 30 and 32; the NFSe one is 29.
        /// </summary>
        ControleMigracaoPastaArquivosContingenciaNFCe,

        ControleMigracaoFormasPagamentoPermitidasUsuarios,

        ControleMigracaoDataHoraProximaConsultaSituacaoNFCe,

        /// <summary>
        /// Controle para registrar que coluna CONTEUDOPARAMETROAUXILIAR em tipo gaveta está migrado.
        /// </summary>
        ControleMigracaoConteudoParametroModeloGaveta,

        ControleMigracaoDataHoraProximaConsultaSituacaoNFSe,

        ControleMigracaoNumeroTerminalEmissorNFCe,

        /// <summary>
        /// Value 31; the per-terminal NFC-e numbering entries are 30, 31, 32 and 33.
        /// </summary>
        ControleMonitoramentoSaltosNumeracaoNFCe_PorTerminal,

        ControleMigracaoTipoUtilizacaoNumeroNFCe,

        /// <summary>
        /// NFCeEmEmissao_PorTerminal = Numero da NFCe, Terminal que está emitindo, DataHora do aviso do inicio da emissão registrado.
        /// </summary>
        NumeroNFCeEmEmissao_PorTerminal,

        UltimaDataValidadeCertificadoDigitalInvoiCyConsultada,

        FuncionalidadePAFECFTratamentoEncerranteDivergenteAtiva,

        FuncionalidadePAFECFCriacaoAbastecimentoFaltanteAtiva,

        /// <summary>
        /// Serve parea refazer Xmls que vieram com algum erro, quando corrigir a seribilidade ou qualquer campo que tenha ajustado na base dos XMLs EVENTOS.
        /// </summary>
        VersoesDLLsCompativeisArquivosXMLsBase_NFCe,

        IDsECFsPrimeirosArquivosMensaisMFMFDGerados,

        /// <summary>
        /// Value 39; together with 40 and 47 it relates to card identification, a card list, and a
        /// card-brand migration.
        /// </summary>
        FormaIdentificacaoCartoesPOSUltimoCaixaAberto,

        ControleMigracaoRelacaoCartoesTXT_DTEF,

        ControleQuedaSistemaDuranteComunicacaoECF,

        /// <summary>
        /// Value 42, a version entry distinct from the database version at 46.
        /// </summary>
        VersaoPFCBI,

        UltimoIdPontuacaoTimeCardEnviada,

        ControleMigracaoIDsInformacoesSistema,

        /// <summary>
        /// Value 45, holding the address for looking up a DANFE by access key.
        /// </summary>
        URLConsultaDanfePorChaveAcesso,

        /// <summary>
        /// Diferente de enum DBVersao, registra a versão que a migração do banco chegou no posto atualmente, para ajustes futuros de compatibilidade
        /// </summary>
        VersaoBancoDados,

        /// <summary>
        /// Value 47. Entries 48, 54 to 56, 64 to 67 and 73 to 75 are activation dates for tax-rule
        /// versions, mostly NFC-e technical notes and CF-e layouts.
        /// </summary>
        ControleMigracaoTicketCarParaTicketLogDTEF,

        /// <summary>
        /// NT2018.005 - NFC-e - Versão 3.10.
        /// Evoluções de NT: 
        /// - 2018.001 Regras de Validação
        /// - 2018.003 Retorno não recebimento ambiente
        /// - 2018.004 Contingência SVC.
        /// As mudanças são relacionadas à validação no leiaute da NFC-e (atualização do leiaute da NFC-e PL.009_V3.10)
        /// </summary>
        DataAtivacaoNFCeNT2018005,

        /// <summary>
        /// Value 49; 50 follows it, for the external integrator token deletion control.
        /// </summary>
        ControleNotaContingenciaDataEmissao,
        /// <summary>
        /// Chave para registrar que criamos campo que atualiza e controla se atualizou exclusão das fichas do integrador externo
        ///  para os postos que ainda não atualizaram manualmente essa tabela.
        /// </summary>
        ControleExclusaoFichasIntegradorExterno,
        /// <summary>
        /// Controle para liberar tela Pré Conta para Integrador externo - Qr Beltaro codigo 150
        /// </summary>
        ParametrosIntegracaoQRBeltaro,

        /// <summary>
        /// Value 52; the integration parameter entries are 51, 52, 53 and 57 to 60.
        /// </summary>
        ParametrosIntegracaoHubPostosBeltaro,
        /// <summary>
        /// Controle para liberar tela Monitoria Veloe
        /// </summary>
        ParametrosMonitoriaVeloe,
        /// <summary>
        /// Value 54; the technical note and its v1.20 revision are separate rows, 54 and 55.
        /// </summary>
        DataAtivacaoNFCeNT2020006,

        DataAtivacaoNFceNT2020006v120,

        DataAtivacaoCFEv22805,

        ParametrosIntegracaoSmartPOS,
        ParametrosIntegracaoKmv,

        ParametrosIntegracaoAbasteceAi,
        ParametrosIntegracaoAbasteceAiWebSocket,

        /// <summary>
        /// Values 61 to 63 hold the NFC-e cancellation deadline, the amount from which buyer
        /// identification is required, and the number of decimal places in fuel prices.
        /// </summary>
        PrazoLimiteCancelamentoNFCe,
        ValorIdentificacaoObrigatoriaNFCE,
        NumeroCasasDecimaisPrecoCombustivelSistema,
        DataAtivacaoNFCeNT2023001,

        DataAtivacaoCFEv23003Leiaute009,

        DataAtivacaoCFEv23003Leiaute010,
        DataAtivacaoNT2023004V111,
        /// <summary>
        /// Values 68 to 72 are the only entries with a Description, holding a User_ text that
        /// differs from the member name; the attribute leaves their numeric IDs unchanged.
        /// </summary>
        [Description("User_BELTAROLicenseServer")]
        UserBeltaroLicenseServer,
        [Description("User_BELTAROGetCep")]
        UserBeltaroGetCep,
        [Description("User_PostosHUB")]
        UserPostosHub,
        [Description("User_Api99")]
        UserApi99,
        [Description("User_CRMBonus")]
        UserCRMBonus,

        /// <summary>
        /// Value 73. The three summarised entries after it take 74, 75 and 76, so the next new
        /// member gets 77.
        /// </summary>
        DataAtivacaoNFCeNT2025002V120,

        /// <summary>
        /// CNPJ do destinatário (não de produtor rural) passa a ser Obrigatório a partir de 01/01/2028 e a aceitar certificados obrigatórios (ICP-Brasil)
        /// </summary>
        DataAtivacaoObrigaNFECNPJ,
        /// <summary>
        /// Bloqueio do Acobertamento no ambiente de produção (obcionalidade poderá ser alterada futuramente)
        /// </summary>
        DataAtivacaoBloqueioNFEAcobertamento,
        /// <summary>
        /// CBS IBS CA NFC-e Simples Nacional
        /// </summary>
        DestacarCBSIBSNFCESimplesNacional,

        DataMovimentoUltimoRelatorioControleEncerrantesImpresso,
        [Description("User_PostosHUB")]
        APIPostosHub = UserPostosHub,
        AcertadoCampoExlusaoHabilitadaTipoDespesaeReceitaPFWin = JaAtualizouCampoTipoDespesaReceitaPFWin,
        [Description("User_BELTAROGetCep")]
        ApiCep = UserBeltaroGetCep,
        AtualizacaoDataUltimaAPI = 81,
        ChaveControleCargaDTEF = 82,
        CompatibilizarPerfilEmissaoVendaNaoFiscal = 83,
        CompatibilizarPerfilIgnorarUFs = 84,
        [Description("User_Api99")]
        CredenciaisApi99 = UserApi99,
        [Description("User_BELTAROLicenseServer")]
        CredenciasApiLicenseServer = UserBeltaroLicenseServer,
        DataAdesaoPFCBIouPAFAntigo = 87,
        DataAssociacaoViabilizadaVestigioER0204PAFECF = 88,
        DataHoraProximaConsultaSituacaoNFSe = ControleMigracaoDataHoraProximaConsultaSituacaoNFSe,
        DataHoraSincSequenciaNumeracaoNFCe = 90,
        DataRZ_TratamentoSaldoRemanescente = DataMovimentoUltimoTratamentoSaldoRemanescentePAFECF,
        DataVencimentoCertificadoDigital = 92,
        Desabilitar_Preenchimento_InformacoesLeiOlhoImposto = 93,
        ExcluidasFichasLivres = 94,
        ExisteChequeUsadoComoTrocoNaUltimaOperacao = 95,
        FoiMigradoCheckPointRelacaoCartoes = ControleMigracaoRelacaoCartoesTXT_DTEF,
        FormPgtoMigradoNovaArq = ControleMigracaoFormasPagamentoPermitidasUsuarios,
        IDsECF_ArquivosMFEMFDMensaisGerados = IDsECFsPrimeirosArquivosMensaisMFMFDGerados,
        IdentificacaoCartoesPOSSerahFeitaNoFechamentoTurno = FormaIdentificacaoCartoesPOSUltimoCaixaAberto,
        IdentificacaoDataPrimeiroDocECFDiaXMLReferencia = 100,
        IndicadorRecalculoPosicaoCreditoTodosClientesProcessado = RecalculoPosicaoCreditoClientesExecutada,
        [Description("User_CRMBonus")]
        IntegracaoCRMBonus = UserCRMBonus,
        IntegracaoQRBeltaro = ParametrosIntegracaoQRBeltaro,
        MigracaoIDsInformacoesSistemaV11008 = ControleMigracaoIDsInformacoesSistema,
        MigradoCampoNumeroTerminalEmNotas = ControleMigracaoNumeroTerminalEmissorNFCe,
        MigradoCampoTipoUtilizacaoNumeroEmNotas = ControleMigracaoTipoUtilizacaoNumeroNFCe,
        NFCe_Contingencia_DataUltimoTratamento = DataHoraUltimoTratamentoContingenciaNFCeConcluido,
        NFCe_NumeroUltimaNFCeEmitida_ProximoDefinidoAnteriormente = 108,
        NFCe_UltimoNumeroUtilizarDeterminarSaltosSerie = 109,
        NFSe_DataHoraUltimoSincronismo_Autorizacao = DataHoraUltimaAutorizacaoNFSe,
        NumCasasDecimaisCombustivel = NumeroCasasDecimaisPrecoCombustivelSistema,
        NumeroNFCeEmissaoInterrompidaPorQuedaSistema = 112,
        NumeroTerminalAtualizacaoHashCodesTotaisTabelasPAFECF = NumeroPDVExecutandoAtualizacaoHashCodesTotalTabelas,
        PAFECFSituacaoAtivaDataAdesao = 114,
        ParametrosKmvIpiranga = ParametrosIntegracaoKmv,
        PfcbiMedTanquesConfiguradoPorFortuna = 116,
        PrimeiroNFCeEmitida = 117,
        RelatorioMensalMedicaoFisicaTanquesPAFECF = ControleUltimoRelatorioMensalImpresso_MedicaoFisicaTanquesPAFECF,
        UltimaAtualizacaoEstoqueECF = 119,
        UltimoIDPontuacao_TimeCard = UltimoIdPontuacaoTimeCardEnviada,
        UltimoItensVendaGeradaNFAgregacaoInsumos = 121,
        ValesPromocoesAntigo = 122,
        ValorImpactoGT_ECF = 123,
        ValorImpactoUltimoItemVenda = 124,
        ValorOperacaoPromocionalPIS = 125,
        VerificacaoMigracao4_1_5_AcertoSituacoesNotasCanceladasDataHoraUltimaseConsultaSefazNulas = ControleMigracaoSituacoesAutorizacaoCancelamentoNFCe,
        VerificacaoMigracao4_2_6_TratarDatasHorasProximasConsultasNulas = ControleMigracaoDataHoraProximaConsultaSituacaoNFCe,
        VerificacaoMigracao4_2_6_TratarPastaArquivosContingenciaOnline = ControleMigracaoPastaArquivosContingenciaNFCe,
        Versao_AtualizacaoHashCodesPAFECF = 129,
        Versao_AtualizacaoHashCodesTotaisTabelasPAFECF = 130,
        VersoesDLLsEXEUltimaInicializacaoNFCe = 131,
        VersoesDLLsXMLsNFCe = VersoesDLLsEXEUltimaInicializacaoNFCe,
        UrlConsultaQRCodeNFCe = URLConsultaDanfePorChaveAcesso,
        IndicadorAlteracaoPerfil = DataHoraUltimaAlteracaoParametrosPerfil,
        DataLeituraParametrosMaquinaSmart = DataHoraUltimaAlteracaoParametrosPerfil,
        DataHoraUltimoAjustePerfil = DataHoraUltimaAlteracaoParametrosPerfil,
        DataHoraUltimaAlteracaoParametro = DataHoraUltimaAlteracaoParametrosPerfil,
        DataHoraParametrosAlterados = DataHoraUltimaAlteracaoParametrosPerfil,
        // usados pela replicação (020)
        MigracaoAliquotasIBPT = 139,
        UltimaAtualizacaoParametro = DataHoraUltimaAlteracaoParametrosPerfil,
        DataHoraUltimaReplicacaoCaixaDiferenteDataHoraFirebird = 141,
        ControleAtualizacaoHashCodesIndividuaisLote = 142,
        ControleRespostaAtualizacaoHashCodes_LinhasTabelas = 143,
        DataHoraUltimaAtualizacaoHashCodesIndividuaisConcluida = 144,
        GridPOSEnviaValoresConsolidados = 145,
        VersaoAtualizacaoHashCodesIndividualConcluida = 146
    }
}
