/*
 * Runs the till screen's main actions for the current sale: starting payment, registering fuel
 * already paid through integrated systems, returning the till to idle, printing an open tab's
 * check report, and routing menu clicks. Payment first looks for pre-paid dispensings. If any are
 * registered, it stops there. Otherwise an identified customer is sent to the credit-term quick
 * payment, and everyone else to the screen's own payment flow. Menu clicks set two flags around
 * processarMenu, so a second key or click that arrives during a running option is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    public partial class PDV : BaseWindow
    {
        private void iniciarPagamento()
        {
            List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados;
            // With false, no question is asked, so any pre-paid dispensings found in a started
            // sale are always registered here.
            if (verificarNecessidadeRegistrarPagamentosPreEfetuados(false, out pagamentosPreEfetuados))
                RegistrarPagamentosPreEfetuadosEmSistemasIntegrados(pagamentosPreEfetuados);

            // The list is non-empty only when registration just happened, so this call ends
            // without opening payment.
            if (pagamentosPreEfetuados != null && !pagamentosPreEfetuados.IsNullOrEmpty())
                return;

            // The quick credit-term path needs all of these: a started sale, credit-term not
            // blocked, a saved customer (Id above zero) and a customer not flagged
            // ParametroCartaFrete.
            if (Business.PDV.VendaAtual.Iniciada
                && !Business.PDV.VendaAtual.BloquearPagamentoCreditoPrazo
                && Business.PDV.VendaAtual.Cliente != null
                && Business.PDV.VendaAtual.Cliente.Id > 0
                && !Business.PDV.VendaAtual.Cliente.ParametroCartaFrete)
            {
                // If the operation does not allow CreditoPrazo, control falls through to the
                // normal payment screen.
                if (Business.PDV.PermitirFormaPagamentoOperacao(ClassesFormaPagamento.CreditoPrazo))
                {
                    RealizarPagamentoRapidoNotaPrazo(false);
                    return;
                }
            }
            TelaPDV.IniciarPagamento();
        }

        /// <summary>
        /// Returns true only for a started sale with at least one pre-paid dispensing, and then
        /// only if no confirmation is requested or the user answers yes. The out list is null when
        /// the sale is not started; otherwise it holds what the business lookup returned.
        /// </summary>
        private bool verificarNecessidadeRegistrarPagamentosPreEfetuados(bool fazerPerguntaConfirmacao, out List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados)
        {
            pagamentosPreEfetuados = null;
            bool registrarPreEfetuados = false;

            if (!Business.PDV.VendaAtual.Iniciada)
                return false;

            pagamentosPreEfetuados = Business.Venda.ObterAbastecimentosPagosComSistemaIntegrado(Business.PDV.VendaAtual);

            if (pagamentosPreEfetuados.IsNullOrEmpty())
                return false;

            if (fazerPerguntaConfirmacao)
            {
                string nomesSistemasIntegrados = Business.Pagamento.ObterNomesSistemasIntegrados(pagamentosPreEfetuados);
                // The suffix goes on every noun in the message, so with two dispensings it reads
                // "abastecimentos pagos com os sistemas".
                bool plural = pagamentosPreEfetuados.Count > 1;
                registrarPreEfetuados = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Esta venda possui abastecimento{0} pago{0} com o{0} sistema{0} {1}.{2}{2}Deseja registrar agora esse{0} pagamento{0}?", plural ? "s" : String.Empty, nomesSistemasIntegrados, Environment.NewLine), TiposMensagem.Pergunta);
            }
            else
                registrarPreEfetuados = true;

            return registrarPreEfetuados;
        }

        private void RetornarCaixaLivre()
        {
            if (!TelaPDV.ApresentandoTelaVenda())
                TelaPDV.ApresentarTelaVenda();

            // Business state is reset before the screen is cleared, so the grid rebinding below
            // picks up the new operation's item list.
            Business.PDV.IniciarNovaOperacao();

            Business.PDV.IniciarAfericao();

            TelaPDV.LimparClienteConveniadoVeiculo(true);

            concluirIdentificacaoClienteAvulso(null);
            concluirSelecaoAtendente(null);

            TelaPDV.ModoNormal();
            // The grid is bound again to ListaItensGrid as it stands after IniciarNovaOperacao.
            TelaPDV.PainelItensVendidos.Itens = Business.PDV.ListaItensGrid;
            TelaPDV.PainelItensVendidos.Atualizar(0d);
            TelaPDV.AlterarInformacaoFichaEmEdicao((Data.FichaPreConta)null);

            modoInicioOperacao();

            // When certificate date validation fails, the user is warned and encerrarPDV(true) is
            // called. The steps after this block still run in this method.
            if (!TratarValidacaoDatasCertificado(false))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O {0} será finalizado.", CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV"), TiposMensagem.Aviso);
                encerrarPDV(true);
            }

            if (CacheDados.ExecutandoAplicativoPDA)
                Business.PreConta.AtualizarDadosUltimoCaixaAberto();

            if (Business.PDV.OperacaoPerdaOuConsumoProprioIniciada)
            {
                // The flag is cleared before the dispensing refresh, so the refresh happens once
                // per loss or own-use operation.
                Business.PDV.OperacaoPerdaOuConsumoProprioIniciada = false;
                invocarMetodoAtualizarAbastecimentos();
            }
        }

        private void modoInicioOperacao()
        {
            TelaPDV.ModoInicioOperacao();
        }

        private void imprimirRelatorioConferenciaPreConta()
        {
            // Asks for an account number of 1 to 20 characters.
            var retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Conferência de Conta", "Número da conta", 1, 20, true, false, null, 1);

            if (retornoComunicacao.Resultado == TiposRetornoComunicacaoUsuario.OK)
            {
                string numeroConta = Convert.ToString(retornoComunicacao.Conteudo);

                // Tab numbers are looked up with a leading slash, so "25" becomes "/25" and "/25"
                // stays as it is.
                if (!numeroConta.StartsWith("/"))
                {
                    numeroConta = "/" + numeroConta;
                }

                Data.FichaPreConta ficha = Business.FichaPreConta.RecuperarFicha(numeroConta);

                // Only open tabs are printed. A missing tab, a tab without PreConta, or any other
                // status shows the error.
                if (ficha != null && ficha.PreConta != null && ficha.PreConta.Situacao == SituacoesVenda.Aberta)
                {
                    Business.PreConta.ImprimirRelatorioConferenciaConta(ficha);
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há conta aberta com o número informado.", TiposMensagem.Erro);
                }
            }
        }

        /// <summary>
        /// Returns true only while the screen waits for a device and the command resolves to
        /// Cancelar. Callers pass either a menu or key data: e is read only when menu is null.
        /// </summary>
        private bool verificarComandoCancelarEsperaPeriferico(Menus? menu, KeyEventArgs e)
        {
            if (TelaPDV.Situacao == SituacoesTelaPDV.EsperaPerifericoResposta)
            {
                if (menu == null)
                {
                    string key = (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) ? "CTRL+" : String.Empty)
                        + (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt) ? "ALT+" : String.Empty)
                        + (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift) ? "SHIFT+" : String.Empty);

                    // When Alt is held, WPF reports Key.System and gives the real key in
                    // SystemKey, so Alt+F4 builds "ALT+F4".
                    key += e.Key != Key.System ? e.Key.ToString() : e.SystemKey.ToString();
                    menu = TelaPDV.PainelMenuPrincipal.SimularTecla(key);
                }

                if (menu != null && (Menus)menu == Menus.Cancelar)
                {
                    CacheDados.UsuarioCancelouEsperaPeriferico = true;
                    return true;
                }
            }
            return false;
        }

        private void PainelMenuPrincipal_AlterarBloqueioAlteracoes(ref SituacoesTelaPDV situacaoTela)
        {
            // Despite its name, the value is written straight to IsEnabled: true enables the
            // panels. It is false only during panel initialization.
            bool bloqueio = !situacaoTela.Equals(SituacoesTelaPDV.InicializacaoPainel);

            // On the dispensing list, the panels stay enabled only if the current sale has no
            // CRMBonus row. The query fetches the newest one by Id.
            if (situacaoTela == SituacoesTelaPDV.ListaAbastecimento)
                bloqueio = Business.Sistema.Sessao.QueryOver<CRMBonus>().Where(x => x.Venda.Id == Business.PDV.VendaAtual.Id).OrderBy(x => x.Id).Desc.OrderBy(x => x.Venda.Id).Desc.Take(1).SingleOrDefault() == null;

            TelaPDV.PainelVenda.IsEnabled = bloqueio;
            TelaPDV.PainelClienteConveniadoVeiculo.IsEnabled = bloqueio;
            TelaPDV.PainelAbastecimentos.IsEnabled = bloqueio;

            // While panels are locked for a pending bonus, the caller's screen state is rewritten
            // to InicializacaoPainel through the ref parameter.
            if (!bloqueio && !situacaoTela.Equals(SituacoesTelaPDV.InicializacaoPainel))
            {
                situacaoTela = SituacoesTelaPDV.InicializacaoPainel;
            }
        }

        private void PainelMenuPrincipal_MenuClick(object sender, MenuClickEventArgs e)
        {
            // The cancel check runs before the re-entrance flag, so Cancelar still ends a device
            // wait while another option is running.
            if (verificarComandoCancelarEsperaPeriferico(e.Menu, null))
                return;

            if (TelaPDV.DesconsiderarTeclaPressionada)
                return;

            // Key or click events that arrive while the option runs see this flag and are skipped.
            TelaPDV.DesconsiderarTeclaPressionada = true;
            executarOpcaoMenu(e.Menu);
            TelaPDV.DesconsiderarTeclaPressionada = false;
        }

        private bool executarOpcaoMenu(Menus opcaoMenu)
        {
            // ExecutandoOpcaoMenu stays true for the whole processarMenu call, and processarMenu's
            // result is returned unchanged.
            Business.PDV.ExecutandoOpcaoMenu = true;

            bool retorno = processarMenu(opcaoMenu);

            Business.PDV.ExecutandoOpcaoMenu = false;

            return retorno;
        }
    }
}
