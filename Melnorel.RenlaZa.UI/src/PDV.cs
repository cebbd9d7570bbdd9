/*
 * Runs the shift lifecycle of the point-of-sale window. When the opening dialog closes, the code
 * either prepares a read-only view of the last shift or opens or updates a real one. It then runs
 * the meter, pump-price, ride-app price, promotion and SAT follow-ups, switches the screen to
 * normal mode and shows remote messages. Closing offers partial or full options driven by profile
 * settings and asks for manager credentials on plain partial closes. A full close must first pass
 * a check of which terminal in the same coverage owns the pump meter readings. Sistema.UltimoCaixa
 * is the shared state: the opening handler sets it, and the closing path and the meter check read
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Business.PostosHub;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para PDV.xaml
    /// </summary>
    public partial class PDV : BaseWindow
    {
        #region Eventos principais - Controle de PDV

        #region Eventos principais - Controle de PDV -> Solicitar Abertura Caixa

        /// <summary>
        /// Handles the close of the shift-opening dialog, whether it was confirmed or cancelled,
        /// and always ends by refreshing the screen mode and the pending-sale state unless it
        /// returns early.
        /// </summary>
        private void entradaDadosCaixa_Closed(object sender, EventArgs e)
        {
            // Query mode and the PDA station never open a shift: they only load the latest one so
            // the information panel has something to show.
            if (Sistema.ModoConsulta || CacheDados.ExecutandoAplicativoPDA)
            {
                // Caso a estçao executando seja a PDA carrega o último caixa da pre-conta.
                if (CacheDados.ExecutandoAplicativoPDA)
                {
                    Business.PreConta.AtualizarDadosUltimoCaixaAberto();
                }
                else
                { // Na PDV recupera o último caixa.
                    Sistema.UltimoCaixa = Business.Caixa.RecuperarUltimoCaixa(Sistema.NumeroTerminal, false);
                }

                // Gera um último caixa artificial para que o PDV em modo consulta funcione.
                if (Sistema.UltimoCaixa == null)
                {
                    // The placeholder gets Id 1, today's date, shift 1 and a responsible whose
                    // name marks query mode, so the panel and later reads of UltimoCaixa have
                    // values.
                    Sistema.UltimoCaixa = new Data.Caixa();
                    {
                        Sistema.UltimoCaixa.Id = 1;
                        Sistema.UltimoCaixa.DataMovimento = DateTime.Today;
                        Sistema.UltimoCaixa.PDV = Sistema.PDV;
                        Sistema.UltimoCaixa.Turno = 1;
                        Sistema.UltimoCaixa.ResponsaveisCaixa.Add(new CaixaResponsavel() { Caixa = Sistema.UltimoCaixa, Funcionario = new Data.Funcionario() { Nome = "** MODO CONSULTA **" } });
                    }
                }

                string descricaoPosto = CacheDados.ExecutandoAplicativoPDA ? Sistema.PDA.Descricao : Sistema.PDV.Descricao;
                // Falls back to an empty name when there is no current responsible or the name is
                // null, so the panel always receives a string.
                string nomeFuncionario = Sistema.UltimoCaixa.ResponsavelAtual != null && Sistema.UltimoCaixa.ResponsavelAtual.Nome != null ? Sistema.UltimoCaixa.ResponsavelAtual.Nome : string.Empty;
                TelaPDV.PainelInformacoesCaixa.RegistrarInformacoes(Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, nomeFuncionario, descricaoPosto);
            }
            else
            {
                // A cancelled dialog puts the screen in closed mode and returns, so none of the
                // opening follow-ups below run.
                EntradaDadosAberturaCaixa entradaDadosCaixaCasted = sender as EntradaDadosAberturaCaixa;
                if (!entradaDadosCaixaCasted.Confirmado)
                {
                    TelaPDV.ModoFechado();
                    return;
                }

                Data.Caixa caixaRetorno = null;
                bool abertura = false;
                // A new shift is opened only when there is no previous shift or the last one is
                // closed. Otherwise the open shift is kept and only its responsible is updated.
                // The abertura flag records which case happened and later gates the pump price
                // push, the App99 update and the SAT status check.
                if ((Sistema.UltimoCaixa == null) || (Sistema.UltimoCaixa.Status == TiposStatusCaixa.Fechado))
                {
                    caixaRetorno = Business.Caixa.Abrir(Sistema.NumeroTerminal, entradaDadosCaixaCasted.DataMovimento, (short)entradaDadosCaixaCasted.Turno, entradaDadosCaixaCasted.FuncionarioResponsavel, Sistema.UltimoCaixa);
                    abertura = true;

                    // Registra se os valores enviados pelo GridPOS são consolidados (GridPOSEnviaValoresConsolidados)
                    if (CacheDados.ExecutandoAplicativoPDV)
                        Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.GridPOSEnviaValoresConsolidados, Sistema.InformarValoresConsolidadosPagamentosPOS ? "1" : "0", true);

                    // Scheduled price changes for the chosen date and shift are applied only on a
                    // fresh opening, not when an already open shift is updated.
                    Business.Produto.RealizarAlteracaoPrecos(entradaDadosCaixaCasted.DataMovimento, entradaDadosCaixaCasted.Turno);
                }
                else
                {
                    caixaRetorno = Business.Caixa.Atualizar(Sistema.UltimoCaixa, entradaDadosCaixaCasted.FuncionarioResponsavel);
                }

                // A null result means the shift was neither opened nor updated, so the handler
                // leaves without switching to normal mode or running any follow-up.
                if (caixaRetorno == null)
                    return;

                Sistema.UltimoCaixa = caixaRetorno;

                // Meter and tank handling runs only on a terminal with no parent terminal
                // (IdPDVPai reads as 0) that is also responsible for closing the meters. The
                // second argument, !abertura, is true when an already open shift was only updated.
                if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdPDVPai)) == 0 && Business.PDV.VerificarPDVResponsavelFechamentoEncerrantes())
                {
                    // Se um caixa for fechado e solicitada a atualizacao de encerrantes, eh executado o tratamento para atualizar apenas os valores vendidos
                    // de cada tanque.
                    // Se uma nova bomba tiver sido cadastrada, eh verificado se existe algum abastecimento realizado pela bomba. Se nao existir abastecimentos e o estoque do tanque
                    // for NULL, o estoque sera zerado pois eh a primeira vez que o valor sera registrado.
                    // Caso a bomba ja tenha sido utilizada em algum momento, seu estoque nao sera zerado pois assumimos que o usuario sabe o estoque existente virtualmente.
                    // O registro das entradas de combustivel sera realizado apenas para o ultimo turno fechado antes do turno atual aberto.
                    Business.EstoqueTanqueCombustivel.ExecutarTratamentosEstoqueCombustivel_AberturaCaixa(caixaRetorno, !abertura);

                    /*
                     * Executa um update manual para o caixa alterado, pois a classe Bico
                     * possui os métodos de leitura de encerrante e sendo assim o status de
                     * alteração de encerrantes do caixa não é atualizado.
                     */

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo encerrantes");

                    // Reads the nozzle meter totals for the shift with no request reason and an
                    // empty text, after the tank stock handling above.
                    Business.Abastecimento.AtualizarEncerrantesBicosTurno(caixaRetorno,
                                                                MotivosSolicitacaoEncerrantes.Nenhum,
                                                                string.Empty,
                                                                false,
                                                                false);
                }

                // Unlike the query-mode branch, this line reads ResponsavelAtual.Nome directly,
                // because Abrir or Atualizar has just assigned the responsible chosen in the
                // dialog.
                string descricaoCobertura = CacheDados.ExecutandoAplicativoPDA ? Sistema.PDA.Descricao : Sistema.PDV.Descricao;
                TelaPDV.PainelInformacoesCaixa.RegistrarInformacoes(Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, Sistema.UltimoCaixa.ResponsavelAtual.Nome, descricaoCobertura);

                // Runs on every confirmed opening or update, not only on a fresh opening.
                Business.ComunicacaoECF.GravarDadosUltimaReducaoZ();

                // Prices are pushed to the pumps only when all three hold: a fresh opening, pump
                // automation over HTTP, and this terminal being the one responsible for meters.
                if (abertura && Sistema.ComunicacaoAutomacaoBombasViaHTTP && Business.PDV.VerificarPDVResponsavelFechamentoEncerrantes())
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando preços nas bombas");

                    ResultadoMetodo resultado = Business.Abastecimento.AlterarPrecosNasBombas(true, true);

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    if (resultado.Sucesso)
                    {
                        if (resultado.Resultado != null)
                        {
                            // Only nozzles whose price actually changed are listed; for example,
                            // if four nozzles come back and only one had a different price, the
                            // grid shows one row.
                            List<RetornoAlteracaoPrecoBico> retornoAlteracaoPrecosBico = resultado.Resultado as List<RetornoAlteracaoPrecoBico>;
                            retornoAlteracaoPrecosBico = retornoAlteracaoPrecosBico.Where(r => r.PrecoDiferente).ToList();

                            // Each Propriedade names a property of RetornoAlteracaoPrecoBico; the
                            // price column is shown as currency with three decimals.
                            List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>
                            {
                                new ColunaGridSelecao() { Descricao = "Bico", Propriedade = "NumeroBico", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Numerico, NumeroCasasDecimais = 0 },
                                new ColunaGridSelecao() { Descricao = "Combustível", Propriedade = "NomeCombustivel", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto },
                                new ColunaGridSelecao() { Descricao = "Preço (R$)", Propriedade = "NovoPreco", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Moeda, NumeroCasasDecimais = 3 },
                                new ColunaGridSelecao() { Descricao = "Resultado", Propriedade = "Mensagem", LarguraMinima = 200, TipoCampo = TiposCampoPesquisa.Texto }
                            };

                            CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Atualização de Preços nas Bombas", colunasGrid, retornoAlteracaoPrecosBico, "Os novos preços foram enviados para as bombas. Veja abaixo os resultados.");
                        }
                    }
                    else
                    {
                        // The detail text is appended after a blank line only when the result
                        // message is not blank, so a bare failure shows just the first sentence.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível atualizar os preços nas bombas." + (!resultado.Mensagem.IsNullOrTrimEmpty() ? "\r\n\r\n" + resultado.Mensagem : string.Empty), TiposMensagem.Aviso);
                    }
                }

                // The ride-app update needs both the licence and both token parameters. A failed
                // StationLookup is shown as a warning but does not stop the PriceUpdate call that
                // follows.
                if (abertura && Business.PostosHub.App99.VerificarLicencaApp99())
                {
                    if (Business.ValorParametroIntegracaoSistema.ExisteParametros(TipoParametroIntegracao.App99TokenEstacaoID, TipoParametroIntegracao.App99TokenPista))
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Enviando preços para a 99");

                        var ret99 = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.StationLookup);

                        if (!ret99.Sucesso)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(ret99.Mensagem, TiposMensagem.Advertencia);

                        ret99 = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.PriceUpdate, true);

                        if (!ret99.Sucesso)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(ret99.Mensagem, TiposMensagem.Advertencia);
                    }
                }

                // The nozzle sale type is refreshed only when a nozzle price is in force for the
                // shift's date and turn.
                if (Business.PrecoCombustivelBico.ExistePrecoCombustivelBicoVigente(caixaRetorno.DataMovimento, caixaRetorno.Turno))
                    Business.PrecoCombustivelBico.AtualizarTipoVendaBico(caixaRetorno.DataMovimento, caixaRetorno.Turno);

                Business.Promocao.ObterConfiguracaoPromocaoServicoRemoto();

                // The SAT operational-status check runs only when SAT is active and the shift was
                // freshly opened.
                if (Business.Sistema.SATAtivo & abertura)
                    Business.ComunicacaoSAT.VerificarNecessidadeConsultarStatusOperacional(true);
            }

            // Both branches reach this point; only a cancelled dialog or a null shift result skips
            // it.
            TelaPDV.ModoNormal();

            Replicador.Business.Replicador.ExecutarVerificacoesTemporarias(true);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            bool existeVendaPendente = false;
            // In query mode or on the PDA the screen goes straight to start mode. Otherwise a
            // pending sale, if one exists, takes the place of start mode, and its presence is
            // passed on to the pending cheque check.
            if (Sistema.ModoConsulta || CacheDados.ExecutandoAplicativoPDA)
            {
                modoInicioOperacao();
            }
            else
            {
                existeVendaPendente = tratarVendaPendente();

                if (!existeVendaPendente)
                    modoInicioOperacao();

                Business.Quitacao.VerificarQuitacaoChequesPendente(existeVendaPendente);
            }

            // The flag is cleared once the opening flow completes, so later code no longer treats
            // the receipt as one found open at startup.
            cupomFiscalAbertoECFNaInicializacao = false;

            // The check for recent physical measurements is skipped in query mode and on stations
            // with no nozzles.
            if (!Sistema.ModoConsulta && Business.Bico.ObterQuantidadeBicos(true) > 0)
                Business.Combustivel.VerificarExistenciaMedicoesFisicasRecentes();

            // Remote messages are checked last, after the screen is already in its working mode.
            tratarMensageria();
        }
            
        #endregion

        #region Eventos principais - Controle de PDV -> Mensageria

        /// <summary>
        /// In development mode with remote administration turned off, only a log entry is written.
        /// Otherwise each message is shown with its subject cut to 50 characters without breaking a
        /// word. A read is confirmed on the server only for messages the user confirms; an empty
        /// list just shows and hides the status text.
        /// </summary>
        private void tratarMensageria()
        {
            if ((Sistema.ModoDesenvolvimento) && (Sistema.DesativarIntegracaoAdministracaoRemotaVersaoTestes))
            {
                Util.GerarLog(TiposLog.Desenvolvimento, "Mensageria - Integracao ADM Remota desativada para testes.");
            }
            else
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando mensagens");

                IList<Data.Mensagem> mensagens = Business.AdministracaoRemota.ObterMensagens();
                bool confirmou;

                foreach (Data.Mensagem msg in mensagens)
                {
                    confirmou = CacheDados.ComunicacaoUsuario.ApresentarMensagemComConfirmacaoLeitura(Util.TruncarFraseSemQuebrarPalavra(msg.Assunto, 50, true), msg.Texto, msg.UrlMaisInfo);

                    if (confirmou)
                        Business.AdministracaoRemota.ConfirmarLeituraMensagem(msg);
                }

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        #endregion

        #region Eventos principais - Controle de PDV -> Fechar Caixa

        /// <summary>
        /// Lets the operator choose a close type, gates it with credentials or the meter check,
        /// then runs a partial close or a full close followed by application shutdown.
        /// </summary>
        private void FecharCaixa()
        {
            // With lazy loading on, the NHibernate session is cleared so the close works from
            // freshly loaded entities instead of ones cached during the shift.
            if (Business.DAO.LazyLoad) Sistema.Sessao.Clear();

            int posicaoMenuFechamentoParcial = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PosicaoMenuFechamentoParcialCaixa));
            // True for any profile value other than "n", including an empty one, so credentials
            // are requested unless the profile explicitly says "n".
            bool solicitarIdentificacaoConfiguracaoDesligada = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SolicitarIdentificacaoFechamentoParcial) != "n";

            // When the menu position profile is Nenhum, no options window appears and the operator
            // goes straight to a full close.
            int resultadoOpcaoFechamento = (int)TiposOpcoesFechamentoCaixa.FechamentoCompleto;

            // The option list always starts with partial view. Partial print is added only when
            // the menu is not view-only and a printer is connected. The per-employee options are
            // added when the profile is "s", their print variant again only with a printer. A full
            // close is always last.
            if (posicaoMenuFechamentoParcial != (int)TiposOpcoesFechamentoParcialCaixa.Nenhum)
            {
                // Ja adiciona a primeira opcao de visualizacao podendo ser modificada posteriormente.
                var listaOpcoesFechamento = new List<ItemListaOpcoes>() { new ItemListaOpcoes((int)TiposOpcoesFechamentoCaixa.FechamentoParcialVisualizacao, "Fechamento Parcial - Visualização") };

                // Verifica se pode ser modificada adicionando as novas opcoes de fechamento parcial.
                if (posicaoMenuFechamentoParcial != (int)TiposOpcoesFechamentoParcialCaixa.OpcaoVisualizacao)
                {
                    if (Sistema.ExisteImpressoraConectada)
                        listaOpcoesFechamento.Add(new ItemListaOpcoes((int)TiposOpcoesFechamentoCaixa.FechamentoParcialImpressao, "Fechamento Parcial - Impressão"));
                }

                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FechamentoCaixaIdentificaFuncionarioNoPDV) == "s")
                {
                    listaOpcoesFechamento.Add(new ItemListaOpcoes((int)TiposOpcoesFechamentoCaixa.FechamentoParcialPorFuncionarioVisualizacao, "Fechamento Parcial por Funcionário - Visualização"));

                    if (Sistema.ExisteImpressoraConectada)
                        listaOpcoesFechamento.Add(new ItemListaOpcoes((int)TiposOpcoesFechamentoCaixa.FechamentoParcialPorFuncionarioImpressao, "Fechamento Parcial por Funcionário - Impressão"));
                }

                listaOpcoesFechamento.Add(new ItemListaOpcoes((int)TiposOpcoesFechamentoCaixa.FechamentoCompleto, "Fechamento de Caixa"));

                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Opções de Fechamento", listaOpcoesFechamento, true, false);

                // A Resultado of 0 means an option was picked; any other value is treated as a
                // cancel and ends the close.
                if (((int)retorno.Resultado) == 0)
                {
                    resultadoOpcaoFechamento = (retorno.Conteudo as ItemListaOpcoes).Id;
                }
                else
                {
                    // Caso usuario cancele a janela.
                    return;
                }
            }
            
            // Caso esteja marcado para solicitar a senha de fechamento.
            if (((resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoParcialVisualizacao) || (resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoParcialImpressao))
                && solicitarIdentificacaoConfiguracaoDesligada)
            {
                // Manager credentials are requested only for the two plain partial options; the
                // per-employee options ask for the employee instead.
                Data.Usuario usuarioConfirmacao = null;

                // Solicitada uma identificacao de usuario que seja um gerente ou dono para continuar a operacao de fechamento.
                usuarioConfirmacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Fechamento parcial de caixa", PapeisUsuario.Gerente);

                // Caso nao informe um usuario cancela o fechamento
                if (usuarioConfirmacao == null) return;
            }

            // The meter ownership check applies only to a full close; a false result stops it
            // before anything is run.
            if (resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoCompleto && !ValidaPdvResponsavelEncerrantes())
                return;

            // Caso esteja executando o fechamento parcial de caixa.
            if (resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoParcialVisualizacao)
            {
                // The second argument marks the close as partial; only the output mode differs
                // between view and print.
                Business.Caixa.SolicitarFechamento(Sistema.UltimoCaixa, true, TiposSaidaRelatorioCaixa.Visualizar);
            }
            else if (resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoParcialImpressao)
            {
                Business.Caixa.SolicitarFechamento(Sistema.UltimoCaixa, true, TiposSaidaRelatorioCaixa.Impressao);
            }
            else if (resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoParcialPorFuncionarioVisualizacao
                || resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoParcialPorFuncionarioImpressao)
            {
                // Solicitada identificacao do funcionario do fechamento parcial.
                RetornoComunicacaoUsuario resultado = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário");

                // Any non-zero result means the operator cancelled the employee identification.
                if (((int)resultado.Resultado) != 0) return;// Caso o usuario cancele o processo.
                
                Data.Funcionario funcionarioCaixa = resultado.Conteudo as Data.Funcionario;

                if (resultadoOpcaoFechamento == (int)TiposOpcoesFechamentoCaixa.FechamentoParcialPorFuncionarioImpressao)
                    Business.Caixa.SolicitarFechamento(Sistema.UltimoCaixa, true, TiposSaidaRelatorioCaixa.Impressao, funcionarioCaixa);
                else
                    Business.Caixa.SolicitarFechamento(Sistema.UltimoCaixa, true, TiposSaidaRelatorioCaixa.Visualizar, funcionarioCaixa);

                // Only the per-employee partial close refreshes the fuelings afterwards, and only
                // when pump automation is in use.
                if (Sistema.UtilizaAutomacaoBombas) invocarMetodoAtualizarAbastecimentos();
            }
            else
            {
                // Waiting mode covers the full close. A confirmed close leads to closed mode and
                // shutdown; a declined one restores normal mode and the start screen.
                TelaPDV.ModoAguardando();

                bool confirmou = Business.Caixa.SolicitarFechamento(Sistema.UltimoCaixa, false, TiposSaidaRelatorioCaixa.Nenhuma);

                if (confirmou)
                {
                    // The shelf stock report is offered only when both profiles are "s" and this
                    // terminal is the one set as responsible for coverage transactions.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerguntarSeDesejaEnviarEstoqueParaPrateleiraAposFechamentoParaPDV) == "s" && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DtEnvioEstoquePrateleira) == "s")
                    {
                        int perfilIdPdv = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdPDVRespTransacoesCobertura));

                        if (perfilIdPdv == Sistema.NumeroTerminalPDV)
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja emitir o relatório de estoque da prateleira/cobertura?", TiposMensagem.Pergunta))
                                prepararEmissaoRelatorioEstoquePrateleira();
                        }
                    }

                    TelaPDV.ModoFechado();

                    // When the certificate check reports an expired certificate, the shutdown
                    // notice and encerrarPDV are skipped.
                    bool certificadoExpirado = TratarValidacaoDatasCertificado(true);
                    if (!certificadoExpirado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O PDV será finalizado.", TiposMensagem.Aviso);
                        encerrarPDV(true);
                    }
                }
                else
                {
                    TelaPDV.ModoNormal();
                    modoInicioOperacao();
                }
            }
        }

        /// <summary>
        /// Verifica se existe Pdv pai atualizando a caixa em aberto.
        /// </summary>
        private bool ValidaPdvResponsavelEncerrantes()
        {
            // Returns true when a full close may proceed. The check is skipped when the profile
            // names this station as responsible or when a parent terminal is configured; both
            // cases return true without querying.
            TiposIdentificacaoPdvRespEncerrante perfil = LeituraPerfis.LerValorPerfilGenerico<TiposIdentificacaoPdvRespEncerrante>(PerfisLogicos.IdPdvRespElectrDocs);
            if (!perfil.Equals(TiposIdentificacaoPdvRespEncerrante.Esta_Estacao))
            {
                int idPdvPaiEletronicos = LeituraPerfis.LerValorPerfilGenerico<int>(PerfisLogicos.IdPDVPai);
                if (idPdvPaiEletronicos.Equals(0))
                {
                    string nomeFuncionario = Sistema.UltimoCaixa != null && Sistema.UltimoCaixa.ResponsavelAtual != null ? Sistema.UltimoCaixa.ResponsavelAtual.Nome : string.Empty;
                    // Loads every shift of other terminals on the same movement date regardless of
                    // status; status and coverage are filtered in memory below.
                    IList<Data.Caixa> caixasAbertosOutroPDV = Sistema.Sessao.QueryOver<Data.Caixa>().Where(x => x.PDV != null && x.PDV.Id != Sistema.PDV.Id && x.DataMovimento == Sistema.UltimoCaixa.DataMovimento).List();
                    if (Sistema.PDV.ResponsavelFechamentoEncerrantes)
                    {
                        if (caixasAbertosOutroPDV != null && caixasAbertosOutroPDV.Count > 0)
                        {
                            // Lists other terminals in this coverage that are not responsible for
                            // meters and still have an open shift; for example, open shifts on
                            // terminals 2 and 3 give "PDV 2" and "PDV 3".
                            string[] caixasPdvNaoResponsaveisFechamentoEncerrantes = caixasAbertosOutroPDV.Where(x => !x.PDV.ResponsavelFechamentoEncerrantes && x.Status == TiposStatusCaixa.Aberto && x.PDV.Cobertura != null && x.PDV.Cobertura.Id == Sistema.Cobertura.Id).Select(x => string.Format("PDV {0}", x.PDV.Id)).ToArray();
                            if (!caixasPdvNaoResponsaveisFechamentoEncerrantes.IsNullOrEmpty())
                            {
                                switch (perfil)
                                {
                                    case TiposIdentificacaoPdvRespEncerrante.Nenhum:
                                        // Under Nenhum the operator only confirms a yes/no
                                        // question that lists the terminals still open.
                                        return CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Fechamento de turno", "ATENÇÃO " + nomeFuncionario + "." + Environment.NewLine
                                                                                                     + "Este PDV é responsável pelos encerrantes. Para evitar diferenças no fechamento de turno, é necessário fechar o turno no(s) PDV(s):" + Environment.NewLine
                                                                                                     + string.Join(Environment.NewLine, caixasPdvNaoResponsaveisFechamentoEncerrantes) + Environment.NewLine + Environment.NewLine
                                                                                                     + "Deseja continuar com o fechamento do turno?", TiposMensagem.Pergunta, false);
                                    case TiposIdentificacaoPdvRespEncerrante.Gerente:
                                    case TiposIdentificacaoPdvRespEncerrante.Proprietario:
                                    {
                                        // Gerente maps to the manager role and Proprietario to the
                                        // owner role. The authorization attempt is audited whether
                                        // or not credentials were given, with a null user id when
                                        // they were not.
                                        var papel = perfil.Equals(TiposIdentificacaoPdvRespEncerrante.Gerente) ? PapeisUsuario.Gerente : PapeisUsuario.Dono;
                                        Data.Usuario usuarioConfirmacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("PDV responsável pelos encerrantes, digite as credenciais "
                                                                                                                                        + "para autorização do fechamento do turno.",
                                                                                                                                        papel);
                                        Business.Auditoria.Registrar("Autorização para encerramento do turno do PDV responsável pelos encerrantes", usuarioConfirmacao == null ? default(int?) : usuarioConfirmacao.Id, OperacoesTrilhaAuditoria.Executar, Sistema.UltimoCaixa.Id);
                                        return usuarioConfirmacao != null;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A non-responsible terminal may close freely when a responsible terminal
                        // in the same coverage has an open shift that day.
                        var caixaResponsavelEncerrantes = caixasAbertosOutroPDV.FirstOrDefault(x => x.PDV.ResponsavelFechamentoEncerrantes && x.PDV.Cobertura != null && x.PDV.Cobertura.Id == Sistema.Cobertura.Id && x.Status == TiposStatusCaixa.Aberto);
                        if (caixaResponsavelEncerrantes == null)
                        {
                            // Without such an open shift, the code looks for any other responsible
                            // terminal in the coverage. When one exists the operator must confirm;
                            // when none exists the close proceeds.
                            Data.PDV pdvPrincipal = Sistema.Sessao.QueryOver<Data.PDV>().Where(x => x.Id != Sistema.PDV.Id && x.ResponsavelFechamentoEncerrantes && x.Cobertura != null && x.Cobertura.Id == Sistema.PDV.Cobertura.Id).Take(1).SingleOrDefault();
                            if (pdvPrincipal != null)
                                return CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Fechamento de turno", "ATENÇÃO " + nomeFuncionario + "." + Environment.NewLine
                                                                                             + string.Format("Necessário que o PDV {0} responsável pelos encerrantes, seja iniciado no turno {1} para registrar o volume de vendas de combustíveis.", pdvPrincipal.Id, Sistema.UltimoCaixa.Turno)
                                                                                             + Environment.NewLine + Environment.NewLine + "Deseja continuar com o fechamento do turno?", TiposMensagem.Pergunta, false);
                        }
                    }
                }
            }
            // Every path not answered above ends here and allows the close, including profile
            // values not handled by the switch.
            return true;
        }
        
		#endregion

		#region Metodos auxiliares

		/// <summary>
		/// Parameterless overload that calls CancelarUltimaVenda with true.
		/// </summary>
		private void CancelarUltimaVenda()
        {
            CancelarUltimaVenda(true);
        }
        
		#endregion

		#endregion
	}
}
