/*
 * Completes a payment-terminal pre-sale and turns its stored state into the reply sent back to the
 * terminal. If the pre-sale is not yet finished, it is finished first. It is then reloaded, and
 * its state picks one reply code. Confirmed sales get card receipts, fiscal text, barcodes and a
 * QR code. Pending sales report that the fiscal document is still awaited. Failed sales get an
 * error or an undo request, are marked done and have their reserved fuelings released.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using static Melnorel.RenlaZa.Business.Sistema;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        /// <summary>
        /// Fills api.Dados in place and returns false only on the error path; reimprimindo
        /// suppresses the change reply so a reprint returns the fiscal document directly.
        /// </summary>
        private bool obterComprovantes(PreVendaTEF preVendaTEF, bool reimprimindo, ref Melnorel.RenlaZa.POSWiFi.Business.DTEF.Api api)
        {
            var resultado = true;
            var idPreVendaTEF = preVendaTEF.Id;

            // Finishing is skipped once the pre-sale is in either finalized state, having its
            // fiscal document issued or flagged Finalizado, so repeated calls for the same
            // pre-sale do not finish it twice.
            if (preVendaTEF.Situacao != StatusPreVendaTEF.FinalizadaComComprovantes &&
                preVendaTEF.Situacao != StatusPreVendaTEF.FinalizadaSemComprovantes &&
                preVendaTEF.Situacao != StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal &&
                preVendaTEF.Finalizado == false)
                Operacao.EfetivarPreVendaTEF(preVendaTEF.Id, ControladorPOSDTEF.NumeroPDV);

            // Evicting drops the cached instance from the NHibernate session, so the next load
            // reads the state written while finishing instead of the stale object.
            Sessao.Evict(preVendaTEF);
            preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);

            if (preVendaTEF != null && preVendaTEF.Situacao == StatusPreVendaTEF.FinalizadaComComprovantes &&
                !preVendaTEF.TextoDocumentoFiscal.IsNullOrTrimEmpty())
            {
                // Any card payment makes this a card sale; only the first card payment supplies
                // receipts and transaction data.
                ClassesFormaPagamento formaDePagamentoVenda = preVendaTEF.PagamentosComCartao.IsNullOrEmpty() ? ClassesFormaPagamento.DinheiroOutros : ClassesFormaPagamento.Cartao;

                ComprovanteDocumentoFiscalPOS comprovanteFormatado =
                    Operacao.ObterComprovanteDocumentoFiscalPOS(preVendaTEF.TextoDocumentoFiscal, caracterQuebraLinha);

                if (formaDePagamentoVenda == ClassesFormaPagamento.Cartao)
                {
                    DetalhePagamentoCartao detalhePagamentoCartao =
                        preVendaTEF.PagamentosComCartao.FirstOrDefault();

                    api.Dados.resposta = "CONFIRMA";
                    if (detalhePagamentoCartao != null)
                    {
                        api.Dados.comprovante1Via = detalhePagamentoCartao.Comprovante1Via + saltoLinhas;
                        api.Dados.comprovante2Via = detalhePagamentoCartao.Comprovante2Via + saltoLinhas;
                        api.Dados.dadosTransacaoTEF = new { nsu = detalhePagamentoCartao.NSUSistemaTEF.ToString(), data = detalhePagamentoCartao.DataHoraTransacao.ToString("ddMMyyyy") };
                    }
                }
                else if (preVendaTEF.ValorTroco == 0 || reimprimindo)
                {
                    api.Dados.resposta = "DANFE";
                }
                else
                {
                    api.Dados.resposta = "TROCO";
                    api.Dados.valorTroco = string.Format("R$ {0}", preVendaTEF.ValorTroco.ToString("0.00"));
                }

                // Leading and trailing '@' are trimmed, and the via placeholder is replaced by a
                // label centred to numeroColunas.
                api.Dados.documentoFiscal = comprovanteFormatado.Principal.RemoverAcentos().Trim('@').Replace(@"@@tipo_via@@", Util.CentralizarTexto("Via consumidor", numeroColunas));
                // A contingency document needs a second copy labelled for the establishment;
                // otherwise this is empty.
                api.Dados.contingencia =
                    comprovanteFormatado.Contingencia
                        ? comprovanteFormatado.Principal.RemoverAcentos()
                            .Trim('@')
                            .Replace(@"@@tipo_via@@", Util.CentralizarTexto("Via estabelecimento", numeroColunas))
                        : "";

                if (comprovanteFormatado.Tipo == TiposDocumentoFiscal.NFCe)
                {
                    // The NFC-e access key is split at position 22 into two barcodes; Substring
                    // throws if the key is shorter than 22 characters.
                    api.Dados.barCode1 = comprovanteFormatado.ChaveAcesso.SubstringEx(22);
                    api.Dados.barCode2 = comprovanteFormatado.ChaveAcesso.Substring(22);
                }

                api.Dados.qrCode = comprovanteFormatado.QRCode;

                api.Dados.documentoInfoAdic = comprovanteFormatado.InformacoesAdicionais + saltoLinhas;
                api.Dados.comprovanteDinheiro = "";
                api.Dados.mensagemErro = "";
            }
            else if (preVendaTEF != null && ((preVendaTEF.Situacao == StatusPreVendaTEF.Finalizada ||
                                              preVendaTEF.Situacao == StatusPreVendaTEF.FinalizadaSemComprovantes ||
                                              preVendaTEF.Situacao == StatusPreVendaTEF.ProcessandoEmissaoComprovanteFiscal)))
            {
                // The sale is finished or its fiscal document is being issued, but the fiscal
                // text is not ready yet; the result stays true so the terminal can ask again.
                api.Dados.resposta = "AGUARDADOCFISCAL";
            }
            else
            {
                resultado = false;
                string mensagemErro = "Erro ao finalizar a venda no PDV.";
                // Without a card payment there is nothing to undo, so a plain error is sent; a
                // missing pre-sale falls through to the undo reply with empty transaction data.
                if (preVendaTEF != null && preVendaTEF.PagamentosComCartao.IsNullOrEmpty())
                {
                    api.Dados.resposta = "ERRO";
                    api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizada(mensagemErro);
                }
                else
                {
                    api.Dados.resposta = "DESFAZ";
                    DetalhePagamentoCartao card = preVendaTEF?.PagamentosComCartao.FirstOrDefault();

                    if (card != null)
                    {
                        api.Dados.dadosTransacaoTEF = new { nsu = card.NSUSistemaTEF.ToString(), data = card.DataHoraTransacao.ToString("ddMMyyyy") };
                        api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita(card.NSUSistemaTEF, preVendaTEF.ValorTotal, mensagemErro);
                    }
                    else
                    {
                        api.Dados.mensagemErro = obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita("", 0, mensagemErro);
                    }
                }

                // Reloaded before the update, and marking Finalizado makes the check before
                // finishing skip this pre-sale on any later call.
                preVendaTEF = DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);
                if (preVendaTEF != null)
                {
                    preVendaTEF.Finalizado = true;
                    Operacao.SalvarPreVendaTEF(preVendaTEF, false, false);
                    // Releases the fuelings this pre-sale had reserved so they can be sold again.
                    Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(preVendaTEF);
                    pos.GerarLog("Liberou reserva abastecimento", numeroTerminal);
                }
            }

            return resultado;
        }
    }
}
