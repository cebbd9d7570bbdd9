/*
 * Turns a terminal's payment request into a pre-sale that is paid and finalized, and reports the
 * outcome in the Api object `api`. The stages run in a fixed order: get the pre-sale, validate,
 * resolve the attendant, add the payment, finalize, then build the response. Each stage runs only
 * if the flag set by the one before it is true. When any stage fails, the code takes a single
 * failure branch. That branch sends an undo or error response and, if a pre-sale was obtained,
 * closes it and releases its reserved deliveries. Every step is logged against the terminal
 * number.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.DTEF;
using Funcionario = Melnorel.RenlaZa.Business.Funcionario;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        private object apiRegistraPagamento2(int numeroTerminal, dynamic parametrosEntrada)
        {
            Api api = new Api("apiRegistraPagamento");
            string nomeMetodo = "RegistraPagamento";

            pos.GerarLog(nomeMetodo + " - Inicio", this.numeroTerminal);

            string mensagemErro = string.Empty;
            string mensagem = string.Empty;
            // A `formaPagamento` of 0 selects cash. Any other value keeps the `CupomNaoFiscal`
            // default, and later code only tests for `Dinheiro`, so every nonzero code takes the
            // card path.
            int formaPagamento = Util.ToInt32((string)parametrosEntrada.formaPagamento);
            int codigoAbastecimento = Util.ToInt32((string)parametrosEntrada.codigoAbastecimento);
            string codigoFrentista = (string)parametrosEntrada.codigoFrentista;
            string senhaFrentista = (string)parametrosEntrada.senhaFrentista;
            string cpfCnpjCliente = (string)parametrosEntrada.cpfCnpjCliente;
            string cpfFidelidade = (string)parametrosEntrada.cpfFidelidade;
            // The amount arrives in cents, so "1550" becomes 15.50.
            double valorPago = Util.ToDouble((string)parametrosEntrada.valorPago) / 100;

            ClassesFormaPagamento formaPagamentoEnum = ClassesFormaPagamento.CupomNaoFiscal;

            if (formaPagamento == 0) formaPagamentoEnum = ClassesFormaPagamento.Dinheiro;

            // These flags chain the stages. Each one stays false unless its stage succeeds, so an
            // early failure skips every later stage and falls through to the failure branch.
            PreVendaTEF preVendaTEF = null;
            TransacaoDTEF dadosTransacaoTEF = null;
            bool registrouAbastecimento = false;
            bool validou = true;
            bool registrouPagamento = false;
            bool finalizouPreVenda = false;
            AbastecimentoPendente abastecimentoPendente = null;

            // A delivery code of zero or below leaves `preVendaTEF` null and goes straight to the error
            // response.
            if (codigoAbastecimento > 0)
            {
                // An id of 0 means the terminal has no pre-sale in progress, so the chosen
                // delivery is registered and reserved. Otherwise the pre-sale already in progress
                // is reloaded, so a repeated request continues that sale instead of reserving the
                // delivery again.
                if (this.obterPreVendaTEFEmAndamentoPorTerminal(this.numeroTerminal) == 0)
                    preVendaTEF = Operacao.RegistrarAbastecimentoSelecionadoPOSTEF(ControladorPOSDTEF.NumeroPDV, numeroTerminal, ControladorPOSDTEF.ImprimirDocumentoFiscalPOS, true, codigoAbastecimento, cpfCnpjCliente, null, out abastecimentoPendente, out mensagemErro, out mensagem);
                else
                    preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(obterPreVendaTEFEmAndamentoPorTerminal(this.numeroTerminal));

                // Records this pre-sale as the one in progress for the terminal, which is what the
                // lookup above finds on the next request.
                if (preVendaTEF != null) this.atualizarPreVendaTEFEmAndamentoPorTerminal(preVendaTEF.Id, this.numeroTerminal);

                registrouAbastecimento = preVendaTEF != null;
            }

            if (registrouAbastecimento)
            {

                pos.GerarLog(nomeMetodo + " - PreVendaId: " + preVendaTEF.Id, this.numeroTerminal);
                pos.GerarLog(nomeMetodo + " - Registrou abastecimento", this.numeroTerminal);

                api.Dados.idOperacaoAC = preVendaTEF.Id.ToString();

                // Only cash is checked here. For example, a total of 50.00 paid with 40.00 fails.
                // A card amount is taken from the TEF data further on.
                if (formaPagamentoEnum == ClassesFormaPagamento.Dinheiro && valorPago < preVendaTEF.ValorTotal)
                {
                    validou = false;
                    mensagemErro = "Valor pago é menor que o valor total da operação.";
                }

                if (validou)
                {
                    if (ControladorPOSDTEF.IdentificarFuncionarioAtravesSenha)
                        preVendaTEF.Atendente = Funcionario.RecuperarPorSenha(senhaFrentista);
                    else
                        preVendaTEF.Atendente = Funcionario.RecuperarPorCodigo(Util.ToInt32(codigoFrentista));

                    pos.GerarLog(nomeMetodo + " - Tratou atendente", this.numeroTerminal);

                    if (formaPagamentoEnum != ClassesFormaPagamento.Dinheiro)
                    {
                        dadosTransacaoTEF = this.obterDadosTransacaoTEF(parametrosEntrada.dadosTransacaoTEF, formaPagamento);
                        // For cards, the value in the TEF transaction data replaces the amount
                        // sent in the request.
                        valorPago = dadosTransacaoTEF.Valor;
                        pos.GerarLog(nomeMetodo + " - Obteve dados transação TEF", this.numeroTerminal);
                    }

                    // This starts as true so that a pre-sale already holding a payment, such as a
                    // resumed one, goes on to finalization without a second payment being added.
                    registrouPagamento = true;

                    if (preVendaTEF.ValorPago == 0)
                    {
                        preVendaTEF.ValorPago = valorPago;
                        registrouPagamento = Operacao.AdicionarPagamentoPreVendaTEF(preVendaTEF, null, dadosTransacaoTEF);
                    }
                }
            }

            if (registrouPagamento)
            {
                pos.GerarLog(nomeMetodo + " - Registrou pagamento", this.numeroTerminal);

                preVendaTEF = this.enviarPreVendaTEFParaFinalizacao(preVendaTEF);

                // The pre-sale returned by finalization replaces `preVendaTEF`, and its error flag decides
                // which branch builds the response.
                finalizouPreVenda = !preVendaTEF.ErroNaFinalizacao;
            }

            if (finalizouPreVenda)
            {
                pos.GerarLog(nomeMetodo + " - Tratou finalização da preVenda", this.numeroTerminal);

                // This fills the fiscal receipt fields of `api` through the ref parameter. Its
                // result is only logged.
                bool obteveComprovanteDocFiscal = this.obterComprovantes2(preVendaTEF, false, ref api);

                pos.GerarLog(nomeMetodo + string.Format(" - Obteve comprovante doc. fiscal? {0}", obteveComprovanteDocFiscal.ToString().ToUpper()), this.numeroTerminal);

                if (formaPagamentoEnum != ClassesFormaPagamento.Dinheiro)
                {
                    DetalhePagamentoCartao cartao = preVendaTEF.PagamentosComCartao.FirstOrDefault();

                    api.Dados.resposta = "CONFIRMA";

                    if (cartao != null)
                    {
                        api.Dados.comprovante1Via = cartao.Comprovante1Via + this.saltoLinhas;
                        api.Dados.comprovante2Via = cartao.Comprovante2Via + this.saltoLinhas;
                        // The date is written as day, month, four-digit year, so 5 March 2024
                        // becomes "05032024".
                        api.Dados.dadosTransacaoTEF = new { nsu = cartao.NSUSistemaTEF.ToString(), data = cartao.DataHoraTransacao.ToString("ddMMyyyy") };
                    }
                }
                else
                {
                    double valorTroco = preVendaTEF.ValorTroco;

                    // If no change is stored and the document is not emitted synchronously, change
                    // is worked out as paid minus total. For example, 100.00 − 82.35 gives 17.65.
                    // `ToString("0.00")` uses the current culture's decimal separator.
                    if (valorTroco == 0 && !ControladorPOSDTEF.EmitirDocumentoFiscalModoSincrono)
                        valorTroco = preVendaTEF.ValorPago - preVendaTEF.ValorTotal;

                    if (valorTroco == 0)
                    {
                        // No change is due, so the terminal is only told the fiscal document is
                        // ready.
                        api.Dados.resposta = "DANFE";
                    }
                    else
                    {
                        api.Dados.resposta = "TROCO";
                        api.Dados.valorTroco = string.Format("R$ {0}", valorTroco.ToString("0.00"));
                    }
                }
            }
            else
            {
                pos.GerarLog(nomeMetodo + " - Falha ao registrar pagamento", this.numeroTerminal);

                // Carriage returns become spaces so the message stays on one line. An empty
                // message is replaced by a generic one.
                string mensagemErroResposta = !Util.IsNullOrTrimEmpty(mensagemErro) ? mensagemErro.Replace("\r", " ") : "Erro ao registrar pagamento";

                double valorTotal = 0;

                // If registration failed before a pre-sale existed, the total comes from the
                // pending delivery that registration returned.
                if (preVendaTEF != null) valorTotal = preVendaTEF.ValorTotal;
                else if (abastecimentoPendente != null) valorTotal = abastecimentoPendente.ValorTotal;

                if (formaPagamentoEnum != ClassesFormaPagamento.Dinheiro)
                {
                    // `DESFAZ` tells the terminal to undo its card transaction. The NSU and date
                    // are sent only when a card payment was actually recorded on the pre-sale.
                    api.Dados.resposta = "DESFAZ";

                    DetalhePagamentoCartao cartao = preVendaTEF != null ? preVendaTEF.PagamentosComCartao.FirstOrDefault() : null;

                    if (cartao != null)
                    {
                        api.Dados.dadosTransacaoTEF = new { nsu = cartao.NSUSistemaTEF.ToString(), data = cartao.DataHoraTransacao.ToString("ddMMyyyy") };
                        api.Dados.mensagemErro = this.obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita(cartao.NSUSistemaTEF, valorTotal, mensagemErroResposta);
                    }
                    else
                    {
                        api.Dados.mensagemErro = this.obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita("", valorTotal, mensagemErroResposta);
                    }
                }
                else
                {
                    api.Dados.resposta = "ERRO";
                    api.Dados.mensagemErro = this.obterMensagemPreVendaNaoFinalizada(mensagemErroResposta);
                }



                // The release is needed only when a pre-sale was obtained. It is reloaded from the
                // database so the save works on its stored state, then closed as used elsewhere
                // before its reserved deliveries are freed.
                if (registrouAbastecimento)
                {
                    pos.GerarLog(nomeMetodo + " - Vai liberar reserva abastecimento", this.numeroTerminal);

                    preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(preVendaTEF.Id);

                    if (preVendaTEF != null)
                    {
                        preVendaTEF.Finalizado = true;
                        preVendaTEF.Situacao = StatusPreVendaTEF.PreVendaUsadaOutroTEF;
                        Operacao.SalvarPreVendaTEF(preVendaTEF, false, false);

                        Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(preVendaTEF);
                    }

                    pos.GerarLog(nomeMetodo + " - Liberou reserva abastecimento", this.numeroTerminal);
                }
            }

            pos.GerarLog(nomeMetodo + " - Fim", this.numeroTerminal);

            // The response is always wrapped under `apiRetorno`, whether the payment succeeded or
            // failed.
            return new { apiRetorno = api };
        }

    }
}
