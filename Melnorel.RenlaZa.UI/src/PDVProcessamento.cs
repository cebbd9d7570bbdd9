/*
 * Handles two cashier actions on the PDV window and runs the loops of its background threads. The
 * first action cancels the current or last sale: it checks the sale against the open caixa and
 * fiscal rules, then hands off to Business.Venda. The second cancels chosen items: it shows a
 * search list of active items, applies PAF-ECF, App99 and authorization checks, then cancels each
 * item in Business.PDV before Business.Venda. The background loops poll pump nozzle status, remote
 * requests and a chain of periodic tasks, each running while its own stop flag field stays true.
 * Work that touches WPF controls from those threads goes through the Dispatcher. Most tasks in the
 * chain are wrapped so a failure is logged without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Fluent;  // usar [using Fluent;] para utilizar os componentes da Ribbon  
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Business.PostosHub;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Replicador.Business;
using Melnorel.RenlaZa.Reports;
using EnvioEmail = Melnorel.RenlaZa.Data.EnvioEmail;
using NFCe = Melnorel.RenlaZa.Data.NFCe;
using NFSe = Melnorel.RenlaZa.Data.NFSe;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Interaction logic for PDV.xaml
    /// </summary>
    public partial class PDV : BaseWindow
    {
        /// <summary>
        /// Cancels the sale being registered or, when none is started, the last stored sale of the
        /// open caixa. pedirConfirmacao is passed on to Business.Venda.EfetuarCancelamentoVenda
        /// together with the question text built here.
        /// </summary>
        private void CancelarUltimaVenda(bool pedirConfirmacao)
        {
            Data.Venda ultimaVenda = null;
            // True only when the sale being cancelled is the one open on screen; it later decides
            // whether the executable expiration check runs.
            bool eh_o_cupomAtual = false;

            // Filled by whichever branch runs below, so the confirmation dialog always matches the
            // kind of sale being cancelled.
            var mensagemPergunta = string.Empty;

            // Verificar se o operador está adicionados itens de venda
            if (Business.PDV.VendaAtual.Iniciada)
            {
                // Picks the word used in the question. Loss or own-consumption registration gives
                // "operação", the PDA app gives "pré conta", and anything else gives "venda".
                var tipoOperacao = Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio ? "operação" : CacheDados.ExecutandoAplicativoPDA ? "pré conta" : "venda";
                mensagemPergunta = "Deseja realmente cancelar esta " + tipoOperacao + "?";
                // The open sale is cancelled directly, with none of the caixa, situation or fiscal
                // checks that the stored-sale branch applies.
                ultimaVenda = Business.PDV.VendaAtual;
                eh_o_cupomAtual = true;
            }
            else
            {
                // The status message brackets the database lookup, so the operator sees progress
                // while the last sale is loaded.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando dados da venda");
                ultimaVenda = Business.Venda.RecuperarUltimaVenda();
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // A sale from another caixa counts as no sale: only the last sale of
                // Sistema.UltimoCaixa may be cancelled here. The null test comes first, so Caixa
                // is never read on a missing sale.
                if (ultimaVenda == null || ultimaVenda.Caixa.Id != Sistema.UltimoCaixa.Id)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há venda a ser cancelada.\r\n" +
                                                                       "Nenhuma venda foi realizada neste turno neste PDV.");

                    return;
                }

                // Both cancelled states stop here, so a sale is never cancelled twice.
                if (ultimaVenda.Situacao == SituacoesVenda.Cancelada || ultimaVenda.Situacao == SituacoesVenda.CanceladaEAT)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A última venda já foi cancelada");
                    return;
                }

                // RPS sales are refused unless ComunicacaoECF.Console is set.
                if (ultimaVenda.TipoVenda == TiposVenda.RPS && !ComunicacaoECF.Console)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A última venda é um RPS, portanto não é possível cancelá-la");
                    return;
                }

                // Any remaining fiscal-document rule is decided by Business.Venda. On false the
                // method just returns, with no message shown here.
                if (!Business.Venda.ValidarPossibilidadeCancelarDocumentoFiscal(ultimaVenda))
                    return;

                mensagemPergunta = "Deseja realmente cancelar a última venda?";
            }

            // perguntar a resposta e efetuar o cancelamento

            if (Business.Venda.EfetuarCancelamentoVenda(ultimaVenda, pedirConfirmacao, mensagemPergunta))
            {
                // The pump supplies panel is refreshed after a successful cancel when pump
                // automation is in use.
                if (Sistema.UtilizaAutomacaoBombas)
                    invocarMetodoAtualizarAbastecimentos();

                // After cancelling the on-screen sale, a failed expiration check of the executable
                // for that sale Id closes the PDV through encerrarPDV(true).
                if (eh_o_cupomAtual && !Business.PDV.ValidarDataExpiracaoExecutavel(ultimaVenda.Id))
                    encerrarPDV(true);
            }
            // Runs whether or not the cancellation succeeded: whenever the sale is no longer in
            // the started state, the screen goes back to the free-cashier state.
            if (ultimaVenda.Situacao != SituacoesVenda.Iniciada)
                RetornarCaixaLivre();
        }

        /// <summary>
        /// Lets the operator pick one active item of the current sale and cancel it, or cancel
        /// every item of its combo when it belongs to one.
        /// </summary>
        private void CancelarItem()
        {
            List<ItemVendaResumido> lista = new List<ItemVendaResumido>();

            // Only items still Ativo are offered, so an item already cancelled cannot be picked
            // twice.
            foreach (ItemVendaResumido item in TelaPDV.PainelItensVendidos.Itens)
            {
                if (item.ItemVenda.Situacao != global::Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Ativo)
                {
                    continue;
                }

                lista.Add(item);
            }

            // With no active items left, the operator gets a message and no search list opens.
            if (lista.Count == 0)
            {
                string t_o_venda = Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio ? "operação" : "venda";

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa " + t_o_venda + " não possui itens ou todos os itens já foram cancelados.");
                return;
            }

            List<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();

            colunas.Clear();
            // Each column binds an ItemVendaResumido property (Numero, Codigo, Descricao,
            // Quantidade, ValorTotalLiquido) to a header and a width; the five widths add up to
            // 505.
            colunas.Add(new ColunaResultadoPesquisa("Numero", "#", 25.0, TiposCampoPesquisa.Numerico, null, true, true, HorizontalAlignment.Right));
            colunas.Add(new ColunaResultadoPesquisa("Codigo", "Código", 70.0, TiposCampoPesquisa.Numerico, null, true, true, HorizontalAlignment.Right));
            colunas.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 280.0, TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));
            colunas.Add(new ColunaResultadoPesquisa("Quantidade", "Qtd", 60.0, TiposCampoPesquisa.Numerico, null, false, true, HorizontalAlignment.Right));
            colunas.Add(new ColunaResultadoPesquisa("ValorTotalLiquido", "Valor", 70, TiposCampoPesquisa.Monetario, null, false, true, HorizontalAlignment.Right));

            Pesquisa pc = new Pesquisa("Selecione um item para cancelar", colunas, lista, null, 2, null);

            // The item is cancelled only when the search is confirmed and an item is selected;
            // otherwise nothing changes.
            if (pc.Executar(String.Empty, true))
            {
                if (pc.ItemSelecionado != null)
                {
                    // The list holds only ItemVendaResumido objects, so the selection is cast back
                    // to that type.
                    ItemVendaResumido i = (ItemVendaResumido)pc.ItemSelecionado;

                    int qtdLinhasDisponiveisCupomImpressaoAbastecimentos;

                    // For fuel items under PAF-ECF with the full-fuel coupon function, the coupon
                    // must still have lines left to print the cancellation. Zero or fewer
                    // remaining lines blocks the item cancel and tells the operator to cancel the
                    // whole coupon instead.
                    if (i.ItemVenda.Combustivel != null && i.ItemVenda.Combustivel.Id > 0)
                    {
                        if (Sistema.VersaoClientePadraoNacional && Business.PDV.VendaAtual != null && CacheDados.ExecutandoAplicativoPDV && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CupomPARTodoCombustivelPAFECF) && Fiscal.ER0204PAFECF)
                        {
                            qtdLinhasDisponiveisCupomImpressaoAbastecimentos = Fiscal.ObterQtdLinhasDisponiveisCupomParaImpressaoDadosAbastecimentos_PAFECF(Business.PDV.VendaAtual);

                            if (qtdLinhasDisponiveisCupomImpressaoAbastecimentos <= 0)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não será possível cancelar o item de venda, pois não haverá espaço disponível no cupom para imprimir as informações do cancelamento (exigência do PAF-ECF).\r\n" +
                                                                                   "Por favor, cancele o cupom fiscal completo e refaça a venda.",
                                                                                   TiposMensagem.Aviso);

                                return;
                            }
                        }
                    }

                    // When Bloco X and ER0206 apply, fuel items cannot be cancelled at all. This
                    // runs after the line check, so a fuel item is refused here however much space
                    // remains.
                    if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.BlocoXPAFECF))
                    {
                        if (i.ItemVenda != null && i.ItemVenda.Combustivel != null && i.ItemVenda.Combustivel.Id > 0)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! De acordo com a legislação fiscal (PAF-ECF), não é permitido cancelar vendas de combustíveis.",
                                                                                        TiposMensagem.Alerta);

                            return;
                        }
                    }

                    // Cancelling an App99 item removes the 99 discounts of the whole current sale.
                    // The operator must agree first, and a failed discount cancellation stops the
                    // item cancel and shows the returned message.
                    if (i.ItemVenda.App99 == true)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Caso cancele esse item, os descontos da 99 serão removidos e será necessário solicitar um novo código.\n\nDeseja prosseguir com a operação?", TiposMensagem.Controle))
                        {
                            return;
                        }

                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando descontos");

                        // The cancel operation is applied to Business.PDV.VendaAtual as a whole,
                        // not to the single item.
                        ResultadoMetodo OR = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.Cancelar, true, Business.PDV.VendaAtual);

                        if (!OR.Sucesso)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(OR.Mensagem, TiposMensagem.Informacao);
                            return;
                        }

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }

                    // In the PDA app, a profile value sets who may authorize the cancel.
                    if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        // ler perfil - supervisor ou administrador código 218/11

                        int nivelLiberado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CCPREI_NIVEL_CONSENT_CANC_ITREQ));

                        // A value of 0 forbids the cancel, 1 asks for a Vendedor, 3 for a
                        // Supervisor, and any other value keeps the default Gerente. For example,
                        // a value of 2 requires a Gerente password.
                        if (nivelLiberado == 0)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cancelamento de itens da pré conta não é permitido", TiposMensagem.Informacao);
                            return;
                        }
                        
                        PapeisUsuario papelUsuario = PapeisUsuario.Gerente;

                        if (nivelLiberado == 1)
                            papelUsuario = PapeisUsuario.Vendedor;
                        else if (nivelLiberado == 3)
                            papelUsuario = PapeisUsuario.Supervisor;

                        // A null user means the password prompt was not satisfied, so the item
                        // stays active.
                        Usuario autorizado = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Cancelamento de item de pré conta", papelUsuario);

                        if (autorizado == null)
                            return;

                        // The authorizing user's Id, not the operator's, is written to the audit
                        // trail together with the item Id.
                        Auditoria.Registrar("Autorizado cancelamento de item de pré conta (ID = " + i.ItemVenda.Id + ") através da senha de usuário autorizado", OperacoesTrilhaAuditoria.UsuarioLiberouSenha, autorizado.Id);
                    }
                    else
                    {
                        // Verificar se alteração necessita de liberação
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DesignatedSupressSenhaCancelarVenda) == "s")
                        {
                            // A password is needed only when the profile flag equals "s". The
                            // required role comes from a second profile value converted straight
                            // to PapeisUsuario.
                            PapeisUsuario papelUsuario = (PapeisUsuario)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmployeeLevelSuppressSenhaCancelarVenda));
                            Usuario autorizado = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Cancelamento de item de venda", papelUsuario);

                            if (autorizado == null)
                                return;

                            // As in the PDA path, the audit entry carries the Id of the user who
                            // entered the password.
                            Auditoria.Registrar("Autorizado cancelamento de item de venda (ID = " + i.ItemVenda.Id + ") através da senha do supervisor", OperacoesTrilhaAuditoria.UsuarioLiberouSenha, autorizado.Id);
                        }
                    }

                    // An IdComboMix of 0 marks a standalone item, cancelled by its own number. Any
                    // other value cancels every item on the panel that shares the chosen item's
                    // CtrlComboMix, the chosen one included.
                    if (i.IdComboMix == 0)
                    {
                        // Business.PDV.CancelarItem runs first, and only its success lets
                        // Business.Venda.CancelarItem record the cancel on the sale, so a refused
                        // cancel never reaches the stored sale. The item number is narrowed to
                        // short for that call.
                        if (Business.PDV.CancelarItem(i.Numero))
                        {
                            Business.Venda.CancelarItem(Business.PDV.VendaAtual, (short)i.Numero);

                            // The loyalty redemption for the item is reversed only when the
                            // marketing-plan profile is "s" and the registration has both the
                            // Ipiranga integration and a marketing plan.
                            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ManagedNationalPlanoMarketing) == "s" && Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing)
                            {
                                GerenciadorProgramasFidelidade.ExecutarCancelamentoResgateItem((int)i.ItemVenda.Id);
                            }
                            // The panel is redrawn with the sale's new net total, and the live
                            // credit balance fields are then recalculated.
                            TelaPDV.PainelItensVendidos.Atualizar(Business.PDV.VendaAtual.ValorTotalLiquido);

                            TelaPDV.AtualizarCamposSaldoCreditoTempoReal();

                            // Pump supplies are refreshed only when the cancelled item came from
                            // pump automation.
                            if (Sistema.UtilizaAutomacaoBombas && i.ItemVenda.AbastecimentoAutomacao != null)
                                invocarMetodoAtualizarAbastecimentos();
                        }

                    }
                    else
                    {
                        // Each combo member goes through the same PDV-then-Venda order as a single
                        // item. A member refused by Business.PDV is skipped while the others are
                        // still cancelled, and no loyalty reversal runs on this path.
                        foreach (ItemVendaResumido i2 in TelaPDV.PainelItensVendidos.Itens)
                        {
                            if (i.CtrlComboMix == i2.CtrlComboMix)
                            {
                                if (Business.PDV.CancelarItem(i2.Numero))
                                {
                                    Business.Venda.CancelarItem(Business.PDV.VendaAtual, (short)i2.Numero);

                                    TelaPDV.PainelItensVendidos.Atualizar(Business.PDV.VendaAtual.ValorTotalLiquido);

                                    TelaPDV.AtualizarCamposSaldoCreditoTempoReal();

                                    if (Sistema.UtilizaAutomacaoBombas && i2.ItemVenda.AbastecimentoAutomacao != null)
                                        invocarMetodoAtualizarAbastecimentos();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Obtém os abastecimentos e atualiza os abastecimentos
        /// </summary>
        private void invocarMetodoAtualizarAbastecimentos()
        {
            // A single refresh point, used after sale and item cancels and by the parallel-task
            // cycle.
            TelaPDV.PainelAbastecimentos.AtualizarAbastecimentos();
        }

        /// <summary>
        /// Body of the nozzle-status thread. It polls while the atualizarSituacaoBicos field stays
        /// true and refreshes only when the supply panel is visible.
        /// </summary>
        private void AtualizarSituacaoBicos()
        {
            Util.GerarLog(TiposLog.Acesso, "Inicializada thread de atualização de situação dos bicos: ID " + Thread.CurrentThread.ManagedThreadId);

            while (atualizarSituacaoBicos)
            {
                if (TelaPDV.PainelAbastecimentos.IsVisible)
                    invocarMetodoAtualizarSituacaoBicos();

                // The interval is in seconds; a setting of 3 sleeps 3000 ms. The stop flag is seen
                // only after the full sleep.
                Thread.Sleep(Sistema.IntervaloAtualizacaoAbastecimentosStatusBicos * 1000);
            }
        }

        /// <summary>
        /// Reads nozzle status and pushes it to the panel only when it differs from the last
        /// reading kept in ultimaListaSituacaoBicos. Returns false on any exception or when the
        /// panel reports failure.
        /// </summary>
        private bool invocarMetodoAtualizarSituacaoBicos()
        {
            bool Resultado = true;
            List<BicoSituacao> listaSituacaoBicos = null;

            try
            {
                listaSituacaoBicos = Abastecimento.ObterSituacaoBicos();

                if (ultimaListaSituacaoBicos == null || !listaSituacaoBicos.Equals(ultimaListaSituacaoBicos))
                    Resultado = (bool)Dispatcher.Invoke(DispatcherPriority.Normal, new Func<bool>(() => TelaPDV.PainelAbastecimentos.AtualizarSituacaoBicos(listaSituacaoBicos)));
                else
                {
                    Resultado = true;

                    // The skipped reading is logged only when additional logging is switched on.
                    if (Sistema.GerarLogsAdicionais)
                    {
                        if (ultimaListaSituacaoBicos != null) // já passou por dentro da thread antes
                        {
                            if (listaSituacaoBicos.Equals(ultimaListaSituacaoBicos))
                                { 
                                Util.GerarLog(TiposLog.Comunicacao, "Descartou leitura dos status dos bicos, pois não houve alterações desde a última leitura");
                                }
                        }
                    }

                }
            }
            catch
            {
                Resultado = false;
            }

            // A successful pass keeps the reading as the comparison base. A failure clears it, so
            // the next pass always pushes a fresh reading to the panel.
            if (Resultado == true)
                ultimaListaSituacaoBicos = listaSituacaoBicos;
            else
                ultimaListaSituacaoBicos = null;

            return Resultado;
        }

        /// <summary>
        /// Body of the remote-request thread. It queries, then waits about 60 seconds in one-second
        /// steps, so a stop request is noticed within a second.
        /// </summary>
        private void executarThreadConsultaRequisicoesRemotas()
        {
            Util.GerarLog(TiposLog.Acesso, "Inicializada thread de consulta de requisicoes remotas: ID " + Thread.CurrentThread.ManagedThreadId);

            // Set at thread start, before any data access done by this thread.
            CacheDados.ForcarLazyLoad = true;

            while (this.continuarThreadConsultaRequisicoesRemotas)
            {
                executarConsultaRequisicoesRemotas();

                // Sixty one-second sleeps give the same wait as one long sleep, but the flag is
                // checked between them.
                for (int i = 0; i < 60; i++)
                {
                    if (!this.continuarThreadConsultaRequisicoesRemotas)
                        break;

                    Thread.Sleep(1000);
                }
            }

            // When each thread has its own database connection, this thread's connection is
            // released after the loop ends.
            if (Melnorel.RenlaZa.Business.Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Melnorel.RenlaZa.Business.Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
        }

        private void executarConsultaRequisicoesRemotas()
        {
            // Without a registration there is no id to query with, so nothing is requested.
            if (Melnorel.RenlaZa.Business.Sistema.Registro == null)
                return;

            // The CRM code is used as the id. When it yields zero or less, the company Id is used
            // instead; a CRM code of 1520 is sent as 1520, while 0 falls back to IdEmpresa.
            long idClienteOuEmpresa = Util.ToInt64(Melnorel.RenlaZa.Business.Sistema.Registro.CodigoCRM);

            if (idClienteOuEmpresa <= 0)
                idClienteOuEmpresa = Melnorel.RenlaZa.Business.Sistema.Registro.IdEmpresa;

            AcessoAzureStorage.ConsultarRequisicoesRemotas(idClienteOuEmpresa);
        }

        /// <summary>
        /// Body of the parallel-task thread. Every cycle sleeps 5 seconds before running the task
        /// chain, until continuarThreadTarefasParalelas is cleared.
        /// </summary>
        private void executarThreadTarefasParalelas()
        {
            Util.GerarLog(TiposLog.Acesso, "Inicializada thread de tarefas paralelas: ID " + Thread.CurrentThread.ManagedThreadId);

            CacheDados.ForcarLazyLoad = true;

            while (this.continuarThreadTarefasParalelas)
            {
                // Dormir, tempo suficiente para que o estado do aplicativo e/ou caixa sejam alterados antes de executar a rotina
                Thread.Sleep(5000);

                executarTarefasParalelas();
            }

            if (Melnorel.RenlaZa.Business.Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Melnorel.RenlaZa.Business.Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
        }

        /// <summary>
        /// Runs one cycle of periodic tasks. The stop flag is rechecked between tasks, so shutdown
        /// waits at most for the task in progress.
        /// </summary>
        private void executarTarefasParalelas()
        {
            // Nothing runs in query mode.
            if (Sistema.ModoConsulta)
                return;

            // No task runs until the caixa opening has finished, however many cycles pass.
            if (!terminouAberturaCaixa)
                return;

            // The delegate is created once and then reused for the fiscal and TEF calls that take
            // it along with the Dispatcher.
            if (this.metodoVerificarEstadoInicioOperacao == null)
                this.metodoVerificarEstadoInicioOperacao = VerificarEstadoInicioOperacaoTelaPrincipal;

            // The data-access session is cleared at the start of each cycle, before any task
            // touches the database.
            DAO.ForcarLimpezaSessaoAcessoBancoDados();

            if (!this.continuarThreadTarefasParalelas)
                return;

            // Verificar se os abastecimentos devem ser atualizados
            if (atualizarAbastecimentos && (dataHoraUltimaAtualizacaoAbastecimentos_BaixaAutomatica == DateTime.MinValue ||
                DateTime.Now.Subtract(dataHoraUltimaAtualizacaoAbastecimentos_BaixaAutomatica).TotalSeconds >= Sistema.IntervaloAtualizacaoAbastecimentosStatusBicos) && TelaPDV.PainelAbastecimentos.IsVisible)
            {
                // Supplies are refreshed when the atualizarAbastecimentos flag is on, the panel is
                // visible, and either no refresh has run yet or the nozzle interval has passed.
                // With a 5 s interval and a last refresh at 10:00:00, a cycle at 10:00:03 skips
                // and one at 10:00:05 refreshes. The timestamp is set even after an error, so a
                // failure waits a full interval.
                try
                {
                    invocarMetodoAtualizarAbastecimentos();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO na atualização de abastecimentos: " + Util.GetExceptionDetails(ex));
                }

                dataHoraUltimaAtualizacaoAbastecimentos_BaixaAutomatica = DateTime.Now;
            }

            if (!this.continuarThreadTarefasParalelas)
                return;
            
            // Loss and return of nozzle communication are handled only outside the PDA app and
            // when one of the two special functions is active. The check runs at most every 10
            // seconds and only while no operation is in progress, and the timestamp moves only
            // when it actually ran.
            if (!CacheDados.ExecutandoAplicativoPDA && (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CondicionarRetornoBaixaComunicacaoESC_POS) || Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CondicionarRetornoBaixaComunicacaoControlePortasUSB)))
            {
                if (dataHoraUltimaVerificacaoComunicacaoBicos == DateTime.MinValue || 
                   DateTime.Now.Subtract(dataHoraUltimaVerificacaoComunicacaoBicos).TotalSeconds >= 10)
                {
                    if (!Business.PDV.VerificarExistenciaOperacaoEmAndamento()) // Verificar se não existe nenhuma operação em andamento
                    {
                        try
                        {
                            Fiscal.TratarImpressaoRelatoriosPerdaERetornoComunicacaoBicos(Dispatcher, this.metodoVerificarEstadoInicioOperacao);
                        }
                        catch (Exception ex)
                        {
                            Util.GerarLog(TiposLog.Comunicacao, "ERRO no tratamento de perda/retorno de comunicação dos bicos: " + Util.GetExceptionDetails(ex));
                        }

                        dataHoraUltimaVerificacaoComunicacaoBicos = DateTime.Now;
                    }
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            try
            {
                // Replication activity checks run every cycle, with errors logged.
                Replicador.Business.Replicador.ExecutarVerificacoesTemporarias(false);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Comunicacao, "ERRO na verificação da atividade da replicação: " + Util.GetExceptionDetails(ex));
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            // verificar se pode executar a impressão do voucher das pré-contas
            if (!Business.PDV.VerificarExistenciaOperacaoEmAndamento()) // Verificar se não existe nenhuma operação em andamento
            {
                // Pending TEF pre-sale vouchers are printed only while no operation is in
                // progress.
                try
                {
                    TEF.VerificarPreVendasTEFImpressaoPendente(Dispatcher, this.metodoVerificarEstadoInicioOperacao);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO no tratamento de pré-contas realizadas nas máquinas TEF WiFi: " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV && Sistema.NFCeAtiva)
            {
                try
                {
                    // Handles NFC-e contingency and then refreshes the alert. On failure, NFCe is
                    // told of the error before the error is logged.
                    Business.NFCe.ExecutarTratamentosPeriodicos(false);
                    atualizarMensagemAlertaSituacaoNFCe();
                }
                catch (Exception ex)
                {
                    Business.NFCe.InformarErroTratamentoEventosContingencia();
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO no tratamento das NFC-e's emitidas em contingência: " + Util.GetExceptionDetails(ex));
                }

                // The InvoiCy certificate validity is checked only when NFC-e is not emitted
                // through MIDe.
                if (!CacheDados.EmitirNFCePeloMIDe)
                {
                    if (!this.continuarThreadTarefasParalelas)
                        return;

                    try
                    {
                        atualizarMensagemAlertaValidadeCertificadoDigitalInvoiCy();
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Comunicacao, "ERRO na verificação da data de validade do certificado digital existente no InvoiCy (NFC-e): " + Util.GetExceptionDetails(ex));
                    }
                }

                if (!this.continuarThreadTarefasParalelas)
                    return;

                try
                {
                    // NFC-e numbering gaps are monitored in a separate try, so a failure there
                    // does not hide the contingency handling above.
                    Business.NFCe.MonitorarSaltosNumeracao();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO no monitoramento de saltos de numeração de NFC-e: " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV && Sistema.NFeAtiva)
            {
                try
                {
                    // NF-e periodic handling and alert refresh. On failure, NotaFiscalEletronica
                    // is told of the error before logging.
                    NotaFiscalEletronica.ExecutarTratamentosPeriodicos();
                    atualizarMensagemAlertaSituacaoNFe();
                }
                catch (Exception ex)
                {
                    NotaFiscalEletronica.InformarErroTratamentosPeriodicos();
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO no tratamento das NFE-s não autorizadas: " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV && Sistema.NFSeAtiva)
            {
                try
                {
                    // RPS contingency handling, followed by the RPS alert refresh.
                    Business.NFSe.TratarRPSsContingencia(1);
                    atualizarMensagemAlertaSituacaoRPS();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO no tratamento das NFS-e's emitidas em contingência: " + Util.GetExceptionDetails(ex));
                }
            }
            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV && GerenciadorDelivery.SistemasDeliveryInicializados)
            {
                // Delivery orders are fetched only in the PDV app once the delivery systems are
                // initialized.
                GerenciadorDelivery.BuscarPedidos();
            }
            if (!this.continuarThreadTarefasParalelas)
                return;

            // The SAT queue is analysed only when it is in use and has a stored queue with a
            // positive Id.
            if (CacheDados.ExecutandoAplicativoPDV && ComunicacaoSAT.UsarFilaSAT && ComunicacaoSAT.FilaSAT != null && ComunicacaoSAT.FilaSAT.Id > 0)
            {
                try
                {
                    analisarSituacaoFilaSAT();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO na verificação da situação da fila SAT: " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            // Print queues are analysed only when the PDV document print queue exists with a
            // positive Id.
            if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
            {
                try
                {
                    analisarSituacaoFilasImpressoes();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO na verificação da situação das filas de impressão: " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV)
            {
                try
                {
                    // E-mails waiting for their fiscal document are handled before the next queued
                    // e-mails are sent.
                    Business.EnvioEmail.TratarEmailsPendentesAguardandoDocumentoFiscal();
                    Business.EnvioEmail.EnviarProximosEmailsFila();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO no processamento da fila de envio de e-mails: " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV && Sistema.IntegradorFiscalAtivo)
            {
                try
                {
                    // CF-e sales still without a fiscal response are handled when the fiscal
                    // integrator is active.
                    ComunicacaoIntegradorFiscal.TratarRespostaFiscalVendaMFE();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO no tratamento dos CF-e's sem RespostaFiscal: " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV && Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF)
            {
                try
                {
                    // Status of sent Bloco X XMLs is queried only for the national version with
                    // ER0206.
                    Fiscal.TratarConsultaStatusXMLsBlocoX();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO na consulta de status dos XMLs enviados (Bloco X - PAF-ECF): " + Util.GetExceptionDetails(ex));
                }
            }

            if (!this.continuarThreadTarefasParalelas)
                return;

            if (CacheDados.ExecutandoAplicativoPDV && Veloe.Iniciado)
            {
                // Once Veloe is started, the sale receipt is sent and then the monitoring ping
                // runs.
                Veloe.EnviarComprovanteVenda();
                Veloe.RealizarPingMonitoriaVeloe();
            }
        }

        private void analisarSituacaoFilasImpressoes()
        {
            // The analysis returns a message that the window's display method shows; the SAT queue
            // below follows the same pattern.
            string mensagem = GerenciadorTarefas.AnalisarSituacaoFilasImpressao();
            apresentarMensagemSituacaoFilasImpressoes(mensagem);
        }

        private void analisarSituacaoFilaSAT()
        {
            string mensagem = GerenciadorTarefas.AnalisarSituacaoFilaSAT();
            apresentarMensagemSituacaoFilaSAT(mensagem);
        }
    }
}
