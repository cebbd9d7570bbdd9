/*
 * Lists the system-wide information entries as explicit values from 1 to 42, with no gaps and no
 * duplicates. Each value is written out, so moving lines does not change any number. No member has
 * the value 0, so default(InformacoesGeraisSistema) and an unset integer field compare equal to no
 * named entry.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// The names group into dates and times of last events, version markers, and ControleMigracao
    /// entries for one-off migration steps. Entries ending in _PorTerminal are grouped by name
    /// only, and nothing in the enum ties them to a terminal.
    /// </summary>
    public enum InformacoesGeraisSistema
    {
        DataHoraUltimaAlteracaoParametrosPerfil = 1,
        DiaUltimoRegistroEstoqueInicial = 2,
        VersaoCFWinPreenchimentoHashCodesPAFECF_TotalTabelas = 3,
        PreferenciaVisualizacaoAutomacaoBicos = 4,
        JaAtualizouCampoTipoDespesaReceitaPFWin = 5,
        VersaoArquivoAliquotasTotais = 6,
        EmProcessoQuitacaoChequesUsadosTroco = 7,
        RecalculoPosicaoCreditoClientesExecutada = 8,
        AtualizacaoParametrosPFCBIMedicaoTanques = 9,
        DataMovimentoUltimoRelatorioControleEncerrantesImpresso = 10,
        FuncionalidadePAFECFMonitoramentoStatusBicoAtiva = 11,
        AtualizacaoConfiguracaoValePontosResolvida = 12,
        ControleUltimoRelatorioMensalImpresso_MedicaoFisicaTanquesPAFECF = 13,
        DataHoraUltimoTratamentoContingenciaNFCeConcluido = 14,
        ControleEmissaoNFAgregacaoInsumos = 15,        
        ControleVerificacaoPFWinPreparadoNFCe_e_SAT = 16,
        ControleAtualizacaoGradualHashCodesLinhasTabelas = 17,
        VersaoCFWinPreenchimentoHashCodesPAFECF_IndividualLinhas = 18,
        NumeroPDVExecutandoAtualizacaoHashCodesTotalTabelas = 19,
        ControleVerificacaoRetaguardaPreparadoDeOlhoNoImposto = 20,
        DataHoraUltimaChamadaPFSOAParaGeracaoNFe = 21,
        DataHoraUltimaAutorizacaoNFSe = 22,
        ControleAlteracaoPerfilAutorizacaoDescontoAcrescimoAcimaLimite = 23,
        ControleMigracaoSituacoesAutorizacaoCancelamentoNFCe = 24,
        ControleMigracaoPastaArquivosContingenciaNFCe = 25,
        ControleMigracaoFormasPagamentoPermitidasUsuarios = 26,
        ControleMigracaoDataHoraProximaConsultaSituacaoNFCe = 27,
        ControleMigracaoConteudoParametroModeloGaveta = 28,
        ControleMigracaoDataHoraProximaConsultaSituacaoNFSe = 29,
        ControleMigracaoNumeroTerminalEmissorNFCe = 30,
        ControleMonitoramentoSaltosNumeracaoNFCe_PorTerminal = 31,
        ControleMigracaoTipoUtilizacaoNumeroNFCe = 32,
        NumeroNFCeEmEmissao_PorTerminal = 33,
        UltimaDataValidadeCertificadoDigitalInvoiCyConsultada = 34,
        FuncionalidadePAFECFTratamentoEncerranteDivergenteAtiva = 35,
        FuncionalidadePAFECFCriacaoAbastecimentoFaltanteAtiva = 36,
        VersoesDLLsCompativeisArquivosXMLsBase_NFCe = 37,
        IDsECFsPrimeirosArquivosMensaisMFMFDGerados = 38,
        FormaIdentificacaoCartoesPOSUltimoCaixaAberto = 39,
        ControleMigracaoRelacaoCartoesTXT_DTEF = 40,
        ControleQuedaSistemaDuranteComunicacaoECF = 41,
        /// <summary>
        /// VersaoPFCBI is the highest value. A new entry placed after it as 43 keeps the sequence
        /// unbroken, and it leaves the numbers other code may already compare against untouched.
        /// </summary>
        VersaoPFCBI = 42
    }
}
