/*
 * Runs actions from the point-of-sale menu. Most actions follow the same path. A profile setting
 * decides whether a password release is needed, and each release is written to the audit trail.
 * Data then comes from the business layer, and the operator sees it in modal windows through
 * CacheDados.ComunicacaoUsuario. Follow-up work depends on flags the window leaves behind. The two
 * card-admin flows share one sequence: open the payment screen, derive an operation order, run the
 * transaction, then mark matching current-shift payments as undone in one batch. After that they
 * may reverse and cancel the last sale, print receipts, and end with RetornarCaixaLivre. The
 * methods share Sistema.UltimoCaixa and the lazily created stringProdutoTicket delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Combustivel = Melnorel.RenlaZa.Data.Combustivel;
using PreConta = Melnorel.RenlaZa.Data.PreConta;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    public partial class PDV : BaseWindow
    {

        #region Consulta Medição de Tanque

        /// <summary>
        /// Shows a gated menu for tank stock. The chosen option becomes a TiposMedicaoTanque, and
        /// GraficosMedicaoTanque opens with that type. It also receives the selected stored
        /// reading, but only for past readings; for the online options it receives null.
        /// </summary>
        private void consultarMedicaoTanques()
        {
            // SEGURANÇA CONSULTA MEDIÇÃO DE TANQUES
            int seguranca = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SEGURANCA_CONSULTA_MEDICAO_TANQUES));
            // Level zero skips the password step entirely. Any positive level requires a password
            // from a user with the role mapped below.
            if (seguranca > 0)
            {
                // Level 1, and any level above 3, falls back to the cashier role; 2 asks for a
                // supervisor and 3 for a manager. For example, level 5 ends up as Caixa.
                PapeisUsuario papelUsuario = PapeisUsuario.Caixa;
                if (seguranca == 2)
                    papelUsuario = PapeisUsuario.Supervisor;
                else if (seguranca == 3)
                    papelUsuario = PapeisUsuario.Gerente;

                // Solicitar a liberação do usuário
                Usuario usuLiberou = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Consulta do estoque dos tanques", papelUsuario);
                // A null user means the release was refused or cancelled. The method leaves before
                // writing the audit entry or showing the menu.
                if (usuLiberou == null)
                    return;

                // The audit entry stores the id of the user who typed the password, returned by
                // the release dialog.
                Auditoria.Registrar("Consulta do estoque dos tanques autorizada através de senha", OperacoesTrilhaAuditoria.AutorizacaoOperacaoAtravesSenha, usuLiberou.Id);
            }

            // Montar o menu com as opções da medição de tanques
            List<ItemListaOpcoes> listaMenu = new List<ItemListaOpcoes>();
            // The physical-stock option is added only when the setting is exactly the lowercase
            // string "s", since == compares ordinally and "S" would not match. The menu therefore
            // has two or three entries, but the ids 1, 2 and 3 stay fixed, so the switch below
            // never depends on position.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MEDICAO_TANQUES_FISICA_CONSOLE_HABILITADA) == "s")
                listaMenu.Add(new ItemListaOpcoes(1, "Estoque físico online", "Captura o estoque físico atual através do medidor de tanques"));
            listaMenu.Add(new ItemListaOpcoes(2, "Estoque escritural online", "Consulta o estoque contábil atual, calculado pelo sistema com base nas medições, compras e vendas de combustíveis"));
            listaMenu.Add(new ItemListaOpcoes(3, "Consulta a medições anteriores", "Visualização das medições anteriores"));

            // Apresentar o menu
            RetornoComunicacaoUsuario retMenu = CacheDados.ComunicacaoUsuario.ApresentarMenuComDescricaoDetalhada("Medição de Tanques", listaMenu);
            // Cancelling the menu ends the query without opening any window.
            if (retMenu.Resultado == TiposRetornoComunicacaoUsuario.CancelarOperacao)
                return;
            // Conteudo carries the id of the chosen ItemListaOpcoes. The cast assumes a boxed int
            // whenever the result is not a cancel.
            int opMenu = (int)retMenu.Conteudo;

            // Identificar qual opção foi acionada e tratá-la
            TiposMedicaoTanque tipoMedicao = TiposMedicaoTanque.FisicaEmpresa;
            // Stays null for options 1 and 2, so the graphic window receives no stored reading for
            // online queries.
            ConsultaMedicaoFisica consultaFisica = null;

            // Each case only sets the measurement type (and, for option 3, the reading); the
            // window itself is opened once after the switch.
            switch (opMenu)
            {
                case 1:     // Estoque físico online
                    tipoMedicao = TiposMedicaoTanque.FisicaEmpresa;
                    break;
                case 2:     // Estoque escritural online
                    tipoMedicao = TiposMedicaoTanque.Escriturada;
                    break;
                // Past readings need an extra selection step before the window opens, so this case
                // gathers both the type and the chosen reading.
                case 3:     // Consulta a medições anteriores
                    // Recupera a medições anteriores
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo medições anteriores");
                    // Asks the fuel layer for the latest stored readings, passing 100 as the
                    // argument.
                    List<ConsultaMedicaoFisica> listaMedicoes = Business.Combustivel.ObterUltimasConsultas(100);

                    // Both a null and an empty list end here with a message, so the selection grid
                    // is never shown empty.
                    if ((listaMedicoes == null) || (listaMedicoes.Count == 0))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma medição física foi encontrada");
                        return;
                    }

                    // Montar a grid para a seleção
                    List<ColunaGridSelecao> configGridSelecao = new List<ColunaGridSelecao>();
                    configGridSelecao.Add(new ColunaGridSelecao { Descricao = "Data Mov.", Propriedade = "DataMovimento", LarguraMinima = 75, TipoCampo = TiposCampoPesquisa.Data });
                    configGridSelecao.Add(new ColunaGridSelecao { Descricao = "Turno", Propriedade = "Turno", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.InteiroPositivo });
                    // This column and the next both bind DataHoraTerminoLeitura. TipoCampo Data or
                    // Hora decides which part of the same timestamp each one shows.
                    configGridSelecao.Add(new ColunaGridSelecao { Descricao = "Data Medição", Propriedade = "DataHoraTerminoLeitura", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Data });
                    configGridSelecao.Add(new ColunaGridSelecao { Descricao = "Hora Medição", Propriedade = "DataHoraTerminoLeitura", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Hora });
                    configGridSelecao.Add(new ColunaGridSelecao { Descricao = "PDV", Propriedade = "NumeroPDVTratado", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.InteiroPositivo });
                    configGridSelecao.Add(new ColunaGridSelecao { Descricao = "Tipo Medição", Propriedade = "DescricaoTipoMedicao", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Vazio });

                    // Cancelling the grid ends the query; otherwise Conteudo holds the row object
                    // the operator picked.
                    RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Consulta a Medições Anteriores", configGridSelecao, listaMedicoes, "Selecione uma medição para visualizar os detalhes");
                    if (ret.Resultado == TiposRetornoComunicacaoUsuario.CancelarOperacao)
                        return;

                    // Uses as, so anything other than a ConsultaMedicaoFisica becomes null instead
                    // of throwing.
                    consultaFisica = ret.Conteudo as ConsultaMedicaoFisica;
                    tipoMedicao = TiposMedicaoTanque.ConsultaMedicoesAnteriores;
                    break;
                default:
                    // Unknown ids leave without opening the graphic window.
                    return;
            }

            // Apresenta a tela modal gráfica
            GraficosMedicaoTanque formTanque = new GraficosMedicaoTanque(tipoMedicao);
            // The window becomes owned by whatever window is active, so it stays above it while
            // open.
            formTanque.Owner = UIFunctions.ObterJanelaAtiva();
            formTanque.ApresentarConsultaMedicoesTanques(consultaFisica);
        }
        
        #endregion

        #region Quitação de notas e cheques devolvidos

        /// <summary>
        /// Settles notes and returned cheques. It uses the same password gate as the tank query.
        /// Next it gets the pending notes from Business.Quitacao and passes them to
        /// IdentificarFuncionarioResponsavel to get the responsible employee. The payment screen
        /// opens with the total and the Quitacao object, which ties the payment to the settlement.
        /// The null check looks only at what the employee step returns, and any null there ends the
        /// flow silently.
        /// </summary>
        private void quitacao()
        {
            // SEGURANÇA QUITAÇÃO DE NOTAS E CHEQUES DEVOLVIDOS
            int seguranca = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SEGURANCA_QUITACAO_NOTAS_CHEQUES_DEVOLVIDOS));
            // Same mapping as the tank query: 0 means no password, 2 supervisor, 3 manager, and
            // every other positive value cashier.
            if (seguranca > 0)
            {
                PapeisUsuario papelUsuario = PapeisUsuario.Caixa;
                if (seguranca == 2)
                    papelUsuario = PapeisUsuario.Supervisor;
                else if (seguranca == 3)
                    papelUsuario = PapeisUsuario.Gerente;

                // Solicitar a liberação do usuário
                Usuario usuLiberou = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Quitação de notas e cheques devolvidos", papelUsuario);
                if (usuLiberou == null)
                    return;

                // Logged before the notes are fetched, so the audit entry exists even if the
                // operator then abandons the settlement.
                Auditoria.Registrar("Quitação de notas e cheques autorizada através de senha", OperacoesTrilhaAuditoria.AutorizacaoOperacaoAtravesSenha, usuLiberou.Id);
            }

            // Recupera as notas para quitação
            Data.Quitacao quitacaoNotas = Business.Quitacao.SolicitarQuitacao();

            // REQUISITANDO A IDENTIFICAÇÃO DO FUNCIONÁRIO RESPONSÁVEL PELA QUITAÇÃO
            quitacaoNotas = Business.Quitacao.IdentificarFuncionarioResponsavel(quitacaoNotas);

            // INICIANDO A QUITAÇÃO
            if (quitacaoNotas != null)
                this.TelaPDV.ApresentarTelaPagamento(false, quitacaoNotas.ValorTotal, false, true, quitacaoNotas);
        }

        #endregion

        #region Encerrante

        /// <summary>
        /// Reads the last meter value of each nozzle, passing false to the nozzle layer, and prints
        /// them as a report. A null or empty list shows an error message instead of printing an
        /// empty report.
        /// </summary>
        private void gerarRelatorioEncerrantes()
        {
            // recupera os últimos encerrantes dos bicos
            List<UltimoEncerranteBico> listaUltimoEncerranteBico = Business.Bico.ObterUltimoEncerranteBicos(false);

            // verifica se quase houver erro na recuperação dos encerrantes
            if (Util.IsNullOrEmpty(listaUltimoEncerranteBico))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível realizar a leitura dos encerrantes.", TiposMensagem.Erro);
            else
                Business.Caixa.ImprimirRelatorioEncerrantes(listaUltimoEncerranteBico);
        }

        #endregion

        #region Calculadora

        /// <summary>
        /// Opens the operating system calculator by its shell name "calc". Any exception is caught,
        /// logged and shown to the operator, so a missing calculator never takes down the
        /// point-of-sale window.
        /// </summary>
        private void calculadora()
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = "calc";
                // Process.Start throws when the program cannot be started, which sends control to
                // the catch block below.
                process.Start();
            }
            catch (Exception ex)
            {
                // The same exception text is used for the log entry and the on-screen message.
                string msgErro = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Informativo, "Erro na abertura da calculadora: " + msgErro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível abrir a calculadora:\r\n\r\n" + msgErro);
            }
        }

        #endregion

        #region Últimos lançamentos na venda

        /// <summary>
        /// Loads the entries of the shift held in Sistema.UltimoCaixa and shows them in the modal
        /// UltimosLancamentos window. Once it closes, the follow-up steps run, based on what the
        /// operator did there.
        /// </summary>
        private void consultarUltimosLancamentos()
        {
            // Logged before the query, so the log shows the attempt even when the lookup returns
            // nothing.
            Util.GerarLog(TiposLog.Informativo, "Preparando tela de últimos lançamentos");

            // Pega os últimos lançamentos
            List<LancamentoGenerico> listaLancamentos = Business.PDV.RecuperarLancamentosCaixa(Sistema.UltimoCaixa);

            // Verificar se lançamentos foram inseridos
            if (Util.IsNullOrEmpty(listaLancamentos))
            {
                // A null or empty list is reported both in the log and to the operator, and the
                // window is not opened.
                Util.GerarLog(TiposLog.Informativo, "Nenhum lançamento foi realizado neste turno");
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum lançamento foi realizado neste turno.", TiposMensagem.Aviso);
                return;
            }

            // Tela de últimos lançamentos
            UltimosLancamentos ul = new UltimosLancamentos(listaLancamentos);
            // The dialog takes focus when shown, so keyboard input goes to it at once.
            ul.ShowActivated = true;
            ul.Owner = UIFunctions.ObterJanelaAtiva();
            // ShowDialog blocks until the window closes, so the checks that follow read the final
            // flags set inside it.
            ul.ShowDialog();

            // Tratar o processamento de alterações realizadas durante a tela de pesquisa de últimos lançamentos
            executarVerificacoesAposFechamentoTelaUltimosLancamentos(ul);
        }

        /// <summary>
        /// Reacts to flags left on the closed window. A cancelled sale refreshes the fueling list,
        /// but only when pump automation is on. While NFS-e is active, the RPS alert is refreshed
        /// every time. If the RPS number was changed inside the window, the next-number notice is
        /// also shown, unless it is blank.
        /// </summary>
        private void executarVerificacoesAposFechamentoTelaUltimosLancamentos(UltimosLancamentos ul)
        {
            // Cancelling a sale inside the window can change which fuelings are pending, so the
            // pump list is reloaded only in that case.
            if (ul.CancelouVenda)
            {
                // Invocar o método de atualização das bombas
                if (Sistema.UtilizaAutomacaoBombas)
                    invocarMetodoAtualizarAbastecimentos();
            }

            // Atualizar o alerta da situação dos RPS
            if (Sistema.NFSeAtiva)
            {
                // Runs whenever NFS-e is active, even if nothing changed in the window.
                atualizarMensagemAlertaSituacaoRPS();

                if (ul.TrocouNumeroRPS)
                {
                    // The notice appears only when the business layer returns non-blank text; an
                    // empty or whitespace message shows nothing.
                    string msg = Business.NFSe.ObterMensagemAlertaNumeroProximoRPS();
                    if (!Util.IsNullOrTrimEmpty(msg))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Informativa, "NFS-e");
                }
            }
        }

        #endregion

        #region Fichas de Pré Conta Abertas

        /// <summary>
        /// Lists open pre-account tabs and lets the operator pick one to settle. The setting works
        /// differently from the other gates. 0 disables the query with a message, and 1 opens it
        /// with no password. 2 asks for a cashier, 4 for a manager, and any other value (3, for
        /// example) for a supervisor. On a PDA a picked tab goes through the recover-and-validate
        /// path; elsewhere it goes through the normal tab-settlement routine.
        /// </summary>
        private void consultarFichasPreContasAbertas()
        {
            // Verificar se a consulta está autorizada
            int liberado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SEGURANCA_CONSULTA_PRE_CONTAS_ABERTAS));

            // Caso não esteja autorizada apresentar a mensagem e sair
            if (liberado == 0)
            {
                // With the query disabled the method ends after this message, because nothing
                // follows the else branch.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A consulta de pré contas em aberto está desativada", TiposMensagem.Informativa);
            }
            else
            {
                // Solicita autorização para acessar a consulta
                if (liberado != 1)
                {
                    // Supervisor is the default, so every level other than 2 and 4 asks for that
                    // role.
                    PapeisUsuario papelUsuarioAutorizacao = PapeisUsuario.Supervisor;
                    if (liberado == 2)
                        papelUsuarioAutorizacao = PapeisUsuario.Caixa;
                    if (liberado == 4)
                        papelUsuarioAutorizacao = PapeisUsuario.Gerente;

                    Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Consulta de Pré Contas em Aberto", papelUsuarioAutorizacao);
                    // A refused or cancelled release ends the query before the audit entry and the
                    // list lookup.
                    if (usuario == null)
                        return;
                    // The audit entry stores the id of the user who typed the password, not the
                    // role that was asked for.
                    Auditoria.Registrar("Autorizada a consulta de pré contas em aberto", OperacoesTrilhaAuditoria.AutorizacaoOperacaoAtravesSenha, usuario.Id);
                }

                // Pega as pré contas em aberto
                List<LancamentoGenerico> l_preContasAbertas = Business.PreConta.RecuperarFichasPreContaAbertas();

                // Verificar se há pré contas abertas
                if (Util.IsNullOrEmpty(l_preContasAbertas))
                {
                    // Both null and empty lists end here, so the selection window never opens
                    // empty.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há nenhuma pré conta em aberto.", TiposMensagem.Aviso);
                    return;
                }

                // Tela de últimos lançamentos
                UltimosLancamentos ul = new UltimosLancamentos(l_preContasAbertas);
                // Switches the shared UltimosLancamentos window into its pre-account view before
                // it is shown.
                ul.HabilitarVisualizacaoConsultaFichasPreContasAbertas();
                ul.ShowActivated = true;
                ul.Owner = UIFunctions.ObterJanelaAtiva();
                // After the dialog closes, LancamentoSelecionado holds the chosen entry, or null
                // when nothing was picked.
                ul.ShowDialog();

                // verificar se uma ficha foi selecionada
                if (ul.LancamentoSelecionado != null && ul.LancamentoSelecionado.FichaPreConta != null && ul.LancamentoSelecionado.FichaPreConta.Id > 0)
                {
                    // Caso uma ficha tenha sido selecionada, chamar a rotina de recuperação normal da ficha e baixar a ficha selecionada
                    // O sistema precisa verificar se a ficha selecionada pode ser bipada da forma convencional, para isto ele chama este método
                    // A variavel leitoraBaixaEstadoFicha é true pois se a ficha não estiver em uma situação aberta este método irá disparar erro
                    if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        // Receives the tab state as it was before RecuperarValidarFicha ran, so it
                        // can be restored afterwards.
                        SituacoesFichaPreConta SituacaoFicha;
                        // The id is passed as text, the same form tratarBaixaFichaPreConta
                        // receives in the non-PDA branch. A null result ends the method with no
                        // further steps.
                        Data.FichaPreConta ficha = Business.FichaPreConta.RecuperarValidarFicha(ul.LancamentoSelecionado.FichaPreConta.Id.ToString(), true, out SituacaoFicha);
                        if (ficha == null)
                            return;

                        // Bundles the tab with the state it had when found, so
                        // PainelPreConta_RecuperarFicha can set RetornarSituacaoAnteriorFicha when
                        // the tab must go back to it.
                        DadosFichaEncontrada dadosFichaEncontrada = new DadosFichaEncontrada() { Ficha = ficha, SituacaoFichaEncontrada = SituacaoFicha };
                        PainelPreConta_RecuperarFicha(dadosFichaEncontrada);

                        // The restore uses the state captured before the panel ran, not any state
                        // set while the panel was open.
                        if (dadosFichaEncontrada.RetornarSituacaoAnteriorFicha)
                            // retorna a ficha para a situação original
                            Business.PreConta.RetornarSituacaoFicha(dadosFichaEncontrada.Ficha, dadosFichaEncontrada.SituacaoFichaEncontrada);
                    }
                    else
                    {
                        // Outside the PDA the picked tab goes through the same routine as a tab
                        // read by the scanner.
                        tratarBaixaFichaPreConta(ul.LancamentoSelecionado.FichaPreConta.Id.ToString(), true);
                    }
                }
            }
        }

        #endregion

        #region Fichas de Delivery Abertas

        /// <summary>
        /// Works like the pre-account query, but passes true so the lookup returns pending delivery
        /// orders. It has no profile gate or password step. A picked order always goes through
        /// tratarBaixaFichaPreConta, with no PDA branch.
        /// </summary>
        private void consultarPedidosDeliveryPendentes()
        {
            // Pega as pré contas em aberto
            List<LancamentoGenerico> l_preContasAbertas = Business.PreConta.RecuperarFichasPreContaAbertas(true);

            // Verificar se há pré contas abertas
            if (Util.IsNullOrEmpty(l_preContasAbertas))
            {
                // Null and empty lists both end here with a notice, so the window never opens with
                // nothing to pick.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há nenhum pedido de Delivery pendente.", TiposMensagem.Aviso);
                return;
            }

            // Tela de últimos lançamentos
            UltimosLancamentos ul = new UltimosLancamentos(l_preContasAbertas);
            // Switches the shared UltimosLancamentos window into its delivery view before it is
            // shown.
            ul.HabilitarVisualizacaoConsultaPedidosDeliveryPendentes();
            ul.ShowActivated = true;
            ul.Owner = UIFunctions.ObterJanelaAtiva();
            // Blocks until the window closes; only a selected entry with a tab id above zero leads
            // to settlement.
            ul.ShowDialog();

            // verificar se uma ficha foi selecionada
            if (ul.LancamentoSelecionado != null && ul.LancamentoSelecionado.FichaPreConta != null && ul.LancamentoSelecionado.FichaPreConta.Id > 0)
            {
                // Caso uma ficha tenha sido selecionada, chamar a rotina de recuperação normal da ficha e baixar a ficha selecionada
                // O sistema precisa verificar se a ficha selecionada pode ser bipada da forma convencional, para isto ele chama este método
                // A variavel leitoraBaixaEstadoFicha é true pois se a ficha não estiver em uma situação aberta este método irá disparar erro
                tratarBaixaFichaPreConta(ul.LancamentoSelecionado.FichaPreConta.Id.ToString(), true);
            }
        }

        #endregion

        #region TEF

        // Transação administrativa CliSiTef

        private void iniciarTransacaoAdministrativaClisitef()
        {
            // Inicar a tela de pagtos para poder apresentar as mensagens
            this.TelaPDV.ApresentarTelaPagamento(false, null, 0, true, false);

            // Apresentar a mensagem que está processando
            ApresentarMensagemTela("Aguarde, em processamento...", TiposMensagemTela.Aguarde, true);

            // Starts at zero and is filled by the fiscal printer call. If that call returns false,
            // the whole transaction is skipped and only RetornarCaixaLivre runs.
            int contadorOrdemOper = 0;
            if (Business.ComunicacaoECF.ObterContadorOrdemOperacao(ref contadorOrdemOper))
            {
                // A positive counter gives the next value, for example 41 gives 42. Without one,
                // two digits of seconds are joined with four of milliseconds: 7 s and 42 ms give
                // "07" + "0042" = "070042", which is 70042. The largest possible value is 590999.
                int ordemOperacaoTEF;

                // Caso o contador de ordem de operação da ECF seja maior que zero
                if (contadorOrdemOper > 0)
                    ordemOperacaoTEF = (contadorOrdemOper + 1);
                else
                    // Caso não tenha ordem de operação ainda, gerar com base nos segundos e milissegundos de hoje
                    ordemOperacaoTEF = Util.ToInt32(DateTime.Now.Second.ToString("00") + DateTime.Now.Millisecond.ToString("0000"));

                #region Iniciar as transações junto à CliSiTef

                // Iniciar as transações no AutoAtendimento e salvar no banco de dados
                ConjuntoTransacoesCliSiTef conjTransTef = Business.TEF.IniciarConjuntoTransacoesSiTef(ordemOperacaoTEF, DateTime.Now);

                #endregion

                // Caso o CliSiTef esteja acessível
                if (conjTransTef != null)
                {
                    // The delegate field is created on the first call and reused afterwards. It
                    // hands the transaction routine the ticket-product lookup from Business.TEF.
                    if (stringProdutoTicket == null)
                        this.stringProdutoTicket = new delegateProdutosTicket(Business.TEF.ObterDadosCadastroTicketCarTEFDedicado);

                    // Processar a transação junto à administradora
                    bool statusTransTEF = Business.TEF.RealizarTransacaoSiTef(conjTransTef, 0, FuncoesTEF.RealizarTransacaoTEFDebito | FuncoesTEF.RealizarTransacaoTEFCredito | FuncoesTEF.Financiado, stringProdutoTicket);

                    // Apresentar a mensagem do CliSiTef caso o sistema tenha retornado
                    if (!Util.IsNullOrTrimEmpty(CacheDados.UltimaMensagemTransacaoTEF))
                        CacheDados.ComunicacaoUsuario.ExibirMensagemTela(CacheDados.UltimaMensagemTransacaoTEF, TiposMensagemTela.AvisoCritico, false);

                    // Caso a transação tenha sido completada
                    if (statusTransTEF)
                    {
                        // Na transação administrativa cliSiTef só tem uma transação (apenas para segurança)
                        if (!Util.IsNullOrEmpty(conjTransTef.Transacoes))
                        {
                            // Apresentar a mensagem que está cancelando o pagamento
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando pagamento");

                            // Collects the UPDATEs so that all undone payments are written
                            // together in one transactional call after the loop.
                            List<ComandoBD> cmdDB = new List<ComandoBD>();

                            // Holds the ids of sales whose only payment was an undone one. Only
                            // these sales can be cancelled later.
                            List<int> vendaIdPagtoTEF = new List<int>();

                            // Set when at least one payment matched, and it alone decides whether
                            // the write and cancel steps run.
                            bool transacaoDesfeita = false;

                            // Preparar os UPDATEs de cancelamento das transações que estavam dentro do limite do caixa
                            foreach (TransacaoCliSiTef transacao in conjTransTef.Transacoes)
                            {
                                // Only transactions of type SaqueViaEstabelecimento are processed;
                                // every other type in the set is skipped.
                                if (transacao.TipoTransacao != TiposTransacaoCliSiTef.SaqueViaEstabelecimento)
                                    continue;

                                // Recupera as informações do pagtos do pagto TEF
                                var detalhePagtoTEF = Business.Cartao.RecuperarPagamentoCartao(transacao.BinCartao, transacao.CodigoAutorizacao, TiposTEF.CliSiTef);

                                // Verificar se: recuperou o detalhe do pagto e esta informação foi gerada no turno atual para poder desfazer corretamente a transação
                                if (detalhePagtoTEF != null && detalhePagtoTEF.Pagamento != null && detalhePagtoTEF.Pagamento.Caixa != null &&
                                    Sistema.UltimoCaixa != null && detalhePagtoTEF.Pagamento.Caixa.DataMovimento == Sistema.UltimoCaixa.DataMovimento && detalhePagtoTEF.Pagamento.Caixa.Turno == Sistema.UltimoCaixa.Turno)
                                {
                                    // Confere se a venda tem apenas este pagto...
                                    if (detalhePagtoTEF.Pagamento.Venda != null && detalhePagtoTEF.Pagamento.Venda.Pagamentos != null && detalhePagtoTEF.Pagamento.Venda.Pagamentos.Count == 1)
                                        vendaIdPagtoTEF.Add(detalhePagtoTEF.Pagamento.Venda.Id);

                                    // Transação desfeita
                                    detalhePagtoTEF.TransacaoTEFDesfeita = true;

                                    // Preparar o UPDATE
                                    cmdDB.Add(new ComandoBD(detalhePagtoTEF, TipoComandoBD.Atualizar));

                                    // Reached only when the payment was found by card BIN and
                                    // authorization code, and its shift has the same DataMovimento
                                    // and Turno as Sistema.UltimoCaixa. Payments from earlier
                                    // shifts are left untouched.
                                    transacaoDesfeita = true;
                                }
                            }

                            #region Processamento do cancelamento

                            // Só atualiza caso tenha preparado pelo menos um comando SQL
                            if (transacaoDesfeita)
                            {
                                // Atualizar as transações como desfeitas no BD do RenlaZa
                                if (cmdDB.Count > 0)
                                    DAO.ExecutarComandosTransacionados(cmdDB);

                                // Verificar se a venda que deixou de usar TEF é a última venda do caixa e ainda está aberta
                                Data.Venda u_venda = Business.Venda.RecuperarUltimaVenda();
                                // Only the last sale is considered. It must be among the collected
                                // ids, have payments, and belong to the current shift by Id, which
                                // is stricter than the date-and-turn check in the loop.
                                if (u_venda != null && vendaIdPagtoTEF.Contains(u_venda.Id) && !Util.IsNullOrEmpty(u_venda.Pagamentos) && Sistema.UltimoCaixa != null && u_venda.Caixa != null && u_venda.Caixa.Id == Sistema.UltimoCaixa.Id)
                                {
                                    // Verificar se ainda existe algum pagto TEF e auxiliares de pontos na venda
                                    bool vendaSemPagtoTEF;
                                    // Filled by the check below with the index where the TEF point
                                    // helpers start, and then passed on to the reversal.
                                    int primeiroIndiceAuxPontos;
                                    // Continues only when the check says reversal is needed and
                                    // the sale still has TEF payments. The sale is cancelled only
                                    // if the reversal from primeiroIndiceAuxPontos succeeds;
                                    // otherwise it stays as it is.
                                    if (Business.PDV.VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(u_venda, out vendaSemPagtoTEF, out primeiroIndiceAuxPontos) && !vendaSemPagtoTEF)
                                    {
                                        // Tentar estornar os auxiliares dos últimos pagtos TEF lançados
                                        if (Business.PDV.EstornarPagamentosTEFVenda(u_venda, primeiroIndiceAuxPontos, true))
                                            // Cancelar a venda
                                            Business.PDV.CancelarVenda(u_venda, false, false, false);
                                    }
                                }
                            }

                            #endregion

                            // Remover a mensagem que está cancelando o pagamento
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            #region Imprimir o comprovante não fiscal não edita (CliSiTef)

                            // A receipt is printed only when the transaction set has one. The
                            // on-screen message is cleared right after printing.
                            if (Business.TEF.VerificarExistenciaComprovanteAImprimir_SiTef(conjTransTef))
                            {
                                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.AvisoNormal, false);
                                Business.TEF.TratarImpressaoComprovantesCliSiTef(conjTransTef, true);
                                CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            }

                            #endregion
                        }
                    }
                }
            }

            // Runs on every path, including a failed counter read, an unreachable CliSiTef or a
            // failed transaction, so the window always returns to the free-till state.
            RetornarCaixaLivre();
        }

        // Transação administrativa DTEF

        private void iniciarTransacaoAdministrativaDTEF()
        {
            // Inicar a tela de pagtos para poder apresentar as mensagens
            this.TelaPDV.ApresentarTelaPagamento(false, null, 0, true, false);

            // Apresentar a mensagem que está processando
            ApresentarMensagemTela("Aguarde, em processamento...", TiposMensagemTela.Aguarde, true);

            // Follows the CliSiTef flow, with four differences. There is no ticket delegate.
            // Transactions are filtered by the DTEF administrative function rather than by type.
            // The set is confirmed with the Console when that mode is on. When there is no
            // receipt, the set is finalized with the DTEF server.
            int contadorOrdemOper = 0;
            if (Business.ComunicacaoECF.ObterContadorOrdemOperacao(ref contadorOrdemOper))
            {
                // Same rule as the CliSiTef flow: counter plus one, or seconds and milliseconds
                // joined when the counter is zero or less.
                int ordemOperacaoTEF;

                // Caso o contador de ordem de operação da ECF seja maior que zero
                if (contadorOrdemOper > 0)
                    ordemOperacaoTEF = (contadorOrdemOper + 1);
                else
                    // Caso não tenha ordem de operação ainda, gerar com base nos segundos e milissegundos de hoje
                    ordemOperacaoTEF = Util.ToInt32(DateTime.Now.Second.ToString("00") + DateTime.Now.Millisecond.ToString("0000"));

                #region Iniciar as transações junto à DTEF

                // Iniciar as transações no AutoAtendimento e salvar no banco de dados
                ConjuntoTransacoesDTEF conjTransTef = Business.TEF.IniciarConjuntoTransacoesDTEF(ordemOperacaoTEF, DateTime.Now);

                #endregion

                // Caso a DTEF esteja acessível
                if (conjTransTef != null)
                {
                    // Processar a transação junto à administradora
                    bool statusTransTEF = Business.TEF.RealizarTransacaoDTEF(conjTransTef, 0, FuncoesTEF.RealizarTransacaoTEFDebito | FuncoesTEF.RealizarTransacaoTEFCredito | FuncoesTEF.Financiado);

                    // Limpar a mensagem da DTEF que fica na tela
                    CacheDados.ComunicacaoUsuario.LimparMensagemTela();

                    // Caso a transação tenha sido completada
                    if (statusTransTEF)
                    {
                        // Na transação administrativa DTEF só tem uma transação (apenas para segurança)
                        if (!Util.IsNullOrEmpty(conjTransTef.Transacoes))
                        {
                            // Apresentar a mensagem que está cancelando o pagamento
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando pagamento");

                            // UPDATEs gathered here are written in one transactional call, but
                            // only if some payment matched.
                            List<ComandoBD> cmdDB = new List<ComandoBD>();

                            // Sale ids whose only payment was undone; only the last sale, if
                            // listed here, can be cancelled.
                            List<int> vendaIdPagtoTEF = new List<int>();

                            // Turns true on the first matched payment and gates the write and
                            // cancel steps.
                            bool transacaoDesfeita = false;

                            // Preparar os UPDATEs de cancelamento das transações que estavam dentro do limite do caixa
                            foreach (TransacaoDTEF transacao in conjTransTef.Transacoes)
                            {
                                // Apenas transações feitas pela função administrativa DTEF são tratadas
                                if (transacao.FuncaoTEFUsada != FuncoesEspecificasTEF.DTEFTransacaoAdministrativa)
                                    continue;

                                // Recupera as informações do pagtos do pagto TEF
                                var detalhePagtoTEF = Business.Cartao.RecuperarPagamentoCartao(transacao.BinCartao, transacao.CodigoAutorizacao, TiposTEF.CliSiTef);

                                // Verificar se: recuperou o detalhe do pagto e esta informação foi gerada no turno atual para poder desfazer corretamente a transação
                                if (detalhePagtoTEF != null && detalhePagtoTEF.Pagamento != null && detalhePagtoTEF.Pagamento.Caixa != null &&
                                    Sistema.UltimoCaixa != null && detalhePagtoTEF.Pagamento.Caixa.DataMovimento == Sistema.UltimoCaixa.DataMovimento && detalhePagtoTEF.Pagamento.Caixa.Turno == Sistema.UltimoCaixa.Turno)
                                {
                                    // Confere se a venda tem apenas este pagto...
                                    if (detalhePagtoTEF.Pagamento.Venda != null && detalhePagtoTEF.Pagamento.Venda.Pagamentos != null && detalhePagtoTEF.Pagamento.Venda.Pagamentos.Count == 1)
                                        vendaIdPagtoTEF.Add(detalhePagtoTEF.Pagamento.Venda.Id);

                                    // Transação desfeita
                                    detalhePagtoTEF.TransacaoTEFDesfeita = true;

                                    // Preparar o UPDATE
                                    cmdDB.Add(new ComandoBD(detalhePagtoTEF, TipoComandoBD.Atualizar));

                                    // Reached only for payments found by BIN and authorization
                                    // code that were taken in the current shift's date and turn.
                                    transacaoDesfeita = true;
                                }
                            }

                            // Realizar a confirmação ou cancelamento no Console, caso esteja habilitado o processamento pelo Console
                            if (Business.ComunicacaoECF.Console && conjTransTef != null && !Util.IsNullOrEmpty(conjTransTef.Transacoes))
                            {
                                // Runs when Console processing is on and the set has transactions,
                                // before the local UPDATEs are written, whether or not any payment
                                // matched.
                                Business.TEF.ConfirmarConjuntoTransacoesDTEF(conjTransTef, true);
                            }

                            #region Processamento do cancelamento

                            // Só atualiza caso tenha preparado pelo menos um comando SQL
                            if (transacaoDesfeita)
                            {
                                // Atualizar as transações como desfeitas no BD do RenlaZa
                                if (cmdDB.Count > 0)
                                    DAO.ExecutarComandosTransacionados(cmdDB);

                                // Verificar se a venda que deixou de usar TEF é a última venda do caixa e ainda está aberta
                                Data.Venda u_venda = Business.Venda.RecuperarUltimaVenda();
                                // The last sale must be listed, have payments and belong to the
                                // current shift by Id before any reversal is tried.
                                if (u_venda != null && vendaIdPagtoTEF.Contains(u_venda.Id) && !Util.IsNullOrEmpty(u_venda.Pagamentos) && Sistema.UltimoCaixa != null && u_venda.Caixa != null && u_venda.Caixa.Id == Sistema.UltimoCaixa.Id)
                                {
                                    // Verificar se ainda existe algum pagto TEF e auxiliares de pontos na venda
                                    bool vendaSemPagtoTEF;
                                    int primeiroIndiceAuxPontos;
                                    // The sale is cancelled only when the check finds TEF payments
                                    // still on it and the reversal of its point helpers succeeds.
                                    if (Business.PDV.VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(u_venda, out vendaSemPagtoTEF, out primeiroIndiceAuxPontos) && !vendaSemPagtoTEF)
                                    {
                                        // Tentar estornar os auxiliares dos últimos pagtos TEF lançados
                                        if (Business.PDV.EstornarPagamentosTEFVenda(u_venda, primeiroIndiceAuxPontos, true))
                                            // Cancelar a venda
                                            Business.PDV.CancelarVenda(u_venda, false, false, false);
                                    }
                                }
                            }

                            #endregion

                            // Remover a mensagem que está cancelando o pagamento
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            // Either the receipt is printed or the set is finalized with the DTEF
                            // server. This method never does both for the same set.
                            if (Business.TEF.VerificarExistenciaComprovanteAImprimir_DTEF(conjTransTef))
                            {
                                // Apresentar a mensagem que está imprimindo o comprovante DTEF
                                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.AvisoNormal, false);
                                // The second argument is true here as well as in the CliSiTef
                                // printing call.
                                Business.TEF.TratarImpressaoComprovantesDTEF(conjTransTef, true);
                                CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            }
                            else
                            {
                                // Processar a finalização junto ao servidor da DTEF
                                Business.TEF.FinalizarConjuntoTransacoesDTEF(conjTransTef, true);
                            }
                        }
                    }
                }
            }

            // Runs on every path, including a failed counter read, no DTEF available or a failed
            // transaction, so the window always returns to the free-till state.
            RetornarCaixaLivre();
        }

        #endregion

    }

}
