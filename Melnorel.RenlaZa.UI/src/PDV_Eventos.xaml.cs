/*
 * Drives payment for whichever operation is active, checked everywhere in the same order: a sale
 * (VendaAtual when Iniciada), then a revenue, a document settlement and a payment-form swap. Each
 * quick-payment entry point first deals with payments already made in integrated systems. It then
 * checks that paying is allowed and that the operator may use the chosen class; otherwise it falls
 * back to the full payment screen. The amount-entered event and the quick paths record payments
 * through Business.PDV. Once nothing remains to pay, they call finalizarOperacao, which closes or
 * undoes the operation and returns the register to the free state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class PDV
    {
        #region Eventos TelaPDV

        /// <summary>
        /// The screen passes its arguments by reference and reads back Valor, FormaPagamento and
        /// PagamentoEfetivado after the call. If the basic validation fails, the method returns
        /// with PagamentoEfetivado untouched and skips the cancel-button reset at the end.
        /// </summary>
        void TelaPDV_EventoValorPagamentoInformado(ref EventArgsValorPagamentoInformado eventArgs)
        {
            if (!Business.PDV.ValidarValorPagamento(eventArgs.FormaPagamento, eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado, eventArgs.Valor))
                return;

            PagamentoEfetuadoSistemaIntegrado pagamentoEfetuadoSistemaIntegrado = null;

            List<int> iDsItensVendaReferentesEstePagamento = null;
            // With an integrated payment service attached, the service validates the amount and
            // returns the amount tied to the scanned item's barcode plus the sale item IDs it
            // covers. That amount replaces the typed one, and the payment is recorded under the
            // default form of the SistemaIntegrado class.
            if (eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado != null)
            {
                double valorReferenteCodigoBarrasItemVenda;
                if (!Business.Pagamento.ValidarValorPagamentoAtravesServicoIntegrado(eventArgs.Valor, eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado, out valorReferenteCodigoBarrasItemVenda, out iDsItensVendaReferentesEstePagamento))
                    return;

                eventArgs.Valor = valorReferenteCodigoBarrasItemVenda;

                pagamentoEfetuadoSistemaIntegrado = new PagamentoEfetuadoSistemaIntegrado();
                pagamentoEfetuadoSistemaIntegrado.CodigoSistemaIntegrado = eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado.Id;
                pagamentoEfetuadoSistemaIntegrado.Valor = eventArgs.Valor;
                eventArgs.FormaPagamento = Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.SistemaIntegrado);
            }

            // This is the only place the payment itself sets PagamentoEfetivado. The finalization
            // result below may overwrite it.
            if (Business.PDV.RealizarPagamento(eventArgs.FormaPagamento, eventArgs.CondicaoPagamento, pagamentoEfetuadoSistemaIntegrado, eventArgs.Valor, true, eventArgs.GerenciadorTEFPreSelecionado, null, 1))
            {
                eventArgs.PagamentoEfetivado = true;

                // The item IDs are attached to the last entry of Pagamentos, and only while a sale
                // is in progress and the service returned any.
                if (Business.PDV.VendaAtual.Iniciada && !Util.IsNullOrEmpty(iDsItensVendaReferentesEstePagamento))
                    Business.PDV.VendaAtual.Pagamentos.ElementAt(Business.PDV.VendaAtual.Pagamentos.Count - 1).IDsItensVendaReferentesEstePagamento = iDsItensVendaReferentesEstePagamento;

                if (Business.PDV.VendaAtual.Iniciada)
                {
                    // Residue rounding: a balance above zero but no larger than
                    // Sistema.ValorLimiteDescontoArredondamento is written off as a subtotal
                    // discount. Example: with a limit of 0.05 and 0.03 still due, 0.03 is granted
                    // as discount; with 0.00 or 0.06 due, nothing is granted. The screen is
                    // refreshed first so the residue is shown before the discount applies.
                    if (Business.PDV.VendaAtual.SaldoAPagar > 0 && Business.PDV.VendaAtual.SaldoAPagar <= Sistema.ValorLimiteDescontoArredondamento)
                    {
                        TelaPDV.AtualizarValoresTelaPagamento(Business.PDV.VendaAtual);
                        UIFunctions.ForcarAtualizacaoTela(TelaPDV);
                        Business.Venda.ConcederDescontoSubtotal(Business.PDV.VendaAtual, Business.PDV.VendaAtual.SaldoAPagar, true, true);
                    }
                }

                // Balance of the active operation, using the same priority as finalizarOperacao.
                // With no operation active it stays 0, which also triggers finalization.
                double valorAPagar = 0;
                if (Business.PDV.VendaAtual.Iniciada)
                    valorAPagar = Business.PDV.VendaAtual.SaldoAPagar;
                else if (Business.PDV.ReceitaAtual != null)
                    valorAPagar = Business.PDV.ReceitaAtual.SaldoAPagar;
                else if (Business.PDV.QuitacaoAtual != null)
                    valorAPagar = Business.PDV.QuitacaoAtual.SaldoAPagar;
                else if(Business.PDV.TrocaFormasPgtoAtual != null)
                    valorAPagar = Business.PDV.TrocaFormasPgtoAtual.SaldoAPagar;

                // At zero or below, the operation is finalized without returning to the payment
                // screen. The event then reports the finalization result instead of the payment
                // result.
                if (valorAPagar <= 0)
                    eventArgs.PagamentoEfetivado = finalizarOperacao(false);
            }
            // Runs on every path past the validations, whether or not the payment went through.
            TelaPDV.HabilitaBotaoCancelarQrBeltaro(false);
        }

        /// <summary>
        /// Returns true only when the business layer finalized or effected the operation; every
        /// failure branch returns false. The payment event passes false, while the quick paths pass
        /// true so the payment screen reopens on a failure that is not one of the undo cases.
        /// </summary>
        private bool finalizarOperacao(bool retornarTelaPagamentoCasoNecessario)
        {
            bool retorno = true;

            //Por se tratar de um método "assíncrono" e haverá interação com o TEF, é necessário atualizar os componentes/valores para refletir o estado atual do PDV
            if (Business.PDV.VendaAtual.Iniciada)
                TelaPDV.AtualizarValoresTelaPagamento(Business.PDV.VendaAtual);
            else if (Business.PDV.ReceitaAtual != null)
                TelaPDV.AtualizarValoresTelaPagamento(Business.PDV.ReceitaAtual);
            else if (Business.PDV.QuitacaoAtual != null)
                TelaPDV.AtualizarValoresTelaPagamento(Business.PDV.QuitacaoAtual);
            else if (Business.PDV.TrocaFormasPgtoAtual != null)
                TelaPDV.AtualizarValoresTelaPagamento(Business.PDV.TrocaFormasPgtoAtual);

            // Pushes the refreshed values onto the screen before the blocking business call.
            UIFunctions.ForcarAtualizacaoTela(TelaPDV);

            bool encerrarPDVAposFinalizacao = false;
            bool cupomPagamentoCanceladoPorProblemaECF = false;
            bool efetivouOperacao = false;
            // All three flags are outputs. encerrarPDVAposFinalizacao leads to cancelling payments
            // and closing the register below. cupomPagamentoCanceladoPorProblemaECF only adds a
            // message. efetivouOperacao makes the operation count as done even when the result is
            // false.
            bool resultadoFinalizacaoOperacao = Business.PDV.FinalizarOperacao(ref encerrarPDVAposFinalizacao, ref cupomPagamentoCanceladoPorProblemaECF, ref efetivouOperacao);

            // Keyboard and mouse are unlocked before any message below is shown, whatever the
            // outcome.
            if (Sistema.TecladoMouseTravados)
                Sistema.TravarTecladoMouse(false);

            if (resultadoFinalizacaoOperacao || efetivouOperacao)//Finalização foi efetuada, PDV será preparado para nova venda
            {
                // In the PDA application, PreConta reservations are also released once the
                // register is free.
                RetornarCaixaLivre();
                if (CacheDados.ExecutandoAplicativoPDA)
                    Business.PreConta.LiberarReservasIndevidasParaPreContas();
            }
            else
            {
                // The failure branches are exclusive and checked in order. For example, a sale
                // flagged for shutdown but with no payments falls through to the later checks.
                // Each undo branch returns the register to the free state itself; the last branch
                // keeps the operation open.
                retorno = false;
                //Verifica se acusou problema com o cupom, ao finalizar venda, cancela formas de pgto e encerra o PDV
                if (Business.PDV.VendaAtual.Iniciada && !Util.IsNullOrEmpty(Business.PDV.VendaAtual.Pagamentos) && encerrarPDVAposFinalizacao)
                {
                    Business.Venda.CancelarPagamentos(Business.PDV.VendaAtual);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O PDV será finalizado devido a um problema relacionado ao ECF", TiposMensagem.Informacao);
                    encerrarPDV();
                }
                else if (Business.PDV.ReceitaAtual != null && (Business.PDV.ReceitaAtual.OcorreuErro || Business.PDV.ReceitaAtual.CanceladaPeloUsuario))
                {
                    // The undo runs before the message. The message text depends on whether the
                    // revenue carried phone recharges, and no message appears when the user
                    // cancelled.
                    Business.PDV.DesfazerOperacaoReceita();

                    if (!Business.PDV.ReceitaAtual.CanceladaPeloUsuario)
                    {
                        if (Util.IsNullOrEmpty(Business.PDV.ReceitaAtual.RecargasCelular))
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("O lançamento da receita não foi efetivado.", TiposMensagem.Exclamacao);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("A recarga de celular não foi efetivada.", TiposMensagem.Exclamacao);
                    }

                    RetornarCaixaLivre();
                }
                else if (Business.PDV.QuitacaoAtual != null && !Business.PDV.QuitacaoAtual.Efetivada)
                {
                    // A settlement counts as failed whenever it is not Efetivada, not only on
                    // error or cancellation.
                    Business.PDV.DesfazerOperacaoQuitacao();

                    if (!Business.PDV.QuitacaoAtual.CanceladaPeloUsuario)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! A quitação dos documentos NÃO foi efetivada.", TiposMensagem.Exclamacao);

                    RetornarCaixaLivre();
                }
                else if (Business.PDV.TrocaFormasPgtoAtual != null && (Business.PDV.TrocaFormasPgtoAtual.OcorreuErro || Business.PDV.TrocaFormasPgtoAtual.CanceladaPeloUsuario))
                {
                    Business.PDV.DesfazerOperacaoTrocaFormasPagamento();

                    if (!Business.PDV.TrocaFormasPgtoAtual.CanceladaPeloUsuario)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("A troca das formas de pagamento não foi efetivada.", TiposMensagem.Exclamacao);

                    RetornarCaixaLivre();
                }
                else
                {
                    // The operation stays open here. If retornarTelaPagamentoCasoNecessario is
                    // true, the payment screen reopens for the full amount: ValorTotalLiquido for
                    // a sale, Valor for a revenue, ValorTotal for a settlement or swap.
                    if (Business.PDV.VendaAtual.Iniciada && cupomPagamentoCanceladoPorProblemaECF)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O pagamento do cupom foi cancelado devido a um problema com o ECF", TiposMensagem.Informacao);

                    if (retornarTelaPagamentoCasoNecessario)
                    {
                        if (Business.PDV.VendaAtual.Iniciada)
                            TelaPDV.ApresentarTelaPagamento(false, Business.PDV.VendaAtual, Business.PDV.VendaAtual.ValorTotalLiquido, false, true);
                        else if (Business.PDV.ReceitaAtual != null)
                            TelaPDV.ApresentarTelaPagamento(false, null, Business.PDV.ReceitaAtual.Valor, false, true, Business.PDV.ReceitaAtual);
                        else if(Business.PDV.QuitacaoAtual != null)
                            TelaPDV.ApresentarTelaPagamento(false, Business.PDV.QuitacaoAtual.ValorTotal, false, true, Business.PDV.QuitacaoAtual);
                        else if(Business.PDV.TrocaFormasPgtoAtual != null)
                            TelaPDV.ApresentarTelaPagamento(false, Business.PDV.TrocaFormasPgtoAtual.ValorTotal, false, true, Business.PDV.TrocaFormasPgtoAtual);
                    }
                }
            }
            return retorno;
        }

        #endregion

        #region KMV
        /// <summary>
        /// Runs the loyalty-program operations on the current sale, then redraws the items panel
        /// with the sale's net total as it stands afterwards.
        /// </summary>
        private void ExecutarResgateKmvIpiranga()
        {
            GerenciadorProgramasFidelidade.ExecutarOperacoesDuranteVenda(Business.PDV.VendaAtual);
            TelaPDV.PainelItensVendidos.Atualizar(Business.PDV.VendaAtual.ValorTotalLiquido);
        }
        #endregion

        #region Formas de pagamento
        /// <summary>
        /// Quick cash payment; the permission checked is the Dinheiro class. The other quick paths
        /// follow the same sequence.
        /// </summary>
        private void realizarPagamentoRapidoDinheiro()
        {
            List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados;
            // The early return below tests the list, not this bool. So any pre-effected payments
            // end this call after RegistrarPagamentosPreEfetuadosEmSistemasIntegrados, which shows
            // the payment screen or finalizes on its own.
            if (verificarNecessidadeRegistrarPagamentosPreEfetuados(true, out pagamentosPreEfetuados))
                RegistrarPagamentosPreEfetuadosEmSistemasIntegrados(pagamentosPreEfetuados);

            //Caso foi apresentado mensagem informando que havia pagamentos pré-efetuados em sistemas integrados e usuário optou
            //por retornar a situação anterior, trata-se de uma situação especial, em que o sistema para e a janela principal é apresentada
            //Portanto, é necessário abortar esse ponto da venda/pagamento
            if (!Util.IsNullOrEmpty(pagamentosPreEfetuados))
                return;

            //Valida se o pagamento (venda ou quitação) pode ser realizado
            if (!Business.PDV.PermitirPagamentoVenda()) 
                return;

            //Obtém a forma de pagamento relacionada ao operador e caso não possa, apresenta tela de pagamento
            if (!Business.PDV.PermitirFormaPagamentoOperacao(ClassesFormaPagamento.Dinheiro))
            {
                TelaPDV.IniciarPagamento();
            }
            else
            {
                // The payment screen is shown with the leading flag true before the business layer
                // finishes the sale.
                TelaPDV.ApresentarTelaPagamento(true, Business.PDV.VendaAtual);

                // On failure the ordinary payment screen returns. On success the sale is finalized
                // only when nothing is left to pay; otherwise the screen stays as shown above.
                if (!Business.PDV.FinalizarVendaPagamentoRapidoDinheiro())
                {
                    TelaPDV.ApresentarTelaPagamento(Business.PDV.VendaAtual);
                }
                else if (Business.PDV.VendaAtual.SaldoAPagar <= 0)
                {
                    finalizarOperacao(true);
                }
            }
        }

        /// <summary>
        /// Quick card payment through TEF, checked against the CartaoDebito class. The pre-selected
        /// manager goes to FinalizarVendaPagamentoRapidoTEF.
        /// </summary>
        private void RealizarPagamentoRapidoTEF(GerenciadorTEF gerenciadorTEFPreSelecionado)
        {
            List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados;
            if (verificarNecessidadeRegistrarPagamentosPreEfetuados(true, out pagamentosPreEfetuados))
                RegistrarPagamentosPreEfetuadosEmSistemasIntegrados(pagamentosPreEfetuados);

            //Caso foi apresentado mensagem informando que havia pagamentos pré-efetuados em sistemas integrados e usuário optou
            //por retornar a situação anterior, trata-se de uma situação especial, em que o sistema para e a janela principal é apresentada
            //Portanto, é necessário abortar esse ponto da venda/pagamento
            if (!Util.IsNullOrEmpty(pagamentosPreEfetuados))
                return;

            //Valida se o pagamento (venda ou quitação) pode ser realizado
            if (!Business.PDV.PermitirPagamentoVenda())
                return;

            //Obtém a forma de pagamento relacionada ao operador e caso não possa, apresenta tela de pagamento
            if (!Business.PDV.PermitirFormaPagamentoOperacao(ClassesFormaPagamento.CartaoDebito))
            {
                TelaPDV.IniciarPagamento();
            }
            else
            {
                TelaPDV.ApresentarTelaPagamento(true, Business.PDV.VendaAtual);

                // Unlike cash, a balance still due after a successful TEF charge is treated like a
                // failure and returns to the payment screen.
                if (!Business.PDV.FinalizarVendaPagamentoRapidoTEF(gerenciadorTEFPreSelecionado) || Business.PDV.VendaAtual.SaldoAPagar > 0)
                {
                    TelaPDV.ApresentarTelaPagamento(Business.PDV.VendaAtual);//Retorna para tela de pagamento
                }
                else
                {
                    if (Business.PDV.VendaAtual.SaldoAPagar <= 0)
                    {
                        finalizarOperacao(true);
                    }
                    // On this path the cancel button is disabled after finalization.
                    TelaPDV.HabilitaBotaoCancelarQrBeltaro(false);
                }
            }
        }

        /// <summary>
        /// Quick payment on a card machine, checked against the SistemaIntegrado class.
        /// </summary>
        private void RealizarPagamentoRapidoPOS()
        {
            bool validarSemAlterarPgtoSeFinalizarOperacao = true;

            // Stock-replenishment purchases pass false to the pre-effected payment check. Every
            // other sale type, and every other quick path, passes true.
            if (Business.PDV.VendaAtual.TipoVenda == TiposVenda.CompraReposicaoEstoque)
                validarSemAlterarPgtoSeFinalizarOperacao = false;

            List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados;
            if (verificarNecessidadeRegistrarPagamentosPreEfetuados(validarSemAlterarPgtoSeFinalizarOperacao, out pagamentosPreEfetuados))
                RegistrarPagamentosPreEfetuadosEmSistemasIntegrados(pagamentosPreEfetuados);

            //Caso foi apresentado mensagem informando que havia pagamentos pré-efetuados em sistemas integrados e usuário optou
            //por retornar a situação anterior, trata-se de uma situação especial, em que o sistema para e a janela principal é apresentada
            //Portanto, é necessário abortar esse ponto da venda/pagamento
            if (!Util.IsNullOrEmpty(pagamentosPreEfetuados))
                return;

            //Valida se o pagamento (venda ou quitação) pode ser realizado
            if (!Business.PDV.PermitirPagamentoVenda())
                return;

            //Obtém a forma de pagamento relacionada ao operador e caso não possa, apresenta tela de pagamento
            if (!Business.PDV.PermitirFormaPagamentoOperacao(ClassesFormaPagamento.SistemaIntegrado))
            {
                TelaPDV.IniciarPagamento();
            }
            else
            {
                TelaPDV.ApresentarTelaPagamento(true, Business.PDV.VendaAtual);

                // As with TEF, a failure or any remaining balance returns to the payment screen.
                if (!Business.PDV.FinalizarVendaPagamentoRapidoPOS() || Business.PDV.VendaAtual.SaldoAPagar > 0)
                {
                    TelaPDV.ApresentarTelaPagamento(Business.PDV.VendaAtual);//Retorna para tela de pagamento
                }
                else if (Business.PDV.VendaAtual.SaldoAPagar <= 0)
                {
                    finalizarOperacao(true);
                }
            }
        }

        /// <summary>
        /// Records payments already made in integrated systems against the current sale, then
        /// either returns to the payment screen or finalizes.
        /// </summary>
        private void RegistrarPagamentosPreEfetuadosEmSistemasIntegrados(List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados)
        {
            if (!Business.PDV.PermitirPagamentoVenda())
                return;

            double somaPagamentosPreEfetuados = pagamentosPreEfetuados.Sum(p => p.Valor);
            // Confirmation is asked only when the payments cover the whole balance and the sale is
            // not automatic. Example: 30 and 20 against 50 due sum to 50, so the operator must
            // confirm, and a No leaves the sale unchanged; 30 alone against 50 is registered
            // without asking.
            if (somaPagamentosPreEfetuados >= Business.PDV.VendaAtual.SaldoAPagar && !Business.PDV.VendaAtual.IsAutomatica)
            {
                string nomesSistemasIntegrados = Business.Pagamento.ObterNomesSistemasIntegrados(pagamentosPreEfetuados);
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Confirma o pagamento total da venda com {0} ?", nomesSistemasIntegrados), TiposMensagem.Pergunta))
                    return;
            }

            Data.FormaPagamento formaPagamentoPadraoSistemaIntegrado = Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.SistemaIntegrado);
            foreach (PagamentoEfetuadoSistemaIntegrado p in pagamentosPreEfetuados)
            {
                // Each payment keeps its own value under the default integrated form. The first
                // refusal stops the loop, leaving the earlier ones recorded and the screen
                // untouched.
                if (!Business.PDV.RealizarPagamento(formaPagamentoPadraoSistemaIntegrado, null, p, p.Valor, false))
                    return;
            }

            if (Business.PDV.VendaAtual.SaldoAPagar > 0)
                TelaPDV.ApresentarTelaPagamento(Business.PDV.VendaAtual);
            else
            {
                // With nothing left to pay, the screen is shown with the leading flag true and the
                // operation is finalized, returning to the payment screen on failure.
                TelaPDV.ApresentarTelaPagamento(true, Business.PDV.VendaAtual);
                finalizarOperacao(true);
            }
        }

        /// <summary>
        /// Copies payments from a pre-bill into the current sale without asking for confirmation.
        /// It then shows the payment screen or finalizes, like the integrated variant.
        /// </summary>
        private void RegistrarPagamentosPreEfetuadosPreConta(List<Data.Pagamento> pagamentosPreEfetuados)
        {
            if (!Business.PDV.PermitirPagamentoVenda())
                return;

            foreach (Data.Pagamento p in pagamentosPreEfetuados)
            {
                // The card detail's Id is cleared so the detail is added to the sale without its
                // earlier identifier.
                p.DetalhePgtoCartao.Id = 0;
                Business.Pagamento.AdicionarPagamento(Business.PDV.VendaAtual, p.FormaPagamento, null, p.Valor, null, p.DetalhePgtoCartao, null, null);
            }


            if (Business.PDV.VendaAtual.SaldoAPagar > 0)
                TelaPDV.ApresentarTelaPagamento(Business.PDV.VendaAtual);
            else
            {
                TelaPDV.ApresentarTelaPagamento(true, Business.PDV.VendaAtual);
                finalizarOperacao(true);
            }
        }

        /// <summary>
        /// Quick payment on account (Prazo). When validarPermissaoPagamentoPrazo is false, the
        /// operator permission check is skipped and the quick path always runs.
        /// </summary>
        private void RealizarPagamentoRapidoNotaPrazo(bool validarPermissaoPagamentoPrazo)
        {
            List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados;
            if (verificarNecessidadeRegistrarPagamentosPreEfetuados(true, out pagamentosPreEfetuados))
                RegistrarPagamentosPreEfetuadosEmSistemasIntegrados(pagamentosPreEfetuados);

            //Caso foi apresentado mensagem informando que havia pagamentos pré-efetuados em sistemas integrados e usuário optou
            //por retornar a situação anterior, trata-se de uma situação especial, em que o sistema para e a janela principal é apresentada
            //Portanto, é necessário abortar esse ponto da venda/pagamento
            if (!Util.IsNullOrEmpty(pagamentosPreEfetuados))
                return;

            //Valida se o pagamento (venda ou quitação) pode ser realizado
            if (!Business.PDV.PermitirPagamentoVenda())
                return;

            //Obtém a forma de pagamento relacionada ao operador e caso não possa, apresenta tela de pagamento
            if (validarPermissaoPagamentoPrazo && !Business.PDV.PermitirFormaPagamentoOperacao(ClassesFormaPagamento.Prazo))
            {
                TelaPDV.IniciarPagamento();
            }
            else
            {
                TelaPDV.ApresentarTelaPagamento(true, Business.PDV.VendaAtual);

                if (!Business.PDV.FinalizarVendaPagamentoRapidoNotaPrazo())
                {
                    // A failed loss or own-consumption record goes back to the sale screen,
                    // waiting for items, instead of the payment screen.
                    if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                    {
                        TelaPDV.ApresentarTelaVenda();
                        TelaPDV.ModoAguardandoItemVenda(true);
                    }
                    else
                        TelaPDV.ApresentarTelaPagamento(Business.PDV.VendaAtual);//Retorna para tela de pagamento
                }
                else
                {
                    if (Business.PDV.VendaAtual.SaldoAPagar <= 0)
                    {
                        finalizarOperacao(true);
                    }
                }
            }
        }

        /// <summary>
        /// Quick cheque payment, checked against the Cheque class.
        /// </summary>
        private void RealizarPagamentoRapidoCheque()
        {
            List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados;
            if (verificarNecessidadeRegistrarPagamentosPreEfetuados(true, out pagamentosPreEfetuados))
                RegistrarPagamentosPreEfetuadosEmSistemasIntegrados(pagamentosPreEfetuados);

            //Caso foi apresentado mensagem informando que havia pagamentos pré-efetuados em sistemas integrados e usuário optou
            //por retornar a situação anterior, trata-se de uma situação especial, em que o sistema para e a janela principal é apresentada
            //Portanto, é necessário abortar esse ponto da venda/pagamento
            if (!Util.IsNullOrEmpty(pagamentosPreEfetuados))
                return;

            //Valida se o pagamento (venda ou quitação) pode ser realizado
            if (!Business.PDV.PermitirPagamentoVenda())
                return;

            //Obtém a forma de pagamento relacionada ao operador e caso não possa, apresenta tela de pagamento
            if (!Business.PDV.PermitirFormaPagamentoOperacao(ClassesFormaPagamento.Cheque))
            {
                TelaPDV.IniciarPagamento();
            }
            else
            {
                // When the sale has a SaldoCreditoChequeDeterminante, using cheque credit needs
                // authorization tied to the operator id read from the profile. An id of 0 or less
                // skips this check.
                if (Business.PDV.VendaAtual.Iniciada && Business.PDV.VendaAtual.SaldoCreditoChequeDeterminante != null)
                {
                    int idOperadorPermissaoUtilizarCreditoBase = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConfigFormaPgto_PermitirPagtoBaseChequeComOperador));//Carrega o operador com o qual o supervisor poderá liberar
                    if (idOperadorPermissaoUtilizarCreditoBase > 0)
                    {
                        // The authorization covers the full balance due for ChequeDevBase credit,
                        // given the sale and a new list of its payments. A refusal ends the call
                        // with the screen unchanged.
                        System.Boolean utilizarCreditoBase = Business.Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.ChequeDevBase,
                                                                                                           idOperadorPermissaoUtilizarCreditoBase,
                                                                                                           Business.PDV.VendaAtual.SaldoAPagar,
                                                                                                           Business.PDV.VendaAtual,
                                                                                                           null,
                                                                                                           null,
                                                                                                           Business.PDV.VendaAtual.Pagamentos.ToList());

                        if (!utilizarCreditoBase)
                            return;
                    }
                }

                // Unlike the other quick paths, the screen is shown with value 0 and both trailing
                // flags false.
                TelaPDV.ApresentarTelaPagamento(true, Business.PDV.VendaAtual, 0, false, false);

                // False returns to the payment screen. True finalizes only once nothing is left to
                // pay.
                bool havendoPagamento = Business.PDV.FinalizarVendaPagamentoRapidoCheque();
                if (!havendoPagamento)
                {
                    TelaPDV.ApresentarTelaPagamento(Business.PDV.VendaAtual);//Retorna para tela de pagamento
                }
                else if (Business.PDV.VendaAtual.SaldoAPagar <= 0)
                {
                    finalizarOperacao(true);
                }
            }
        }
        #endregion
    }
}
