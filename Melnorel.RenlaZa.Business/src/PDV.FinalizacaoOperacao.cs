/*
 * Finalizes whichever operation is current in the static state of PDV: a started sale
 * (VendaAtual), then a revenue entry (ReceitaAtual), a settlement (QuitacaoAtual) or a
 * payment-form exchange (TrocaFormasPgtoAtual), checked in that order. It first sums the payments
 * into a change amount and, when change is due, opens the drawer and either splits the change into
 * forms or asks for confirmation. A refusal undoes payments and returns false. A sale then goes
 * through bonus-campaign selection, coupon closing on the fiscal printer, per-payment registration
 * and an electronic fiscal document, and is cancelled if none results. Shared post-steps print
 * integration, cheque and credit receipts, send e-mails and call IniciarNovaOperacao last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using AMS.Profile;
using Melnorel.RenlaZa.Business.APIs.CRMBonus;
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.TEFDedicado;
using RestSharp;
using static Melnorel.RenlaZa.Business.Fiscal;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        /// <summary>
        /// Finaliza operação atual (venda, receita ou quitação).
        /// </summary>
        /// <param name="subtotalizouCupom">Retorna que o cupom fiscal foi subtotalizado na impressora, portanto um cancelamento de venda será acompanhado de um recebimento não fiscal de cancelamento utilizando o valor da venda.</param>
        /// <param name="ocorreuFalha">Define se ocorreu alguma falha no retorno do método, caso null será retornado false.</param>
        /// <param name="retornarCaixaLivreMesmoEmCasoDeErro">Define se mesmo em caso de erro, será possível fechar o caixa. Esse parâmetro tem relevância apenas na exibição (ou não) da mensagem ao cliente informando que o caixa ficará bloqueado caso o cancelamento da venda NÃO seja feito com sucesso. Caso o método só possa ser usado enquanto a venda estiver iniciada, o parâmetro será definido como true.</param>
        /// <param name="limparSessao">Se true, será chamado o método GerarNovaSessao após finalizar a operação.</param>
        /// <param name="extratoSatAutoatendimento">String com texto do extrato SAT que deve ser endereçado para o autoatendimento exibir</param>
        public static bool FinalizarOperacao(ref bool subtotalizouCupom, ref bool ocorreuFalha, ref bool retornarCaixaLivreMesmoEmCasoDeErro, bool limparSessao, out string extratoSatAutoatendimento)
        {
            // Every milestone is logged twice: gravaLogPaa is written unconditionally, while
            // gravaLogSmartPos is written only when ExecutandoAplicativoPOSWiFi is true. These
            // paired log calls recur through the whole method and never change control flow, so
            // they can be moved or removed without affecting the result.
            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"Iniciando Finalizar Operação");

            // Extra logging only runs when GerarLogsAdicionais is on; the same flag later decides
            // whether GerarLogTodosProcessos ships the accumulated logs once the sale is timed at
            // the end of the sale branch.
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Informacao, "Iniciando método 'FinalizarOperacao'");

            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Iniciando método 'FinalizarOperação'");
            }

            // The ref and out parameters are reset before any work so every early return leaves
            // them defined: ocorreuFalha is set true only on real failures, subtotalizouCupom only
            // after the printer accepts the subtotal, and the extract text only after SAT or NFC-e
            // produce one.
            ocorreuFalha = false;
            subtotalizouCupom = false;
            extratoSatAutoatendimento = null;

            // valorTotalFormasPagamento is the rounded sum of all payments. classeFormaPagto ends
            // up holding the class of the last payment in the list, or Dinheiro when the list is
            // empty. That last class alone decides whether change is handled and how a refused
            // change is undone.
            double valorTotalFormasPagamento = 0;
            ClassesFormaPagamento classeFormaPagto = ClassesFormaPagamento.Dinheiro;

            // aberturaGavetaTratada guarantees the drawer is handled at most once, either in the
            // change block or in tratarAberturaGaveta further down. gavetaJaAberta records whether
            // it ended up open, which later drives the optional wait for it to close.
            bool aberturaGavetaTratada = false;
            bool gavetaJaAberta = false;
            // True for a started sale whose type is neither Comum nor VendaRPS, or for any sale
            // whose origin is Autoatendimento. Such operations never move the drawer. The second
            // operand reads VendaAtual without a null check, so VendaAtual is expected to be an
            // object even when another operation is current, with Iniciada telling whether a sale
            // is live.
            bool operacaoQueNaoMovimentaGaveta = ((VendaAtual != null && VendaAtual.Iniciada && VendaAtual.TipoVenda != TiposVenda.Comum && VendaAtual.TipoVenda != TiposVenda.VendaRPS)
                || VendaAtual.TipoOrigemVenda == TiposOrigemVenda.Autoatendimento);

            // Stored on the sale before any fiscal document is built, so the SAT, NFC-e and NF-e
            // generation called later sees the current setting.
            VendaAtual.ExcluiIcmsBaseCalcPisCofins = ExcluiICMSPISCOFIS();

            // valorRecebidoPagamentos is the amount due, not the amount paid. pagamentos is a
            // ToList copy, so cancelling payments or changing their values later does not alter
            // the list this method iterates and passes to the receipt and cheque printers.
            double valorRecebidoPagamentos = 0;
            List<Data.Pagamento> pagamentos;

            // The branch order fixes precedence: a started sale wins even if a revenue, settlement
            // or exchange object is also set. Each branch clears the operation's change items so
            // only the items added further down by this call remain attached.
            if (VendaAtual.Iniciada)
            {
                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"PDV/FinalizarOperacao - Venda atual iniciada");

                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    if (VendaAtual != null)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Adicionando pagamentos");
                    else
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda atual nula");

                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"PDV/FinalizarOperacao - Adicionando pagamentos");

                // Snapshot of the sale payments taken before any payment value is changed by the
                // cash-withdrawal handling below.
                pagamentos = VendaAtual.Pagamentos.ToList();

                if (VendaAtual != null)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"PDV/FinalizarOperacao - Valor total liquido {VendaAtual.ValorTotalLiquido}");
                else
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("PDV/FinalizarOperacao - Venda atual nula");

                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    if (VendaAtual != null)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Adicionando o valor total: {VendaAtual.ValorTotalLiquido}");
                    else
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda Atual é nula");

                // The amount due for a sale is its net total; change is the payment sum minus this
                // value.
                valorRecebidoPagamentos =  VendaAtual.ValorTotalLiquido;

                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Limpando o troco");

                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("PDV/FinalizarOperacao - Limpando o troco");

                // Cleared here and refilled from itensTroco only if the change is accepted, so a
                // call that ends in a refused change leaves the sale with no change items.
                VendaAtual.ItensTroco.Clear();
            }
            else if (ReceitaAtual != null)
            {
                // A revenue entry is due for its Valor; its change items are cleared for the same
                // reason as the sale's.
                pagamentos = ReceitaAtual.Pagamentos.ToList();
                valorRecebidoPagamentos = ReceitaAtual.Valor;
                ReceitaAtual.ItensTroco.Clear();
            }
            else if (QuitacaoAtual != null)
            {
                // A settlement is due for its ValorTotal.
                pagamentos = QuitacaoAtual.Pagamentos.ToList();
                valorRecebidoPagamentos = QuitacaoAtual.ValorTotal;
                QuitacaoAtual.ItensTroco.Clear();
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                // An exchange has nothing due, so the whole payment sum becomes change; for
                // example payments of 100.00 give valorTroco 100.00, which is then split into
                // change forms.
                pagamentos = TrocaFormasPgtoAtual.Pagamentos.ToList();
                valorRecebidoPagamentos = 0;
                TrocaFormasPgtoAtual.ItensTroco.Clear();
            }
            else
                throw new Exception("Tentativa de finalizar operação desconhecida");

            // houvePagamentoTEF marks dial-up TEF card payments or third-party cheques checked
            // through TEF. The two totals and houvePagamentoCartaoFrete decide whether change must be
            // split into forms instead of just confirmed.
            bool houvePagamentoTEF = false;
            bool houvePagamentoCartaoFrete = false;
            double valorTotalRecebidoCartaoFrete = 0;
            double valorTotalRecebidoChequesTerceiros = 0;

            // Kept so that, if the change is refused for a single card payment, this payment can
            // be handed to the TEF cancellation handler.
            Data.Pagamento ultimoPagamento = null;

            foreach (Data.Pagamento pagamento in pagamentos)
            {
                // Rounded at every step so floating-point drift cannot produce stray change; for
                // example 0.10 plus 0.20 would otherwise give 0.30000000000000004 and a change of
                // a fraction of a cent.
                valorTotalFormasPagamento = Math.Round(valorTotalFormasPagamento + pagamento.Valor, 2);
                // Overwritten on every pass, so after the loop it holds the class of the last
                // payment only.
                classeFormaPagto = pagamento.FormaPagamento.Classe;
                ultimoPagamento = pagamento;

                // A card payment counts as TEF when stored with the dial-up kind (TipoTEF.Digitado,
                // the number of the Point the dial-up branch stores); a third-party cheque counts
                // when its first cheque was checked through TEF. Because
                // of the else-if chain, a TEF-checked cheque is not added to
                // valorTotalRecebidoChequesTerceiros.
                if ((pagamento.FormaPagamento.Classe == ClassesFormaPagamento.CartaoCreditoDebito && pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Digitado) ||
                    (pagamento.FormaPagamento.Classe == ClassesFormaPagamento.ChequeTerceiros && pagamento.DetalhePgtoCheques != null &&
                     !pagamento.DetalhePgtoCheques.Cheques.IsNullOrEmpty() && pagamento.DetalhePgtoCheques.Cheques.ElementAt(0).ConsultadoAtravesTEF))
                {
                    houvePagamentoTEF = true;
                }
                else if (pagamento.FormaPagamento.Classe == ClassesFormaPagamento.CartaoFrete)
                    valorTotalRecebidoCartaoFrete = Math.Round(valorTotalRecebidoCartaoFrete + pagamento.Valor, 2);
                else if (pagamento.FormaPagamento.Classe == ClassesFormaPagamento.ChequeTerceiros)
                    valorTotalRecebidoChequesTerceiros = Math.Round(valorTotalRecebidoChequesTerceiros + pagamento.Valor, 2);

                // Checked separately from the chain above: any payment whose card allows
                // freight-card change and was definitively identified turns on the form-split
                // path, whatever its class.
                if (pagamento.DetalhePgtoCartao?.Cartao?.PermitirTrocoCartaoFrete == true && pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado)
                {
                    houvePagamentoCartaoFrete = true;
                }
            }

            // Self-service sales must not lock local input, because nobody operates the keyboard.
            bool vendaAutoatendimento = VendaAtual != null && VendaAtual.Iniciada && VendaAtual.TipoOrigemVenda == TiposOrigemVenda.Autoatendimento;

            // Input is locked while TEF payments are finalized; this method does not unlock it.
            if (houvePagamentoTEF && !vendaAutoatendimento)
                Sistema.TravarTecladoMouse(true);

            // Positive when the customer overpaid. For example 87.50 due and 100.00 paid give
            // 12.50. Zero or negative values skip all change handling.
            double valorTroco = Math.Round(valorTotalFormasPagamento - valorRecebidoPagamentos, 2);
            // These containers are filled by reference in TratarFormasTrocoOperacao and reused
            // later for cheque settlement, receipts and cheque printing, so they must stay null or
            // empty when no form split happens.
            List<ValorFormaTroco> valorTotalPorFormasPagamento = null;

            List<DocumentoQuitacaoPostoFacil> documentosQuitacao = null;
            List<DocumentoQuitacaoPostoFacil> chequesTrocoQueSeraoUsadosParaTrocoResiduo = null;
            Data.Quitacao quitacaoGeradaNaEfetivacaoCheques = null;
            List<DocumentoQuitacaoPostoFacil> chequesUsadosNoTroco = null;

            // Keyed by change form, so each form has at most one change item.
            Dictionary<FormasTroco, ItemTrocoOperacao> itensTroco = new Dictionary<FormasTroco, ItemTrocoOperacao>();

            // Change is handled when positive and either the last payment is not a credit or debit
            // card or a special case applies. For example 50.00 cash followed by a 40.00 card for
            // 85.00 due leaves 5.00 that is not handled here, because the last class is card and
            // no special case holds.
            if (valorTroco > 0 && (classeFormaPagto != ClassesFormaPagamento.CartaoCreditoDebito || valorTotalRecebidoCartaoFrete > 0 || TrocaFormasPgtoAtual != null
                || valorTotalRecebidoChequesTerceiros > 0 || houvePagamentoCartaoFrete))
            {
                //Aciona gaveta
                if (Sistema.UtilizaGaveta && !aberturaGavetaTratada)
                {
                    // Operations that do not move the drawer skip it but still mark it as handled,
                    // so tratarAberturaGaveta will not open it later.
                    if (!operacaoQueNaoMovimentaGaveta)
                    {
                        // A drawer already open is not fired again. gavetaJaAberta becomes true if
                        // it was open or if the Acionar call succeeded.
                        gavetaJaAberta = verificarGavetaAberta();
                        if (!gavetaJaAberta)
                        {
                            Gaveta.RetornoFuncaoGaveta retornoGaveta = gaveta.Acionar();
                            gavetaJaAberta = retornoGaveta.Sucesso;
                        }
                    }

                    // Marked handled even if opening failed, so no second attempt is made after
                    // the fiscal steps.
                    aberturaGavetaTratada = true;
                }

                // When true, the payments are undone and the method returns false without
                // reporting a failure.
                bool cancelarUltimoPagamento = false;

                // Freight-card value, an exchange, third-party cheques or a freight-enabled card
                // all need change split into forms, possibly including cheques and a credit
                // balance (haver), instead of a plain confirmation.
                if (valorTotalRecebidoCartaoFrete > 0 || TrocaFormasPgtoAtual != null || valorTotalRecebidoChequesTerceiros > 0
                   || houvePagamentoCartaoFrete)
                {
                    // The method below may create a credit balance for the customer; it is
                    // attached to the operation only if the change is accepted.
                    HaverAdiantamento haverGerado = null;
                    documentosQuitacao = new List<DocumentoQuitacaoPostoFacil>();

                    TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco;

                    // Same precedence as the first branch, so the change generator type always
                    // matches the operation being finalized.
                    if (VendaAtual != null && VendaAtual.Iniciada)
                        tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.Venda;
                    else if (ReceitaAtual != null)
                        tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.Receita;
                    else if (QuitacaoAtual != null)
                        tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.Quitacao;
                    else
                        tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.NaoIdentificada;

                    // Returns false when the change cannot be split or the operator gives up,
                    // which undoes payments below. The cheques given as change and those kept for
                    // residual change both go into documentosQuitacao, which is settled only after
                    // the operation itself is finalized.
                    if (TratarFormasTrocoOperacao(tipoOperacaoGeradoraTroco, pagamentos, ref valorTotalPorFormasPagamento, valorTroco, ref chequesUsadosNoTroco, ref chequesTrocoQueSeraoUsadosParaTrocoResiduo, ref haverGerado, ref itensTroco))
                    {
                        if (!chequesUsadosNoTroco.IsNullOrEmpty())
                            documentosQuitacao.AddRange(chequesUsadosNoTroco);

                        if (!chequesTrocoQueSeraoUsadosParaTrocoResiduo.IsNullOrEmpty())
                            documentosQuitacao.AddRange(chequesTrocoQueSeraoUsadosParaTrocoResiduo);
                    }
                    else
                        cancelarUltimoPagamento = true;

                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Verifica status da variável cancelarUltimoPagamento: {cancelarUltimoPagamento}");

                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"PDV/FinalizarOperacao - Verifica status da variável cancelarUltimoPagamento: {cancelarUltimoPagamento}");

                    // On acceptance, the credit balance and change items are attached to the
                    // owning operation, each item carrying a back reference, so they are saved
                    // with it.
                    if (!cancelarUltimoPagamento)
                    {
                        // Only a sale or an exchange can receive a generated credit balance; for a
                        // revenue entry or a settlement it is not attached here.
                        if (VendaAtual.Iniciada)
                        {
                            if (haverGerado != null)
                                VendaAtual.HaverGerado = haverGerado;
                        }
                        else if (TrocaFormasPgtoAtual != null)
                        {
                            if (haverGerado != null)
                                TrocaFormasPgtoAtual.HaverGerado = haverGerado;
                        }

                        if (VendaAtual.Iniciada)
                        {
                            // Each item gets the back reference before being added; without it the
                            // item would not be linked to the sale when saved.
                            foreach (ItemTrocoOperacao itemTroco in itensTroco.Values)
                            {
                                itemTroco.Venda = VendaAtual;
                                VendaAtual.ItensTroco.Add(itemTroco);
                            }
                        }
                        else if (ReceitaAtual != null)
                        {
                            foreach (ItemTrocoOperacao itemTroco in itensTroco.Values)
                            {
                                itemTroco.Receita = ReceitaAtual;
                                ReceitaAtual.ItensTroco.Add(itemTroco);
                            }
                        }
                        else if (QuitacaoAtual != null)
                        {
                            foreach (ItemTrocoOperacao itemTroco in itensTroco.Values)
                            {
                                itemTroco.Quitacao = QuitacaoAtual;
                                QuitacaoAtual.ItensTroco.Add(itemTroco);
                            }
                        }
                        else if (TrocaFormasPgtoAtual != null)
                        {
                            foreach (ItemTrocoOperacao itemTroco in itensTroco.Values)
                            {
                                itemTroco.TrocaFormasPgto = TrocaFormasPgtoAtual;
                                TrocaFormasPgtoAtual.ItensTroco.Add(itemTroco);
                            }
                        }
                    }
                }
                else
                {
                    // Plain change with no form split only needs a yes-or-no confirmation, which
                    // defaults to accepted.
                    bool confirmouTroco = true;

                    //Se for pagamento de receita de taxa de serviço de consumo ou de uso geral não solicita confirmação de troco por ter sido solicitada no método 'AtribuirTrocoPorFormasPagamento'
                    if (ReceitaAtual == null || (ReceitaAtual != null && ReceitaAtual.TipoReceita.Subtipo != SubtipoReceita.TaxaServicoConsumoItemCardapio))
                    {
                        // Self-service sales are never prompted and their change is accepted
                        // silently; the same holds when ExecutandoAplicativoPOSWiFi is true.
                        if (VendaAtual != null && VendaAtual.TipoOrigemVenda == TiposOrigemVenda.Autoatendimento)
                            confirmouTroco = false;

                        // Answering no marks the payments for undoing, so the operator can take
                        // payment again.
                        if (confirmouTroco && !Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            if (!Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Confirma o troco de {0:c}?", valorTroco), Data.Enum.TiposMensagem.Warning, true))
                                cancelarUltimoPagamento = true;
                    }
                }

                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Verifica status da variável cancelarUltimoPagamento: {cancelarUltimoPagamento}");

                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"PDV/FinalizarOperacao - Verifica status da variável cancelarUltimoPagamento: {cancelarUltimoPagamento}");

                if (cancelarUltimoPagamento)
                {
                    // Se o último pagamento foi digitado e for uma venda TEF, será cancelado TODOS os pagamentos da venda, 
                    // isso porque o Posto Fácil não guarda quais cupons TEF são de identificação e quais não são.
                    // A solução enntão é cancelar todos os pagamentos (com exceção do pré cartão) dessa forma
                    // todos as parcelas de Identificação e Transação impressos pelo TEF serão também cancelados.
                    if (classeFormaPagto == ClassesFormaPagamento.CartaoCreditoDebito)
                    {
                        // With more than one TEF payment every payment is cancelled, as the
                        // comment above explains; with a single one only the last is undone and
                        // pending transactions are cleared on each TEF integration that Sistema
                        // reports as initialized.
                        int quantidadePgtoTef = Pagamento.ObterQuantidadePagamentosTEF(pagamentos);

                        if (quantidadePgtoTef > 1)
                        {
                            cancelarTodosPagamentosOperacaoAtual();
                        }
                        else
                        {
                            cancelarUltimoPagamentoOperacaoAtual();

                            if (Sistema.SiTefInicializado)
                                CancelarPendenciasCliSiTef();

                            if (Sistema.DTEFInicializado)
                                CancelarPendenciasDTEF();

                            if (Sistema.AuttarInicializado)
                                CancelarPendenciasAuttar();

                            if (Sistema.TEFDiscadoInicializado)
                                TEF.DesfazerTransacoesTEFDiscado(true);

                            // The stored last payment goes to the TEF cancellation handler even
                            // when it is not a TEF payment; the handler decides what applies.
                            TEF.TratarCancelamentoPagamentoSeicon(ultimoPagamento);
                        }
                    }
                    else
                    {
                        // For non-card last payments only that payment is undone; earlier payments
                        // stay on the operation.
                        cancelarUltimoPagamentoOperacaoAtual();
                    }

                    // Returns without setting ocorreuFalha, so the caller sees a refused change
                    // rather than a failure.
                    return false;
                }
            }

            // The bonus-campaign step and the progress message run only when neither
            // ExecutandoAplicativoPOSWiFi nor ExecutandoAplicativoPAA is true.
            if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi
                && !CacheDados.ExecutandoAplicativoPAA)
            {
                // Any exception in the campaign step reports an error, sets ocorreuFalha and
                // returns false before anything reaches the fiscal printer.
                try
                {
                    //Verifica se já agregou bônus para a venda atual
                    Data.CRMBonus jaAgregadoBonus = Sistema.Sessao.QueryOver<Data.CRMBonus>()
                        .Where(x => x.Venda.Id == VendaAtual.Id)
                        .OrderBy(x => x.Id).Desc
                        .OrderBy(x => x.Venda.Id).Desc
                        .Take(1).SingleOrDefault();

                    // The query above loads the newest bonus record stored for this sale id. A
                    // campaign must be chosen and confirmed only when such a record exists;
                    // otherwise the step is skipped.
                    if (jaAgregadoBonus != null)
                    {
                        // One counter is shared by all three failure kinds: no campaigns returned,
                        // confirmation not accepted, and no campaign identified.
                        var limiteTentativasExceedido = 0;
                        Data.APIs.CRMBonus.CampanhasItem campanhaSelecionada = null;
                        List<CampanhasBonusDados> campanhbuscas = null;

                        // The loop exits only through break on a confirmed campaign or through a
                        // return. After three counted failures the next pass shows a message,
                        // cancels the sale and returns false.
                        do
                        {

                            if (limiteTentativasExceedido >= 3)
                            {
                                Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                                    $"O limite de tentativas de comunicação com o CRMBonus\n" +
                                    $"foi excedido. O pagamento será estornado. Se o problema \n" +
                                    $"continuar, entre em contato com a equipe de suporte.",
                                    Data.Enum.TiposMensagem.Information);

                                CancelarPagamentosVenda(ref retornarCaixaLivreMesmoEmCasoDeErro);
                                return false;
                            }

                            // The campaign list is fetched once and reused on retries; a null
                            // result is fetched again on the next pass.
                            if (campanhbuscas == null)
                                campanhbuscas = APIs.CRMBonus.Servico.ObterCampanhas();

                            // An empty list counts as a failure. Declining the retry cancels the
                            // sale at once; accepting increments the counter, so the third
                            // accepted retry is followed by the forced cancellation.
                            if (campanhbuscas == null || campanhbuscas.Count() == 0)
                            {
                                var continuarTentativas = $"Não foi possível consultar as campanhas ativas.\nVerifique sua conexão com a internet.\n\nDeseja tentar novamente " + $"({limiteTentativasExceedido + 1}/3)?";

                                if (!Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(continuarTentativas, Data.Enum.TiposMensagem.Warning))
                                {
                                    CancelarPagamentosVenda(ref retornarCaixaLivreMesmoEmCasoDeErro);
                                    return false;
                                }

                                limiteTentativasExceedido++;
                            }
                            else
                            {
                                // The campaign picker is shown only while no campaign is selected,
                                // so a failed confirmation retries sending the same choice without
                                // asking again.
                                if (campanhaSelecionada == null)
                                    campanhaSelecionada = Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarCampanhasCRMBonus(APIs.CRMBonus.Servico.ObterCampanhasPontuacao(campanhbuscas), APIs.CRMBonus.Servico.ObterSomaCampanhasAtivas(campanhbuscas));

                                if (campanhaSelecionada != null)
                                {
                                    // A confirmed campaign ends the loop and the finalization
                                    // continues.
                                    if (APIs.CRMBonus.Servico.EnviarCampanhaSelecionada(campanhaSelecionada))
                                        break;

                                    var continuarTentativasConfirmacaoCRMBonus = $"Não foi possível confirmar o bônus.\nVerifique sua conexão com a internet.\n\n" +
                                        $"Deseja tentar novamente ({limiteTentativasExceedido + 1}/3)?";

                                    if (!Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(continuarTentativasConfirmacaoCRMBonus, Data.Enum.TiposMensagem.Warning))
                                    {
                                        CancelarPagamentosVenda(ref retornarCaixaLivreMesmoEmCasoDeErro);
                                        return false;
                                    }

                                    limiteTentativasExceedido++;
                                }
                                else
                                {
                                    // No campaign identified counts as a failure, and because
                                    // campaignSelecionada stays null the picker is shown again on
                                    // the next pass.
                                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Não foi possível identificar a campanha selecionada.",
                                        Data.Enum.TiposMensagem.Information);
                                    limiteTentativasExceedido++;
                                }
                            }

                        } while (limiteTentativasExceedido < 4);
                    }
                }
                catch (Exception ex)
                {
                    // The exception message is shown and logged in full. ocorreuFalha marks this
                    // as a failure, unlike the campaign paths that cancel the sale.
                    var falhaSolicitacoesCrmBonus = "Ocorreu algum erro nas requisições ao CRMBonus.\nSe persistir, entre em contato com o suporte do Postofácil.\n\nDetalhes: " + ex.Message;

                    Util.GerarLog(TiposLog.Informacao, $"{falhaSolicitacoesCrmBonus} - {ex.ToString()}");

                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(falhaSolicitacoesCrmBonus,
                        Data.Enum.TiposMensagem.Error);
                    ocorreuFalha = true;
                    return false;
                }


                // The message tells whether an electronic document or a plain coupon is being
                // produced. Non-sale operations, or sales with CupomFiscalComum, show the printing
                // text.
                if (VendaAtual.Iniciada && !(VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalComum))
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Gerando documento fiscal...", TiposMensagemTela.EmCapturaEntradaDados, false);
                else
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.EmCapturaEntradaDados, false);
            }

            // textoExtratoNfce holds a simplified document text for the e-mail,
            // comprovanteImpresso tells the e-mail step whether paper was printed, and
            // caminhoBackupArquivoCFeSAT is also passed to the e-mail step.
            string textoExtratoNfce = null;
            bool comprovanteImpresso = false;
            string caminhoBackupArquivoCFeSAT = null;
            // Keeps the coupon-closing printer result after retornoECF is reused, so an
            // informational printer message can still be shown once the operation is done.
            RetornoECF retornoECFFechamento = null;

            // The sale branch: subtotal, payment registration, coupon closing, electronic
            // document, cancellation check, then cheque settlement.
            if (VendaAtual.Iniciada)
            {
                // Starts with no discount and is filled only when there is a subtotal discount;
                // the printer is still told to start closing even with no discount.
                List<Data.TotalizadorParcialReducaoZ> totalizadoresTributadosAntesSubtotal = null;
                InicioFechamento inicioFechamento = new InicioFechamento();

                // RPS service sales skip the subtotal and payment registration on the fiscal
                // coupon; they are recorded later as a non-fiscal receipt.
                if (VendaAtual.TipoVenda != TiposVenda.VendaRPS)
                {
                    // Partial tax totals are read before the discount so they can be compared with
                    // those read after it. A failed read cancels all payments and fails, since the
                    // discount could not be apportioned.
                    if (VendaAtual.ValorDescontoSubtotal > 0)
                    {
                        //Obtendo os totalizadores parciais antes do subtotal para definir o rateio
                        totalizadoresTributadosAntesSubtotal = ComunicacaoECF.ObterTotalizadoresParciaisTributados();

                        if (totalizadoresTributadosAntesSubtotal == null)
                        {
                            if (VendaAtual.Pagamentos.Count > 0)
                                Venda.CancelarPagamentos(VendaAtual);

                            ocorreuFalha = true;
                            return false;
                        }

                        //Aplicando o desconto no subtotal do ECF
                        inicioFechamento.ValorAcresDesc = VendaAtual.ValorDescontoSubtotal;
                        // The discount is sent as a monetary amount, not a percentage.
                        inicioFechamento.TipoOperacao = TipoOperacao.Desconto;
                        inicioFechamento.TipoAcrescimoDesconto = TipoAcrescimoDesconto.Valor;
                    }

                    // When ExecutandoAplicativoPOSWiFi is true there is no fiscal printer, so the
                    // subtotal is skipped.
                    if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    {
                        // retornoECF is not declared in this method, so it is a member of PDV. It
                        // keeps the last printer result across the later steps.
                        retornoECF = ControleECF.Realizar(inicioFechamento, true);

                        // A rejected subtotal cancels every payment before failing, so the
                        // operation can be paid again.
                        if (!retornoECF.SucessoComando)
                        {
                            if (VendaAtual.Pagamentos.Count > 0)
                                Venda.CancelarPagamentos(VendaAtual);

                            ocorreuFalha = true;
                            return false;
                        }

                        // From here on the coupon is subtotalized on the printer, which the caller
                        // needs to know if the sale is cancelled later.
                        subtotalizouCupom = true;

                        //Rateando o desconto dado no subtotal (se houver) para aplicação no DAV para os itens tributados na venda
                        if (VendaAtual.ValorDescontoSubtotal > 0 && retornoECF.SucessoComando)
                        {
                            // Totals after the discount are compared with those before it to
                            // spread the discount over taxed items; a failed read cancels payments
                            // and fails like the first read.
                            List<Data.TotalizadorParcialReducaoZ> totalizadoresTributadosDepoisSubtotal = ComunicacaoECF.ObterTotalizadoresParciaisTributados();

                            if (totalizadoresTributadosDepoisSubtotal == null)
                            {
                                if (VendaAtual.Pagamentos.Count > 0)
                                    Venda.CancelarPagamentos(VendaAtual);

                                ocorreuFalha = true;
                                return false;
                            }

                            Venda.RatearDescontoSubtotalEntreItens(VendaAtual, totalizadoresTributadosAntesSubtotal, totalizadoresTributadosDepoisSubtotal);
                        }
                    }
                }

                // Card payments with a cash withdrawal (ValorSaque) are set aside and registered
                // after all other payments.
                bool erroPgto = false;
                var pagamentosDinheiro = new List<Data.Pagamento>();
                foreach (Data.Pagamento pagt in VendaAtual.Pagamentos)
                {
                    if (pagt.DetalhePgtoCartao != null && pagt.DetalhePgtoCartao.ValorSaque > 0)
                    {
                        pagamentosDinheiro.Add(pagt);
                        continue;
                    }

                    // A failed registration stops the loop and fails the sale, except when
                    // ExecutandoAplicativoPOSWiFi is true, where the failure is ignored and the
                    // loop goes on.
                    if (!efetivarPagamentoECF(pagt.FormaPagamento, pagt.Valor))
                    {
                        if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                        {
                            erroPgto = true;
                            break;
                        }
                    }
                }

                foreach (Data.Pagamento pagt in pagamentosDinheiro)
                {
                    if (pagt.DetalhePgtoCartao != null && pagt.DetalhePgtoCartao.ValorSaque > 0)
                    {
                        // The withdrawal is added into the payment value itself before
                        // registering, so the entity keeps the larger value afterwards. For
                        // example a 50.00 card payment with a 20.00 withdrawal is registered and
                        // stored as 70.00.
                        pagt.Valor = Math.Round(pagt.DetalhePgtoCartao.ValorSaque + pagt.Valor, 2);
                        if (!efetivarPagamentoECF(pagt.FormaPagamento, pagt.Valor))
                        {
                            erroPgto = true;
                            break;
                        }
                    }
                }
                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Verifica status da variável erroPgto: {erroPgto}");

                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"PDV/FinalizarOperacao - Verifica status da variável erroPgto: {erroPgto}");

                // Payments already registered on the printer are not cancelled here; ocorreuFalha
                // tells the caller the sale was interrupted.
                if (erroPgto)
                {
                    ocorreuFalha = true;
                    return false;
                }

                // Change is spread over payment forms only now, after every payment is registered,
                // using the current payment list and the net total.
                FormaPagamento.AtribuirTrocoPorFormasPagamento(VendaAtual.Pagamentos.ToList(), VendaAtual.ValorTotalLiquido);

                //Verifica se contém preço especial e seta o preço especial do cliente
                if (VendaAtual.ClientePrecoEspecial != null && VendaAtual.ClientePrecoEspecial.Id > 0
                    && VendaAtual.Cliente == null && VendaAtual.ClienteAvulso == null)
                {
                    // The reset flag returned by AtribuirCliente is not used afterwards.
                    bool bResetouPrecosECF = false;
                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                        if (VendaAtual != null)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Atribuindo preço especial para o cliente: {VendaAtual.ClientePrecoEspecial.Id}");
                        else
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda Atual é nula");

                    if (VendaAtual != null)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"PDV/FinalizarOperacao - Atribuindo preço especial para o cliente: {VendaAtual.ClientePrecoEspecial.Id}");
                    else
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("PDV/FinalizarOperacao - Venda atual nula");

                    // Re-applies the special-price customer to a sale that ends with no registered
                    // or walk-in customer.
                    AtribuirCliente(VendaAtual.ClientePrecoEspecial, VendaAtual.Conveniado, VendaAtual.Veiculo, ref bResetouPrecosECF);
                }

                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    if (VendaAtual != null)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Venda Atual: {VendaAtual.TipoVenda}");
                    else
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda Atual é nula");

                if (VendaAtual != null)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Venda Atual: {VendaAtual.TipoVenda}");
                else
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("PDV/FinalizarOperacao - Venda atual nula");

                // Loss and own-consumption operations earn no loyalty points; for all other sale
                // types both calls run in the order the comment requires.
                if (VendaAtual.TipoVenda != Data.Enum.TiposVenda.PerdaConsumoProprio)
                {
                    GerenciadorProgramasFidelidade.ExecutarOperacoesFimVenda(VendaAtual);
                    // Envio de pontuação para o posto transparente agora será realizado ainda nesta thread, para evitar problemas do banco não estar disponível para buscar a venda a pontuar
                    // Precisar ser dentro deste método e no local exato por ter que ser necessariamente depois dos comandos para os programas de fidelidade e ter que ser antes do comando de fim de venda na impressora fiscal
                    GerenciadorProgramasFidelidade.EnviarPontuacao(VendaAtual);
                }

                // Runs only when ExecutandoAplicativoPDV is true and the calculation is active.
                // VendaAtual is replaced with the returned object, so later steps use the updated
                // sale.
                if (CacheDados.ExecutandoAplicativoPDV //Para evitar kamikase de threads, este comando somente deve ser executado no PDV.
                    && Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                    VendaAtual = Venda.CalcularEncerrantesAbastecimentosSemAutomacao(VendaAtual);

                // finalizouVenda tracks whether Venda.Finalizar has already run, so the fallback
                // further down does not run it again.
                bool finalizouVenda = false;

                string textoComplementarCupom = "";

                // RPS sales record the total as a non-fiscal receipt using the RPS totalizer index
                // instead of closing a fiscal coupon.
                if (VendaAtual.TipoVenda == Data.Enum.TiposVenda.VendaRPS)
                {
                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"Venda Tipo: VendaRPS");

                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Venda Tipo: VendaRPS");

                    bool recebimentoNaoFiscalEspecifico;
                    retornoECF = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(VendaAtual.ValorTotalLiquido, VendaAtual.Pagamentos.ToList(),
                        Caixa.IndiceTotalizadorNaoFiscalRPS, "SERVICO - RPS", out recebimentoNaoFiscalEspecifico, true);

                    // Whether a specific non-fiscal receipt was printed is recorded on the sale.
                    VendaAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = recebimentoNaoFiscalEspecifico;

                    //Se o ECF recebeu algum comando de Abertura de DAV para venda RPS e o último documento nele é uma abertura de Documento Não Fiscal, obtêm o COO da venda RPS,
                    //para ser utilizada para o tag 'NumeroCupomFiscalReferenciado' na NFSe. Se ainda não houver, tenta obter o COO do ECF através do método 'ObterContadorOperacaoNaoFiscal'
                    if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal > 0 &&
                        Sistema.UltimoRegistroDocumentoECFAberto.Tipo == Data.Enum.TiposDocumentoECF.DocumentoNaoFiscal)
                    {
                        // The non-fiscal counter of the last open non-fiscal document is used when
                        // available; otherwise it is read from the printer, and on a failed read
                        // NumeroCONF keeps its previous value.
                        VendaAtual.NumeroCONF = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal;
                    }
                    else
                    {
                        int numeroCONF = 0;

                        if (ComunicacaoECF.ObterContadorOperacaoNaoFiscal(ref numeroCONF, false))
                            VendaAtual.NumeroCONF = numeroCONF;
                    }

                    // The sale is finalized only when the printer accepted the receipt; otherwise
                    // finalizouVenda stays false.
                    if (retornoECF.SucessoComando)
                    {
                        Venda.Finalizar(VendaAtual);
                        finalizouVenda = true;
                        comprovanteImpresso = true;
                    }
                }
                else if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    // Other sales close the coupon with the complementary text. Only a
                    // CupomFiscalComum sale is finalized at once; other document types wait for
                    // the electronic document below.
                    textoComplementarCupom = Venda.DefinirTextoComplementarCupom(VendaAtual, false, false, false, false);
                    retornoECF = ControleECF.Realizar(new TerminoFechamento(textoComplementarCupom), true);

                    if (retornoECF.SucessoComando && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalComum)
                    {
                        Venda.Finalizar(VendaAtual);
                        finalizouVenda = true;
                        comprovanteImpresso = true;
                    }

                    //Atualizando a DataMovimentoECF no caixa com a data obtida do comando
                    if (retornoECF.SucessoComando && !ComunicacaoECF.Console && VendaAtual.DataMovimentoECF > DateTime.MinValue)
                        ComunicacaoECF.ArmazenarDataMovimentoECF(VendaAtual.DataMovimentoECF);
                }

                if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    // Saved before retornoECF can be overwritten, for the closing message shown at
                    // the end.
                    retornoECFFechamento = retornoECF;

                    //Se a venda contenha algum pagamento tef irá ocorre mensagens simulando as impressões das transações
                    //tef, portanto, não exibe mensagem de falha na impressão.
                    if (houvePagamentoTEF
                        || (ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty())
                        || (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty())
                        || (ConjuntoTransacoesAuttar != null && !ConjuntoTransacoesAuttar.Transacoes.IsNullOrEmpty()))
                    {
                        // With TEF transactions present, a closing failure returns without a
                        // message, as the comment above explains; otherwise TratarRetornoECF shows
                        // the error and decides whether to stop.
                        if (!retornoECF.SucessoComando)
                        {
                            ocorreuFalha = true;
                            return false;
                        }
                    }
                    else
                    {
                        if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível concluir o fechamento do cupom na impressora fiscal.", false))
                        {
                            ocorreuFalha = true;
                            return false;
                        }
                    }
                }

                // An exception while issuing the NF-e is stored, not thrown, so the cancellation
                // check, the fallback finalization and cheque settlement still run. It is thrown
                // at the end of the sale branch.
                Exception excecaoTratamentoNFe = null;
                // Electronic documents are issued only for non-RPS sales; RPS sales were already
                // finalized above.
                if (VendaAtual.TipoVenda != TiposVenda.VendaRPS)
                {
                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                        if (VendaAtual != null)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Venda Tipo: {VendaAtual.TipoVenda}");
                        else
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda Atual é nula");

                    if (VendaAtual != null)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Venda Tipo: {VendaAtual.TipoVenda}");
                    else
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("PDV/FinalizarOperacao - Venda atual nula");

                    // deveGerarNF asks for an NF-e, emitirComprovanteNFCe records whether an NFC-e
                    // was issued, and cancelarVenda sends the sale to cancellation below;
                    // mensagemCancelamentoVenda carries the reason shown to the operator.
                    bool deveGerarNF = false;
                    bool emitirComprovanteNFCe = false;
                    bool cancelarVenda = false;
                    string mensagemCancelamentoVenda = null;

                    //Caso a operação seja de 'Perda / Consumo Próprio' e não seja emissão de NFSe, deve ser emitida uma NFe / NFCe obrigatoriamente (contendo as CFOPs específicas).
                    if (!RegistrandoOperacaoPerdaOuConsumoProprio && (Sistema.NFSeAtiva && Venda.VerificarSeVendaContemItensServico(VendaAtual)))
                    {
                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"Não é venda de Perda/Consumo Próprio e é Serviço");

                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Não é venda de Perda/Consumo Próprio e é Serviço");

                        // NFS-e path, taken when NFS-e is active, the sale has service items and
                        // no loss operation is being registered. Authorization finalizes and
                        // prints the sale; refusal sets cancelarVenda with the reason returned in
                        // mensagemCancelamentoVenda.
                        if (NFSe.SolicitarAutorizacaoRPS(VendaAtual, out mensagemCancelamentoVenda))
                        {
                            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"Solicitou autorização RPS");

                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Solicitou autorização RPS");

                            Venda.Finalizar(VendaAtual);
                            finalizouVenda = true;
                            cancelarVenda = false;

                            NFSe.ImprimirComprovanteNota(VendaAtual, false);
                        }
                        else
                        {
                            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"É venda de Perda/Consumo Próprio e não é Serviço");

                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - É venda de Perda/Consumo Próprio e não é Serviço");

                            cancelarVenda = true;
                        }
                    }
                    else
                    {
                        // Every other sale goes through the NF-e, SAT and NFC-e decisions.
                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            if (VendaAtual != null)
                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Venda Tipo: {VendaAtual.TipoVenda}");
                            else
                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda Atual é nula");

                        if (VendaAtual != null)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Venda Tipo: {VendaAtual.TipoVenda}");
                        else
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("PDV/FinalizarOperacao - Venda atual nula");

                        //--------------------------------------------------------
                        //Verifica se foi configurada a emissão de NFe ou NFCe
                        //--------------------------------------------------------
                        if ((Sistema.NFeAtiva || (RegistrandoOperacaoPerdaOuConsumoProprio && TiposDocumentoFiscal.NotaFiscalModelo1_1A.Equals(DocumentoFiscal.TipoDocumentoFiscalAtual)))
                            && VinculoNFManual == null && !Sistema.Registro.PostoGaragem)
                        {
                            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"NFe Ativa, vinculo manual = null e não é posto garagem.");

                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - NFe Ativa, vinculo manual = null e não é posto garagem.");

                            // An NF-e is wanted when NF-e is active, or a loss operation runs with
                            // document type model 1/1A, as long as no manual NF link exists and
                            // PostoGaragem is off.
                            deveGerarNF = true;
                        }

                        // A loss operation that does not meet the condition above sets both flags,
                        // so the document block is skipped and the sale is cancelled. For example,
                        // with NF-e inactive a loss operation is always cancelled.
                        if (RegistrandoOperacaoPerdaOuConsumoProprio && !deveGerarNF) // As vendas de NFe de consumo pŕoprio sempre serão obrigatórias e não opcionais
                        {
                            deveGerarNF = true;
                            cancelarVenda = true;
                        }

                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Verifica status da variável cancelarVenda: {cancelarVenda}");

                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Verifica status da variável cancelarVenda: {cancelarVenda}");

                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Tipo documento fiscal venda:: {VendaAtual.TipoDocumentoFiscal}");

                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Tipo documento fiscal venda:: {VendaAtual.TipoDocumentoFiscal}");

                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Tipo documento fiscal:: {DocumentoFiscal.TipoDocumentoFiscalAtual}");

                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Tipo documento fiscal:: {DocumentoFiscal.TipoDocumentoFiscalAtual}");

                        // When ExecutandoAplicativoPOSWiFi is true, only SAT or NaoDefinido
                        // document types can continue; any other type cancels the sale.
                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi
                            && (VendaAtual.TipoDocumentoFiscal != Data.Enum.TiposDocumentoFiscal.SAT && VendaAtual.TipoDocumentoFiscal != Data.Enum.TiposDocumentoFiscal.NaoDefinido))
                            cancelarVenda = true;

                        if (!cancelarVenda)
                        {
                            RetornoSAT retornoSAT = null;
                            bool sucessoEmissaoNfce;

                            // A SAT sale is issued only when validation passes and
                            // NFVendaPDVCFeSAT is false; the flag is reset to false only on the
                            // successful end of this method.
                            if (!RegistrandoOperacaoPerdaOuConsumoProprio && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                            {
                                ResultadoMetodo resultadoValidacao = DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.SAT);
                                if (resultadoValidacao.Sucesso && !CacheDados.NFVendaPDVCFeSAT)
                                {

                                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Realizando operação SAT.");

                                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Realizando operação SAT.");

                                    try
                                    {
                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            if (VendaAtual != null)
                                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Antes de entrar no método RealizarOperacaoSAT - Antes de entrar no método RealizarOperacaoSAT - Venda: {VendaAtual.Id}");
                                            else
                                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda Atual é nula");

                                        if (VendaAtual != null)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Antes de entrar no método RealizarOperacaoSAT - Antes de entrar no método RealizarOperacaoSAT - Venda: {VendaAtual.Id}");
                                        else
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("PDV/FinalizarOperacao - Venda atual nula");

                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Antes de entrar no método RealizarOperacaoSAT - Texto complementar: {textoComplementarCupom}");

                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Antes de entrar no método RealizarOperacaoSAT - Texto complementar: {textoComplementarCupom}");

                                        // Exceptions from the SAT call are swallowed, leaving
                                        // retornoSAT null, which leads to cancellation below.
                                        retornoSAT = ComunicacaoSAT.RealizarOperacaoSAT(Data.Enum.OperacaoSAT.EmissaoVendaCFe, new object[] { VendaAtual, textoComplementarCupom });
                                    }
                                    catch (Exception e)
                                    {
                                        Util.GerarLog(TiposLog.Informacao, "Erro ao retornar dados do SAT: " + Util.GetExceptionDetails(e));

                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                        {
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Erro ao retornar dados do SAT");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Exception: " + e.Message);

                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Erro ao retornar dados do SAT.");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("/PDV/FinalizarOperacao - Exception: " + e.Message);
                                        }
                                    }

                                    if (retornoSAT != null)
                                    {
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT: {retornoSAT.SucessoOperacao}");
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT ArquivoCFeSAT: {retornoSAT.ArquivoCFeSAT}");
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT Sucesso operação: {retornoSAT.SucessoOperacao}");
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT Mensagem SEFAZ: {retornoSAT.MensagemSEFAZ}");
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT Descrição Retorno: {retornoSAT.DescricaoRetorno}");
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT Código Retorno: {retornoSAT.CodigoRetorno}");
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT Código Mensagem Sefaz: {retornoSAT.CodigoMensagemSEFAZ}");
                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT Chave Acesso: {retornoSAT.ChaveAcessoCFe}");
                                    }

                                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                        if (retornoSAT != null)
                                        {
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Sucesso operação: {retornoSAT.SucessoOperacao}");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT ArquivoCFeSAT: {retornoSAT.ArquivoCFeSAT}");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Mensagem SEFAZ: {retornoSAT.MensagemSEFAZ}");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Descrição Retorno: {retornoSAT.DescricaoRetorno}");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Código Retorno: {retornoSAT.CodigoRetorno}");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Código Mensagem Sefaz: {retornoSAT.CodigoMensagemSEFAZ}");
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Chave Acesso: {retornoSAT.ChaveAcessoCFe}");
                                        }
                                        else if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Retorno do SAT é nulo");

                                    // A SAT success finalizes the sale and then deals with the
                                    // extract, which is either returned to the POS or printed.
                                    if (retornoSAT != null && retornoSAT.SucessoOperacao)
                                    {
                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Retorno do SAT foi um sucesso.");

                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Retorno do SAT foi um sucesso.");

                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Chamou o método Business.Venda.Finalizar");

                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Chamou o método Business.Venda.Finalizar");

                                        Venda.Finalizar(VendaAtual);

                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Finalizou o método 'Finalizar(VendaAtual)'");

                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Finalizou o método 'Finalizar(VendaAtual)'");

                                        finalizouVenda = true;

                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Verifica status da variável finalizouVenda: {finalizouVenda}");

                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Verifica status da variável finalizouVenda: {finalizouVenda}");

                                        // The backup file path is passed to the e-mail step at the
                                        // end of the sale.
                                        caminhoBackupArquivoCFeSAT = retornoSAT.CaminhoBackupArquivoCFeSAT;

                                        // Any on-credit payment switches the extract model to
                                        // simplified text before printing.
                                        if (ContemPagamentoAPrazo(VendaAtual.Pagamentos.ToList()))
                                            ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado = ModelosImpressaoExtratoCFeSAT.TextoSimplificado;

                                        // When the TEF pre-sale prints on the POS, nothing is
                                        // printed here; the POS gets either the raw CFe document
                                        // or a text extract sized to the configured column count.
                                        if (PreVendaTEFAtual != null && PreVendaTEFAtual.ImpressaoViaPOS)
                                        {
                                            int colunasExtratoSat = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ColunasExtrato));

                                            if (PreVendaTEFAtual.RequerXmlDocumentoFiscal)
                                                PreVendaTEFAtual.TextoDocumentoFiscal = retornoSAT.ArquivoCFeSAT;
                                            else
                                                PreVendaTEFAtual.TextoDocumentoFiscal = ComunicacaoSAT.GerarTextoExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, false, VendaAtual,
                                                    ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado, colunasExtratoSat);
                                        }
                                        else
                                        {
                                            // Stays null when the model is SemImpressao, so the
                                            // e-mail text is then generated separately. With the
                                            // simplified model the printed text is reused for the
                                            // e-mail instead of being generated twice.
                                            string textoExtrato = null;

                                            if (ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado != ModelosImpressaoExtratoCFeSAT.SemImpressao)
                                            {
                                                //Tratando impressão do extrato CFe
                                                comprovanteImpresso = ComunicacaoSAT.ImprimirExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, false, VendaAtual, out textoExtrato);

                                                // The printed text is also returned through the out
                                                // parameter for a self-service display.
                                                extratoSatAutoatendimento = textoExtrato;
                                                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Extrato enviado pelo SAT: \n" + textoExtrato);

                                                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Extrato enviado pelo SAT: \n" + textoExtrato);
                                            }

                                            //Tratando envio de e-mail com o extrato CFe
                                            if (Sistema.EnvioEmailConfigurado)
                                            {
                                                //Correção para o caso do modelo 'Sem Impressão' estar selecionado e ter que gerar a variável 'textoExtratoNfce'
                                                if (ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado == ModelosImpressaoExtratoCFeSAT.TextoSimplificado)
                                                    textoExtratoNfce = textoExtrato;
                                                else
                                                    textoExtratoNfce = ComunicacaoSAT.GerarTextoExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, false, VendaAtual, ModelosImpressaoExtratoCFeSAT.TextoSimplificado);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"Variavel cancelarVenda = {cancelarVenda}, ocorreu erro durante o processo do SAT");

                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Variavel cancelarVenda = {cancelarVenda}, ocorreu erro durante o processo do SAT");

                                        // A failed or missing SAT return cancels the sale.
                                        cancelarVenda = true;
                                    }
                                }
                            }

                            //-------------------------------------------------
                            // Emite NFCe
                            //-------------------------------------------------
                            sucessoEmissaoNfce = false;

                            // NFC-e is tried only for non-loss sales whose document type is still
                            // NaoDefinido, and only when NFC-e is active.
                            if (!RegistrandoOperacaoPerdaOuConsumoProprio && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NaoDefinido)
                            {
                                String mensagemSefaz = "";

                                if (Sistema.NFCeAtiva)
                                {
                                    ResultadoMetodo resultadoValidacao = DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.NotaFiscalConsumidorEletronica);
                                    // sucessoEmissaoNfce records that issuing was possible, not
                                    // that a note was issued; later NF-e fallbacks rely on it.
                                    sucessoEmissaoNfce = resultadoValidacao.Sucesso;

                                    // An NFC-e is issued unless an NF-e is wanted and the current
                                    // type is not NFC-e. For example, with NF-e required and type
                                    // model 1/1A it is skipped and the NF-e is tried below.
                                    if (sucessoEmissaoNfce && (!deveGerarNF || DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalConsumidorEletronica))
                                    {
                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Gerando a NFCe");

                                        // gerarNFCe returns the cancellation reason through its
                                        // out parameter when it fails.
                                        emitirComprovanteNFCe = gerarNFCe(out mensagemCancelamentoVenda);

                                        if (emitirComprovanteNFCe)
                                        {
                                            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("NFCe Gerada");

                                            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Finalizando venda atual");

                                            Venda.Finalizar(VendaAtual);

                                            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda atual finalizada");

                                            // For POS printing, the POS receives the XML document
                                            // or the DANFE text instead of a local printout.
                                            if (PreVendaTEFAtual != null && PreVendaTEFAtual.ImpressaoViaPOS)
                                            {
                                                if (PreVendaTEFAtual.RequerXmlDocumentoFiscal)
                                                {
                                                    PreVendaTEFAtual.TextoDocumentoFiscal = DocumentoFiscal.ObterArquivoXmlDocumentoFiscal(VendaAtual);
                                                }
                                                else
                                                {
                                                    NFCe.TratarImpressaoDanfeNFCe(VendaAtual, out mensagemSefaz, false, true);
                                                    PreVendaTEFAtual.TextoDocumentoFiscal = mensagemSefaz;
                                                }
                                            }
                                            else
                                            {
                                                if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                {
                                                    // When ExecutandoAplicativoPAA is true, the DANFE is
                                                    // printed and its text is also returned for the
                                                    // self-service display.
                                                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPAA)
                                                    {
                                                        comprovanteImpresso = NFCe.TratarImpressaoDanfeNFCe(VendaAtual, out mensagemSefaz, false, true);
                                                        extratoSatAutoatendimento = mensagemSefaz;
                                                    }
                                                    else
                                                        comprovanteImpresso = NFCe.TratarImpressaoDanfeNFCe(VendaAtual, out mensagemSefaz);
                                                }

                                                // The simplified DANFE text doubles as the e-mail
                                                // body.
                                                if (NFCe.ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.TextoSimplificado)
                                                    textoExtratoNfce = mensagemSefaz;
                                            }

                                            finalizouVenda = true;
                                            cancelarVenda = false;
                                        }
                                        else
                                        {
                                            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Erro ao gerar a NFCe");

                                            // A failed NFC-e cancels the sale.
                                            cancelarVenda = true;
                                        }
                                    }
                                }
                            }

                            // The NF-e step runs only if nothing so far asked for cancellation.
                            if (!cancelarVenda)
                            {
                                /* Se for tipo de venda NFe emite uma nota fiscal eletrônica com base na venda atual */
                                /* Se for a venda avulsa, faz a verificação para efetuar ou não a emissão da nota fiscal */
                                if (deveGerarNF)
                                {
                                    try
                                    {
                                        // An NF-e needs either a registered customer who is not
                                        // the preferential consumer, or a walk-in customer, and
                                        // the sale must have no service items.
                                        if ((VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && !((VendaAtual.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor()) || VendaAtual.ClienteAvulso != null) 
                                            && !Venda.VerificarSeVendaContemItensServico(VendaAtual))
                                        {
                                            // For coupon, SAT, or NFC-e sales that may be covered
                                            // by an NF-e, a customer with a payment term and
                                            // LerParametro(7) equal to "s" paying by term note or
                                            // freight letter does not get an NF-e.
                                            if (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalComum || VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT ||
                                                (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalConsumidorEletronica && NFCe.PermiteAcobertarNFCe))
                                            {
                                                if (VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && !((VendaAtual.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor())
                                                    && VendaAtual.Cliente.Prazo != null && VendaAtual.Cliente.Prazo.Id > 0 && (VendaAtual.Cliente.LerParametro(7) == "s")
                                                    && (ContemPagamentoNotaPrazo(VendaAtual.Pagamentos.ToList()) || ContemPagamentoCartaFrete(VendaAtual.Pagamentos.ToList())))
                                                    deveGerarNF = false;
                                            }
                                            if (deveGerarNF)
                                            {
                                                // Decides whether to issue the NF-e: always for loss
                                                // operations; after a client-data check when SAT or
                                                // NFC-e conditions hold and no NFC-e was issued; or
                                                // after a yes-or-no prompt when the profile asks,
                                                // the sale is not automatic and NF-e covering is not
                                                // blocked.
                                                bool DeveEmitirNF = false;

                                                if (RegistrandoOperacaoPerdaOuConsumoProprio)
                                                {
                                                    DeveEmitirNF = true;
                                                }
                                                else
                                                {
                                                    if ((Sistema.SATAtivo && DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalModelo1_1A) || (Sistema.NFCeAtiva && (!(NFCe.PermiteAcobertarNFCe && sucessoEmissaoNfce)
                                                           || DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalModelo1_1A)))
                                                    {
                                                        if (!emitirComprovanteNFCe)
                                                            DeveEmitirNF = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(VendaAtual.Cliente ?? (object)VendaAtual.ClienteAvulso);
                                                    }
                                                    else if (Sistema.SATAtivo && DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalModelo1_1A)
                                                    {
                                                        DeveEmitirNF = GerarNFe(emitirComprovanteNFCe, VendaAtual);
                                                    }
                                                    else
                                                    {
                                                        if (!VendaAtual.IsAutomatica && LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.MostrarPerguntaNFEExtratoFinalVenda) == "s"
                                                            && !Melnorel.RenlaZa.Data.CacheDados.BloquearNFeAcobertamento)
                                                        {
                                                            DeveEmitirNF = Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja vincular esta venda a uma NF-e ?", Data.Enum.TiposMensagem.Warning, false);
                                                        }
                                                    }
                                                }
                                                if (DeveEmitirNF)
                                                {
                                                    // EmitirNotaFiscalEletronica returns null when the
                                                    // note is not issued, which drives the fallback
                                                    // below.
                                                    Data.NFModelo1 notaFiscalEletronica = NotaFiscalEletronica.EmitirNotaFiscalEletronica(VendaAtual);
                                                    bool notaFiscalGerada = notaFiscalEletronica != null;

                                                    // With no other document, a successful NF-e becomes
                                                    // the sale's fiscal document; it is saved first so
                                                    // the sale can reference it, then the sale is
                                                    // finalized.
                                                    if (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NaoDefinido)
                                                    {
                                                        if (notaFiscalGerada)
                                                        {
                                                            Data.NFe nota = new Data.NFe(notaFiscalEletronica);

                                                            nota.XML = notaFiscalEletronica.XML;
                                                            nota.ProtocoloAutorizacao = notaFiscalEletronica.Protocolo;

                                                            DAO.Salvar(nota);

                                                            VendaAtual.DocumentoFiscal = nota;

                                                            Venda.Finalizar(VendaAtual);
                                                            finalizouVenda = true;
                                                        }
                                                        else
                                                        {
                                                            // If the NF-e fails and NFC-e issuing was possible,
                                                            // the operator may finish with an NFC-e. Declining,
                                                            // or NFC-e not being possible, cancels the sale.
                                                            if (Sistema.NFCeAtiva && sucessoEmissaoNfce)
                                                            {
                                                                if (Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Não foi possível emitir a nota fiscal (NF-e) para o cliente.\r\nDeseja finalizar a venda emitindo um documento de venda comum (NFC-e)?\r\n\r\nSe a resposta for 'Não', a venda será cancelada.", Data.Enum.TiposMensagem.Information))
                                                                {
                                                                    NFCe.VerificarSolicitacaoModeloDanfe(VendaAtual, TiposDocumentoFiscal.NotaFiscalConsumidorEletronica);

                                                                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Gerando a NFCe");

                                                                    emitirComprovanteNFCe = gerarNFCe(out mensagemCancelamentoVenda);

                                                                    if (emitirComprovanteNFCe)
                                                                    {
                                                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("NFCe Gerada");

                                                                        Venda.Finalizar(VendaAtual);

                                                                        if (PreVendaTEFAtual != null && PreVendaTEFAtual.ImpressaoViaPOS)
                                                                        {
                                                                            if (PreVendaTEFAtual.RequerXmlDocumentoFiscal)
                                                                            {
                                                                                PreVendaTEFAtual.TextoDocumentoFiscal = DocumentoFiscal.ObterArquivoXmlDocumentoFiscal(VendaAtual);
                                                                            }
                                                                            else
                                                                            {
                                                                                NFCe.TratarImpressaoDanfeNFCe(VendaAtual, out string textoDanfeNfce, false, true);
                                                                                PreVendaTEFAtual.TextoDocumentoFiscal = textoDanfeNfce;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            comprovanteImpresso = NFCe.TratarImpressaoDanfeNFCe(VendaAtual, out string textoDanfeNfce);

                                                                            if (NFCe.ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.TextoSimplificado)
                                                                                textoExtratoNfce = textoDanfeNfce;
                                                                        }

                                                                        finalizouVenda = true;
                                                                        cancelarVenda = false;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                                                                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Erro ao gerar a NFCe");

                                                                        cancelarVenda = true;
                                                                    }
                                                                }
                                                                else
                                                                    cancelarVenda = true;
                                                            }
                                                            else
                                                                cancelarVenda = true;
                                                       }
                                                    }
                                                    else if (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalModelo1_1A) //Se for NFe
                                                    {
                                                        if (notaFiscalGerada)
                                                        {
                                                            Data.NFe nfe = new Data.NFe(notaFiscalEletronica);

                                                            nfe.XML = notaFiscalEletronica.XML;
                                                            nfe.ProtocoloAutorizacao = notaFiscalEletronica.Protocolo;
                                                            nfe.DataHoraAutenticacao = notaFiscalEletronica.DataHoraAutenticacao;

                                                            DAO.Salvar(nfe);

                                                            VendaAtual.DocumentoFiscal = nfe;

                                                            Venda.Finalizar(VendaAtual);
                                                            finalizouVenda = true;
                                                        }
                                                        else
                                                        {
                                                            cancelarVenda = true;
                                                            finalizouVenda = false;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logged and kept; thrown after the sale is finalized and
                                        // cheques are settled.
                                        excecaoTratamentoNFe = ex;
                                        Util.GerarLog(TiposLog.Informacao, "ERRO no tratamento de NFe: " + Util.GetExceptionDetails(ex));
                                    }
                                }
                            }
                        }
                    }

                    // Cancels when flagged or when the sale still has no document type, except in
                    // demo mode or with PostoGaragem. For example, with NFC-e inactive and no NF-e
                    // issued, the type stays NaoDefinido and the sale is cancelled.
                    if (cancelarVenda || (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NaoDefinido && !Sistema.VersaoDemonstracao && !(Sistema.Registro.PostoGaragem)))
                    {
                        // Picks the word shown in the message, operation or sale.
                        string tipoOperacaoCancelarVenda = RegistrandoOperacaoPerdaOuConsumoProprio ? "operação" : "venda";
                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"Devido ao erro na venda, entrando no método CancelarVenda");

                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Devido ao erro na venda, entrando no método CancelarVenda");

                        // This overload takes the sale; the campaign step above used the one with
                        // the ref flag.
                        CancelarVenda(VendaAtual);

                        if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                            Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"Venda cancelada");

                        Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Venda cancelada");

                        // The message is shown only when the profile value parses to 0;
                        // Int32.Parse throws if the value is not numeric.
                        if (!Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi && Int32.Parse(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.DemonstrarFalhaEmissaoDocumentoFiscal)) == 0)
                            Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"ATENÇÃO! Houve um problema na emissão do documento fiscal, portanto a {tipoOperacaoCancelarVenda} foi cancelada!" + (mensagemCancelamentoVenda.IsNullOrTrimEmpty() ? string.Empty : ("\r\n\r\n" + mensagemCancelamentoVenda)), Data.Enum.TiposMensagem.Error);
                        // Returns false with retornarCaixaLivreMesmoEmCasoDeErro set and
                        // ocorreuFalha unchanged.
                        retornarCaixaLivreMesmoEmCasoDeErro = true;
                        return false;
                    }
                }

                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Verifica status da variável finalizouVenda: {finalizouVenda}");

                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Verifica status da variável finalizouVenda: {finalizouVenda}");

                //Grava a venda como finalizada
                if (!finalizouVenda)
                {
                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Finalizou venda true, entrando no método Finalizar");

                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Finalizou venda true, entrando no método Finalizar");

                    Venda.Finalizar(VendaAtual);

                    if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                        Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("Venda finalizada");

                    Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Venda finalizada");

                    finalizouVenda = true;
               }

                // A finalized sale also closes the sale with the bonus-campaign service.
                if (VendaAtual.Situacao == SituacoesVenda.Finalizada)
                {
                    //Finaliza a venda com o CRMBonus
                    APIs.CRMBonus.Servico.FinalizarVenda();
                }

                //Gerando quitação para os cheques usados no troco
                if (!documentosQuitacao.IsNullOrEmpty())
                {
                    // Cheques given as change are settled against the sale and a receipt is
                    // stored; the other operation arguments stay null.
                    quitacaoGeradaNaEfetivacaoCheques = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(documentosQuitacao, VendaAtual, null, null, null, null);
                    GravarReciboQuitacaoCheques(quitacaoGeradaNaEfetivacaoCheques, VendaAtual, null, null, null, null);
                }

                // Thrown only after the sale was finalized and cheques settled, so the caller sees
                // the error but the sale is already stored.
                if (excecaoTratamentoNFe != null)
                    throw excecaoTratamentoNFe;
            }
            else if (ReceitaAtual != null)
            {
                // Revenue entries spread change over forms before the non-fiscal receipt is
                // printed.
                FormaPagamento.AtribuirTrocoPorFormasPagamento(ReceitaAtual.Pagamentos.ToList(), ReceitaAtual.Valor);
                // The totalizer and label default to plain revenue; a phone recharge overrides
                // them and a bill payment overrides them again, so a bill payment wins if both
                // exist.
                int numeroIndiceTotalizadorECF = IndiceTotalizadorNaoFiscalECFReceita;
                string textoRelatorioGerencialECF = "RECEITA";
                bool possuiRecargaCelular = false;
                if (!ReceitaAtual.RecargasCelular.IsNullOrEmpty())
                {
                    numeroIndiceTotalizadorECF = IndiceTotalizadorNaoFiscalECFRecargaCelular;
                    textoRelatorioGerencialECF = "RECARGA CELULAR";
                    // A recharge that fails to close marks the revenue entry with an error and
                    // fails before anything is printed.
                    possuiRecargaCelular = RecargaCelular.EncerrarOperacaoReceitaRecargaCelular(ReceitaAtual);
                    if (!possuiRecargaCelular)
                    {
                        ReceitaAtual.OcorreuErro = true;
                        ocorreuFalha = true;
                        return false;
                    }
                }
                if (!ReceitaAtual.PagamentosConta.IsNullOrEmpty())
                {
                    numeroIndiceTotalizadorECF = IndiceTotalizadorNaoFiscalECFPagamentoConta;
                    textoRelatorioGerencialECF = "RECEB. CONTA";
                }
                bool recebimentoNaoFiscalEspecifico;
                // The receipt is printed for the whole value with the payment list; whether a
                // specific receipt was used comes back through the out parameter.
                retornoECF = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(ReceitaAtual.Valor, ReceitaAtual.Pagamentos.ToList(), numeroIndiceTotalizadorECF, textoRelatorioGerencialECF, out recebimentoNaoFiscalEspecifico);

                // For recharges only the specific-receipt flag is saved; the printer result is not
                // checked and the cash movement is not saved here.
                if (possuiRecargaCelular)
                {
                    if (recebimentoNaoFiscalEspecifico)
                    {
                        ReceitaAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = recebimentoNaoFiscalEspecifico;
                        DAO.Salvar(ReceitaAtual);
                    }
                }
                else
                {
                    // With card-integration transactions present, a printer failure fails
                    // silently; otherwise TratarRetornoECF reports it and decides.
                    if ((ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty()) || (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty())
                        || (ConjuntoTransacoesAuttar != null && !ConjuntoTransacoesAuttar.Transacoes.IsNullOrEmpty()))
                    {
                        if (!retornoECF.SucessoComando)
                        {
                            ReceitaAtual.OcorreuErro = true;
                            ocorreuFalha = true;
                            return false;
                        }
                    }
                    else
                    {
                        if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível efetuar a operação na impressora fiscal.", false))
                        {
                            ReceitaAtual.OcorreuErro = true;
                            ocorreuFalha = true;
                            return false;
                        }
                    }

                    ReceitaAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = recebimentoNaoFiscalEspecifico;
                    ReceitaAtual.EmAndamento = false;
                    // The movement is saved only after EmAndamento is cleared, so it is stored as
                    // complete.
                    Melnorel.RenlaZa.Business.Caixa.SalvarMovimentoCaixa(ReceitaAtual, true);

                    //Finaliza a transação no DTEF caso o console esteja configurado para fazer a liquidação
                    if (ComunicacaoECF.Console && ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty())
                    {
                        // In console mode the card-integration transactions are confirmed here
                        // instead of only through receipt handling.
                        TEF.ConfirmarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, true);
                    }
                }

                //Gerando quitação para os cheques usados no troco
                if (!documentosQuitacao.IsNullOrEmpty())
                {
                    quitacaoGeradaNaEfetivacaoCheques = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(documentosQuitacao, null, ReceitaAtual, null, null, null);
                    GravarReciboQuitacaoCheques(quitacaoGeradaNaEfetivacaoCheques, null, null, ReceitaAtual, null, null);
                }
            }
            else if (QuitacaoAtual != null)
            {
                // Settlement finalization does its own printing; a false result fails the
                // operation before cheques are settled.
                if (!Quitacao.FinalizarQuitacao(QuitacaoAtual))
                {
                    ocorreuFalha = true;
                    return false;
                }

                if (!documentosQuitacao.IsNullOrEmpty())
                {
                    quitacaoGeradaNaEfetivacaoCheques = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(documentosQuitacao, null, null, QuitacaoAtual, null, null);
                    GravarReciboQuitacaoCheques(quitacaoGeradaNaEfetivacaoCheques, null, QuitacaoAtual, null, null, null);
                }
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                // The exchange passes true as the third argument to the change spreading.
                FormaPagamento.AtribuirTrocoPorFormasPagamento(TrocaFormasPgtoAtual.Pagamentos.ToList(), TrocaFormasPgtoAtual.ValorTotal, true);
                bool recebimentoNaoFiscalEspecifico;

                retornoECF = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(TrocaFormasPgtoAtual.ValorTotal, TrocaFormasPgtoAtual.Pagamentos.ToList(),
                    IndiceTotalizadorNaoFiscalECFTrocaFormasPgto, "TROCA DE FORMAS DE PAGAMENTO", out recebimentoNaoFiscalEspecifico);

                if ((ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty()) || (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty())
                    || (ConjuntoTransacoesAuttar != null && !ConjuntoTransacoesAuttar.Transacoes.IsNullOrEmpty()))
                {
                    if (!retornoECF.SucessoComando)
                    {
                        TrocaFormasPgtoAtual.OcorreuErro = true;
                        ocorreuFalha = true;
                        return false;
                    }
                }
                else
                {
                    if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível efetuar a operação na impressora fiscal.", false))
                    {
                        TrocaFormasPgtoAtual.OcorreuErro = true;
                        ocorreuFalha = true;
                        return false;
                    }
                }

                // The order counter comes from the last open non-fiscal document when available,
                // otherwise from the printer; on a failed read NumeroCOO stays 0.
                if (TrocaFormasPgtoAtual.NumeroCOO == 0)
                {
                    if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao > 0 &&
                        Sistema.UltimoRegistroDocumentoECFAberto.Tipo == Data.Enum.TiposDocumentoECF.DocumentoNaoFiscal)
                    {
                        TrocaFormasPgtoAtual.NumeroCOO = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao;
                    }
                    else
                    {
                        int numeroCOO = 0;

                        if (ComunicacaoECF.ObterContadorOrdemOperacao(ref numeroCOO, false))
                            TrocaFormasPgtoAtual.NumeroCOO = numeroCOO;
                    }
                }

                TrocaFormasPgtoAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = recebimentoNaoFiscalEspecifico;
                TrocaFormasPgtoAtual.EmAndamento = false;
                // EmAndamento is cleared before finalization, so the exchange is stored as
                // complete.
                FinalizarTrocaFormasPagamento(TrocaFormasPgtoAtual);

                if (!documentosQuitacao.IsNullOrEmpty())
                {
                    quitacaoGeradaNaEfetivacaoCheques = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(documentosQuitacao, null, null, null, TrocaFormasPgtoAtual, null);
                    GravarReciboQuitacaoCheques(quitacaoGeradaNaEfetivacaoCheques, null, null, null, TrocaFormasPgtoAtual, null);
                }

            }
            else
                throw new Exception("Tentativa de finalizar operação desconhecida (2)");

            // After TEF payments, the dial-TEF pending-control file is overwritten with empty text
            // unless the original pending treatment is configured; write errors are ignored.
            if (houvePagamentoTEF && !Sistema.TratamentoOriginalPendenciaTEFDiscado)
            {
                try
                {
                    File.WriteAllText(Path.Combine(Util.PastaExecutavel, TEF.NomeArquivoControlePendenciaTEFDiscado), "");
                }
                catch { }
            }

            // Abre gaveta, se possível, mesmo em caso de erro
            if (!aberturaGavetaTratada)
            {
                // If change handling did not open the drawer, it is opened now from the change
                // value and payments, even after earlier printer errors.
                if (!operacaoQueNaoMovimentaGaveta)
                    gavetaJaAberta = tratarAberturaGaveta(valorTroco, pagamentos);

                aberturaGavetaTratada = true;
            }

            // The printer grand total used for TEF is refreshed unless the settlement receipt
            // failed or ExecutandoAplicativoPOSWiFi is true; ultimoGT is a PDV member.
            if ((QuitacaoAtual == null || !QuitacaoAtual.OcorreuErroImpressaoComprovante) && !CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                //Atualizando a informação do total geral atual no ECF para TEF
                Fiscal.AtualizarControleTotalizadorGeralECF(out ultimoGT);
            }

            // Each card-integration transaction set is handled the same way: receipts are printed,
            // or after a failed settlement receipt only finalized. The set is then cleared so the
            // next operation starts empty. The first set also skips handling when its last
            // transaction is a bank-agent one (type 5501).
            if ((ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty() && (int)ConjuntoTransacoesCliSiTef.Transacoes.Last().TipoTransacao != tipoTransacaoCorrespondenteBancarioCliSiTef))
            {
                if (QuitacaoAtual != null && QuitacaoAtual.OcorreuErroImpressaoComprovante)
                    TEF.FinalizarConjuntoTransacoesSiTef(ConjuntoTransacoesCliSiTef, false);
                else
                    TEF.TratarImpressaoComprovantesCliSiTef(ConjuntoTransacoesCliSiTef, false);

                ConjuntoTransacoesCliSiTef = null;
            }

            if (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty())
            {
                if (QuitacaoAtual != null && QuitacaoAtual.OcorreuErroImpressaoComprovante)
                    TEF.FinalizarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, false);
                else
                    TEF.TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF, false);

                ConjuntoTransacoesDTEF = null;
            }

            if (ConjuntoTransacoesAuttar != null && !ConjuntoTransacoesAuttar.Transacoes.IsNullOrEmpty())
            {
                if (QuitacaoAtual != null && QuitacaoAtual.OcorreuErroImpressaoComprovante)
                    TEF.FinalizarConjuntoTransacoesAuttar(ConjuntoTransacoesAuttar, false);
                else
                    TEF.TratarImpressaoComprovantesAuttar(ConjuntoTransacoesAuttar, false);

                ConjuntoTransacoesAuttar = null;
            }

            if (ConjuntoTransacoesQRBeltaro != null && !ConjuntoTransacoesQRBeltaro.Transacoes.IsNullOrEmpty())
            {
                if (QuitacaoAtual != null && QuitacaoAtual.OcorreuErroImpressaoComprovante)
                    QrBeltaro.FinalizarConjuntoTransacoesQRBeltaro(VendaAtual.Guid.ToString(), ConjuntoTransacoesQRBeltaro, false);
                else
                    QrBeltaro.TratarImpressaoComprovantes(VendaAtual.Guid.ToString(), ConjuntoTransacoesQRBeltaro, false);

                ConjuntoTransacoesQRBeltaro = null;
            }

            // Dial-TEF receipts are printed for TEF payments except on self-service sales.
            if (!(VendaAtual.Iniciada && VendaAtual.TipoOrigemVenda == TiposOrigemVenda.Autoatendimento))
            {
                if(houvePagamentoTEF)
                    TEF.TratarImpressaoComprovantesTEFDiscado(false);
            }

            TEF.TratarImpressaoComprovantesSeiconOperacaoAtual();

            if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                if (VendaAtual != null)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Situação venda atual iniciada: {VendaAtual.Iniciada}");
                else
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos("venda atual é nula");

            if (VendaAtual.Iniciada)
                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Situação venda atual iniciada: {VendaAtual.Iniciada}");
            else
                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa("/PDV/FinalizarOperacao - Venda atual nula");

            //Trata impressões após finalizar operação
            if (VendaAtual.Iniciada)
            {
                if (Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    Melnorel.RenlaZa.Data.CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PDV/FinalizarOperacao - Venda atual iniciada");

                Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"/PDV/FinalizarOperacao - Venda atual iniciada");

                if (VendaAtual.TipoVenda == TiposVenda.PerdaConsumoProprio)
                {
                    // The printer is reactivated before the loss or own-consumption receipts are
                    // printed.
                    ComunicacaoECF.ReativarECF();
                    ImprimirComprovantesOperacaoPerdaOuConsumoProprio(VendaAtual, PerdaConsumoProprioAtual);
                }
                else
                {
                    // Term-note payments trigger an e-mail with the coupon text without footer and
                    // optional extra copies.
                    bool pagouEmParcelasNotaPrazo = ContemPagamentoNotaPrazo(pagamentos);

                    if (pagouEmParcelasNotaPrazo && Sistema.EnvioEmailConfigurado)
                    {
                        string textoSemRodape = Venda.DefinirTextoComplementarCupom(VendaAtual, false, true, false, false, false, false, true);
                        EnvioEmail.CriarTarefaEnvioEmail(false, "Venda a Prazo", "Aviso de Venda a Prazo", true, null, textoSemRodape,
                            LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.EnderecoEmailVendaPrazo), VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual.Caixa.NumeroPDV, (int)VendaAtual.NumeroDocumentoFiscal,
                            textoParaPDFAnexo: null, nomeArquivoPDFAnexo: null, venda: VendaAtual, finalidade: Data.Enum.FinalidadesEnvioEmail.VendaPrazo, envioPosteriorSolicitadoPeloUsuario: false);
                    }

                    // ViasImprimirPagAPrazo only switches the extra copies on;
                    // QuantidadeViasImprimirPagAPrazo gives their count.
                    if (pagouEmParcelasNotaPrazo && Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ViasImprimirPagAPrazo)) > 0)
                    {
                        string textoCompletoCupom = Venda.DefinirTextoComplementarCupom(VendaAtual, false, true, false, false);

                        // A credit or debit voucher is used only for a common fiscal coupon with a
                        // fiscal document, when the tax-disclosure print profile is "s" and
                        // VersaoClientePadraoNacional is off.
                        bool deveEncerrarCCD = !Sistema.VersaoClientePadraoNacional
                            && LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.LeiDeOlhoNoImpostoTipoImpressao) == "s"
                            && VendaAtual.DocumentoFiscal != null
                            && VendaAtual.TipoDocumentoFiscal == Data.Enum.TiposDocumentoFiscal.CupomFiscalComum;

                        // The tax report is printed before the copies, or after them when the
                        // voucher is used.
                        if (!deveEncerrarCCD)
                            imprimirRelatorioGerencialLeiDeOlhoNoImposto();

                        //Imprime o(s) relatório(s)gerencial(is) com as informações do cupom fiscal
                        int viasImprimirPagAPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.QuantidadeViasImprimirPagAPrazo));
                        // With the voucher, the first copy goes into a voucher linked to the
                        // coupon's COO using the default cheque form description, and the rest
                        // become management reports. For example, 3 copies give one voucher and
                        // two reports.
                        for (int i = 0; i < viasImprimirPagAPrazo; i++)
                        {
                            bool primeiraVia = i == 0;

                            if (deveEncerrarCCD && primeiraVia)
                            {
                                if (ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito()
                                {
                                    Coo = (int)VendaAtual.DocumentoFiscal.NumeroIdentificacaoDocumento,
                                    DescricaoFormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque).DescricaoECF,
                                    Valor = VendaAtual.ValorTotalLiquido
                                }, false))
                                {
                                    ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoCompletoCupom);
                                    ComunicacaoECF.FecharComprovanteCreditoDebito();
                                }
                            }
                            else
                            {
                                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo, textoCompletoCupom);
                            }
                        }

                        if (deveEncerrarCCD)
                            imprimirRelatorioGerencialLeiDeOlhoNoImposto();
                    }
                    else
                    {
                        imprimirRelatorioGerencialLeiDeOlhoNoImposto();
                    }

                    // Each credit (crediário) payment is e-mailed, then for every copy each
                    // installment prints a report filled with the total, installment count and
                    // number, document, due date and value. For example, 2 copies of a
                    // 3-installment plan print 6 reports.
                    if (ContemPagamentoCrediario(VendaAtual.Pagamentos.ToList()))
                    {
                        enviarEmailPagamentosCrediario(VendaAtual, VendaAtual.Pagamentos.ToList());

                        //Imprime as vias necessárias no CrediCard
                        string textoCrediario = Venda.DefinirTextoComplementarCupom(VendaAtual, false, false, false, false, false, true);
                        int viasImprimirPagEmCrediario = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ViasImprimirPagEmCrediario));

                        IList<Data.Pagamento> pagamentosCrediario = VendaAtual.Pagamentos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Crediario).ToList();
                        for (int i = 0; i < viasImprimirPagEmCrediario; i++)
                            foreach (Data.Pagamento p in pagamentosCrediario)
                            {
                                Data.Requisicao requisicao = p.DetalhePgtoNotaPrazo.Requisicao;
                                foreach (ParcelaCrediario parcelaCrediario in requisicao.Parcelas)
                                {
                                    ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo,
                                            string.Format(textoCrediario, requisicao.Valor, requisicao.Parcelas.Count, parcelaCrediario.NumeroParcela,
                                            VendaAtual.NumeroDocumentoFiscal, parcelaCrediario.DataVencimento, parcelaCrediario.Valor, parcelaCrediario.NumeroDocumento));
                                }
                            }
                    }
                }
            }

            // An exchange prints a cash withdrawal (sangria) for its total and then its receipts,
            // with the cost total fixed at 0.
            if (TrocaFormasPgtoAtual != null)
            {
                ComunicacaoECF.ImprimirSangria(TrocaFormasPgtoAtual.ValorTotal);
                double custoTotal = 0;
                var listaPagamentos = TrocaFormasPgtoAtual.Pagamentos.ToList();
                
                Pagamento.ImprimirComprovantesTrocaFormasPagamento(custoTotal, listaPagamentos,
                    TrocaFormasPgtoAtual.ECF?.NumeroECF ?? 0, TrocaFormasPgtoAtual.NumeroCOO, TrocaFormasPgtoAtual.Caixa.DataMovimento, (int)TrocaFormasPgtoAtual.Caixa.Turno, (int)TrocaFormasPgtoAtual.Caixa.NumeroPDV,
                    valorTotalPorFormasPagamento, itensTroco, true, chequesUsadosNoTroco, TrocaFormasPgtoAtual.HaverGerado,
                    TrocaFormasPgtoAtual.Cliente, TrocaFormasPgtoAtual.Motorista, TrocaFormasPgtoAtual.PlacaVeiculo, TrocaFormasPgtoAtual.Kilometragem, TrocaFormasPgtoAtual.MarcaVeiculo, TrocaFormasPgtoAtual.Horimetro);
            }
            else
            {
				// Freight-letter payments print the configured copies only for a sale, and an
				// optional receipt for a sale, revenue entry or settlement.
				bool pagouCartaFrete = ContemPagamentoCartaFrete(pagamentos);

                if (pagouCartaFrete)
                {
                    if (VendaAtual != null && VendaAtual.Iniciada)
                    {
                        enviarEmailPagamentosCartaFrete(VendaAtual, VendaAtual.Pagamentos.ToList());
                        //Imprime as vias necessárias no Carta Frete
                        string textoCartaFrete = Venda.DefinirTextoComplementarCupom(VendaAtual, false, false, false, true);

                        // ViasImprimirPagComCartaFrete only enables the copies;
                        // QuantidadeViasImprimirPagComCartaFrete gives their number.
                        if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ViasImprimirPagComCartaFrete)) > 0)
                        {
                            int viasImprimirPagComCartaFrete = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.QuantidadeViasImprimirPagComCartaFrete));
                            for (int i = 0; i < viasImprimirPagComCartaFrete; i++)
                                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo,
                                    textoCartaFrete);
                        }
                    }
                    // The receipt reuses the exchange receipt printer with the operation's own
                    // totals and numbers; only a sale passes its credit balance.
                    if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ViasImprimirRecCartaFreteReceita) == "s")
                    {
                        double valorTotal;
                        int numeroECF;
                        int numeroCOO;
                        DateTime dataMovimento;
                        int turno;
                        int numeroPDV;
                        if (VendaAtual != null && VendaAtual.Iniciada)
                        {
                            valorTotal = VendaAtual.ValorTotalLiquido;
                            numeroECF = VendaAtual.ECF?.NumeroECF ?? 0;
                            numeroCOO = VendaAtual.NumeroCOO;
                            dataMovimento = VendaAtual.Caixa.DataMovimento;
                            turno = VendaAtual.Caixa.Turno;
                            numeroPDV = VendaAtual.Caixa.NumeroPDV;

                            Pagamento.ImprimirComprovantesTrocaFormasPagamento(valorTotal, pagamentos, numeroECF, numeroCOO,
                                dataMovimento, turno, numeroPDV, valorTotalPorFormasPagamento, itensTroco, false, chequesUsadosNoTroco, VendaAtual.HaverGerado);
                        }
                        else if (ReceitaAtual != null)
                        {
                            valorTotal = ReceitaAtual.Valor;
                            numeroECF = ReceitaAtual.ECF?.NumeroECF ?? 0;
                            numeroCOO = ReceitaAtual.NumeroCOO;
                            dataMovimento = ReceitaAtual.Caixa.DataMovimento;
                            turno = ReceitaAtual.Caixa.Turno;
                            numeroPDV = ReceitaAtual.Caixa.NumeroPDV;

                            Pagamento.ImprimirComprovantesTrocaFormasPagamento(valorTotal, pagamentos, numeroECF, numeroCOO,
                            dataMovimento, turno, numeroPDV, valorTotalPorFormasPagamento, itensTroco, false, chequesUsadosNoTroco, null);
                        }
                        else if (QuitacaoAtual != null)
                        {
                            valorTotal = QuitacaoAtual.ValorTotal;
                            numeroECF = QuitacaoAtual.ECF?.NumeroECF ?? 0;
                            numeroCOO = QuitacaoAtual.NumeroCOO;
                            dataMovimento = QuitacaoAtual.Caixa.DataMovimento;
                            turno = QuitacaoAtual.Caixa.Turno;
                            numeroPDV = QuitacaoAtual.Caixa.NumeroPDV;

                            Pagamento.ImprimirComprovantesTrocaFormasPagamento(valorTotal, pagamentos, numeroECF, numeroCOO,
                            dataMovimento, turno, numeroPDV, valorTotalPorFormasPagamento, itensTroco, false, chequesUsadosNoTroco, null);
                        }
                    }
                }
            }

            //Trata impressão de cheques dos pagamentos
            Cheque.TratarImpressaoChequesPagamentos(pagamentos.ToList());

            // When the profile says so, the method waits for the drawer to close before the final
            // receipts and then treats it as closed.
            if (gavetaJaAberta)
            {
                if (Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ForcarFechamentoGavetaAntesImpComprovantesFinalVenda) == "s")
                {
                    aguardarFechamentoGaveta();
                    gavetaJaAberta = false;
                }
            }

            // Payments made through the QR-code manager get their status queried and saved. On a
            // failed query the stored status is left unchanged. The loop reads
            // VendaAtual.Pagamentos even for non-sale operations.
            foreach (Data.Pagamento pagamento in VendaAtual.Pagamentos)
            {
                if (pagamento.DetalhePgtoCartao != null &&    //Se é pagamento por QRCode
                   pagamento.DetalhePgtoCartao.GerenciadorId == (int)Data.Enum.EnumGerenciadorTransacao.QRBeltaro)
                {
                    Data.QRBeltaro_Json_Classes.ConsultaSituacaoPgtoQRBeltaroResponse consultaSituacaoPgtoResponse = null;

                    ResultadoMetodo resultado = Business.QrBeltaro.ConsultaSituacaoPagamentoQRBeltaro(pagamento.DetalhePgtoCartao.NSUHost);

                    if (resultado.Sucesso)
                    {
                        consultaSituacaoPgtoResponse = resultado.Resultado as Data.QRBeltaro_Json_Classes.ConsultaSituacaoPgtoQRBeltaroResponse;
                        pagamento.DetalhePgtoCartao.SituacaoPgtoQRBeltaro = consultaSituacaoPgtoResponse.Dados.PaymentStatus.Name;
                        DAO.Salvar(pagamento.DetalhePgtoCartao);
                    }
                }
            }

            if (VendaAtual.Iniciada)
            {
                //COMPROVANTES RPS QUE DEVEM SER IMPRESSOS
                if (VendaAtual.TipoVenda == TiposVenda.VendaRPS)
                    Venda.ReimprimirCupom(VendaAtual, false, true);

                //Trata impressão de comprovantes de haveres gerados na venda atual
                if (VendaAtual.HaverGerado != null)
                    Caixa.TratarImpressaoComprovantesHaver(VendaAtual.HaverGerado);

                //Trata impressão de vales troca de produtos
                if ((VendaAtual.TipoVenda == TiposVenda.Comum && VendaAtual.TipoOrigemVenda != TiposOrigemVenda.Autoatendimento)
                    || Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPOSWiFi)
                    Promocao.TratarImpressaoValesPromocoes(VendaAtual, false);

                //Verifica se a venda participa da promoção de SNC especificada na configuração
                Promocao.VerificarParticipacaoVendaPromocaoServicoRemoto(VendaAtual);

                //Passa o CPF/CNPJ informado na finalização da venda para as premiações promoções respectivas
                InserirCpfCnpjPromocaoNaVenda(VendaAtual);

                // A partner discount with an OrderId tells the partner the sale ended. The object
                // cast makes the null test work whatever type OrderId has.
                if ((object)VendaAtual.DescontoApp99?.OrderId != null)
                {
                    PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.FinalizarVenda, VendaAtual);
                }
                //ENVIA EMAIL COM COMPROVANTE DE VENDA
                Venda.EnviarEmailComprovanteVenda(VendaAtual, textoExtratoNfce, comprovanteImpresso, false, caminhoBackupArquivoCFeSAT);

                //Veloe mutlistada
                Veloe.SalvaFilaEnvioVendaVeloe(VendaAtual);

                // Post-sale messages are shown before the update check, which may request
                // shutdown.
                ExibirMensagensAposFinalizarOperacao(VendaAtual);

                // True for Comum sales that do not come from Autoatendimento; passed to the
                // automatic-update check.
                bool finalizandoVendaAutoatendimento = VendaAtual.TipoVenda == Data.Enum.TiposVenda.Comum && VendaAtual.TipoOrigemVenda != TiposOrigemVenda.Autoatendimento;

                // When the update check asks for it, the shutdown event is raised with true; the
                // method still continues to start the next operation.
                if (Sistema.VerificarAtualizacaoAutomatica(false, false, finalizandoVendaAutoatendimento))
                {
                    EventoSolicitacaoEncerramento.Invoke(true);
                }

                //Loga o tempo total da venda, pois pode haver tempo gigante por conta de múltiplas operações
                //no memorial (onde ele muda o horário da venda pra ficar de acordo com o momento do registro)
                if (Sistema.HoraInicioVenda == DateTime.MinValue)
                    Util.GerarLog(TiposLog.Informacao, "Essa venda foi recuperada após queda do sistema, portanto não foi analisado o tempo total dela");
                else
                {
                    // Sale time is measured from HoraInicioVenda; a value of DateTime.MinValue
                    // marks a sale recovered after a crash and is skipped above.
                    TimeSpan tempoTotalVenda = DateTime.Now.Subtract(Sistema.HoraInicioVenda);
                    Util.GerarLog(TiposLog.Informacao, "Tempo total da venda: " + tempoTotalVenda.TotalMinutes.ToString("0.0") + " minutos");
                    bool enviar = false;
                    // Over two minutes is flagged; for example a 2.5-minute sale sets enviar so
                    // that all process logs are shipped when extra logging is on.
                    if (tempoTotalVenda.TotalMinutes > 2)
                    {
                        Util.GerarLog(TiposLog.Informacao, "ATENÇÃO! Tempo total da venda possivelmente alto");
                        enviar = true;
                    }

                    //Se foi configurado para armazenar os logs gerados durante a operação, porém venda demorou mais que 2 minutos
                    //ou ocorreu alguma falha na venda atual, manda todos os logs para o Correios Eletrônicos
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLogTodosProcessos(enviar);
                }
            }
            else if (ReceitaAtual != null)
            {
                // Only a PIN recharge, judged by the first recharge, prints its own receipt.
                if (ReceitaAtual.RecargasCelular.IsNullOrEmpty() == false && ReceitaAtual.RecargasCelular[0].Modalidade == Data.Enum.ModalidadesRecargaCelular.Pin)
                    RecargaCelular.TratarImpressaoComprovanteRecargaPIN(ReceitaAtual);
            }
            else if (QuitacaoAtual != null)
            {
                // After a failed settlement receipt the operator is told whether the documents
                // were still settled; the per-document reports print either way.
                if (QuitacaoAtual.OcorreuErroImpressaoComprovante)
                {
                    if (QuitacaoAtual.Efetivada)
                        Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Ocorreu um erro na impressão do comprovante, mas a quitação dos documentos FOI efetivada!", Data.Enum.TiposMensagem.Information);
                }

                //Imprime comprovantes específicos de cada documento quitado
                Quitacao.ImprimirRelatoriosQuitacao(QuitacaoAtual);
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                //Trata impressão de comprovantes de haveres gerados na operação atual
                if (TrocaFormasPgtoAtual.HaverGerado != null)
                    Caixa.TratarImpressaoComprovantesHaver(TrocaFormasPgtoAtual.HaverGerado);
            }

            //Trata impressão de comprovantes de cheques de terceiros recebidos que foram usados como troco
            if (quitacaoGeradaNaEfetivacaoCheques != null && (VendaAtual == null || !VendaAtual.Iniciada))
                Quitacao.ImprimirComprovantesQuitacaoChequesTerceiros(quitacaoGeradaNaEfetivacaoCheques);

            //Trata comprovantes de cheques de terceiros recebidos e usados como troco
            Cheque.TratarImpressaoChequesTroco(itensTroco, pagamentos.ToList());

            // If the executable expiry check fails for this sale id, the shutdown event is raised
            // with true.
            if (VendaAtual.Iniciada)
            {
                if (!ValidarDataExpiracaoExecutavel(VendaAtual.Id))
                {
                    EventoSolicitacaoEncerramento.Invoke(true);
                }
            }

            // Self-service sales skip the informational printer message and the non-fiscal printer
            // warning.
            if (!(VendaAtual.TipoOrigemVenda == TiposOrigemVenda.Autoatendimento))
            {
                bool exibirMensagemRodapeEmail = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirAposVendaSeEnviouEmailRodape) == "s";

                //Verifica se deve exibir mensagens do retorno do ECF, caso esteja marcada a opção para isso
                if ((VendaAtual.TipoVenda == TiposVenda.Comum || VendaAtual.TipoVenda == TiposVenda.VendaRPS) && exibirMensagemRodapeEmail &&
                    retornoECFFechamento != null && retornoECFFechamento.TipoMensagem == Data.Enum.TiposMensagemRetornoECF.Info)
                {
                    // The closing message is shown only for Comum or RPS sales, when the profile
                    // asks and the printer returned an informational message.
                    ComunicacaoECF.TratarRetornoECF(retornoECFFechamento, string.Empty, true);
                }

                ComunicacaoImpressoraNaoFiscal.ApresentarMensagemAviso();
            }

            // Starts the next operation; the checks below run against the state it leaves.
            IniciarNovaOperacao(limparSessao);

            //Se não estiver verificado os cadastros do ECF verifica agora
            if (ControleECF.DadosECF != null && !ControleECF.DadosECF.VerificouCadastrosECF)
                ComunicacaoECF.VerificarSincronismoDados();

            //Verifica se existem NFCe em contingências ainda não enviadas, caso NFCe esteja ativada, para tentar enviá-las novamente
            if (Sistema.NFCeAtiva)
                NFCe.VerificarNecessidadeTratamentoForcadoContingencias();

            // The SAT flag is cleared only on this successful path; early returns leave it as it
            // was.
            Melnorel.RenlaZa.Data.CacheDados.gravaLogPaa($"Finalizando o metodo Finaliza Operação");
            Melnorel.RenlaZa.Data.CacheDados.NFVendaPDVCFeSAT = false;
            return true;
        }
    }
}
