/*
 * Serves a card terminal's follow-up requests on the most recent pre-sale found for its terminal
 * number: reprinting the receipts, fetching the fiscal receipt once it is issued, or cancelling
 * the sale. Each request method builds a DTEF Api object, logs its start and end against
 * this.numeroTerminal, fills api.Dados and returns the Api wrapped in an anonymous object.
 * Cancelling saves the pre-sale through Operacao before releasing its fuelings, and the reply
 * tells the terminal whether a card transaction must be undone. A start-of-operation check and a
 * per-terminal dictionary of pre-sales in progress, shared on ControladorPOSDTEF, complete the
 * set.
 */
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Caixa = Melnorel.RenlaZa.Business.Caixa;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        /// <summary>
        /// Works on the latest pre-sale of the terminal, not on the id read from menuServico. With
        /// no pre-sale found, the Api goes back holding only what its constructor set. This path
        /// passes true to obterComprovantes, where the cancel path passes false.
        /// </summary>
        private dynamic apiReImprimeDocFiscal(int numeroTerminal, dynamic parametrosEntrada)
        {
            var api = new Melnorel.RenlaZa.POSWiFi.Business.DTEF.Api("apiReImprimeDocFiscal");

            var acao = "ReimprimeDocFiscal";
            pos.GerarLog(acao + " - Inicio", this.numeroTerminal);

            int idPreVenda = ((string)parametrosEntrada.menuServico).ToInt32();
            int numeroOperacaoAutomacao = ((string)parametrosEntrada.idOperacaoAC).ToInt32();
            PreVendaTEF preVendaTEF = null;
            preVendaTEF = obterUltimaPreVendaTEFPorTerminal(numeroTerminal);

            if (preVendaTEF != null)
            {
                pos.GerarLog(acao + " - Obteve prevendaTEF - ID: " + preVendaTEF.Id, this.numeroTerminal);

                if (obterComprovantes(preVendaTEF, true, ref api))
                    pos.GerarLog(acao + " - Tratou comprovantes", this.numeroTerminal);
                else
                    pos.GerarLog(acao + " - NÃO obteve comprovantes", this.numeroTerminal);
            }

            pos.GerarLog(acao + " - Fim", this.numeroTerminal);
            return new { api };
        }

        /// <summary>
        /// Unlike the reprint, this method fills resposta itself. With no pre-sale found, the
        /// response fields stay as the Api constructor left them.
        /// </summary>
        private dynamic apiConsultaDocFiscal(int numeroTerminal, dynamic parametrosEntrada)
        {
            var api = new Melnorel.RenlaZa.POSWiFi.Business.DTEF.Api("apiConsultaDocFiscal");

            var acao = "ConsultaDocFiscal";
            pos.GerarLog(acao + " - Inicio", this.numeroTerminal);

            int numeroOperacaoAutomacao = ((string)parametrosEntrada.codigoAbastecimento).ToInt32();
            PreVendaTEF preVendaTEF = null;

            preVendaTEF = obterUltimaPreVendaTEFPorTerminal(numeroTerminal);
            if (preVendaTEF != null)
            {
                pos.GerarLog(acao + " - Obteve prevendaTEF - ID: " + preVendaTEF.Id, this.numeroTerminal);

                // A receipt still pending or being issued is waited on through
                // AguardarComprovanteDocumentoFiscal, given the id and the
                // SegundosEsperaImpressaoDocumentoFiscal setting. The pre-sale is replaced by the
                // one returned, so the status test below sees the state after the wait.
                if (preVendaTEF.Situacao == StatusPreVendaTEF.AguardandoComprovanteFiscal
                    || preVendaTEF.Situacao == StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal)
                    preVendaTEF = Operacao.AguardarComprovanteDocumentoFiscal(preVendaTEF.Id, ControladorPOSDTEF.SegundosEsperaImpressaoDocumentoFiscal);

                // Only a finished pre-sale yields OK. Any other status, including one still
                // pending after the wait, answers ERRO and sends the customer to the till.
                if (preVendaTEF.Situacao == StatusPreVendaTEF.Finalizada)
                {
                    obterComprovantes2(preVendaTEF, false, ref api);
                    api.Dados.resposta = "OK";
                }
                else
                {
                    api.Dados.resposta = "ERRO";
                    api.Dados.mensagemErro = "Não foi possível obter o comprovante fiscal. Dirija-se ao PDV";
                }
            }

            pos.GerarLog(acao + " - Fim", this.numeroTerminal);
            return new { api };
        }

        private dynamic apiCancelaOperacao(int numeroTerminal, dynamic parametrosEntrada)
        {
            var api = new Melnorel.RenlaZa.POSWiFi.Business.DTEF.Api("apiCancelaOperacao");

            var acao = "CancelaOperacao";
            pos.GerarLog(acao + " - Inicio", this.numeroTerminal);

            int numeroOperacaoAutomacao = ((string)parametrosEntrada.idOperacaoAC).ToInt32();
            int formaPagamento = ((string)parametrosEntrada.formaPagamento).ToInt32();
            PreVendaTEF preVendaTEF = null;
            preVendaTEF = obterUltimaPreVendaTEFPorTerminal(numeroTerminal);

            if (preVendaTEF != null)
            {
                pos.GerarLog(acao + " - Obteve prevendaTEF - ID: " + preVendaTEF.Id, this.numeroTerminal);

                // A pre-sale that is already finished, awaiting its fiscal receipt or having it
                // issued has been settled at the till, so it is not cancelled and its receipts
                // are returned instead.
                if (preVendaTEF.Situacao == StatusPreVendaTEF.Finalizada
                    || preVendaTEF.Situacao == StatusPreVendaTEF.AguardandoComprovanteFiscal
                    || preVendaTEF.Situacao == StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal)
                {
                    pos.GerarLog(acao + " - PrevendaTEF já baixa ou em processo de baixa", this.numeroTerminal);

                    if (obterComprovantes(preVendaTEF, false, ref api))
                        pos.GerarLog(acao + " - Tratou comprovantes", this.numeroTerminal);
                    else
                        pos.GerarLog(acao + " - NÃO obteve comprovantes", this.numeroTerminal);
                }
                else
                {
                    pos.GerarLog(acao + " - PrevendaTEF ainda não baixada", this.numeroTerminal);

                    // Marks the pre-sale cancelled and finished and saves it before releasing the
                    // fuelings it reserved. The fuelings are therefore freed only after the
                    // cancellation is stored.
                    preVendaTEF.Situacao = StatusPreVendaTEF.Cancelado;
                    preVendaTEF.Finalizado = true;
                    Operacao.SalvarPreVendaTEF(preVendaTEF, false, false);
                    pos.GerarLog(acao + " - Cancelou prevendaTEF", this.numeroTerminal);

                    Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(preVendaTEF);
                    pos.GerarLog(acao + " - Liberou reserva abastecimento", this.numeroTerminal);

                    // With no card payment, the terminal is told simply to cancel (CANCELA).
                    // Otherwise DESFAZ asks it to undo the card transaction, and the message
                    // quotes the TEF NSU of the first card payment and the pre-sale total.
                    if (preVendaTEF.PagamentosComCartao.IsNullOrEmpty())
                    {
                        api.Dados.resposta = "CANCELA";
                        api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizada("");
                    }
                    else
                    {
                        {
                            api.Dados.resposta = "DESFAZ";
                            api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita(preVendaTEF.PagamentosComCartao.FirstOrDefault().NSUSistemaTEF, preVendaTEF.ValorTotal, "");
                        }
                    }
                }
            }
            else
            {
                pos.GerarLog(acao + " - PrevendaTEF não encontrada", this.numeroTerminal);
                api.Dados.resposta = "ERRO";
                api.Dados.mensagemErro = "OPERAÇÃO NÃO ENCONTRADA\r\n\r\nVerifique no PDV se a venda foi finalizada.";
            }
            // The operation id is echoed back in every branch, including when no pre-sale is
            // found.
            api.Dados.idOperacaoAC = numeroOperacaoAutomacao.ToString();

            pos.GerarLog(acao + " - Fim", this.numeroTerminal);
            return new { api };
        }

        /// <summary>
        /// Returns false with the message of the first failed check, in this order: fiscal issuing
        /// not initialised, then no open till for the PDV. The till lookup runs only when issuing
        /// is ready, and it also stores the till in the shared Sistema.UltimoCaixa.
        /// </summary>
        private bool validarInicioOperacao(out string mensagemInconsistencia)
        {
            bool valido = true;
            mensagemInconsistencia = string.Empty;

            if (!ControladorPOSDTEF.EmissaoDocumentoFiscalInicializada)
            {
                valido = false;
                mensagemInconsistencia = !ControladorPOSDTEF.MensagemInconsistenciaEmissaoDocumentoFiscal.IsNullOrTrimEmpty() ? ControladorPOSDTEF.MensagemInconsistenciaEmissaoDocumentoFiscal : "Não inicializou emissão de documento fiscal.";
            }

            if (valido)
            {
                Sistema.UltimoCaixa = Caixa.RecuperarUltimoCaixa((short)ControladorPOSDTEF.NumeroPDV, true);
                if ((Sistema.UltimoCaixa == null) || (Sistema.UltimoCaixa.Status == TiposStatusCaixa.Fechado))
                {
                    valido = false;
                    // The two-digit format turns PDV 3 into 03 in the message.
                    mensagemInconsistencia = string.Format("É necessário  abrir \no caixa no PDV {0}.", ControladorPOSDTEF.NumeroPDV.ToString("00"));
                }
            }

            return valido;
        }

        private void atualizarPreVendaTEFEmAndamentoPorTerminal(int idPreVendaTEF, int numeroTerminal)
        {
            // Inserts or overwrites, so each terminal keeps only the id of its latest pre-sale in
            // progress.
            if (!ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal.ContainsKey(numeroTerminal))
                ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal.Add(numeroTerminal, idPreVendaTEF);
            else
                ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal[numeroTerminal] = idPreVendaTEF;
        }

        /// <summary>
        /// Returns 0 when the terminal has no entry, so callers must read 0 as no pre-sale in
        /// progress.
        /// </summary>
        private int obterPreVendaTEFEmAndamentoPorTerminal(int numeroTerminal)
        {
            int idPreVendaEmAndamento = 0;

            if (ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal.ContainsKey(numeroTerminal))
                idPreVendaEmAndamento = ControladorPOSDTEF.PreVendaEmAndamentoPorTerminal[numeroTerminal];

            return idPreVendaEmAndamento;
        }
    }
}
