using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.ECF;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.AuxiliarIntegradorFiscal;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business.CFe;
using Melnorel.RenlaZa.Business.NFCe;
using Melnorel.RenlaZa.Data.RetornosWebServices;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        #region Atributos Públicos

        public static Data.FichaPreConta FichaEmEdicao { get; set; }

        public static int QtdItensValidosPreContaAntesEdicao { get; set; }

        public static List<ItemVendaResumido> ListaItensGrid { get; private set; }

        public static Data.Venda VendaAtual { get; set; }

        public static Receita ReceitaAtual { get; set; }

        public static Quitacao QuitacaoAtual { get; set; }

        public static TrocaFormasPagamento TrocaFormasPgtoAtual { get; set; }

        public static PreVendaTEF PreVendaTEFAtual { get; set; }

        /// <summary>
        /// Lê os dados do próximo item que será digitado em uma venda/receita.
        /// </summary>
        public static ItemVenda DadosProximoItemVenda { get; set; }

        #endregion

        #region Eventos Públicos

        public static event DelegateEventoSolicitacaoEncerramento EventoSolicitacaoEncerramento;

        #endregion

        #region Propriedades Públicas

        public static IComunicacaoUsuario ComunicacaoUsuario { get; set; }

        public static Afericao AfericaoAtual { get; set; }

        public static List<ItemAfericaoGrid> ListaAfericaoGrid { get; private set; }

        public static ConjuntoTransacoesCliSiTef ConjuntoTransacoesCliSiTef { get; set; }

        public static ConjuntoTransacoesDTEF ConjuntoTransacoesDTEF { get; set; }

        public static ControleValoresAutorizadosParaTroco ControleValoresAutorizadosParaTroco { get; set; }

        /// <summary>
        /// Comunicação com a retaguarda deste PDV.
        /// </summary>
        public static IComunicacaoRetaguarda ComunicacaoRetaguarda { get; set; }

        /// <summary>
        /// Armazena a constante da tarefas paralelas que está em execução, caso exista.
        /// </summary>
        public static TiposTarefaParalela TarefaEmAndamento { get; set; }

        /// <summary>
        /// Armazena o ÍNDICE do totalizador não fiscal da ECF REAL para Troco em Receitas para o PDV de Caixa.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFReceita { get; set; }

        /// <summary>
        /// Armazena o ÍNDICE do totalizador não fiscal da ECF REAL para Troco em Troca de Formas de Pagamento para o PDV de Caixa.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFTrocaFormasPgto { get; set; }

        public static int IndiceTotalizadorNaoFiscalECFRecargaCelular { get; set; }

        public static int IndiceTotalizadorNaoFiscalECFPagamentoConta { get; set; }

        /// <summary> 
        /// Propriedade usada para armazenar os dados do vínculo com a nota fiscal manual.
        /// </summary> 
        public static VinculoNotaFiscalManual VinculoNFManual { get; set; }

        /// <summary>
        /// Informa se alguma opção de menu está sendo executada no momento.
        /// </summary>
        public static bool ExecutandoOpcaoMenu { get; set; }

        /// <summary>
        /// Armazena o número do atendimento atual para serem associados com 1 ou mais itens 
        /// dentro da venda. 
        /// </summary>
        public static short NumeroAtendimentoAtual { get; set; }

        public static bool RegistrandoOperacaoPerdaOuConsumoProprio { get; set; }

        public static bool OperacaoPerdaOuConsumoProprioIniciada { get; set; }

        public static PerdaConsumoProprio PerdaConsumoProprioAtual { get; set; }

        #endregion

        #region Atributos privados

        private static Melnorel.RenlaZa.ECF.RetornoECF retornoECF;
        private static double ultimoGT;
        private static Dictionary<int, DateTime> dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura;
        private static Dictionary<int, int> idPDVResponsavelFechamentoEncerrantes_PorCobertura;

        #endregion

        #region Propriedades privadas

        public static bool ConsultouIntegradorFiscalVenda { get; private set; }

        #endregion

        #region Métodos Públicos

        public static void Inicializar()
        {
            // Any early return leaves the start-up incomplete and sets
            // Sistema.AbortarEntradaCaixa, which the caller must check before opening the cash
            // register.
            if (!Fiscal.PermitirEntradaSistema())
            {
                Sistema.AbortarEntradaCaixa = true;
                return;
            }

            // The caches are rebuilt on every start-up. A repeated Id in the unit-of-measure list
            // would make Add throw.
            ListaItensGrid = new List<ItemVendaResumido>();
            ConversorSiglaUnidadeMedida.UnidadesMedidaProduto = new Dictionary<int, string>();
            CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao = new Dictionary<int, double>();

            IList<UnidadeMedida> listaUnidadesMedida = DAO.RecuperarLista<UnidadeMedida>(null, new List<string>() { "Id", "Sigla" });
            if (!Util.IsNullOrEmpty(listaUnidadesMedida))
            {
                foreach (UnidadeMedida um in listaUnidadesMedida)
                {
                    ConversorSiglaUnidadeMedida.UnidadesMedidaProduto.Add(um.Id, um.Sigla);
                }
            }

            //Solicitando validação da GT via integrador para garantir que um ECF válido esteja
            //comunicado e cadastrado no sistema
            Fiscal.ValidarGTECF(true);
            if (Sistema.AbortarEntradaCaixa)
            {
                return;
            }

            //Caso o sistema esteja sendo executado no PDA, verifica a permissão de acesso do PDA
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                if (!PreConta.VerificarPermissaoAcessoPDA())
                {
                    Sistema.AbortarEntradaCaixa = true;
                    return;
                }
            }

            //Liberando reservas pendentes de abastecimentos automação se necessário            
            if (Sistema.UtilizaAutomacaoBombas)
            {
                Abastecimento.LiberarReservasAbastecimentosPendentes();
            }

            //Recarrega as condições de pagto
            CondicaoPagamento.CarregarCondicoesPagamento();

            //Recarrega as redes e bandeiras de cartões
            Cartao.CarregarRedesBandeirasCartoes();

            //Armazena em um cache os valores padrão dos parametros atributos lógicos
            CarregarValoresPadraoParametros();

            Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();

            Caixa.AcertarCampoTiposDespesaReceitaPFWin();

            //Cancelando operações No caso do caixa. Caso esteja executando como PDA, este trecho e ignorado
            if (!CacheDados.ExecutandoAplicativoPDA)
            {
                CancelarQuitacaoNaoFinalizada();

                CancelarTrocaFormasPagamentoNaoFinalizada();

                Sistema.RecargaCelularAtiva = RecargaCelular.InicializarFuncionalidadeRecargaCelular();
                if (Sistema.RecargaCelularAtiva)
                {
                    RecargaCelular.TratarRecargasCelularAguardandoDesfazimento();
                }

                CancelarReceitaNaoFinalizada();
            }

            Cliente.VerificarNecessidadeTratamentoEspecialGrandeQuantidadeClientes();

            //Valor máximo de dinheiro na caixa para ativar o aviso de necessidade de sangria
            Sistema.ValorDinheiroCaixaAtivaAvisoNecessidadeSangria = Util.ToDouble(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorDinheiroCaixaAtivaAvisoNecessidadeSangria));

            atualizarIndicadoresFuncionalidadesPAFECF_PFCBI();

            Promocao.ExcluirConfiguracoesAntigasValePontos();

            Bico.VerificarPreenchimentoControleEncerrantesPAFECF();

            //É necessário tratar as formas de pagamento permitidas por usuário ANTES de recuperar os dados deste usuário,
            //pois é possível que exista um usuário com uma versão antiga desta informação
            Usuario.TratarMigracaoFormasPgtoPermitidasUsuarios();
            Usuario.CarregarFormasPagamentoPermitidasUsuarioAtual(); 
            
            //Necessário verificar se a NFe está ativa apenas quando for no caixa
            Sistema.NFeAtiva = false;
            Sistema.ConsultaChequesFederalChequeAtiva = false;
            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPDV)
            {
                //Verifica se o módulo NFe está habilitado no banco local
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModuloNFeApenasBancoLocalHabilitado) == "s")
                {
                    //Verifica se o módulo NFe está ativo na licença
                    Sistema.NFeAtiva = Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ModuloNFeHabilitado);
                }

                //Verifica se o perfil de consulta de cheques via Federal Cheque está habilitado,
                //bem como se o perfil está habilitado e a licença indica que o serviço pode ser usado
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModuloConsultaChequesFederalCheque) == "1" && Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ConsultaChequesFederalCheque))
                {
                    //Verifica se os dados do certificado estão completos. Caso não estejam, avisa o lojista sobre a impossibilidade
                    //de executar a consulta            
                    string codigoClienteFederalCheque = Sistema.Registro.CodigoClienteFederalCheque ?? string.Empty;
                    // A missing or non-numeric user code becomes 0 or less, which counts as
                    // incomplete credentials. The lookup then stays disabled and the operator is
                    // warned.
                    int codigoUsuarioFederalCheque = Util.ToInt32(Sistema.Registro.CodigoUsuarioFederalCheque ?? string.Empty);
                    string senhaUsuarioFederalCheque = Sistema.Registro.SenhaUsuarioFederalCheque ?? string.Empty;
                    if (Util.IsNullOrTrimEmpty(codigoClienteFederalCheque) || codigoUsuarioFederalCheque <= 0 || Util.IsNullOrTrimEmpty(senhaUsuarioFederalCheque))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O sistema foi configurado para usar a consulta de cheques 'Federal Cheque', mas os dados de acesso estão incompletos no certificado.\r\n\r\nA consulta de cheques não poderá ser utilizada. Entre em contato com a Melnorel ou um de seus credenciados.");
                    }
                    else
                    {
                        Sistema.ConsultaChequesFederalChequeAtiva = true;
                    }
                }
            }
            
            Sistema.OperacaoPerdaOuConsumoProprioHabilitada = Sistema.VerificarHabilitacaoOperacaoPerdaOuConsumoProprio();

            Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente = Cliente.VerificarExistenciaParametroFormasPagamentoPermitidasPorCliente();

            PreConta.LiberarReservasIndevidasParaPreContas();

            ResultadoMetodo retornoPreContaPendentePDV = PreConta.RetornarPreContaExternaEmProcessamentoParaSituacaoPendente();
            if (!retornoPreContaPendentePDV.Sucesso && !Util.IsNullOrEmpty(retornoPreContaPendentePDV.Mensagem))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoPreContaPendentePDV.Mensagem);
            }

            FilaProducao.CarregarRoteamentoFilaProducaoPDA();

            //Solicitando que os programas de fidelidade sejam iniciados (se existirem ativos)
            GerenciadorProgramasFidelidade.IniciarProgramasFidelidade();

            //Verifica se está pendente o envio do arquivo do PAF
            if (Sistema.VersaoClientePadraoNacional && CacheDados.ExecutandoAplicativoPDV)
            {
                Fiscal.TratarPendenciaEnvioArquivoPAF();
            }

            //Verifica se o envio de e-mail está configurado
            Sistema.EnvioEmailConfigurado = EnvioEmail.VerificarConfiguracaoEnvioEmail();

            // Start-up is aborted when the Bloco X configuration is invalid. By this point caches
            // and pending operations have already been processed, but no new operation has been
            // started.
            if (Sistema.VersaoClientePadraoNacional && !Fiscal.ValidarConfiguracaoEnvioArquivoBlocoX())
            {
                Sistema.AbortarEntradaCaixa = true;
                return;
            }

            IniciarNovaOperacao();
        }

        /// <summary>
        /// Informa se o PDV deve visualizar os encerrantes ou não
        /// </summary>
        /// <returns></returns>
        public static bool VerificarPDVResponsavelMedicaoFisicaFechamento()
        {
            return VerificarPDVResponsavelFechamentoEncerrantes();
        }

        #endregion

        #region Métodos Privados

        static void atualizarIndicadoresFuncionalidadesPAFECF_PFCBI()
        {
            // The value is written as 1 or 0 on every start-up, so turning off a special
            // functionality clears the indicator.
            bool ativarFuncionalidadeEmbarcadora = Sistema.VersaoClientePadraoNacional &&
                (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.MercadoriaCreditadaPorRegraPAFECF) ||
                Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.MercadoriaCreditadaPorRegraISENTOeTrocadaPorIntegracaoTEFPAFECF) ||
                Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.MercadoriaCreditadaPorRegraISENTOeTrocadaPorIntegracaoTEFPAFECFSemFechamentoCupomExterno));
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.PAFECFPlataformaEmbarcadora, ativarFuncionalidadeEmbarcadora ? 1 : 0);

            bool registrarCRTECFParaRelatorios = Sistema.VersaoClientePadraoNacional;
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.RegistrarCRTECFParaRelatorios, registrarCRTECFParaRelatorios ? 1 : 0);

            bool ativarFuncionalidadeSTPISCOFINSCreditados = false;
            // Stays 0 unless PafEcfGeral is set, whatever the special functionalities say.
            if (CacheDados.PafEcfGeral)
            {
                ativarFuncionalidadeSTPISCOFINSCreditados = Sistema.VersaoClientePadraoNacional && 
                Fiscal.ER0204PAFECF && 
                Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.DataPlusGeracaoNotaFiscalImpostosCreditados);
            }

            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.PAFECFForcarCampoSTCOFINSCreditados, ativarFuncionalidadeSTPISCOFINSCreditados ? 1 : 0);
        }

        static void CancelarReceitaNaoFinalizada()
        {
            Receita ultimaReceitaNaoFinalizada = RecuperarUltimaReceitaNaoFinalizada();

            //Caso exista uma última Receita não finalizada, é necessário cancelá-la
            if (ultimaReceitaNaoFinalizada != null)
            {
                CancelarReceita(ultimaReceitaNaoFinalizada);
            }
        }

        static void CancelarQuitacaoNaoFinalizada()
        {
            Quitacao ultimaQuitacaoNaoFinalizada = RecuperarUltimaQuitacaoNaoFinalizada();

            //Caso exista uma última Quitacao não finalizada, é necessário cancelá-la
            if (ultimaQuitacaoNaoFinalizada != null)
            {
                CancelarQuitacao(ultimaQuitacaoNaoFinalizada);
            }
        }

        static void CancelarTrocaFormasPagamentoNaoFinalizada()
        {
            TrocaFormasPagamento ultimaTrocaFormasPagamentoNaoFinalizada = RecuperarUltimaTrocaFormasPagamentoNaoFinalizada();

            //Caso exista uma última TrocaFormasPagamento não finalizada, é necessário cancelá-la
            if (ultimaTrocaFormasPagamentoNaoFinalizada != null)
            {
                CancelarTrocaFormasPagamento(ultimaTrocaFormasPagamentoNaoFinalizada);
            }
        }

        public static Receita RecuperarUltimaReceitaNaoFinalizada()
        {
            // Takes the highest Receita Id for this terminal, then below loads it only if it is
            // still EmAndamento. An older unfinished receita behind a newer finished one is
            // therefore never returned.
            DetachedCriteria dcConsulta = DetachedCriteria.For<Receita>()
                .Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                .SetProjection(Projections.Max("Id"));

            // The alias is added after the projection is set up, and the "Caixa.PDV.Id"
            // restriction depends on it. Without this alias the subquery cannot resolve that path.
            dcConsulta.CreateAlias("this.Caixa", "Caixa");

            // The session is cleared so the receita is read fresh from the database rather than
            // taken from entities already cached in Sistema.Sessao.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Receita>()
                .Add(Subqueries.PropertyEq("Id", dcConsulta))
                .Add(Restrictions.Eq("EmAndamento", true));

            // 4 is the depth used when unproxying the loaded object tree. The Quitacao and
            // TrocaFormasPagamento lookups use 5.
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Receita>(Sistema.Sessao, criteria, 4);
        }

        /// <summary>
        /// Same rule as the receita lookup: only the latest quitação of this terminal, and only if
        /// it is still EmAndamento.
        /// </summary>
        public static Quitacao RecuperarUltimaQuitacaoNaoFinalizada()
        {
            DetachedCriteria dcConsulta = DetachedCriteria.For<Quitacao>()
                .Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                .SetProjection(Projections.Max("Id"));

            dcConsulta.CreateAlias("this.Caixa", "Caixa");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Quitacao>()
                .Add(Subqueries.PropertyEq("Id", dcConsulta))
                .Add(Restrictions.Eq("EmAndamento", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Quitacao>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Same rule as the receita lookup: only the latest troca of this terminal, and only if it
        /// is still EmAndamento.
        /// </summary>
        public static TrocaFormasPagamento RecuperarUltimaTrocaFormasPagamentoNaoFinalizada()
        {
            DetachedCriteria dcConsulta = DetachedCriteria.For<TrocaFormasPagamento>()
                .Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                .SetProjection(Projections.Max("Id"));

            dcConsulta.CreateAlias("this.Caixa", "Caixa");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<TrocaFormasPagamento>()
                .Add(Subqueries.PropertyEq("Id", dcConsulta))
                .Add(Restrictions.Eq("EmAndamento", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Carrega os valores padrão dos Parametros Atributos Lógicos
        /// </summary>
        private static void CarregarValoresPadraoParametros()
        {
            #region Seleciona o Id e o Valor Padrão dos parametros

            ICriteria parametros = Sistema.Sessao.CreateCriteria<ParametroAtributoLogico>();

            List<IProjection> listaProjection = new List<IProjection>();
            // The aliases match the bean property names, so AliasToBeanResultTransformer fills
            // only Id and ValorPadrao. Every other field of the returned objects is left at its
            // default.
            listaProjection.Add(Projections.Property(typeof(ParametroAtributoLogico).Name + ".Id").SetAlias("this.Id"));
            listaProjection.Add(Projections.Property(typeof(ParametroAtributoLogico).Name + ".ValorPadrao").SetAlias("this.ValorPadrao"));

            parametros.SetProjection(listaProjection.ToArray());
            parametros.SetResultTransformer(new AliasToBeanResultTransformer(typeof(ParametroAtributoLogico)));

            IList<ParametroAtributoLogico> listaValoresPadraoParametros = parametros.List<ParametroAtributoLogico>();

            #endregion

            //Adiciona os valores padrões dos parametros no dicionário para consultas futuras
            if (listaValoresPadraoParametros != null)
            {
                CacheDados.ValoresPadraoParametros = new Dictionary<int, string>();
                foreach (ParametroAtributoLogico parametro in listaValoresPadraoParametros)
                {
                    CacheDados.ValoresPadraoParametros.Add(parametro.Id, parametro.ValorPadrao);
                }
            }
        }

        /// <summary>
        /// Verifica se pode ser emitido um pagto com a forma de pagto especificada.
        /// Só pode ser emitido se for forma pagto a prazo ou se for perfil pagto a prazo associado
        /// a venda e se a venda estiver iniciada
        /// </summary>
        /// <param name="formaPagamento">Forma de pagamento que está sendo utilizada</param>
        /// <returns></returns>
        public static bool VerificarPermissaoOutrasFormasPagto(ClassesFormaPagamento formaPagamento)
        {
            // Blocks every method other than a credit sale only when a sale is in progress, the
            // profile forbids credit notes for preferential clients (value "n"), and the
            // identified client has a term and is not a preferential consumer. In every other case
            // it returns true.
            if (formaPagamento != ClassesFormaPagamento.FormaPagtoPrazo &&
                VendaAtual != null && VendaAtual.Iniciada && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirEmissaoNotaPrazoClientePreferencial) == "n" &&
                VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && !((Data.Cliente)VendaAtual.Cliente).ValidarClientePreferencialConsumidor() &&
                VendaAtual.Cliente.Prazo != null && VendaAtual.Cliente.Prazo.Id > 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1} \n\nEsse cliente possui um prazo, portanto a única forma de pagamento permitida é 'Nota a prazo'", VendaAtual.Cliente.Codigo, VendaAtual.Cliente.Nome));
                return false;
            }

            return true;
        }

        /// <summary>
        /// The pagamentos made before the interruption are discarded, and the sale is rebuilt with
        /// its items, slips and points. ListaItensGrid and DadosProximoItemVenda must already
        /// exist, because items are appended to the grid and the attendant is set on
        /// DadosProximoItemVenda.
        /// </summary>
        public static void RecuperarVenda(Data.Venda vendaRecuperada)
        {
            //Excluindo os pagamentos que existiam antes de finalizar a venda e tiverem sido recuperados
            Venda.CancelarPagamentos(vendaRecuperada);

            //Organizando a VendaAtual recuperada, com suas referências
            VendaAtual = vendaRecuperada;
            VendaAtual.Iniciada = true;

            //Carrega os itens a Grid Memória
            foreach (ItemVenda itemVenda in vendaRecuperada.Itens)
            {
                ItemVendaResumido itemVendaResumido = new ItemVendaResumido(itemVenda);
                itemVendaResumido.Numero = (int)itemVenda.NumeroItem;
                itemVendaResumido.ValorTotalLiquido = itemVenda.ValorTotal;

                // Acrescimo keeps its value and Desconto is negated. For example, a 2.50 discount
                // is shown as -2.50. Any other type leaves the signed value at its default.
                if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                {
                    itemVendaResumido.ValorDescontoAcrescimoComSinal = itemVenda.ValorDescontoAcrescimo;
                }
                else if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                {
                    itemVendaResumido.ValorDescontoAcrescimoComSinal = itemVenda.ValorDescontoAcrescimo * -1;
                }

                //Para itens que não são abastecimentos da automação, mantém o atendente do item para os próximos itens
                if (itemVenda.AbastecimentoAutomacao == null || itemVenda.AbastecimentoAutomacao.Id <= 0)
                {
                    if (itemVenda.Atendente != null && itemVenda.Atendente.Id > 0 && itemVenda.Atendente.ModoIdentificacaoPessoa == ModosIdentificacaoPessoa.TodosEmpregados)
                    {
                        DadosProximoItemVenda.Atendente = itemVenda.Atendente;
                        DadosProximoItemVenda.ModoIdentificacaoAtendente = itemVenda.Atendente != null && itemVenda.Atendente.Id > 0 ? itemVenda.Atendente.ModoIdentificacaoPessoa : ModosIdentificacaoPessoa.NaoEspecificado;
                    }
                }

                // Keeps the highest attendance number among the items. The increment after the
                // loop then gives the next free number. For example, items numbered 1 and 3 lead
                // to 4.
                if (itemVenda.NumeroAtendimento > NumeroAtendimentoAtual)
                {
                    NumeroAtendimentoAtual = itemVenda.NumeroAtendimento;
                }

                #region Caso a venda recuperada seja PDV, recuperar Fichas

                //Recuperando a PreConta relacionada ao ItemVenda (se existir)
                if (CacheDados.ExecutandoAplicativoPDV && itemVenda.IdItemPreContaOrigem > 0)
                {
                    Data.PreConta precontaRecuperada = PreConta.RecuperarPreContaPorItemPreContaId(itemVenda.IdItemPreContaOrigem);

                    if (precontaRecuperada != null)
                    {
                        //Recuperando a Ficha para voltar a mostrar na tela do PDV
                        var fichaRecuperada = FichaPreConta.RecuperarFichaPorId(precontaRecuperada.IdFichaPreConta);

                        if (fichaRecuperada != null)
                        {
                            // A slip shared by several items is reopened and saved only once, for
                            // the first item that refers to it. FichaEmEdicao ends up as the last
                            // slip reopened.
                            if (VendaAtual.FichasBaixadasNestaVenda.Count(f => f.Id == fichaRecuperada.Id) == 0)
                            {
                                fichaRecuperada.Situacao = SituacoesFichaPreConta.EmAndamento;
                                fichaRecuperada.NumeroTerminalEditando = (int)Sistema.NumeroTerminal;
                                DAO.Salvar(fichaRecuperada);

                                FichaEmEdicao = fichaRecuperada;

                                VendaAtual.FichasBaixadasNestaVenda.Add(fichaRecuperada);
                            }
                        }
                    }
                }

                #endregion

                #region Montando Grid de itens baseado nos itens recuperados

                ListaItensGrid.Add(itemVendaResumido);

                #endregion
            }

            //Colocando o próximo numero a ser utilizado
            NumeroAtendimentoAtual++;

            //Recuperando lista de pontuações de fidelidade vinculadas a venda em andamento
            //Caso existam programas de fidelidade ativos
            if (!CacheDados.ExecutandoAplicativoPDA && !Util.IsNullOrEmpty(GerenciadorProgramasFidelidade.ProgramasAtivos))
            {
                List<PontuacaoProgramaFidelidade> listaPontuacoes = Venda.RecuperarPontuacoesFidelidadeVinculadasVenda(vendaRecuperada);
                if (listaPontuacoes != null)
                {
                    foreach (PontuacaoProgramaFidelidade pontuacao in listaPontuacoes)
                    {
                        vendaRecuperada.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Add(pontuacao.ProgramaFidelidade, pontuacao);
                    }
                }
            }
        }

        /// <summary>
        /// Desfaz os pagamentos de uma receita.
        /// </summary>
        /// <param name="receita">Receita que contém os pagamentos e os itens de troco.</param>
        public static void CancelarPagamentos(Receita receita)
        {
            cancelarPagamentos(receita, null, null);
        }

        public static void CancelarPagamentos(Quitacao quitacao)
        {
            cancelarPagamentos(null, quitacao, null);
        }

        public static void CancelarPagamentos(TrocaFormasPagamento trocaFormasPagamento)
        {
            cancelarPagamentos(null, null, trocaFormasPagamento);
        }

        /// <summary>
        /// Desfaz os pagamentos de uma receita.
        /// </summary>
        /// <param name="receita">Receita que contém os pagamentos e os itens de troco.</param>
        private static void cancelarPagamentos(Receita receita, Quitacao quitacao, TrocaFormasPagamento trocaFormasPgto)
        {
            // Collects every delete for pagamentos and troco items so they run together in one
            // ExecutarComandosTransacionados call. If nothing was persisted (all Ids <= 0), the
            // list stays empty, no database command runs and client credit is not recalculated.
            List<ComandoBD> cmdsBD = new List<ComandoBD>();
            List<Pagamento> lstPagamentos = null;
            string operacaoDesfeita = string.Empty;
            int idOperacaoDesfeita = 0;

            if (receita != null)
            {
                // The collections are copied with ToList before Clear so the removed pagamentos
                // can still be used afterwards for the credit recalculation and the SEICON
                // cancellation.
                lstPagamentos = receita.Pagamentos.ToList();

                excluirPagamentosEItensTroco(lstPagamentos, receita.ItensTroco.ToList(), ref cmdsBD);

                receita.Pagamentos.Clear();
                receita.ItensTroco.Clear();

                operacaoDesfeita = "RECEITA";
                idOperacaoDesfeita = receita.Id;
            }
            else if (quitacao != null)
            {
                lstPagamentos = quitacao.Pagamentos.ToList();

                excluirPagamentosEItensTroco(lstPagamentos, quitacao.ItensTroco.ToList(), ref cmdsBD);

                quitacao.Pagamentos.Clear();
                quitacao.ItensTroco.Clear();

                operacaoDesfeita = "QUITAÇÃO";
                idOperacaoDesfeita = quitacao.Id;
            }
            else if (trocaFormasPgto != null)
            {
                lstPagamentos = trocaFormasPgto.Pagamentos.ToList();

                excluirPagamentosEItensTroco(lstPagamentos, trocaFormasPgto.ItensTroco.ToList(), ref cmdsBD);

                trocaFormasPgto.Pagamentos.Clear();
                trocaFormasPgto.ItensTroco.Clear();

                operacaoDesfeita = "TROCA FORMAS PGTO";
                idOperacaoDesfeita = trocaFormasPgto.Id;
            }

            //Executando comandos no BD para excluir os pagamentos
            if (cmdsBD.Count > 0)
            {
                DAO.ExecutarComandosTransacionados(cmdsBD);

                //Recalcula o crédito dos clientes referentes aos pagamentos cancelados
                if (lstPagamentos != null)
                {
                    Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(lstPagamentos);
                }
            }

            if (Sistema.SiTefInicializado)
            {
                // By default the pending CliSiTef transactions are undone. A pending
                // banking-correspondent operation keeps them, because that operation must not be
                // undone along with the payments.
                Boolean desfazerTransacaoCliSiTef = true;
                if (ConjuntoTransacoesCliSiTef != null && ConjuntoTransacoesCliSiTef.Pendencia != null && ConjuntoTransacoesCliSiTef.Pendencia.TipoOperacaoCorrespondenteBancario != TipoOperacaoCorrespondenteBancario.Nenhuma)
                {
                    desfazerTransacaoCliSiTef = false;
                }

                //Caso seja uma transação de correspondente bancário por cartão, não desfaz a transação por já estar autorizada
                if (ConjuntoTransacoesCliSiTef != null &&
                    ConjuntoTransacoesCliSiTef.Pendencia == null &&
                    !Util.IsNullOrEmpty(ConjuntoTransacoesCliSiTef.Transacoes) &&
                    ConjuntoTransacoesCliSiTef.Transacoes.First().TipoTransacao == 5501 &&
                    ConjuntoTransacoesCliSiTef.Transacoes.First().TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.TransacaoCartao)
                {
                    desfazerTransacaoCliSiTef = false;
                }

                if (desfazerTransacaoCliSiTef)
                {
                    CancelarPendenciasCliSiTef();
                }
            }

            if (Sistema.DTEFInicializado)
            {
                CancelarPendenciasDTEF();
            }

            if (Sistema.TEFDiscadoInicializado)
            {
                //Executa o desfazimento das transações, não exigindo a confirmação do lojista
                TEF.DesfazerTransacoesTEFDiscado(true);
            }

            //Caso a operação cancelada seja um pagamento SEICON filho, necessário solicitar o cancelamento do pagamento no arquivo contrato do SEICON
            TEF.TratarCancelamentoPagamentosSeicon(lstPagamentos);

            Util.GerarLog(TiposLog.Sistema, String.Format("Foram cancelados os pagamentos da {0} - ID: {1}", operacaoDesfeita, idOperacaoDesfeita));
        }

        /// <summary>
        /// Adds delete commands to the caller's list without running them. The list is passed by
        /// ref, but it is only appended to here.
        /// </summary>
        private static void excluirPagamentosEItensTroco(List<Pagamento> pagamentos, List<ItemTrocoOperacao> itensTroco, ref List<ComandoBD> comandos)
        {
            // Items with Id <= 0 were never saved, so there is no row to delete. Only persisted
            // items get an Excluir command.
            foreach (Pagamento p in pagamentos)
            {
                if (p.Id > 0)
                {
                    comandos.Add(new ComandoBD() { Objeto = p, TipoComando = TipoComandoBD.Excluir });
                }
            }

            foreach (ItemTrocoOperacao iTroco in itensTroco)
            {
                if (iTroco.Id > 0)
                {
                    comandos.Add(new ComandoBD() { Objeto = iTroco, TipoComando = TipoComandoBD.Excluir });
                }
            }
        }

        #endregion
    }
}
