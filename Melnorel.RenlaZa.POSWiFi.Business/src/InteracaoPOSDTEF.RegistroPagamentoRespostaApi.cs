//============================================================
// class InteracaoPOSDTEF
// Descrição: classe que agrupa os métodos de interação entre o PDV e o PC POSTEF.
//============================================================

using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.DTEF;
using System;
using System.Web.Http;
using System.Web.Http.Results;
using Funcionario = Melnorel.RenlaZa.Business.Funcionario;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        /// <summary>
        /// Takes a payment request from a card terminal, whose fields arrive as strings in a
        /// dynamic object, and turns it into a paid pre-sale or an error reply. A fuelling code
        /// above zero makes it reuse the pre-sale this terminal already has in progress, or
        /// register a new one, and then mark that pre-sale as the terminal's current one. With a
        /// pre-sale in hand it checks cash against the total, sets the attendant, adds the cash or
        /// card payment once and, when configured, fetches receipts into the reply. Failures after
        /// the pre-sale exists cancel it and release its reserved fuellings, answering "DESFAZ" for
        /// card and "ERRO" for cash.
        /// </summary>
        private IHttpActionResult apiRegistraPagamento(int numeroTerminal, dynamic parametrosEntrada)
        {
            // Collects every field sent back to the terminal; each branch below fills api.Dados
            // and the object is returned at the end whatever the outcome.
            Api api = new Api("apiRegistraPagamento");
            string pathMetodo = "RegistraPagamento";

            pos.GerarLog($"{pathMetodo} - Inicio", this.numeroTerminal);

            // Filled by the registration call through out parameters and reused as the failure
            // text when no pre-sale comes back.
            string strMensagemRetornoEfetuarOperacao = string.Empty;
            string strMensagemRetornoEfetuarOperacaoDetalhada = string.Empty;

            int formaPagamentoCodigo = Util.ToInt32((string)parametrosEntrada.formaPagamento);
            int codigoAbastecimento = Util.ToInt32((string)parametrosEntrada.codigoAbastecimento);
            string codigoFrentista = (string)parametrosEntrada.codigoFrentista;
            string senhaFrentista = (string)parametrosEntrada.senhaFrentista;
            string cpfCnpjCliente = (string)parametrosEntrada.cpfCnpjCliente;
            string cpfFidelidade = (string)parametrosEntrada.cpfFidelidade;
            // The amount arrives in cents, so "1550" becomes 15.50.
            double valorPago = Util.ToDouble((string)parametrosEntrada.valorPago) / 100;

            bool boSucessoRegistroPagamento = true;

            // Only code 0 means cash; any other code, for example 3, is treated as a card
            // transaction and is also passed on when reading the card data.
            ClassesFormaPagamento formaPagamento = ClassesFormaPagamento.DTEF;
            if (formaPagamentoCodigo == 0)
                formaPagamento = ClassesFormaPagamento.ValorEmDinheiro;

            PreVendaTEF preVendaTEF = null;
            TransacaoDTEF transacaoDTEF = null;
            AbastecimentoPendente abastecimentoPendente = null;
            // With a fuelling code of zero or less nothing is registered, preVendaTEF stays null
            // and the method falls through to the error reply at the end.
            if (codigoAbastecimento > 0)
            {
                // A result of 0 means this terminal has no pre-sale in progress, so a new one is
                // registered; any other value is the id of the pre-sale to reload.
                if (obterPreVendaTEFEmAndamentoPorTerminal(this.numeroTerminal) == 0)
                {
                    preVendaTEF = Operacao.RegistrarAbastecimentoSelecionadoPOSTEF(
                                                                    ControladorPOSDTEF.NumeroPDV
                                                                    , numeroTerminal
                                                                    , ControladorPOSDTEF.ImprimirDocumentoFiscalPOS
                                                                    , true
                                                                    , codigoAbastecimento
                                                                    , cpfCnpjCliente
                                                                    , null
                                                                    , out abastecimentoPendente
                                                                    , out strMensagemRetornoEfetuarOperacao
                                                                    , out strMensagemRetornoEfetuarOperacaoDetalhada);
                }
                else
                {
                    preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(obterPreVendaTEFEmAndamentoPorTerminal(this.numeroTerminal));
                }

                // Records the pre-sale as the one in progress for this terminal, so a repeated
                // request reloads it instead of registering the fuelling again.
                if (preVendaTEF != null)
                    atualizarPreVendaTEFEmAndamentoPorTerminal(preVendaTEF.Id, this.numeroTerminal);
            }

            if (preVendaTEF != null)
            {
                pos.GerarLog($"{pathMetodo} - PreVendaId: {preVendaTEF.Id}" , this.numeroTerminal);
                pos.GerarLog($"{pathMetodo} - Registrou abastecimento", this.numeroTerminal);
                // Sends the pre-sale id back to the terminal.
                api.Dados.idOperacaoAC = preVendaTEF.Id.ToString();

                // Only cash is checked here: paying 10.00 against a total of 12.50 fails the
                // request, while a card payment skips this test.
                if (formaPagamento == ClassesFormaPagamento.ValorEmDinheiro && valorPago < preVendaTEF.ValorTotal)
                {
                    boSucessoRegistroPagamento = false;
                    strMensagemRetornoEfetuarOperacao = "Valor pago é menor que o valor total da operação.";
                }

                if (boSucessoRegistroPagamento)
                {
                    // Configuration decides whether the attendant is found by password or by
                    // numeric code.
                    if (ControladorPOSDTEF.IdentificarFuncionarioAtravesSenha)
                        preVendaTEF.Atendente = Funcionario.RecuperarPorSenha(senhaFrentista);
                    else
                        preVendaTEF.Atendente = Funcionario.RecuperarPorCodigo(Util.ToInt32(codigoFrentista));

                    pos.GerarLog($"{pathMetodo} - Tratou atendente", this.numeroTerminal);

                    //*** --- Transação DTEF --- ***
                    if (formaPagamento == ClassesFormaPagamento.DTEF)
                    {
                        transacaoDTEF = obterDadosTransacaoTEF(parametrosEntrada.dadosTransacaoTEF, formaPagamentoCodigo);
                        // For card payments the amount approved in the transaction replaces the
                        // amount typed on the terminal.
                        valorPago = transacaoDTEF.Valor;
                        pos.GerarLog($"{pathMetodo} - Obteve dados transação TEF", this.numeroTerminal);
                    }

                    bool boSucessoAdicionarPagamento = true;
                    // A pre-sale reloaded with a payment already recorded keeps it; adding is
                    // skipped, the success flag stays true and only the receipts are fetched
                    // again.
                    if (preVendaTEF.ValorPago == 0)
                    {
                        preVendaTEF.ValorPago = valorPago;
                        boSucessoAdicionarPagamento = Operacao.AdicionarPagamentoPreVendaTEF(preVendaTEF
                                                                                                , null
                                                                                                , transacaoDTEF);
                    }
                    if (boSucessoAdicionarPagamento)
                    {
                        pos.GerarLog($"{pathMetodo} - Tratou pagamento", this.numeroTerminal);
                        // Receipts are fetched only in synchronous mode; failing to get them is
                        // logged but leaves the payment in place.
                        if (ControladorPOSDTEF.EmitirDocumentoFiscalModoSincrono)
                        {
                            if (obterComprovantes(preVendaTEF, false, ref api))
                                pos.GerarLog($"{pathMetodo} - Tratou comprovantes", this.numeroTerminal);
                            else
                                pos.GerarLog($"{pathMetodo} - NÃO obteve comprovantes", this.numeroTerminal);
                        }
                    }
                    else
                    {
                        string sErroAoRegistrarPagamento = "Erro ao registrar pagamento";
                        if (formaPagamento == ClassesFormaPagamento.DTEF)
                        {
                            // "DESFAZ" tells the terminal to undo the card transaction, identified
                            // in the message by its NSU and the pre-sale total.
                            api.Dados.resposta = "DESFAZ";
                            api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita(transacaoDTEF.NSU_DTEF, preVendaTEF.ValorTotal, sErroAoRegistrarPagamento);
                        }
                        else
                        {
                            api.Dados.resposta = "ERRO";
                            api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizada(sErroAoRegistrarPagamento);
                        }

                        pos.GerarLog($"{pathMetodo} - Falha ao registrar pagamento", this.numeroTerminal);

                        // The cancelled status is saved before the reserved fuellings are
                        // released, so the pre-sale no longer holds them.
                        preVendaTEF.Situacao = StatusPreVendaTEF.Cancelado;
                        Operacao.SalvarPreVendaTEF(preVendaTEF, false, false);
                        Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(preVendaTEF);
                        pos.GerarLog($"{pathMetodo} - Liberou reserva abastecimento", this.numeroTerminal);
                    }
                }
                else
                {
                    if (formaPagamento == ClassesFormaPagamento.DTEF)
                    {
                        //*** --- Transação DTEF --- ***
                        transacaoDTEF = obterDadosTransacaoTEF(parametrosEntrada.dadosTransacaoTEF, formaPagamentoCodigo);

                        api.Dados.resposta = "DESFAZ";
                        api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita(transacaoDTEF.NSU_DTEF, preVendaTEF.ValorTotal, strMensagemRetornoEfetuarOperacao);
                    }
                    else
                    {
                        // Cash paid below the total ends here, with the shortfall message set
                        // above.
                        api.Dados.resposta = "ERRO";
                        api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizada(strMensagemRetornoEfetuarOperacao);
                    }

                    pos.GerarLog($"{pathMetodo} - Falha na criação da preVendaTEF (1): " + strMensagemRetornoEfetuarOperacao, this.numeroTerminal);

                    // A pre-sale that failed the cash check is cancelled and saved just like one
                    // whose payment could not be added.
                    preVendaTEF.Situacao = StatusPreVendaTEF.Cancelado;
                    Operacao.SalvarPreVendaTEF(preVendaTEF, false, false);

                    // Releasing the reservation lets the same fuelling be selected again for a new
                    // sale.
                    Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(preVendaTEF);
                    pos.GerarLog($"{pathMetodo} - Liberou reserva abastecimento", this.numeroTerminal);
                }
            }
            else
            {
                // Reached when no pre-sale exists, so there is nothing to cancel or release here.
                if (formaPagamento == ClassesFormaPagamento.DTEF)
                {
                    //*** --- Transação DTEF --- ***
                    transacaoDTEF = obterDadosTransacaoTEF(parametrosEntrada.dadosTransacaoTEF, formaPagamentoCodigo);

                    api.Dados.resposta = "DESFAZ";
                    // When registration produced no pending fuelling the total reported is 0;
                    // carriage returns in the registration message are turned into spaces.
                    api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita(transacaoDTEF.NSU_DTEF, abastecimentoPendente != null ? abastecimentoPendente.ValorTotal : 0, strMensagemRetornoEfetuarOperacao.Replace("\r", " "));
                }
                else
                {
                    api.Dados.resposta = "ERRO";
                    api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizada(strMensagemRetornoEfetuarOperacao.Replace("\r", " "));
                }

                // The detailed registration message goes only to the log, while the short one goes
                // to the terminal.
                pos.GerarLog($"{pathMetodo} - Falha na criação da preVendaTEF (2): " + strMensagemRetornoEfetuarOperacaoDetalhada, this.numeroTerminal);
            }

            pos.GerarLog($"{pathMetodo} - Fim", this.numeroTerminal);

            // The reply is always returned as a RespostaApi; success or failure is carried in the
            // fields of api.Dados.
            return new RespostaApi<Api>(api);
        }
    }
}
