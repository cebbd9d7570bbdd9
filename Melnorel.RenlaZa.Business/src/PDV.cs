/*
 * Holds the terminal's shared sale state in static properties and runs the startup sequence that
 * fills them. Inicializar is the entry point: it checks the fiscal gate, then loads caches,
 * cancels operations left unfinished on this terminal, reads profile flags and licences, starts
 * side integrations, and ends by calling IniciarNovaOperacao. Any failed gate sets
 * Sistema.AbortarEntradaCaixa and returns early, so callers must test that flag after the call.
 * RecuperarVenda rebuilds the grid and attendance counters from a pending sale, and
 * VerificarPermissaoOutrasFormasPagto keeps customers with credit terms on their term payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Armazenará informações do PDV na iminência de ser chamado o próximo passo do pagamento.
    /// Como exemplo, número de itens, valor total da venda, etc.
    /// </summary>
    public static partial class PDV
    {
        #region Declaração

        /// <summary>
        /// Evento de solicitação de encerramento.
        /// </summary>
        public static event DelegateEventoSolicitacaoEncerramento EventoSolicitacaoEncerramento;

        #endregion

        #region Variáveis de instância

        private static Melnorel.RenlaZa.ECF.RetornoECF retornoECF;

        /// <summary>
        /// Informa a ficha em edição nesse momento. É utilizada para controle de dados ao salvar após a finalização da venda e
        /// se que tratar algumas informações que são comuns às vendas normais, como por exemplo, número de atendimentos, número
        /// de vendas, etc.
        /// </summary>
        public static Data.FichaPreConta FichaEmEdicao { get; set; }

        /// <summary>
        /// Variável utilizada para armazenar o número de itens válidos existentes na pré-conta antes do processo de edição dela.
        /// Isso é feito para que o atendente possa cancelar os itens que inseriu, retornando a quantidade original.
        /// </summary>
        public static int QtdItensValidosPreContaAntesEdicao { get; set; }

        /// <summary>
        /// Lista de itens de venda resumidos que serão mostrados na grid da tela de vendas.
        /// </summary>
        public static List<ItemVendaResumido> ListaItensGrid { get; private set; }

        /// <summary>
        /// Abstrai a venda em andamento.
        /// </summary>
        public static Data.Venda VendaAtual { get; set; }

        /// <summary>
        /// Armazena a receita que está em andamento.
        /// </summary>
        public static Receita ReceitaAtual { get; set; }

        /// <summary>
        /// Armazena a quitação que está em andamento.
        /// </summary>
        public static Data.Quitacao QuitacaoAtual { get; set; }

        /// <summary>
        /// Armazena a troca de formas de pagamento que está em andamento.
        /// </summary>
        public static TrocaFormasPagamento TrocaFormasPgtoAtual { get; set; }

        /// <summary>
        /// Armazena as informações da pré-venda TEF (SiTEF).
        /// </summary>
        public static PreVendaTEF PreVendaTEFAtual { get; set; }

        /// <summary>
        /// Armazena o objeto de item de venda da notação TypeSafe com dados obtidos via módulo de integração com automações.
        /// </summary>
        public static ItemVenda DadosProximoItemVenda { get; set; }

        /// <summary>
        /// Objeto de comunicação com o usuário.
        /// </summary>
        public static IComunicacaoUsuario ComunicacaoUsuario { get; set; }

        /// <summary>
        /// Abstrai a aferição em andamento.
        /// </summary>
        public static Data.Afericao AfericaoAtual { get; set; }

        /// <summary>
        /// Lista de itens de aferição resumidos que serão mostrados na grid da tela de vendas.
        /// </summary>
        public static List<ItemAfericaoGrid> ListaAfericaoGrid { get; private set; }

        /// <summary>
        /// Armazena o conjunto de transações realizadas no CliSiTEF.
        /// </summary>
        public static ConjuntoTransacoesCliSiTef ConjuntoTransacoesCliSiTef { get; set; }

        /// <summary>
        /// Armazena o conjunto de transações realizadas no DTEF.
        /// </summary>
        public static ConjuntoTransacoesDTEF ConjuntoTransacoesDTEF { get; set; }

        /// <summary>
        /// Armazena o conjunto de transações realizadas no Auttar.
        /// </summary>
        public static ConjuntoTransacoesAuttar ConjuntoTransacoesAuttar { get; set; }

        /// <summary>
        /// Armazena o conjunto de transações realizadas no QRBeltaro.
        /// </summary>
        public static ConjuntoTransacoesQRBeltaro ConjuntoTransacoesQRBeltaro { get; set; }

        /// <summary>
        /// Armazena o controle dos valores autorizados para o troco.
        /// </summary>
        public static ControleValoresAutorizadosParaTroco ControleValoresAutorizadosParaTroco { get; set; }

        /// <summary>
        /// Armazena o objeto de referência para a comunicação com a retaguarda.
        /// </summary>
        public static IComunicacaoRetaguarda ComunicacaoRetaguarda { get; set; }

        /// <summary>
        /// Tarefa que está sendo executada na parte paralela do sistema (Se houver alguma).
        /// </summary>
        public static TiposTarefaParalela TarefaEmAndamento { get; set; }

        /// <summary>
        /// Armazena o índice do totalizador não fiscal disponível para receitas.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFReceita { get; set; }

        /// <summary>
        /// Armazena o índice do totalizador não fiscal disponível para troca de formas de pagamento.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFTrocaFormasPgto { get; set; }

        /// <summary>
        /// Armazena o índice do totalizador não fiscal disponível para recargas de celular.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFRecargaCelular { get; set; }

        /// <summary>
        /// Armazena o índice do totalizador não fiscal disponível para pagamento de conta.
        /// </summary>
        public static int IndiceTotalizadorNaoFiscalECFPagamentoConta { get; set; }

        /// <summary>
        /// Abstrai a relação entre uma venda e a nota fiscal emitida manualmente.
        /// </summary>
        public static VinculoNotaFiscalManual VinculoNFManual { get; set; }

        /// <summary>
        /// Retorna se o atendimento está sendo iniciado pela opção do menu.
        /// </summary>
        public static bool ExecutandoOpcaoMenu { get; set; }

        /// <summary>
        /// Armazena o número do atendimento na venda atual.
        /// </summary>
        public static short NumeroAtendimentoAtual { get; set; }

        /// <summary>
        /// Armazena se está registrando operação de perda ou consumo próprio no momento.
        /// </summary>
        public static bool RegistrandoOperacaoPerdaOuConsumoProprio { get; set; }

        /// <summary>
        /// Armazena se a operação de perda ou consumo próprio foi iniciada.
        /// </summary>
        public static bool OperacaoPerdaOuConsumoProprioIniciada { get; set; }

        /// <summary>
        /// Armazena a perda ou consumo próprio que está em andamento.
        /// </summary>
        public static PerdaConsumoProprio PerdaConsumoProprioAtual { get; set; }

        #endregion

        #region Métodos

        /// <summary>
        /// Inicializa as propriedades com base nos dados existentes na base de dados.
        /// </summary>
        public static void Inicializar()
        {
            // Fiscal gate first: when entry is refused, only the abort flag is set and none of the
            // loading or cancelling below happens.
            if (!Business.Fiscal.PermitirEntradaSistema())
                Sistema.AbortarEntradaCaixa = true;
            else
            {
                // A fresh grid list is created here on each successful start; RecuperarVenda adds
                // to this list, so Inicializar must have run before a sale is recovered or that
                // call fails on a null list.
                ListaItensGrid = new List<ItemVendaResumido>();
                //Inicializa as referências utilzadas nas validações dos importes de abastecimentos com automação.
                CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao = new Dictionary<int, double>();
                //Carrega as unidades de medida dos produtos
                CarregarUnidadesMedida();
                //Valida se a GT do ECF confere c/ a da base de dados
                Business.Fiscal.ValidarGTECF(true, false);
                // ValidarGTECF reports failure only through the abort flag, so it is tested right
                // away, before any reservation is released or any record is changed.
                if (Sistema.AbortarEntradaCaixa)
                    return;
                // The PDA access check applies only when running the PDA application; a denial
                // aborts and skips the rest of the startup.
                if (CacheDados.ExecutandoAplicativoPDA && !PreConta.VerificarPermissaoAcessoPDA())
                    Sistema.AbortarEntradaCaixa = true;
                else
                {
                    //Libera as reservas feitas para abastecimentos pendentes
                    if (Sistema.UtilizaAutomacaoBombas)
                    {
                        // Reservations are released before old unsold pending fuelings are
                        // deleted, and both steps run only when pump automation is in use.
                        Abastecimento.LiberarReservasAbastecimentosPendentes();
                        //Exclui os abastecimentos pendentes antigos (não vendidos).
                        Abastecimento.ExcluirAbastecimentosPendentesAntigosNaoVendidos();
                    }

                    // Payment conditions and card networks are loaded into memory here, ahead of
                    // the cancellations further down.
                    CondicaoPagamento.CarregarCondicoesPagamento();
                    Cartao.CarregarRedesBandeirasCartoes();
                    //Carrega os valores padrão dos parâmetros em memória para que os valores usados no passado não se percam mesmo que os parâmetros sejam alterados ou removidos.
                    CarregarValoresPadraoParametros();
                    // Loads only the nozzles available for sale on this terminal.
                    Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();
                    Caixa.AcertarCampoTiposDespesaReceitaPFWin();
                    // Quittances, payment swaps, mobile top-ups and receitas are cleaned up only
                    // outside the PDA application.
                    if (!CacheDados.ExecutandoAplicativoPDA)
                    {
                        //A chamada do método que recupera e cancela a quitação, caso essa operação tenha sido finalizada com falha, deve ocorrer após os métodos acima.
                        CancelarQuitacaoNaoFinalizada();
                        // Payment swaps are cancelled between the quittance and the receita,
                        // following the order the comments above require.
                        CancelarTrocaFormasPagamentoNaoFinalizada();
                        // The top-up feature flag is stored first; top-ups waiting to be undone
                        // are handled only when the feature initialised as active.
                        Sistema.RecargaCelularAtiva = RecargaCelular.InicializarFuncionalidadeRecargaCelular();
                        if (Sistema.RecargaCelularAtiva)
                            RecargaCelular.TratarRecargasCelularAguardandoDesfazimento();
                        //A chamada do método que recupera e cancela a receita, caso essa operação tenha sido finalizada com falha, deve ocorrer após os métodos acima.
                        CancelarReceitaNaoFinalizada();
                    }
                    //Verifica se trata-se de cliente que possui grande quantidade de clientes cadastrados e possui grande quantidade de vendas, o que faz que
                    //seja necessário efetuar tratamentos especiais nas pesquisas de cliente.
                    Cliente.VerificarNecessidadeTratamentoEspecialGrandeQuantidadeClientes();
                    Sistema.ValorDinheiroCaixaAtivaAvisoNecessidadeSangria = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorDinheiroCaixaAvisoNecessidadeSangria));
                    //Atualiza os indicadores das funcionalidades PAF-ECF e PFC-BI.
                    atualizarIndicadoresFuncionalidadesPAFECF_PFCBI();
                    //Atualiza os indicadores das notas técnicas ativas na UF da empresa.
                    NFCe.NT2020006Ativa = verificarAtivacaoNotaTecnica<ValorParametroDataAtivacaoNFCeNT2020006>(InformacoesGeraisSistema.DataAtivacaoNFCeNT2020006);
                    NFCe.NT2020006v120Ativa = verificarAtivacaoNotaTecnica<ValorParametroDataAtivacaoNFCeNT2020006v120>(InformacoesGeraisSistema.DataAtivacaoNFceNT2020006v120);
                    NFCe.NT2023004V111Ativa = verificarAtivacaoNotaTecnica<ValorParametroDataAtivacaoPorUF>(InformacoesGeraisSistema.DataAtivacaoNT2023004V111);
                    ComunicacaoSAT.AtivacaoAtoCotepeCFEv22805 = verificarAtivacaoNotaTecnica<ValorParametroDataAtivacaoCFEv22805>(InformacoesGeraisSistema.DataAtivacaoCFEv22805);
                    Promocao.ExcluirConfiguracoesAntigasValePontos();
                    Bico.VerificarPreenchimentoControleEncerrantesPAFECF();
                    // The migration of allowed payment forms runs before the current user's list
                    // is loaded on the next line, so the load reads data that has already been
                    // migrated.
                    Usuario.TratarMigracaoFormasPgtoPermitidasUsuarios();
                    Usuario.CarregarFormasPagamentoPermitidasUsuarioAtual();
                    //A nota fiscal eletrônica do consumidor somente é ativada caso esteja ativada no perfil e licenciada.
                    Sistema.NFeAtiva = false;
                    // Both flags start false, so they stay off on the PDA, and also whenever the
                    // profile or the licence check below does not turn them on.
                    Sistema.ConsultaChequesFederalChequeAtiva = false;
                    if (CacheDados.ExecutandoAplicativoPDV || CacheDados.ExecutandoAplicativoPOSWiFi)
                    {
                        // Only the exact text "s" enables NFC-e, and even then the licence check
                        // decides the final value; any other profile value leaves it false.
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AtivarNFCe) == "s")
                            Sistema.NFeAtiva = Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.NFCe);
                        // This profile flag is compared with "1", unlike the "s" used for NFC-e
                        // just above.
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConsultaChequesFederalCheque) == "1")
                        {
                            if (Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ConsultaCheques))
                            {
                                // Null registry fields become empty strings, and the numeric field
                                // goes through Util.ToInt32, so a missing value turns into a
                                // failing credential check rather than a null error.
                                var usuario = Sistema.Registro.CodigoClienteFederalCheque ?? string.Empty;
                                var cnpj = Util.ToInt32(Sistema.Registro.CodigoUsuarioFederalCheque ?? string.Empty);
                                var senha = Sistema.Registro.SenhaUsuarioFederalCheque ?? string.Empty;

                                // All three credentials are required, and a number of zero or less
                                // counts as missing. In that case the user sees a warning, the
                                // cheque consultation stays off and startup carries on.
                                if (Util.IsNullOrTrimEmpty(usuario) || cnpj <= 0 ||
                                    Util.IsNullOrTrimEmpty(senha))
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O sistema foi configurado para usar a consulta de cheques 'Federal Cheque', mas os dados de acesso estão incompletos no certificado.\r\n\r\nA consulta de cheques não poderá ser utilizada. Entre em contato com a Beltaro ou um de seus credenciados.", TiposMensagem.Warning);
                                }
                                else
                                {
                                    // Enabled only when the profile flag, the licence and all
                                    // three credentials are present.
                                    Sistema.ConsultaChequesFederalChequeAtiva = true;
                                }
                            }
                        }
                    }

                    //Verifica se a operação de perda ou consumo próprio está ativa
                    Sistema.OperacaoPerdaOuConsumoProprioHabilitada = Sistema.VerificarHabilitacaoOperacaoPerdaOuConsumoProprio();

                    //Verifica se existe parâmetro de formas de pagamento permitidas por cliente
                    Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente = Cliente.VerificarExistenciaParametroFormasPagamentoPermitidasPorCliente();

                    //Libera reservas indevidas para pré-contas
                    PreConta.LiberarReservasIndevidasParaPreContas();

                    //Retorna a pré-conta externa em processamento para a situação pendente.
                    ResultadoMetodo rm = PreConta.RetornarPreContaExternaEmProcessamentoParaSituacaoPendente();
                    // A failure is shown only when it carries a message; a failure with no text is
                    // ignored, and startup continues either way.
                    if (!rm.Sucesso &&
                        !Util.IsNullOrEmpty(rm.Mensagem))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(rm.Mensagem, TiposMensagem.Warning);

                    //Carrega o roteamento de produtos x filas de produção do PDA, sendo necessário para realizar o roteamento dos produtos no momento de inserí-los.
                    FilaProducao.CarregarRoteamentoFilaProducaoPDA();

                    // Loyalty programs are started here; RecuperarVenda later reads
                    // GerenciadorProgramasFidelidade.ProgramasAtivos to decide whether to rebuild
                    // loyalty scores.
                    GerenciadorProgramasFidelidade.IniciarProgramasFidelidade();
                    GerenciadorDelivery.IniciarIntegracaoDelivery();

                    //Trata as pendências de envio do arquivo do PAF.
                    if (Sistema.VersaoClientePadraoNacional && // Exclusivo para versões para uso exclusivo no Brasil
                        CacheDados.ExecutandoAplicativoPDV) // Apenas para PDV Windows (por dependência dos métodos)
                        Fiscal.TratarPendenciaEnvioArquivoPAF(true); //Envia arquivos

                    // Stores whether e-mail sending is configured, for use elsewhere.
                    Sistema.EnvioEmailConfigurado = EnvioEmail.VerificarConfiguracaoEnvioEmail();

                    // Bloco X validation applies only to the national client version.
                    if (Sistema.VersaoClientePadraoNacional) // Exclusivo para versões para uso exclusivo no Brasil
                    {
                        //Valida a configuração de envio do arquivo do Bloco X
                        if (!Fiscal.ValidarConfiguracaoEnvioArquivoBlocoX())
                        {
                            // This abort comes late: the cancellations and record updates made
                            // above have already happened and are not undone. Only
                            // IniciarNovaOperacao and the steps before it are skipped.
                            Sistema.AbortarEntradaCaixa = true;
                            return;
                        }
                    }

                    // The tax-rate validity alert is shown only in the Windows PDV application.
                    if (CacheDados.ExecutandoAplicativoPDV)
                        AliquotasImpostoTotal.ExibirMensagemAlertaVigencia_InicializacaoPDV();

                    // Runs before IniciarNovaOperacao, so pending operations are handled before
                    // the first sale starts.
                    TratarPendenciasApp99();

                    //Cria uma nova venda e zera as variáveis de controle.
                    IniciarNovaOperacao();
                }
            }
        }

        /// <summary>
        /// Carrega as unidades de medida dos produtos
        /// </summary>
        public static void CarregarUnidadesMedida()
        {
            // The dictionary is replaced on every call, so reloading drops old entries. Only the
            // Id and Sigla columns are fetched.
            ConversorSiglaUnidadeMedida.UnidadesMedidaProduto = new Dictionary<int, string>();
            var unidadesMedida =
                DAO.RecuperarLista<Data.UnidadeMedida>(null, new List<string> {"Id", "Sigla"});
            // A null or empty result leaves an empty dictionary; a repeated Id would make
            // Dictionary.Add throw.
            if (!Util.IsNullOrEmpty(unidadesMedida))
            {
                foreach (var unidadeMedida in unidadesMedida)
                    ConversorSiglaUnidadeMedida.UnidadesMedidaProduto.Add(unidadeMedida.Id, unidadeMedida.Sigla);
            }
        }

        /// <summary>
        /// Trata a migração dos IDs das informações do sistema. O cálculo do próximo ID não estava considerando
        /// o número do PDV, assim os IDs existentes recebem o número do PDV
        /// e atua DIRETAMENTE NA BASE DE DADOS.
        /// </summary>
        public static void TratarMigracaoIDsInformacoesSistema()
        {
            // One-time migration: once the marker reads 1, later calls return at once.
            if (Util.ToInt32(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.MigracaoIDsInformacoesSistemaV11008)) == 1)
                return;

            bool execucaoComFalha = false;
            try
            {
                // The terminal number, padded to four digits, is appended to the id. For example,
                // id 7 on terminal 12 becomes "7" plus "0012", which is 70012. Only ids below 1000
                // on terminals numbered above zero are changed, so already migrated rows, which
                // have at least five digits, are not touched again.
                string strSQL = "update info_sistema i set i.info_sistema_id = cast(i.info_sistema_id || lpad(i.num_terminal, 4, '0') as integer) where i.num_terminal > 0 and i.info_sistema_id < 1000";
                DAO.ExecutarSQL(strSQL);
            }
            catch (Exception e)
            {
                // On failure the error is logged and the marker is not written, so the update is
                // tried again on the next call.
                execucaoComFalha = true;
                Util.GerarLog(TiposLog.Erro, "ERRO ao migrar os IDs das informações do sistema: " + Util.GetExceptionDetails(e));
            }
            finally
            {
                // The marker is written in the finally block, but only when no exception was
                // caught.
                if (!execucaoComFalha)
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.MigracaoIDsInformacoesSistemaV11008, "1");
            }
        }

        /// <summary>
        /// Atualização dos indicadores de funcionalidades PAF-ECF e PFC-BI.
        /// </summary>
        private static void atualizarIndicadoresFuncionalidadesPAFECF_PFCBI()
        {
            // PAF-ECF is considered in force only in the national version and only when at least
            // one of the three special features is active.
            bool vigenciaPAFECF = Sistema.VersaoClientePadraoNacional &&
                (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.AutorizadoBaseRegulacaoImpostos) ||
                 Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.AutorizadoImunidadeAliquotasECF) ||
                 Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ImportacaoDadosPafEcfInconsistente));

            // Each indicator is stored as 1 or 0.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.PAFECFSituacaoAtivaDataAdesao, vigenciaPAFECF ? 1 : 0);

            // This indicator depends only on the national-version flag.
            bool pfcbiOuPafAntigo = Sistema.VersaoClientePadraoNacional;
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataAdesaoPFCBIouPAFAntigo, pfcbiOuPafAntigo ? 1 : 0);

            bool dataAssociacaoViabilizadaVestigioER0204 = false;
            // When CacheDados.PafEcfGeral is off, the indicator stays false and 0 is recorded.
            if (CacheDados.PafEcfGeral)
                dataAssociacaoViabilizadaVestigioER0204 = Sistema.VersaoClientePadraoNacional && Fiscal.ER0204PAFECF &&
                                                          Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.VestigioER0204PAFECF);
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataAssociacaoViabilizadaVestigioER0204PAFECF, dataAssociacaoViabilizadaVestigioER0204 ? 1 : 0);
        }

        /// <summary>
        /// Verifica se a nota técnica está ativa: o parâmetro remoto de mesmo nome (ou, sem ele, o registrado nas
        /// informações do sistema) lista as UFs com as datas de ativação, e a nota está ativa quando a UF da empresa
        /// tem data de ativação até hoje.
        /// </summary>
        private static bool verificarAtivacaoNotaTecnica<T>(InformacoesGeraisSistema informacao) where T : IParametroDataAtivacaoPorUF
        {
            string nomeParametro = Util.GetDescription(informacao);
            string conteudo = AdministracaoRemota.LerParametroRemoto(nomeParametro);
            if (Util.IsNullOrTrimEmpty(conteudo))
                conteudo = Sistema.ObterInformacaoGeralSistema(informacao);
            if (Util.IsNullOrTrimEmpty(conteudo))
                return false;

            try
            {
                return Util.ToObjectFromJson<List<T>>(conteudo)
                           .Any(p => p.UF == Sistema.Empresa.UF && DateTime.TryParse(p.DataAtivacao, out DateTime dataAtivacao) && dataAtivacao.Date <= DateTime.Today);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na conversão do conteúdo do parâmetro '" + nomeParametro + "': " + Util.GetExceptionDetails(ex));
                return false;
            }
        }

        /// <summary>
        /// Verifica se este PDV é o responsável pelo fechamento dos encerrantes.
        /// </summary>
        public static bool VerificarPDVResponsavelMedicaoFisicaFechamento()
        {
            // Returns exactly what VerificarPDVResponsavelFechamentoEncerrantes returns, under a
            // second name.
            return VerificarPDVResponsavelFechamentoEncerrantes();
        }

        /// <summary>
        /// Runs only in the Windows PDV application and only with a valid App99 licence; otherwise
        /// it does nothing.
        /// </summary>
        private static void TratarPendenciasApp99()
        {
            if (!CacheDados.ExecutandoAplicativoPDV)
                return;
            if (!PostosHub.App99.VerificarLicencaApp99())
                return;

            // The status message is shown while pending operations are reprocessed and hidden
            // afterwards.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Reprocessando pendências com a 99.");
            PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.TratarPendencias);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Finds the latest receita on this terminal and cancels it only if it is still in
        /// progress.
        /// </summary>
        private static void CancelarReceitaNaoFinalizada()
        {
            Receita receita = RecuperarUltimaReceitaNaoFinalizada();
            if (receita != null)
                CancelarReceita(receita);
        }

        /// <summary>
        /// Same recover-then-cancel steps as for the receita, applied to quittances.
        /// </summary>
        private static void CancelarQuitacaoNaoFinalizada()
        {
            Data.Quitacao quitacao = RecuperarUltimaQuitacaoNaoFinalizada();
            if (quitacao != null)
                CancelarQuitacao(quitacao);
        }

        /// <summary>
        /// Recupera e cancela a última troca de formas de pagamento não finalizada.
        /// </summary>
        private static void CancelarTrocaFormasPagamentoNaoFinalizada()
        {
            // A null result means the latest swap on this terminal was finished, so nothing is
            // cancelled.
            TrocaFormasPagamento trocaFormasPagamento = RecuperarUltimaTrocaFormasPagamentoNaoFinalizada();
            if (trocaFormasPagamento != null)
                CancelarTrocaFormasPagamento(trocaFormasPagamento);
        }

        /// <summary>
        /// Recupera a última receita não finalizada.
        /// </summary>
        public static Receita RecuperarUltimaReceitaNaoFinalizada()
        {
            // The subquery picks the highest receita Id on this terminal. The outer query returns
            // it only if it is still EmAndamento, so an older unfinished receita is not returned
            // once a newer one has been finished.
            DetachedCriteria subCriteria = DetachedCriteria.For<Receita>()
                .Add(Expression.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                .SetProjection(Projections.Max("Id"));

            // The alias lets the "Caixa.PDV.Id" path in the filter join through the Caixa
            // association.
            subCriteria.CreateAlias("this.Caixa", "Caixa");

            // The session is cleared first so the query reads the current database state instead
            // of cached entities.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            var criteria = Sistema.Sessao.CreateCriteria<Receita>()
                .Add(Subqueries.PropertyEq("Id", subCriteria))
                .Add(Restrictions.Eq("EmAndamento", true));

            // Callers treat a null return as meaning there is nothing to cancel.
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Receita>(Sistema.Sessao, criteria, 4);
        }

        /// <summary>
        /// Recupera a última quitação não finalizada.
        /// </summary>
        public static Data.Quitacao RecuperarUltimaQuitacaoNaoFinalizada()
        {
            // Same latest-Id-per-terminal query as for receitas, applied to Quitacao.
            DetachedCriteria subCriteria = DetachedCriteria.For<Data.Quitacao>()
                .Add(Expression.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                .SetProjection(Projections.Max("Id"));

            subCriteria.CreateAlias("this.Caixa", "Caixa");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            var criteria = Sistema.Sessao.CreateCriteria<Data.Quitacao>()
                .Add(Subqueries.PropertyEq("Id", subCriteria))
                .Add(Restrictions.Eq("EmAndamento", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Quitacao>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Recupera a última troca de formas de pagamento não finalizada.
        /// </summary>
        public static TrocaFormasPagamento RecuperarUltimaTrocaFormasPagamentoNaoFinalizada()
        {
            // Same query pattern, applied to TrocaFormasPagamento.
            DetachedCriteria subCriteria = DetachedCriteria.For<TrocaFormasPagamento>()
                                                           .Add(Expression.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                                                           .SetProjection(Projections.Max("Id"));

            subCriteria.CreateAlias("this.Caixa", "Caixa");

            // Cleared for the same reason as in the receita query: cached entities must not hide
            // the stored EmAndamento value.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            var criteria = Sistema.Sessao.CreateCriteria<TrocaFormasPagamento>()
                                  .Add(Subqueries.PropertyEq("Id", subCriteria))
                                  .Add(Restrictions.Eq("EmAndamento", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Carrega os valores padrão dos parâmetros em memória para que os valores usados no passado não se percam mesmo que os parâmetros sejam alterados ou removidos.
        /// </summary>
        private static void CarregarValoresPadraoParametros()
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ParametroAtributoLogico>();
            List<IProjection> projectionList = new List<IProjection>();
            // Only Id and ValorPadrao are projected, and the alias transformer maps them back onto
            // lightweight ParametroAtributoLogico objects.
            projectionList.Add(Extensions.SetAlias("this.Id"));
            projectionList.Add(Extensions.SetAlias("this.ValorPadrao"));
            criteria.SetProjection(projectionList.ToArray())
                    .SetResultTransformer(new AliasToBeanResultTransformer(typeof(ParametroAtributoLogico)));
            IList<ParametroAtributoLogico> listaResultados = criteria.List<ParametroAtributoLogico>();
            // When the list is null, the existing CacheDados.ValoresPadraoParametros is left as it
            // was; otherwise it is replaced completely.
            if (listaResultados != null)
            {
                CacheDados.ValoresPadraoParametros = new Dictionary<int, string>();
                foreach (ParametroAtributoLogico parametroAtributoLogico in listaResultados)
                    CacheDados.ValoresPadraoParametros.Add(parametroAtributoLogico.Id, parametroAtributoLogico.ValorPadrao);
            }
        }

        /// <summary>
        /// Decides whether a payment form other than the term one may be used in the current sale,
        /// and warns the user when it may not.
        /// </summary>
        public static bool VerificarPermissaoOutrasFormasPagto(ClassesFormaPagamento formaPagamento)
        {
            // The card-agreement form, or a missing or unstarted sale, is always allowed without
            // checking the customer.
            if (!formaPagamento.Equals(ClassesFormaPagamento.RecebaNoCartaoConveniada) &&
                PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
            {
                string valor = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirPagamentosComOutrasFormasPorClientesComPrazo);
                // The form is blocked only when the profile value is exactly "n" and the customer
                // has an Id above zero, is not the preferential consumer, and has a term with an
                // Id above zero. For example, with "n" and a customer on a term, cash returns
                // false; with "s", the same customer is allowed.
                if (valor == "n" &&
                    PDV.VendaAtual.Cliente != null &&
                    PDV.VendaAtual.Cliente.Id > 0 &&
                    !(PDV.VendaAtual.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor() &&
                    PDV.VendaAtual.Cliente.Prazo != null &&
                    PDV.VendaAtual.Cliente.Prazo.Id > 0)
                {
                    // The warning shows the customer's code and name before false is returned.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"{PDV.VendaAtual.Cliente.Codigo} - {PDV.VendaAtual.Cliente.Nome} \n\nEsse cliente possui um prazo, portanto a única forma de pagamento permitida é 'Nota a prazo'", TiposMensagem.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Recupera uma venda que não foi finalizada e ainda está pendende.
        /// </summary>
        /// <param name="vendaRecuperada">Venda a ser recuperada.</param>
        public static void RecuperarVenda(Data.Venda vendaRecuperada)
        {
            // Earlier payments are cancelled first, so the recovered sale starts again with its
            // items and no payments.
            Venda.CancelarPagamentos(vendaRecuperada);

            PDV.VendaAtual = vendaRecuperada;
            // The sale is marked as started, so VerificarPermissaoOutrasFormasPagto applies its
            // customer check to it.
            PDV.VendaAtual.Iniciada = true;

            foreach (ItemVenda item in vendaRecuperada.Itens)
            {
                ItemVendaResumido itemResumido = new ItemVendaResumido(item);
                itemResumido.Numero = item.NumeroItem;

                // The stored amount is always positive; the sign comes from its type. For example,
                // a discount of 2.50 shows as -2.50 and a surcharge as +2.50, while any other type
                // leaves the field unchanged.
                if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                    itemResumido.ValorDescontoAcrescimoComSinal = item.ValorDescontoAcrescimo;
                else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                    itemResumido.ValorDescontoAcrescimoComSinal = item.ValorDescontoAcrescimo * -1;

                // The item's ValorTotal is shown as the net total in the grid.
                itemResumido.ValorTotalLiquido = item.ValorTotal;
                // Carries the attendant forward only for items that are not automated fuelings and
                // whose attendant is identified by code. The last matching item wins, and
                // PDV.DadosProximoItemVenda must already exist here.
                if ((item.AbastecimentoAutomacao == null || item.AbastecimentoAutomacao.Id <= 0) &&
                    item.Atendente != null && ((Data.Pessoa)item.Atendente).Id > 0 && ((Data.Pessoa)item.Atendente).ModoIdentificacaoPessoa == ModosIdentificacaoPessoa.PorCodigo)
                {
                    PDV.DadosProximoItemVenda.Atendente = item.Atendente;
                    if (item.Atendente != null && ((Data.Pessoa)item.Atendente).Id > 0)
                        PDV.DadosProximoItemVenda.ModoIdentificacaoAtendente = ((Data.Pessoa)item.Atendente).ModoIdentificacaoPessoa;
                    else
                        PDV.DadosProximoItemVenda.ModoIdentificacaoAtendente = ModosIdentificacaoPessoa.Nenhum;
                }

                // Keeps the highest attendance number seen among the items; the increment after
                // the loop makes the next number one above it. For example, items with 1 and 3
                // lead to 4.
                if (item.NumeroAtendimento > NumeroAtendimentoAtual)
                    NumeroAtendimentoAtual = item.NumeroAtendimento;

                // Pre-account slips are locked again only in the Windows PDV application.
                if (CacheDados.ExecutandoAplicativoPDV)
                {
                    if (item.IdItemPreContaOrigem > 0)
                    {
                        Data.PreConta itemPreConta = PreConta.RecuperarPreContaPorItemPreContaId(item.IdItemPreContaOrigem);
                        if (itemPreConta != null)
                        {
                            Data.FichaPreConta ficha = FichaPreConta.RecuperarFichaPorId(itemPreConta.IdFichaPreConta);
                            if (ficha != null)
                            {
                                // The Count check keeps a slip from being locked and added twice
                                // when several items came from the same slip.
                                if (VendaAtual.FichasBaixadasNestaVenda.Count(f => f.Id == ficha.Id) == 0)
                                {
                                    // The slip is marked as temporarily taken by this terminal and
                                    // saved right away, and FichaEmEdicao ends up holding the last
                                    // slip processed.
                                    ficha.Situacao = SituacoesFichaPreConta.BaixadaTemporariamente;
                                    ficha.NumeroTerminalEditando = Sistema.NumeroTerminal;
                                    DAO.Salvar(ficha);
                                    FichaEmEdicao = ficha;
                                    VendaAtual.FichasBaixadasNestaVenda.Add(ficha);
                                }
                            }
                        }
                    }
                }

                // Every item goes into the grid, whatever happens with its slip.
                ListaItensGrid.Add(itemResumido);
            }

            // A bonus failure does not stop recovery: it is logged, the user is warned to cancel
            // the sale, and processing goes on.
            try
            {
                // Takes the most recent CRMBonus record for this sale, by highest Id, and applies
                // its discount again.
                var last = Sistema.Sessao.QueryOver<CRMBonus>().Where(x => x.Venda.Id == vendaRecuperada.Id).OrderBy(x => x.Id).Desc.OrderBy(x => x.Venda.Id).Desc.Take(1).SingleOrDefault();
                if (last != null)
                {
                    APIs.CRMBonus.Servico.AplicarDesconto(last);
                }
            }
            catch (Exception ex)
            {
                string msg = "Os dados do CRMBonus não puderam ser recuperados para aplicar os descontos na venda.\nPara evitar problemas, recomenda-se cancelar a venda e reiniciar o processo para aplicação dos bônus.";
                Util.GerarLog(TiposLog.Erro, $"{msg} - {ex}");
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Warning);
            }

            // Moves past the highest attendance number found, so new items start a new attendance.
            NumeroAtendimentoAtual++;

            //Reprocessa programas de fidelidade da venda recuperada
            if (!CacheDados.ExecutandoAplicativoPDA && !Util.IsNullOrEmpty(GerenciadorProgramasFidelidade.ProgramasAtivos))
            {
                // Loyalty scores are rebuilt only outside the PDA and only when programs are
                // active, each score keyed by its program.
                List<PontuacaoProgramaFidelidade> pontuacoesFidelidade = Venda.RecuperarPontuacoesFidelidadeVinculadasVenda(vendaRecuperada);
                if (pontuacoesFidelidade != null)
                {
                    foreach (var pontuacaoProgramaFidelidade in pontuacoesFidelidade)
                        vendaRecuperada.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Add(pontuacaoProgramaFidelidade.ProgramaFidelidade, pontuacaoProgramaFidelidade);
                }
            }
        }

        /// <summary>
        /// Each overload passes exactly one non-null operation to cancelarPagamentos.
        /// </summary>
        public static void CancelarPagamentos(Receita receita)
        {
            cancelarPagamentos(receita, null, null);
        }

        public static void CancelarPagamentos(Data.Quitacao quitacao)
        {
            cancelarPagamentos(null, quitacao, null);
        }

        public static void CancelarPagamentos(TrocaFormasPagamento trocaFormasPagamento)
        {
            cancelarPagamentos(null, null, trocaFormasPagamento);
        }




        public static bool ConsultouIntegradorFiscalVenda { get; private set; }


        /// <summary>
        /// Returns the sale's CRMBonus record, or null, together with the verdict. A sale with no
        /// record, or whose bonus was not used, is always allowed. When the bonus was used, a sale
        /// already Cancelada is allowed, a NormalComPagamento sale is allowed only if the operator
        /// passes PIN validation, and any other state is refused.
        /// </summary>
        private static bool permitirCancelamentoCRMBonus(Data.Venda venda, out Data.CRMBonus crmbonus)
        {
            //Take(1), pois a query pode retornar mais de um item sendo que deveria ser apenas um
            crmbonus = Sistema.Sessao.QueryOver<Data.CRMBonus>().Where(x => x.Venda.Id == venda.Id).Take(1).SingleOrDefault();
            if (crmbonus == null)
                return true;

            if (crmbonus.UsouBonus)
            {
                var result = venda.Situacao == SituacoesVenda.Cancelada;
                if (venda.Situacao == SituacoesVenda.NormalComPagamento)
                {
                    var telefone = crmbonus.NumeroTelefone;
                    // Falls back to the first phone of the sale's customer when the record has no
                    // number. If both are missing, the last argument of the PIN dialog is true.
                    if (telefone.IsNullOrEmpty() && venda?.Cliente?.Telefones != null)
                        telefone = venda?.Cliente?.Telefones.Select(x => x.NumeroTelefone).FirstOrDefault();

                    result = CacheDados.ComunicacaoUsuario.ApresentarValidacaoPinCRMBonus(venda, telefone, telefone.IsNullOrEmpty());
                }

                return result;
            }

            return true;
        }
        #endregion
    }
}
