/*
 * Parâmetros e indicadores de funcionalidades de Sistema. Os indicadores são ligados pelo aplicativo
 * na inicialização e na leitura dos parâmetros (PDV, Cartao, NFCe, ...); os que também existem em
 * CacheDados repassam para lá. As informações gerais ficam na tabela INFO_SISTEMA: o id é o valor
 * da informação e, para as informações de um terminal, o valor seguido do número do terminal com
 * quatro dígitos (7 no terminal 12 = 70012), como a migração PDV.TratarMigracaoIDsInformacoesSistema
 * deixa os registros. Os parâmetros da empresa ficam em PERFIL_EMPRESA_VALOR.
 */
using System;
using System.Globalization;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        #region Indicadores repassados para CacheDados / Util

        /// <summary>
        /// Reads and writes go straight to Util.GerarLogsAdicionais, with no copy kept here, so a
        /// change made through Sistema or through Util is seen by both.
        /// </summary>
        public static bool GerarLogsAdicionais
        {
            get { return Util.GerarLogsAdicionais; }
            set { Util.GerarLogsAdicionais = value; }
        }

        /// <summary>
        /// Holds no field of its own: the getter and setter use CacheDados.NFCeAtiva, as SATAtivo
        /// below uses CacheDados.SATAtivo.
        /// </summary>
        public static bool NFCeAtiva
        {
            get { return CacheDados.NFCeAtiva; }
            set { CacheDados.NFCeAtiva = value; }
        }

        public static bool SATAtivo
        {
            get { return CacheDados.SATAtivo; }
            set { CacheDados.SATAtivo = value; }
        }

        /// <summary>
        /// These three are read-only here because they have no setter; their values can only be
        /// changed through CacheDados.
        /// </summary>
        public static bool EmitirNFCePeloMIDe => CacheDados.EmitirNFCePeloMIDe;
        public static bool ModoHomologacaoTEF => CacheDados.ModoHomologacaoTEF;
        public static ModoDesfazimentoDTEF ModoDesfazimentoDTEF => CacheDados.ModoDesfazimentoDTEF;

        /// <summary>
        /// Passes both arguments unchanged to CacheDados and returns its answer. A caller that
        /// gives only the entity type gets aditivoReagente = false.
        /// </summary>
        public static bool VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda? tipoEntidade, bool aditivoReagente = false)
        {
            return CacheDados.VerificarNecessidadeArredondarValorTotalItem(tipoEntidade, aditivoReagente);
        }

        #endregion

        #region Indicadores de funcionalidades

        /// <summary>
        /// Plain auto-properties that stay false until the application assigns them. In the code
        /// shown, VerificarAtivacaoAutomacaoBombas and EnvioEmailConfiguradoSmartPos set two of
        /// them; every other property in this group is assigned by the start-up and parameter
        /// reading elsewhere in the application.
        /// </summary>
        public static bool VersaoClientePadraoNacional { get; set; }
        public static bool UtilizaAutomacaoBombas { get; set; }
        public static bool ComunicacaoAutomacaoBombasViaHTTP { get; set; }
        public static bool HabilitarAlteracaoAssincronaPrecosAutomacaoBombas { get; set; }
        public static bool NFeAtiva { get; set; }
        public static bool NFSeAtiva { get; set; }
        public static bool IntegradorFiscalAtivo { get; set; }
        public static bool EmitirCFeSATParaVendaServicos { get; set; }
        public static bool EnvioEmailConfigurado { get; set; }
        public static bool ExistemFichasCadastradas { get; set; }
        public static bool UtilizaLeitorRFID { get; set; }
        public static bool UtilizaGaveta { get; set; }
        public static bool UtilizaImpressoraCheques { get; set; }
        public static bool UtilizaCatraca { get; set; }
        public static bool UtilizaTEFSeicon { get; set; }
        public static bool UtilizaConciliacaoCartoesAccesstage { get; set; }
        public static bool SubstituirVendasPOSConciliacaoCartoes { get; set; }
        public static bool InformarValoresConsolidadosPagamentosPOS { get; set; }
        public static bool RecargaCelularAtiva { get; set; }
        public static bool CorrespondenteBancarioAtivo { get; set; }
        public static bool ConsultaChequesFederalChequeAtiva { get; set; }
        public static bool ImpressaoAliquotasCupomAtivada { get; set; }
        public static bool ImprimirValeEmImpressoraNaoFiscal { get; set; }
        public static bool ImprimirCodigosAntesDescricaoItemCupomFiscal { get; set; }
        public static bool ImpressaoNFCeUsandoArquivoTexto { get; set; }
        public static bool IncluirDadosMotoristaVeiculoNaNFCe { get; set; }
        public static bool AtivarTratamentoEspecialGrandeQuantidadeClientes { get; set; }
        public static bool HabilitarProgramaCieloPremia { get; set; }
        public static bool ExisteParametroFormasPagamentoPermitidasPorCliente { get; set; }
        public static bool TratamentoOriginalPendenciaTEFDiscado { get; set; }
        public static bool EstabelecimentoIncluidoProgramaConcessaoCreditosDF { get; set; }
        public static bool UsarNovaChaveParceiroBeltaroInvoiCy { get; set; }
        public static bool UsarUTF8ComunicacaoSAT { get; set; }
        public static bool SubstituirCSTPisCofins05 { get; set; }
        public static bool OperacaoPerdaOuConsumoProprioHabilitada { get; set; }
        public static bool UsarCentralizacaoAssincronaJanelas { get; set; }
        public static bool DesativarIntegracaoAdministracaoRemotaVersaoTestes { get; set; }
        public static bool CalcularDataFechamentoNotasPrazoComBaseNaDataEmissaoCupom { get; set; }
        public static bool ExibirHorimetroVeiculoCliente { get; set; }

        /// <summary>
        /// Holds default(TiposAmbienteNFCe) until it is assigned, so code that reads it before the
        /// parameters are loaded gets that enum's zero value.
        /// </summary>
        public static TiposAmbienteNFCe AmbienteNFCe { get; set; }

        #endregion

        #region Valores dos parâmetros

        /// <summary>
        /// Until they are assigned, these int values are 0. Code that reads them cannot tell an
        /// unloaded parameter from one set to zero.
        /// </summary>
        public static int TamanhoCodigoBarrasFichas { get; set; }
        public static int QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas { get; set; }
        public static int QtdChequesTrocoConsultadosPFWin { get; set; }
        public static int PeriodoEmMesesChequesTrocoConsultadosPFWin { get; set; }
        public static int OrdenacaoChequesTrocoConsultadosPFWin { get; set; }
        public static int TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro { get; set; }
        public static int TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo { get; set; }
        public static int QuantidadeMaximaAbastecimentosPendentesSimultaneos { get; set; }
        public static int QtdMaximaAbastecimentosPorVendaBaixaAutomatica { get; set; }
        public static int MinutosEsperaParaBaixaAutomaticaAbastecimentoPendente { get; set; }
        public static int IntervaloAtualizacaoAbastecimentosStatusBicos { get; set; }
        public static int ModoAtualizacaoParalelaTela { get; set; }
        public static int TempoMinimoEntreLeituraCodigoProdutosEmMilisegundos { get; set; }
        public static int PeriodoDiasTratamentoDocumentosContingencia { get; set; }
        public static int IDNaturezaOperacaoPerdaOuConsumoProprio { get; set; }
        public static int SegundosTimeoutAlteracaoPrecosAutomacaoBombas { get; set; }
        public static int SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeitura { get; set; }
        public static int SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacao { get; set; }
        public static int SegundosTimeoutConexaoRemotaVNC { get; set; }
        public static int SegundosTimeoutRenovacaoLicencaViaInternet { get; set; }
        public static int MinutosIntervaloMinimoVerificacaoCompletaAtualizacaoAutomatica { get; set; }
        /// <summary>
        /// The double values start at 0.0 under the same rule, so limits such as
        /// ValorLimiteTrocoDinheiro read as zero before loading.
        /// </summary>
        public static double HorasAdiarAtualizacaoAutomatica { get; set; }
        public static double HorasIntervaloMaximoVerificacaoCompletaAtualizacaoAutomatica { get; set; }
        public static double ValorMaximoVendaEmModoDesenvolvimento { get; set; }
        public static double ValorLimiteTrocoDinheiro { get; set; }
        public static double ValorLimiteDescontoArredondamento { get; set; }
        public static double ValorDinheiroCaixaAtivaAvisoNecessidadeSangria { get; set; }
        /// <summary>
        /// The string values are null until assigned, not empty, so callers must check for null
        /// before use.
        /// </summary>
        public static string DotzApplicationCode { get; set; }
        public static string URLWebServiceDotzSessionManager { get; set; }
        public static string URLWebServiceDotzEarnManager { get; set; }
        public static string NomeFantasiaTimeCard { get; set; }
        public static string ParametrosDesabilitadosTefDedicado { get; set; }

        #endregion

        #region Informações gerais do sistema

        /// <summary>
        /// Builds the INFO_SISTEMA key. A terminal record is used only when porTerminal is true and
        /// NumeroTerminal is above zero. For example, information 3 on terminal 5 gives 3 * 10000 +
        /// 5 = 30005. With terminal 0, even a request for a terminal record falls back to the
        /// general id 3.
        /// </summary>
        private static int obterIdInformacaoGeralSistema(InformacoesGeraisSistema informacao, bool porTerminal)
        {
            int id = (int)informacao;
            return porTerminal && NumeroTerminal > 0 ? id * 10000 + NumeroTerminal : id;
        }

        /// <summary>
        /// Valor da informação: a do terminal atual, quando existe, senão a geral; null quando não há.
        /// </summary>
        public static string ObterInformacaoGeralSistema(InformacoesGeraisSistema informacao)
        {
            // The terminal's own record is tried first, and only when a terminal is set. The
            // general record is read only when that lookup finds nothing, so a record for the
            // terminal overrides the shared value.
            InformacoesSistema info = null;
            if (NumeroTerminal > 0)
                info = Sessao.Get<InformacoesSistema>(obterIdInformacaoGeralSistema(informacao, true));
            if (info == null)
                info = Sessao.Get<InformacoesSistema>(obterIdInformacaoGeralSistema(informacao, false));
            // The result is null only when no record exists at all. A value stored as null reads
            // back as an empty string, because registration stores null values that way.
            return info == null ? null : info.Valor;
        }

        /// <summary>
        /// Writes the general record, shared by every terminal, even while a terminal number is
        /// set.
        /// </summary>
        public static void RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema informacao, object valor)
        {
            RegistrarValorInformacaoGeralSistema(informacao, valor, false);
        }

        /// <summary>
        /// Grava o valor da informação (porTerminal: registro próprio deste terminal).
        /// </summary>
        public static void RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema informacao, object valor, bool porTerminal)
        {
            // The same id rule used for reading picks the record. Its existence is captured before
            // the null is replaced, and that decides between Update and Save below.
            int id = obterIdInformacaoGeralSistema(informacao, porTerminal);
            InformacoesSistema info = Sessao.Get<InformacoesSistema>(id);
            bool existe = info != null;
            info = info ?? new InformacoesSistema { Id = id };
            // The description is the enum member name passed through Util.SubstringEx with the
            // length 100.
            info.DescricaoInformacao = Util.SubstringEx(informacao.ToString(), 100);
            // The value is formatted in the current culture, so the stored text depends on the
            // machine. For example, 1.5 becomes "1,5" under pt-BR and "1.5" under en-US. A null
            // value becomes an empty string.
            info.Valor = Convert.ToString(valor, CultureInfo.CurrentCulture) ?? string.Empty;
            info.NumeroTerminal = porTerminal ? (short?)NumeroTerminal : null;

            // Each call commits in its own transaction. If Update, Save or Commit throws, the
            // transaction is disposed without a commit, which NHibernate rolls back.
            using (var transacao = Sessao.BeginTransaction())
            {
                if (existe)
                    Sessao.Update(info);
                else
                    Sessao.Save(info);
                transacao.Commit();
            }
        }

        #endregion

        #region Parâmetros da empresa

        /// <summary>
        /// Valor do parâmetro da empresa (PERFIL_EMPRESA_VALOR); null quando não configurado.
        /// </summary>
        public static string LerParametroEmpresa(int idParametro)
        {
            // SetMaxResults(1) keeps UniqueResult from throwing when several rows share the same
            // PerfilId. With no ordering, which of those rows is returned is not fixed.
            PerfilEmpresa perfil = Sessao.CreateCriteria<PerfilEmpresa>()
                .Add(Restrictions.Eq("PerfilId", idParametro))
                .SetMaxResults(1)
                .UniqueResult<PerfilEmpresa>();
            return perfil == null ? null : perfil.Valor;
        }

        /// <summary>
        /// Casts the enum to its integer id and uses the lookup above.
        /// </summary>
        public static string LerParametroEmpresa(ParametrosEmpresa parametro)
        {
            return LerParametroEmpresa((int)parametro);
        }

        #endregion

        #region Numeração e tributação

        /// <summary>
        /// Próximo número da sequência do tipo informado para a referência (terminal), avançando o contador.
        /// </summary>
        public static int ObterNumeroSequencialControlado(TiposNumeroSequencial tipo, short referencia)
        {
            // The read, increment and write run in one transaction. LockMode.Upgrade asks the
            // database to lock the counter row, so a second caller for the same tipo and
            // referencia waits for this commit instead of reading the same ProximoNumero.
            using (var transacao = Sessao.BeginTransaction())
            {
                ControleNumeroSequencial controle = Sessao.CreateCriteria<ControleNumeroSequencial>()
                    .Add(Restrictions.Eq("TipoNumeroSequencialNumerico", (short)tipo))
                    .Add(Restrictions.Eq("Referencia", referencia))
                    .SetLockMode(NHibernate.LockMode.Upgrade)
                    .SetMaxResults(1)
                    .UniqueResult<ControleNumeroSequencial>();

                // With no counter row, a new one starts at 1. The first call for a sequence
                // therefore returns 1 and stores 2.
                if (controle == null)
                    controle = new ControleNumeroSequencial { TipoNumeroSequencial = tipo, Referencia = referencia, ProximoNumero = 1 };

                // The caller gets the number held before the increment. For example, with
                // ProximoNumero 41 the method returns 41 and stores 42. SaveOrUpdate covers both a
                // new row and an existing one.
                int numero = controle.ProximoNumero;
                controle.ProximoNumero = numero + 1;
                Sessao.SaveOrUpdate(controle);
                transacao.Commit();
                return numero;
            }
        }

        /// <summary>
        /// Tipo de tributação do item a partir do código de tributação do cadastro.
        /// </summary>
        public static TiposTributacaoItemVenda GetTipoTributacaoItemVenda(int codigoTributacao)
        {
            // Any code that is not a defined member of TiposTributacaoItemVenda maps to
            // Desconhecido instead of an undefined enum value.
            return System.Enum.IsDefined(typeof(TiposTributacaoItemVenda), codigoTributacao) ? (TiposTributacaoItemVenda)codigoTributacao : TiposTributacaoItemVenda.Desconhecido;
        }

        /// <summary>
        /// Regime tributário do ano atual (o mais recente até este ano); null quando não cadastrado.
        /// </summary>
        public static RegimeTributario ObterRegimeTributarioAtual()
        {
            // Takes the latest year not after the current year. For example, with rows for years
            // Y-3, Y-1 and Y+1 and today in year Y, the method returns the Y-1 row. It returns
            // null when every row is for a future year.
            return Sessao.CreateCriteria<RegimeTributario>()
                .Add(Restrictions.Le("Ano", DateTime.Today.Year))
                .AddOrder(Order.Desc("Ano"))
                .SetMaxResults(1)
                .UniqueResult<RegimeTributario>();
        }

        /// <summary>
        /// Both properties run the query again on every read, and no result is kept between calls.
        /// </summary>
        public static RegimeTributario RegimeTributarioEmpresa => ObterRegimeTributarioAtual();
        public static RegimeTributario ObtemRegimeTributarioAtualSat => ObterRegimeTributarioAtual();

        #endregion
    }
}
