/*
 * Closes, cancels and builds SmartPOS sales through static methods that share state held on PDV:
 * the current sale, the pre-account ticket being edited and the defaults for the next item.
 * SmartPos totals the payments, settles change, then emits a SAT receipt, NFC-e or NF-e, finalizes
 * the sale and starts a new operation; when the fiscal step fails it calls CancelarVendaSmartPos,
 * which asks the fiscal device to cancel and, unless that fails, has CancelarSmartPos queue every
 * database reversal into one transaction. EfetivarVendaPreConta turns the effective items of an open ticket
 * into sale items: each passes ValidarEntidadeItemVenda and the price, quantity and total checks,
 * then VenderItem opens the receipt on the first item and AdicionarItem persists it and moves
 * stock.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.SAT;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Has no fields of its own. Several steps read PDV.VendaAtual, PDV.FichaEmEdicao and
    /// PDV.DadosProximoItemVenda next to the sale passed in, so those globals have to describe the
    /// same operation while any of these methods runs.
    /// </summary>
    public class FinalizarOperacao
    {
        /// <summary>
        /// Metodo utilizado para finalizar e imprimir um cupom de uma operação smartPos
        /// </summary>
        /// <param name="VendaAtual">Venda a ser finalizada</param>
        /// <param name="subtotalizouCupom">Parametro de retorno indicando se foi realizado subtotalização do cupom</param>       
        /// <param name="ocorreuFalha">Parametro de retorno com true caso tenha ocorrido falha em algum momento e precise realizar o cancelamento da venda</param>       
        /// <returns>Retorna true se a finalização ocorreu com sucesso, ou false caso contrário</returns>
        public static bool SmartPos(Data.Venda VendaAtual, ref bool subtotalizouCupom, ref bool ocorreuFalha, ref bool retornarCaixaLivreMesmoEmCasoDeErro, bool limparSessao)
        {
            // Passes a null SAT result, so when the sale needs a SAT receipt the receipt is always
            // requested inside the full overload rather than reused from an earlier attempt.
            return SmartPos(null, VendaAtual, ref subtotalizouCupom, ref ocorreuFalha, ref retornarCaixaLivreMesmoEmCasoDeErro, limparSessao);
        }

        /// <summary>
        /// Método utilizado para finalizar e imprimir um cupom de uma operação smartPos
        /// </summary>
        /// <param name="VendaAtual">Venda a ser finalizada</param>
        /// <param name="subtotalizouCupom">Parametro de retorno indicando se foi realizado subtotalização do cupom</param>       
        /// <param name="ocorreuFalha">Parametro de retorno com true caso tenha ocorrido falha em algum momento e precise realizar o cancelamento da venda</param>       
        /// <param name="retornarCaixaLivreMesmoEmCasoDeErro">Parametro que informa se deve retornar a tela principal de abastecimento ocasos de erro na venda</param>       
        /// <param name="limparSessao">DEFINE SE ZERAR A SESSÃO DE CONTEXTO DO NHIBERNATE AO FINAL DA VENDA</param>
        /// <returns>Retorna true se a finalização ocorreu com sucesso, ou false caso contrário</returns>
        public static bool SmartPos(RetornoSAT retornoSAT, Data.Venda VendaAtual, ref bool subtotalizouCupom, ref bool ocorreuFalha, ref bool retornarCaixaLivreMesmoEmCasoDeErro, bool limparSessao)
        {
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Iniciando método 'FinalizarOperação'");
            // Both output flags are reset at entry, so a caller that reuses its variables between
            // attempts starts from false on every call.
            ocorreuFalha = false;
            subtotalizouCupom = false;
            double valorPago = 0;
            var tipoFormaPagamento = ClassesFormaPagamento.Nenhuma;
            bool vendaNaoIniciada = !(VendaAtual == null || !VendaAtual.Iniciada || VendaAtual.TipoVenda == TiposVenda.Normal || VendaAtual.TipoVenda == TiposVenda.RPS) || VendaAtual.TipoOrigemVenda == TiposOrigemVenda.Automatica;
            // Set before any fiscal document is built, so the SAT, NFC-e and NF-e generators
            // called further down all see the same PIS/COFINS base rule for this sale.
            VendaAtual.ExcluiIcmsBaseCalcPisCofins = PDV.ExcluiICMSPISCOFIS();
            var valorTotalLiquido = 0d;            
            List<Data.Pagamento> pagamentos;
            // Only a sale that has been started (its receipt opened by VenderItem/PDV.AbrirCupom)
            // can be closed here; any other state throws at once, before payments, change or
            // documents are touched.
            if (VendaAtual.Iniciada)
            {
				if(VendaAtual != null)
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Adicionando pagamentos");
				else
					CacheDados.gravaLogSmartPos("Venda atual nula");
                // ToList takes a snapshot of the payments at this point; the change loop, the
                // change settlement and the final prazo check all work on this list, while the
                // withdrawal step and NF-e checks read VendaAtual.Pagamentos again.
                pagamentos = VendaAtual.Pagamentos.ToList();
				if (VendaAtual != null)
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Adicionando o valor total: {0}", VendaAtual.ValorTotalLiquido));
				else
					CacheDados.gravaLogSmartPos("Venda Atual é nula");
                valorTotalLiquido = VendaAtual.ValorTotalLiquido;

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Limpando o troco");
                // Change items are rebuilt from scratch on every attempt, so finishing the same
                // sale twice after a failed try does not stack duplicate change entries.
                VendaAtual.ItensTroco.Clear();
            }
            else
                throw new Exception("Tentativa de finalizar operação desconhecida");

            var recebeuTEF = false;
            bool contemPagamentoTrocoCartaoFrete = false;
            var valorTotalDinheiro = 0d;
            var valorTotalCheque = 0d;
            Data.Pagamento PagtoDinheiro = null;
            // Sums every payment, rounding after each addition (10.10 + 20.20 gives 30.30, not
            // 30.299999…). After the loop tipoFormaPagamento and PagtoDinheiro hold the last
            // payment's class and object, which the change rules below rely on. TEF payments are
            // kept out of the cash and cheque totals: a cheque consulted through TEF sets
            // recebeuTEF and is not added to valorTotalCheque.
            foreach (Data.Pagamento pgto in pagamentos)
            {
                valorPago = Math.Round(valorPago + pgto.Valor, 2);
                tipoFormaPagamento = pgto.FormaPagamento.Classe;
                PagtoDinheiro = pgto;

                // Null-conditional access makes a credit payment without card details count as
                // non-TEF instead of throwing.
                bool contemPagamentoTEF = pgto.FormaPagamento.Classe == ClassesFormaPagamento.CartaoCredito && pgto.DetalhePgtoCartao?.TipoTEF == TiposTEF.Digitado;
                // Only the first cheque in the detail decides whether the whole cheque payment was
                // consulted through TEF.
                bool contemPagamentoChequeComConsulta = pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque && (pgto.DetalhePgtoCheques != null && !Util.IsNullOrEmpty(pgto.DetalhePgtoCheques.Cheques) && pgto.DetalhePgtoCheques.Cheques.ElementAt(0).ConsultadoAtravesTEF);   
                if (contemPagamentoTEF || contemPagamentoChequeComConsulta) recebeuTEF = true;
                else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro) valorTotalDinheiro = Math.Round(valorTotalDinheiro + pgto.Valor, 2);
                else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque) valorTotalCheque = Math.Round(valorTotalCheque + pgto.Valor, 2);
                // Freight-card change is allowed only when the card permits it and the definitive
                // card has been identified; a card found only provisionally does not open the
                // change flow.
                if (pgto.DetalhePgtoCartao?.Cartao?.PermitirTrocoCartaoFrete == true && pgto.DetalhePgtoCartao.CartaoDefinitivoIdentificado)
                {
                    contemPagamentoTrocoCartaoFrete = true;
                }           
            }

            bool vendaAutomatica = VendaAtual != null && VendaAtual.Iniciada && VendaAtual.TipoOrigemVenda == TiposOrigemVenda.Automatica;
            // Input is locked only for TEF receipts on manual sales; automatic sales have no
            // operator at the keyboard.
            if (recebeuTEF && !vendaAutomatica) Sistema.TravarTecladoMouse(true);

            // Change is the amount paid minus the net total, rounded to cents: paid 50.00 on a
            // total of 43.27 gives 6.73. Zero or a negative value skips the change block entirely.
            double valorTroco = Math.Round(valorPago - valorTotalLiquido, 2);
            List<ValorFormaTroco> operacoesTroco = null;
            List<DocumentoQuitacaoPostoFacil> documentosQuitacao = null;
            List<DocumentoQuitacaoPostoFacil> documentosQuitacaoParceiro = null;
            List<DocumentoQuitacaoPostoFacil> todosDocumentosQuitacao = null;
            Dictionary<FormasTroco, ItemTrocoOperacao> dictDadosDevolucao = new Dictionary<FormasTroco, ItemTrocoOperacao>();
            // Change is settled unless the only reason for it is card overpayment. Example: a
            // single credit card of 100.00 on a 90.00 sale gives 10.00 of change, but the last
            // class is CartaoCredito with no cash, cheque or freight card, so the block is skipped
            // and no change items are produced.
            if (valorTroco > 0 && ((tipoFormaPagamento != ClassesFormaPagamento.CartaoCredito || valorTotalDinheiro > 0) || (valorTotalCheque > 0) || (contemPagamentoTrocoCartaoFrete)))
            {
                bool cancelarUltimoPagamento = false;
                // Only cash, cheque or freight-card change go through TratarFormasTrocoOperacao;
                // when the outer test passed only because the last payment was not a card,
                // cancelarUltimoPagamento stays false and the sale continues with no change items.
                if (valorTotalDinheiro > 0 || valorTotalCheque > 0 || (contemPagamentoTrocoCartaoFrete))
                {
                    HaverAdiantamento HaverAdiantamento = null;
                    todosDocumentosQuitacao = new List<DocumentoQuitacaoPostoFacil>();

                    TiposOperacaoGeradoraTroco tipoOperacao = VendaAtual != null && VendaAtual.Iniciada ? TiposOperacaoGeradoraTroco.Venda : TiposOperacaoGeradoraTroco.Devolucao;
                    // TratarFormasTrocoOperacao fills the settlement documents, any advance credit
                    // and the per-form change items through its ref arguments. A false result
                    // means the change could not be settled, which leads below to reversing the
                    // payment and returning false.
                    if (PDV.TratarFormasTrocoOperacao(tipoOperacao, pagamentos, ref operacoesTroco, valorTroco, ref documentosQuitacao, ref documentosQuitacaoParceiro, ref HaverAdiantamento, ref dictDadosDevolucao))
                    {
                        if (!Util.IsNullOrEmpty(documentosQuitacao)) todosDocumentosQuitacao.AddRange(documentosQuitacao);
                        if (!Util.IsNullOrEmpty(documentosQuitacaoParceiro)) todosDocumentosQuitacao.AddRange(documentosQuitacaoParceiro);
                    }
                    else
                        cancelarUltimoPagamento = true;
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Verifica status da variável cancelarUltimoPagamento: {0}", cancelarUltimoPagamento));
                    // The advance credit and change items are attached only after a successful
                    // settlement, so a failed attempt leaves the sale's change list empty as
                    // cleared above.
                    if (!cancelarUltimoPagamento)
                    {
                        if (PDV.VendaAtual.Iniciada)
                            if (HaverAdiantamento != null)
                                VendaAtual.HaverGerado = HaverAdiantamento;
                        if (VendaAtual.Iniciada)
                        {
                            // Each change item gets its back-reference to the sale before being
                            // added, so it is saved with the sale when it is finalized.
                            foreach (ItemTrocoOperacao ItemDevolucao in dictDadosDevolucao.Values)
                            {
                                ItemDevolucao.Venda = VendaAtual;
                                VendaAtual.ItensTroco.Add(ItemDevolucao);
                            }
                        }
                    }
                }
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Verifica status da variável cancelarUltimoPagamento: {0}", cancelarUltimoPagamento));
                // Reversal depends on the last payment: for a credit card, if the snapshot holds
                // more than one TEF payment every payment is cancelled, otherwise only the last
                // one plus any pending DTEF transaction; for other classes only the last payment.
                // The method then returns false without setting ocorreuFalha, so the caller sees a
                // failure that does not ask for the sale to be cancelled.
                if (cancelarUltimoPagamento)
                {
                    if (tipoFormaPagamento == ClassesFormaPagamento.CartaoCredito)
                    {
                        int qdTefs = Pagamento.ObterQuantidadePagamentosTEF(pagamentos);
                        if (qdTefs > 1)
                        {
                            PDV.cancelarTodosPagamentosOperacaoAtualSmartPos();
                        }
                        else
                        {
                            PDV.cancelarUltimoPagamentoOperacaoAtualSmartPos();
                            if (Sistema.DTEFInicializado) PDV.CancelarPendenciasDTEF();
                        }
                    }
                    else
                    {
                        PDV.cancelarUltimoPagamentoOperacaoAtualSmartPos();
                    }
                    return false;
                }
            }

            string mensagemImpressao = null;
            bool impressaoSATRealizada = false;
            string caminhoBackupCFeSAT = null;
            if (VendaAtual.Iniciada)
            {
                bool erroPgto = false;
                IList<Data.Pagamento> pagamentosPagamentoNaoRealizado = new List<Data.Pagamento>();
                // Card payments carrying a withdrawal amount are gathered first and updated in a
                // second pass.
                foreach (var pgtos in VendaAtual.Pagamentos)
                {
                    if (pgtos.DetalhePgtoCartao != null && pgtos.DetalhePgtoCartao.ValorSaque > 0)
                    {
                        pagamentosPagamentoNaoRealizado.Add(pgtos);
                    }

                }

                // Adds the withdrawal into the payment value: a card payment of 80.00 with a 20.00
                // withdrawal becomes 100.00. This happens after valorTroco was computed from the
                // unchanged amounts, so the withdrawal never counts as change.
                foreach (var pgto in pagamentosPagamentoNaoRealizado)
                {
                    if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.ValorSaque > 0)
                    {
                        pgto.Valor = Math.Round(pgto.DetalhePgtoCartao.ValorSaque + pgto.Valor, 2);
                    }

                }

				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Verifica status da variável erroPgto: {0}", erroPgto));
                if (erroPgto)
                {
                    ocorreuFalha = true;
                    return false;
                }

                // Spreads change across the payment forms using the values as they stand after the
                // withdrawal step and the sale's net total.
                FormaPagamento.AtribuirTrocoPorFormasPagamento(VendaAtual.Pagamentos.ToList(), VendaAtual.ValorTotalLiquido);

                // A special-price customer set without a registered or walk-in customer is applied
                // to the sale here, before any fiscal document reads the customer and prices.
                if (VendaAtual.ClientePrecoEspecial != null && VendaAtual.ClientePrecoEspecial.Id > 0 
                    && VendaAtual.Cliente == null && VendaAtual.ClienteAvulso == null)
                {
                    bool acrescimo = false;
                    if (VendaAtual != null)
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Atribuindo preço especial para o cliente: {0}", VendaAtual.ClientePrecoEspecial.Id));
                    else
                        CacheDados.gravaLogSmartPos("Venda Atual é nula");

                    PDV.AtribuirCliente(VendaAtual.ClientePrecoEspecial, VendaAtual.Conveniado, VendaAtual.Veiculo, ref acrescimo);
                }

                if (VendaAtual != null)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Venda Atual: {0}", VendaAtual.TipoVenda));
                else
                    CacheDados.gravaLogSmartPos("Venda Atual é nula");

                //Nessa parte a venda já está com todos os valores,quantidades e presaultes definidos, mas o calculo de preço do encerrante ainda não foi feito.

                if (CacheDados.ExecutandoAplicativoPDV && Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                    VendaAtual = Venda.CalcularEncerrantesAbastecimentosSemAutomacao(VendaAtual);

                // finalizouVenda records whether Venda.Finalizar has already run in one of the
                // branches below, so the fallback near the end does not finalize a second time.
                // exceptionHandler keeps an NF-e error so it can be rethrown only after the sale
                // is finalized.
                bool finalizouVenda = false;
                string textoComplementarNFCe = "";
                bool gerouNFCe = false;
                bool cancelarVenda = false;
                string urlConsultaNFCe = null;
                Exception exceptionHandler = null;

				if (VendaAtual != null)
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Venda Tipo: {0}", VendaAtual.TipoVenda));
				else
					CacheDados.gravaLogSmartPos("Venda Atual é nula");
                // validbagoNFe marks the sale as a candidate for an NF-e: it starts true only when
                // NF-e is active, no manual NF link is pending and the station is not in garage
                // mode, and branches below may clear it.
                bool validbagoNFe = false;
                if (Sistema.NFeAtiva && PDV.VinculoNFManual == null && !Sistema.Registro.PostoGaragem)
				{
					CacheDados.gravaLogSmartPos("NFe Ativa, vinculo manual = null e não é posto garagem.");
                    validbagoNFe = true;
				}

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Verifica status da variável cancelarVenda: {0}", cancelarVenda));
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Tipo documento fiscal venda:: {0}", VendaAtual.TipoDocumentoFiscal));
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Tipo documento fiscal:: {0}", DocumentoFiscal.TipoDocumentoFiscalAtual));

                // The POS WiFi app can close only SAT or not-yet-typed sales; any other document
                // type sends the sale straight to the cancellation path.
                if (CacheDados.ExecutandoAplicativoPOSWiFi && (VendaAtual.TipoDocumentoFiscal != TiposDocumentoFiscal.CupomFiscalSatEletronico && VendaAtual.TipoDocumentoFiscal != TiposDocumentoFiscal.Nullable))
                    cancelarVenda = true;

                if (!cancelarVenda)
                {
                    //Emissão do Cupom Fiscal SAT                  
                    if (!PDV.RegistrandoOperacaoPerdaOuConsumoProprio && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalSatEletronico)
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Realizando operação SAT.");

                        // Exceptions from the SAT call are logged and swallowed; retornoSAT then
                        // keeps whatever value it had on entry (null through the short overload),
                        // which the test below turns into cancelarVenda.
                        try
                        {                           			
							if(VendaAtual != null)
								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Antes de entrar no método RealizarOperacaoSAT - Antes de entrar no método RealizarOperacaoSAT - Venda: {0}", VendaAtual.Id));
							else
								CacheDados.gravaLogSmartPos("Venda Atual é nula");

							// textoComplementarNFCe is still the empty string at this point, so
							// the SAT document carries no extra text from this method.
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Antes de entrar no método RealizarOperacaoSAT - Texto complementar: " + textoComplementarNFCe);
                            retornoSAT = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.EmitirVendaNormal, VendaAtual, textoComplementarNFCe);				
                        }
                        catch (Exception e)
                        {
                            CacheDados.gravaLogSmartPos("Erro ao retornar dados do SAT");
                            CacheDados.gravaLogSmartPos("Exception: " + e.Message);
                        }

						if (retornoSAT != null)
						{
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Sucesso operação: {0}", retornoSAT.SucessoOperacao));
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT ArquivoCFeSAT: " + retornoSAT.ArquivoCFeSAT);
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Mensagem SEFAZ: " + retornoSAT.MensagemSEFAZ);
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Descrição Retorno: " + retornoSAT.DescricaoRetorno);
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Código Retorno: " + retornoSAT.CodigoRetorno);
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Código Mensagem Sefaz: " + retornoSAT.CodigoMensagemSEFAZ);
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT Chave Acesso: " + retornoSAT.ChaveAcessoCFe);
						}
						else
							CacheDados.gravaLogSmartPos("Retorno do SAT é nulo");

						
                        // Only a successful SAT operation finalizes the sale; a missing result or
                        // SucessoOperacao false both fall to the else branch and cancel.
                        if (retornoSAT != null && retornoSAT.SucessoOperacao)
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Retorno do SAT foi um sucesso.");
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Chamou o método Business.Venda.Finalizar");

                            Venda.Finalizar(VendaAtual);

                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Finalizou o método 'Finalizar(VendaAtual)'");

                            finalizouVenda = true;
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Verifica status da variável finalizouVenda: {0}", finalizouVenda));

                            caminhoBackupCFeSAT = retornoSAT.CaminhoBackupArquivoCFeSAT;

                            //Escolhe modelo de impressão do extrato do SAT a ser utilizado de acordo com as formas de pagamento, fixando no ModelosImpressaoExtratoCFeSAT.NaoFiscal caso alguma seja a prazo
                            if (PDV.ContemPagamentoAPrazo(VendaAtual.Pagamentos.ToList()))
                                ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado = ModelosImpressaoExtratoCFeSAT.NaoFiscal;
                            
                            // A pre-sale TEF that prints on the POS gets the document handed over
                            // instead of printed locally: the raw CF-e XML when the POS asks for
                            // XML, otherwise extract text formatted to the compressed-font width
                            // read from the profile.
                            if (PDV.PreVendaTEFAtual != null && PDV.PreVendaTEFAtual.ImpressaoViaPOS)
                            {
                                int larguraFonteComprimida = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_UJ_LARGURA_FONTE_NAO_FISCAL_COMPRIMIDA));
                                if (PDV.PreVendaTEFAtual.RequerXmlDocumentoFiscal)
                                    PDV.PreVendaTEFAtual.TextoDocumentoFiscal = retornoSAT.ArquivoCFeSAT;
                                else
                                    PDV.PreVendaTEFAtual.TextoDocumentoFiscal = ComunicacaoSAT.GerarTextoExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, false, VendaAtual, ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado, larguraFonteComprimida);
                            }
                            else
                            {
                                string textoImpressaoSAT = null;
                                // The extract is printed unless the selected model is Nenhum; the
                                // printed text comes back through textoImpressaoSAT.
                                if (ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado != ModelosImpressaoExtratoCFeSAT.Nenhum)
                                {
                                    impressaoSATRealizada = ComunicacaoSAT.ImprimirExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, false, VendaAtual, out textoImpressaoSAT);
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Extrato enviado pelo SAT: \n" + textoImpressaoSAT);
                                }

                                // With e-mail configured, mensagemImpressao gets a non-fiscal
                                // text: the printed text is reused when the model already is
                                // NaoFiscal, otherwise a NaoFiscal version is generated from the
                                // CF-e. With model Nenhum and NaoFiscal unselected, a fresh text
                                // is generated because nothing was printed.
                                if (Sistema.EnvioEmailConfigurado)
                                {
                                    if (ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado == ModelosImpressaoExtratoCFeSAT.NaoFiscal)
                                        mensagemImpressao = textoImpressaoSAT;
                                    else
                                        mensagemImpressao = ComunicacaoSAT.GerarTextoExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, false, VendaAtual, ModelosImpressaoExtratoCFeSAT.NaoFiscal);                                        
                                }
                            }
                        }
                        else
                        {
							CacheDados.gravaLogSmartPos(string.Format("Variavel cancelarVenda = {0}, ocorreu erro durante o processo do SAT", cancelarVenda));
                            cancelarVenda = true;
                        }
                    }

                    bool podeEmitirNFCe = false;

                    // A sale without a fiscal document type picks one now from
                    // DocumentoFiscal.TipoDocumentoFiscalAtual: NF-e mode only validates whether
                    // an NF-e can be issued and cancels when it cannot; any other mode tries an
                    // NFC-e when NFC-e is active.
                    if (!PDV.RegistrandoOperacaoPerdaOuConsumoProprio && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.Nullable)
                    {                       
                        if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalEletronica)
                        {
                            //Verifica se a sistema irá emitir a NFe

                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Verifica possibilidade de emissão da NF-e");
                            var validacaoNFe = DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(DocumentoFiscal.TipoDocumentoFiscalAtual);

                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - pode emitir NF-e: {0}", validacaoNFe.Sucesso));
                            if (!validacaoNFe.Sucesso)
                                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + "SmartPOS/PDV/FinalizarOperacao - Emissão de NF-e não permitida, motivo: " + validacaoNFe.Mensagem);

                            // In NF-e mode the validation result both enables the NF-e step
                            // further down and decides cancellation: a failed validation leaves
                            // validbagoNFe false and cancelarVenda true.
                            validbagoNFe = validacaoNFe.Sucesso;
                            cancelarVenda = !validbagoNFe;
                        }
                        else
                        {
                            string textoComplemetarNfce = "";
                            if (Sistema.NFCeAtiva)
                            {
                                var validacaoNFCe = DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.NotaFiscalConsumidorEletronica);
                                podeEmitirNFCe = validacaoNFCe.Sucesso;

                                // The NFC-e is generated when emission is allowed and either no
                                // NF-e is pending or the current document type is NFC-e itself.
                                // Example: NF-e active and the current type NFC-e gives
                                // validbagoNFe true, yet the NFC-e is still generated and the NF-e
                                // may later cover it.
                                if (podeEmitirNFCe && (!validbagoNFe ||
                                    DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalConsumidorEletronica))
                                {
                                    CacheDados.gravaLogSmartPos("Gerando a NFCe");
                                    // Besides the success flag, the generator returns the
                                    // consultation URL through urlConsultaNFCe.
                                    gerouNFCe = PDV.gerarNFCeSmartPos(out urlConsultaNFCe);

                                    if (gerouNFCe)
                                    {
										CacheDados.gravaLogSmartPos("NFCe Gerada");
										CacheDados.gravaLogSmartPos("Finalizando venda atual");
                                        Venda.Finalizar(VendaAtual);

										CacheDados.gravaLogSmartPos("Venda atual finalizada");

                                        // As with SAT, a POS that prints for itself receives
                                        // either the document XML or the DANFE text produced by
                                        // TratarImpressaoDanfeNFCe instead of a local print.
                                        if (PDV.PreVendaTEFAtual != null && PDV.PreVendaTEFAtual.ImpressaoViaPOS)
                                        {
                                            if (PDV.PreVendaTEFAtual.RequerXmlDocumentoFiscal)
                                            {
                                                PDV.PreVendaTEFAtual.TextoDocumentoFiscal = DocumentoFiscal.ObterArquivoXmlDocumentoFiscal(PDV.VendaAtual);
                                            }
                                            else
                                            {
                                                NFCe.TratarImpressaoDanfeNFCe(VendaAtual, out textoComplemetarNfce, false, true);
                                                PDV.PreVendaTEFAtual.TextoDocumentoFiscal = textoComplemetarNfce;
                                            }
                                        }
                                        else
                                        {
                                            if (NFCe.ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.NaoFiscal)                                                
                                                mensagemImpressao = textoComplemetarNfce;                                                
                                        }

                                        // A generated NFC-e finalizes the sale and explicitly
                                        // clears cancelarVenda, so this outcome wins over nothing
                                        // else set earlier in this branch.
                                        finalizouVenda = true;
                                        cancelarVenda = false;
                                    }
                                    else
									{
										CacheDados.gravaLogSmartPos("Erro ao gerar a NFCe");
                                        // A failed NFC-e generation cancels the sale. When
                                        // emission was not allowed at all, neither flag is set
                                        // here, and the Nullable test further down decides what
                                        // happens.
                                        cancelarVenda = true;
									}
                                }
                            }
                        }
                    }

                    // The bonus service is notified only when no branch asked for cancellation.
                    if (!cancelarVenda)
                    {
                        //Tarefa realizada após a finalização normal de uma venda que enviará dados para pontuação da CBSBonus
                        APIs.CRMBonus.Servico.FinalizarVenda();
                    }


                    //Emite NF-e se podemos e foi pedido
                    if (!cancelarVenda)
                    {
                        // NF-e emission runs only for a non-cancelled sale that is still an NF-e
                        // candidate; all exceptions inside are captured and rethrown after
                        // finalization.
                        if (validbagoNFe)
                        {
                            try
                            {
                                // An NF-e needs a registered customer that is not the
                                // preferential-consumer profile, or a walk-in customer, and the
                                // sale must contain no service items; otherwise this whole step is
                                // skipped.
                                if (((VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && !(VendaAtual.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor()) || VendaAtual.ClienteAvulso != null) && !Venda.VerificarSeVendaContemItensServico(VendaAtual))
                                {
                                    // When the sale already carries a SAT receipt, or an NFC-e
                                    // that may be covered by an NF-e, a prazo customer whose
                                    // parameter 7 reads "s" and who paid with a prazo note or
                                    // freight letter loses the NF-e.
                                    if ((VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalSatEletronicoContingencia || 
                                        VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalSatEletronico) || 
                                        (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalConsumidorEletronica && NFCe.PermiteAcobertarNFCe))
                                    {
                                        //Venda com cliente de prazo não é permitida emissão de NFe, portanto setamos como false
                                        if ((VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && !(VendaAtual.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor()) && (VendaAtual.Cliente.Prazo != null && VendaAtual.Cliente.Prazo.Id > 0) &&
                                    VendaAtual.Cliente.LerParametro(7) == "s" && (PDV.ContemPagamentoNotaPrazo(VendaAtual.Pagamentos.ToList()) || PDV.ContemPagamentoCartaFrete(VendaAtual.Pagamentos.ToList())))
                                            validbagoNFe = false;
                                    }

                                    if (validbagoNFe)
                                    {
                                        // valor decides whether the NF-e is emitted: always for
                                        // loss or own-consumption; with NFC-e active and covering
                                        // not applicable (or NF-e mode) only when no NFC-e was
                                        // generated and the customer data validates; otherwise
                                        // always on POS WiFi, or by asking the operator when the
                                        // profile flag is "s", the sale is not automatic and
                                        // covering is not blocked.
                                        bool valor = false;
                                        if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                                        {
                                            valor = true;
                                        }
                                        else
                                        {
                                            if (Sistema.NFCeAtiva && (!(NFCe.PermiteAcobertarNFCe && podeEmitirNFCe != false) || DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalEletronica))
                                            {
                                                if (!gerouNFCe)
                                                {
                                                    valor = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(VendaAtual.Cliente != null ? VendaAtual.Cliente : (object)VendaAtual.ClienteAvulso);
                                                }
                                            }
                                            else
                                            {
                                                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                                {
                                                    valor = true;
                                                }
                                                else if (!PDV.VendaAtual.IsAutomatica && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_UJ_NF_AVULSA_EXIBE_MENSAGEM) == "s" && !CacheDados.BloquearNFeAcobertamento)
                                                {
                                                    valor = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja vincular esta venda a uma NF-e ?", TiposMensagem.Pergunta, false);
                                                }
                                            }
                                        }
                                        if (valor)
                                        {
                                            NFModelo1 NF = NotaFiscalEletronica.EmitirNotaFiscalEletronica(VendaAtual);

                                            // A null note means failure. The note is recorded and
                                            // the sale finalized only when the sale's own document
                                            // type is NotaFiscalEletronica; for other types the
                                            // emitted note is not linked to the sale here.
                                            bool sucesso = NF != null;
                                            if (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalEletronica)
                                            {
                                                if (sucesso)
                                                {
                                                    // Copies authentication time, XML and protocol into
                                                    // the persisted NFe record, saves it, links it as
                                                    // the sale's fiscal document and only then finalizes
                                                    // the sale.
                                                    Data.NFe NFe = new Data.NFe(NF);
                                                    NFe.DataHoraAutenticacao = NF.DataHoraAutenticacao;
                                                    NFe.XML = NF.XML;
                                                    NFe.ProtocoloAutorizacao = NF.Protocolo;
                                                    DAO.Salvar(NFe);
                                                    VendaAtual.DocumentoFiscal = NFe;
                                                    Venda.Finalizar(VendaAtual);
                                                    finalizouVenda = true;
                                                }
                                                else
                                                {
													CacheDados.gravaLogSmartPos("Erro ao gerar NF-e");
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
                                // The exception is kept rather than rethrown so that the fallback
                                // below still finalizes the sale; it is thrown to the caller after
                                // that.
                                exceptionHandler = ex;
                                Util.GerarLog(TiposLog.Erro, "ERRO no tratamento de NFe: " + Util.GetExceptionDetails(ex));
                            }
                        }
                    }
                }


                // The sale goes to cancellation when a branch asked for it, or when it still has
                // no fiscal document type outside demo and garage mode. Example: NFC-e active but
                // emission not allowed leaves the type Nullable and lands here even though
                // cancelarVenda is false.
                if (cancelarVenda || (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.Nullable && !Sistema.VersaoDemonstracao && !Sistema.Registro.PostoGaragem))
                {
                    string labelOperacao = PDV.RegistrandoOperacaoPerdaOuConsumoProprio ? "operação" : "venda";
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Devido ao erro na venda, entrando no método CancelarVenda");

                    // The fiscal cancellation and local teardown run only with NFC-e active, or
                    // with SAT active and a sale status that AdministradorTarefas reports as
                    // invalid; otherwise the method returns false and the sale stays as it is.
                    if (Sistema.NFCeAtiva || (Sistema.SATAtivo && !AdministradorTarefas.isRetornoSituacaoVendaSATValido(VendaAtual)))
                    {
                        CancelarVendaSmartPos(VendaAtual);
                        VendaAtual.Situacao = SituacoesVenda.Cancelada;
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Venda cancelada");
                        // Tells the caller to go back to the free-terminal screen even though
                        // closing failed, since the sale has been cancelled.
                        retornarCaixaLivreMesmoEmCasoDeErro = true;
                    }                   

                    return false;
                }
 
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Verifica status da variável finalizouVenda: {0}", finalizouVenda));
                // Sales that reach here without any branch finalizing them, such as a typed
                // document that needed no emission, are finalized now; this also covers the NF-e
                // exception path before the rethrow.
                if (!finalizouVenda)
                {
                    CacheDados.gravaLogSmartPos("Finalizou venda true, entrando no método Finalizar");
                    
                    Venda.Finalizar(VendaAtual);

                    CacheDados.gravaLogSmartPos("Venda finalizada");

                    finalizouVenda = true;
                }

                if (exceptionHandler != null)
                    throw exceptionHandler;
            }

            if (VendaAtual != null)
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PDV/FinalizarOperacao - Situação venda atual iniciada: {0}", VendaAtual.Iniciada));
            else
                CacheDados.gravaLogSmartPos("venda atual é nula");

            if (VendaAtual.Iniciada)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PDV/FinalizarOperacao - Venda atual iniciada");

                bool existeVendaPrazo = PDV.ContemPagamentoNotaPrazo(pagamentos);
                // A sale with a prazo note and e-mail configured queues a notification whose body
                // is the complementary receipt text and whose recipient comes from the profile
                // setting.
                if (existeVendaPrazo && Sistema.EnvioEmailConfigurado)
                {
                    string textoCuponsPreenvio = Venda.DefinirTextoComplementarCupom(VendaAtual, false, true, false, false, false, false, true);
                    EnvioEmail.CriarTarefaEnvioEmail(false, "Venda a Prazo", "Aviso de Venda a Prazo", true, null,
                        textoCuponsPreenvio, LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_UJ_EMAIL_VENDA_A_PRAZO),
                        VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual.Caixa.NumeroPDV, (int)VendaAtual.NumeroDocumentoFiscal,
                        null, null, VendaAtual, FinalidadesEnvioEmail.EmailNotificacaoVendaAPrazo, false);
                }
                if (existeVendaPrazo && Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_UJ_INFORMAR_SALDO_CLIENTE_EVENTO)) > 0)
                {
                    string textoSaldoCliente = Venda.DefinirTextoComplementarCupom(VendaAtual, false, true, false, false);
                    bool cupomNaoFiscal = !Sistema.VersaoClientePadraoNacional && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_UJ_IMPRIMIR_SALDO) == "s" && VendaAtual.DocumentoFiscal != null && (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalSatEletronicoContingencia);

                    int larguraFonteComprimida = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_UJ_LARGURA_FONTE_NAO_FISCAL));
               }
            }

            // For each card payment whose manager id is 19, the payment status is queried through
            // QrBeltaro by the NSU host value and its name stored on the card detail; failed queries
            // are ignored and leave the detail unchanged.
            foreach (var pgto in VendaAtual.Pagamentos)
            {
                if (pgto.DetalhePgtoCartao != null)
                {
                    if (pgto.DetalhePgtoCartao.GerenciadorId == 19)
                    {
                        ConsultaSituacaoPgtoQRBeltaroResponse response = null;
                        var resultado = QrBeltaro.ConsultaSituacaoPagamentoQRBeltaro(pgto.DetalhePgtoCartao.NSUHost);

                        if (resultado.Sucesso)
                        {
                            response = resultado.Resultado as ConsultaSituacaoPgtoQRBeltaroResponse;
                            pgto.DetalhePgtoCartao.SituacaoPgtoQRBeltaro = response.Dados.PaymentStatus.Name;
                            DAO.Salvar(pgto.DetalhePgtoCartao);
                        }
                    }
                }
            }

            if (VendaAtual.Iniciada)
            {
                // Promotion vouchers print for normal manual sales and always on POS WiFi; the
                // remote promotion check and the CPF/CNPJ promotion insertion run for every
                // started sale.
                if ((VendaAtual.TipoVenda == TiposVenda.Normal && VendaAtual.TipoOrigemVenda != TiposOrigemVenda.Automatica) || CacheDados.ExecutandoAplicativoPOSWiFi) Promocao.TratarImpressaoValesPromocoes(VendaAtual, false);
                Promocao.VerificarParticipacaoVendaPromocaoServicoRemoto(VendaAtual);
                PDV.InserirCpfCnpjPromocaoNaVendaSmartPos(VendaAtual);

                // HoraInicioVenda left at MinValue marks a sale recovered after a crash, whose
                // duration cannot be measured. Otherwise the minutes are logged with one decimal:
                // a sale started 150 seconds ago logs "2.5" and, being over 2 minutes, adds the
                // high-time warning.
                if (Sistema.HoraInicioVenda == DateTime.MinValue)
                    Util.GerarLog(TiposLog.Erro, "Essa venda foi recuperada após queda do sistema, portanto não foi analisado o tempo total dela");
                else
                {
                    TimeSpan timeSpan = DateTime.Now.Subtract(Sistema.HoraInicioVenda);

                    Util.GerarLog(TiposLog.Erro, "Tempo total da venda: " + timeSpan.TotalMinutes.ToString("0.0") + " minutos");
                    bool executarConfereInventarioGaragemAutomatico = false;
                    if (timeSpan.TotalMinutes > 2)
                    {
                        Util.GerarLog(TiposLog.Erro, "ATENÇÃO! Tempo total da venda possivelmente alto");
                        executarConfereInventarioGaragemAutomatico = true;
                    }
                }
            }

            // Reached only after a successful close; resets the terminal for the next sale,
            // clearing the NHibernate session when limparSessao is true.
            PDV.IniciarNovaOperacao(limparSessao);

            // After each NFC-e sale the contingency state is checked so pending contingency
            // documents can be forced through.
            if (Sistema.NFCeAtiva) NFCe.VerificarNecessidadeTratamentoForcadoContingencias();
            return true;
        }

        /// <summary>
        /// Método utilizado para cancelar uma venda smartPos
        /// </summary>
        public static void CancelarSmartPos(Data.Venda venda, bool cancelamentoDevidoFalhaTEF, bool cancelarPendenciasTEF, bool liberarAbastecimento)
        {
			// The previous state is captured before it is overwritten because most steps below
			// branch on it: a started sale (receipt opened) becomes Suspensa, any other sale
			// Cancelada.
			var situacaoAnterior = venda.Situacao;
			var idItensAbastecimentoContemplados = new List<int>();

			// Every change is queued here and executed in one transaction further down; the sale
			// update goes first.
			List<ComandoBD> comandosBD = new List<ComandoBD>();

			if (situacaoAnterior == SituacoesVenda.Iniciada)
				venda.Situacao = SituacoesVenda.Suspensa;
			else
				venda.Situacao = SituacoesVenda.Cancelada;

			bool cancelandoViaAbaVendas = false;

			IList<Data.FichaPreConta> fichasNaoAlteradas = new List<Data.FichaPreConta>();
			IList<Data.PreConta> preContasRetornadas = new List<Data.PreConta>();

			comandosBD.Add(new ComandoBD { Objeto = venda, TipoComando = TipoComandoBD.Alterar });

			Data.PreConta valPreConta = null;

			// The ticket linked through IdVendaSmart has its pump reservations released only when
			// the caller asks for it; that release commits its own batch before the main
			// transaction.
			valPreConta = Sistema.Sessao.QueryOver<Data.PreConta>().Where(i => i.IdVendaSmart != null && i.IdVendaSmart == venda.IdVendaSmart).Take(1).SingleOrDefault();
			if(valPreConta != null && liberarAbastecimento)
			{
				liberarAbastecimentosReservadosPorPreContaSmartPos(valPreConta);
			}

            // Only effective items are reversed, plus ticket-origin items when the sale had not
            // been started; other items are skipped.
            foreach (ItemVenda item in venda.Itens)
            {
                if (item.Situacao != SituacoesItemVenda.Efetivado &&
                    !(item.IdItemPreContaOrigem > 0 && situacaoAnterior != SituacoesVenda.Iniciada))
                {
                    continue;
                }

                // The automation fueling is marked cancelled and its fiscal document number zeroed
                // so it can be sold again.
                if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                {
                    item.AbastecimentoAutomacao.Situacao = SituacoesAbastecimentoAutomacao.Cancelado;
                    item.AbastecimentoAutomacao.NumeroDocumentoFiscal = 0;
                    comandosBD.Add(new ComandoBD { Objeto = item.AbastecimentoAutomacao, TipoComando = TipoComandoBD.IncluirOuAlterar });
                }

                //Recria o abastecimento pendente cancelado
                if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                {
                    // An existing pending fueling is reserved again with no sale and terminal
                    // number IdSmartPos + 1000 (IdSmartPos 7 gives 1007); if it no longer exists
                    // it is rebuilt from the automation record and inserted instead of updated.
                    bool atualizarAbastPendente = false;
                    AbastecimentoPendente abastecimentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(item.AbastecimentoAutomacao.IdAbastecimentoPendente);
                    if (abastecimentoPendente != null)
                    {
                        abastecimentoPendente.IdVenda = 0;
                        abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Reservado;
                        abastecimentoPendente.NumeroPDV = (short)(item.Venda.IdSmartPos + 1000);
                    }
                    else
                    {
                        abastecimentoPendente = new AbastecimentoPendente(item.AbastecimentoAutomacao);
                        atualizarAbastPendente = true;
                    }

                    comandosBD.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = atualizarAbastPendente ? TipoComandoBD.Incluir : TipoComandoBD.Alterar });
                }
            }
			
			// For each prazo-note payment already saved (Id above zero), every installment and the
			// requisition itself are marked cancelled; the requisition is expected to be loaded
			// whenever the detail is.
			foreach(var pgt in venda.Pagamentos)
			{
				if (pgt.DetalhePgtoNotaPrazo != null && pgt.DetalhePgtoNotaPrazo.Id > 0)
				{
					if (!Util.IsNullOrEmpty(pgt.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
					{
						foreach (var parcela in pgt.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
						{
							parcela.Situacao = SituacoesNotaPrazo.Cancelada;

							comandosBD.Add(new ComandoBD(parcela, TipoComandoBD.Alterar));
						}
					}

					pgt.DetalhePgtoNotaPrazo.Requisicao.Situacao = SituacoesNotaPrazo.Cancelada;
					comandosBD.Add(new ComandoBD(pgt.DetalhePgtoNotaPrazo.Requisicao, TipoComandoBD.Alterar));
				}
				
			}

			// A suspended sale other than loss or own-consumption gives back the net cash it took:
			// the amount computed from its payments and change items is subtracted from the cash
			// register's accounting cash, and nothing is queued when it is zero.
			if (venda.Situacao == SituacoesVenda.Suspensa && venda.TipoVenda != TiposVenda.PerdaOuConsumoProprio)
			{
				double valorDinheiroLancar = PDV.ObterValorRecebidoDinheiroLiquido(venda.Pagamentos, venda.ItensTroco);
				
				//Se não foi pago com dinheiro, não é preciso estornar do dinheiro contabil do caixa
				if (valorDinheiroLancar != 0)
				{
					venda.Caixa = Caixa.AtualizarDinheiroContabilCaixa(venda.Caixa, valorDinheiroLancar, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Subtrair);

					comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.IncluirOuAlterar, Objeto = venda.Caixa });
				}
			}

			// For a sale that was still open, the tickets settled in it are reopened and unlocked
			// (terminal 0), and the ids of their items are collected so the stock step below can
			// reverse the ticket-origin movement.
			if (situacaoAnterior == SituacoesVenda.Aberta)
			{
				if (!Util.IsNullOrEmpty(venda.FichasBaixadasNestaVenda))
				{
					foreach (var ficha in venda.FichasBaixadasNestaVenda)
					{
						idItensAbastecimentoContemplados.AddRange(ficha.PreConta.Itens.Select(i => i.Id));
						ficha.Situacao = SituacoesFichaPreConta.Aberta;
						ficha.NumeroTerminalEditando = 0;
						comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Alterar, Objeto = ficha });
					}
				}
			}
			else if (situacaoAnterior == SituacoesVenda.Iniciada)
			{
				if (cancelandoViaAbaVendas)
				{

					foreach (var pre in preContasRetornadas)
					{
						var valFicha = FichaPreConta.RecuperarFichaPorId(pre.IdFichaPreConta);
						if(valFicha != null)
                        {
							if (valFicha.Situacao == SituacoesFichaPreConta.Livre)
							{
								valFicha.PreConta = pre;
								valFicha.Situacao = SituacoesFichaPreConta.Aberta;
								valFicha.NumeroTerminalEditando = 0;
								pre.Situacao = SituacoesVenda.Aberta;
								comandosBD.Add(new ComandoBD(valFicha, TipoComandoBD.Alterar));
								comandosBD.Add(new ComandoBD(pre, TipoComandoBD.Alterar));
							}
							else
							{
								fichasNaoAlteradas.Add(valFicha);
							}
						}
						
					}
				}
			}

			// All queued changes commit together, so the sale status, fueling records, note
			// cancellations, cash and tickets are updated as one unit.
			DAO.ExecutarComandosTransacionados(comandosBD);

			var exibicaoCuponsFidelidadeViaAvisos =
				LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_FIDE) == "s" &&
				Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing &&
				(venda.Situacao == SituacoesVenda.Cancelada || venda.Situacao == SituacoesVenda.Suspensa);

			if (exibicaoCuponsFidelidadeViaAvisos)
			{
				GerenciadorProgramasFidelidade.ExecutarCancelamentoAcumuloVenda(venda.Id, venda.Caixa.PDV.Id, venda.EmpresaId, false);
				GerenciadorProgramasFidelidade.ExecutarCancelamentoResgateVenda(venda.Id, venda.Caixa.PDV.Id, venda.EmpresaId, false);
			}

			// Customer credit positions are recalculated from the sale's payments now that those
			// payments are reversed.
			Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(venda.Pagamentos.ToList(), venda);

			// Stock is put back per product item: qtdDebito is the quantity of an effective item,
			// and qtdEstorno the quantity of a ticket-origin item whose ticket was reopened above
			// and that was not cancelled on the ticket. AdicionarItem moved 3 units with −3, so
			// cancelling that item passes +3, reversing the sale.
			foreach (var itemVenda in venda.Itens)
			{
				if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
				{
					double qtdDebito = 0, qtdEstorno = 0;
					if (itemVenda.Situacao == SituacoesItemVenda.Efetivado)
						qtdDebito = itemVenda.Quantidade;
					if (itemVenda.IdItemPreContaOrigem > 0 && idItensAbastecimentoContemplados.Contains(itemVenda.IdItemPreContaOrigem) && !itemVenda.ItemCanceladoNaPreConta)
						qtdEstorno = itemVenda.Quantidade;

					EstoqueProdutoLocal estoqueLocal = null;

					if (itemVenda.IdLocalEstoque > 0)
						estoqueLocal = Produto.ConsultarEstoqueAtualPorLocalEstoque(itemVenda.Produto.Id, itemVenda.IdLocalEstoque);

					// The stock change is made as the cancellation of the sold product,
					// and the item's local stock location is used when it has one.
					Produto.AlterarEstoqueProduto(itemVenda.Produto, qtdDebito, qtdEstorno, estoqueLocal, null, itemVenda.Atendente, itemVenda, false, true);
				}
			}

			// Loyalty points are cancelled only for sales whose receipt was opened.
			if (situacaoAnterior == SituacoesVenda.Iniciada)
			{
				GerenciadorProgramasFidelidade.CancelarPontuacao(venda);
			}

			if (!Util.IsNullOrEmpty(fichasNaoAlteradas))
			{
				var aviso = string.Format(
					"A pré-conta vinculada à ficha {0} não foi reaberta, pois esta ficha está em uso por outro cliente.",
					string.Join(", ", fichasNaoAlteradas.Select(f => f.Id)));

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao - " + aviso);
			}
		}

		private static void liberarAbastecimentosReservadosPorPreContaSmartPos(Data.PreConta preConta)
        {
			// Releases each reserved fueling of the ticket back to Pendente with no terminal and
			// no sale, and saves the ticket item with it in one batch on the shared session.
			var comandosBD = new List<ComandoBD>();
			foreach (ItemPreConta item in preConta.Itens)
			{
				AbastecimentoPendente abastecimentoPendente = new AbastecimentoPendente();
				if (item.AbastecimentoPendente != null)
				{
					// The reservation is reloaded by id so the update is applied to the current
					// database row rather than the copy held by the ticket item.
					abastecimentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(item.AbastecimentoPendente.Id);
				}
				else
				{
					continue;
				}

				if (abastecimentoPendente != null)
				{
					abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Pendente;
					abastecimentoPendente.NumeroPDV = 0;
					abastecimentoPendente.IdVenda = 0;

					// Quando executando o SmartPOS WiFi não atualiza a pendência além do Id Venda
					if (!CacheDados.ExecutandoAplicativoPOSWiFi)
						item.AbastecimentoPendente = null;

					comandosBD.Add(new ComandoBD(abastecimentoPendente, TipoComandoBD.Alterar));
					comandosBD.Add(new ComandoBD(item, TipoComandoBD.Alterar));

					if(CacheDados.ExecutandoAplicativoPOSWiFi)
						if (abastecimentoPendente != null)
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/Venda/LiberarAbastecimentosReservadosPorPreConta - liberando reserva abastecimento pendente id: " + abastecimentoPendente.Id);
						else
							CacheDados.gravaLogSmartPos("Abastecimento pendente nulo");
				}
			}

			// Nothing is executed when no item had a reservation.
			if (!Util.IsNullOrEmpty(comandosBD))
				DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
		}

		public static bool EfetivarVendaPreConta(Data.FichaPreConta ficha, out string mensagemErro, out bool erroValidarEntidadeItemVenda)
		{
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Efetivando a venda da PreConta");
            erroValidarEntidadeItemVenda = false;
            mensagemErro = "";
            // An empty sale is created when none exists so the price and validation steps can read
            // PDV.VendaAtual; VenderItem opens its receipt on the first item sold.
            if(PDV.VendaAtual == null)   
				PDV.VendaAtual = new Data.Venda();
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Atualizando Ficha");
			//Atualizando a ficha
			if(ficha != null)
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Situação anterior: {0}", ficha.Situacao));
            else
            {
                CacheDados.gravaLogSmartPos("A ficha da preConta é nula");
                return false;
            }
			// The ticket is marked Efetivada and locked to this terminal, then saved before any
			// item is sold, so no other terminal edits it meanwhile; if nothing is sold it is
			// reopened at the end.
			ficha.Situacao = SituacoesFichaPreConta.Efetivada;
			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Situação: : {0}", ficha.Situacao));
			ficha.NumeroTerminalEditando = Sistema.NumeroTerminal;
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Número Terminal: {0}", ficha.NumeroTerminalEditando));
			DAO.Salvar(ficha);
			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Ficha atualizada: ");

			// ValidarEntidadeItemVenda returns false while no ticket is in edition and reads its
			// payments, so this must be set before the loop; it is cleared once the loop ends.
			PDV.FichaEmEdicao = ficha;
			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Ficha em edição: {0}", ficha.Id));
			bool vendeuAlgumItemDaFicha = false;

			// Only effective ticket items are sold. A ticket with none fails with a message and
			// erroValidarEntidadeItemVenda set, leaving the ticket in the Efetivada state saved
			// above.
			var itensVenda = ficha.PreConta.Itens.Where(x => x.Situacao.Equals(SituacoesItemVenda.Efetivado)).ToList();
			if (itensVenda == null || itensVenda.Count == 0)
			{
				mensagemErro = "Não foi encontrado itens válidos na pré-conta.";
				erroValidarEntidadeItemVenda = true;
				return false;
			}

			//Vende os itens da ficha
			foreach (ItemPreConta itempreConta in itensVenda)
			{   
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Baixando itens da PreConta");
                if (itempreConta != null)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Convertendo Item Pre Conta {0} em Item Venda", itempreConta.Id));
                else
                {
                    CacheDados.gravaLogSmartPos("Item Pre Conta é nulo");
                    break;
                }
                // Each ticket item is copied into a new sale item; the origin id set next is what
                // lets the stock and cancellation steps trace it back to the ticket.
                ItemVenda itemNaoTratado = Util.ConverterTipoObjeto<ItemVenda>(itempreConta);
				if (itemNaoTratado != null)
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Item venda convertido: {0}", itemNaoTratado.Id));
				else
				{
					CacheDados.gravaLogSmartPos("Item venda é nulo");
					break;
				}

				itemNaoTratado.IdItemPreContaOrigem = itempreConta.Id;
				itemNaoTratado.ItemCanceladoNaPreConta = itempreConta.Situacao == SituacoesItemVenda.Cancelado;

				bool precoEspecial = false;

				var tipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;

				// O cliente/conveniado da venda também tem quer ser macthcar para tratar o preço especial das entidades
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Verifica se cliente tem preço especial");

				// A special price applies when the sale has a registered customer or a
				// special-price customer. ValidarPrecoEspecial returns the price and, through
				// tipoDescontoAcrescimo, whether the difference is a discount or a surcharge; the
				// price is kept only when it is above zero and the call did not report a modified
				// value.
				if ((PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0) || (PDV.VendaAtual.ClientePrecoEspecial != null && PDV.VendaAtual.ClientePrecoEspecial.Id > 0))
                {
					if (PDV.VendaAtual.Cliente != null)
						CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Cliente ({0}) - {1} tem preço especial", PDV.VendaAtual.Cliente.Id, PDV.VendaAtual.Cliente.Nome));
					else
						CacheDados.gravaLogSmartPos("Venda atual sem cliente");


					bool valorModificado = false;
                    var valorRetonado = PDV.ValidarPrecoEspecial(PDV.ObterClientePrecoEspecial(PDV.VendaAtual, PDV.VendaAtual.Cliente), itemNaoTratado.Produto, itemNaoTratado.Servico, itemNaoTratado.Combustivel, itemNaoTratado.PrecoUnitario, out tipoDescontoAcrescimo, false,
						ref valorModificado);
					if (!valorModificado && valorRetonado > 0)
					{
						itemNaoTratado.PrecoEspecial = valorRetonado;
                        precoEspecial = true;
					} 
				}
                else
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Cliente não possui preço especial");

				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Verificou preço especial");

                // The entity to validate defaults to the product; an automation fueling becomes a
                // pending fueling built from it, and a nozzle is reloaded from the session when
                // its tank was not loaded with it.
                TiposEntidadeItemVenda vtiposIdentificador = TiposEntidadeItemVenda.Produto;

				object entidade = itemNaoTratado.Produto;
				double precoCusto = 0;
				if (itemNaoTratado.AbastecimentoAutomacao != null && itemNaoTratado.AbastecimentoAutomacao.Id > 0)
				{
					vtiposIdentificador = TiposEntidadeItemVenda.AbastecimentoPendente;
					entidade = new AbastecimentoPendente(itemNaoTratado.AbastecimentoAutomacao);
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Tipo entidade: {0}", vtiposIdentificador));
				}
				else if (itemNaoTratado.Bico != null && itemNaoTratado.Bico.Id > 0)
				{
					if (itemNaoTratado.Bico.Tanque == null)
					{
						var bico = Sistema.Sessao.QueryOver<Data.Bico>().Where(b => b.Id == itemNaoTratado.Bico.Id).Take(1).SingleOrDefault();
						itemNaoTratado.Bico = bico;
					}
                    vtiposIdentificador = TiposEntidadeItemVenda.Bico;
                    entidade = itemNaoTratado.Bico;
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Tipo entidade: {0}", vtiposIdentificador));
				}
				// Fuel needs a current price; without one the item is logged and skipped while the
				// loop goes on. The cost from that price (0 when empty) feeds the unit-price
				// check.
				if (itemNaoTratado.Combustivel != null && itemNaoTratado.Combustivel.Id > 0)
				{
					PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(itemNaoTratado.Combustivel);
					if (precoVigente == null)
					{
						CacheDados.gravaLogSmartPos(string.Format("RenlaZa/Business/PreConta - {0} - {1}\r\n\r\nNão será possível efetivar a venda deste abastecimento, pois não foi encontrado preço vigente para o combustível",
							itemNaoTratado.Bico.BicoFormatado, itemNaoTratado.Combustivel.Descricao));
						continue;
					}
					precoCusto = (precoVigente.PrecoCusto ?? 0);
				}
                TiposVenda tipoVenda = TiposVenda.Normal;
				// A SmartOIL ticket turns both the current sale and the type handed to VenderItem
				// into SmartOIL.
				if (ficha.PreConta.IntegradorPreConta == IntegradoresPreConta.SmartOIL)
				{
					if (ficha != null && ficha.PreConta != null)
						CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Tipo integrador PreConta - {0}", ficha.PreConta.IntegradorPreConta));
					else
						CacheDados.gravaLogSmartPos("A ficha da pre conte é nula");
					PDV.VendaAtual.TipoVenda = TiposVenda.SmartOIL;
					tipoVenda = TiposVenda.SmartOIL;
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Tipo Venda - {0}", tipoVenda));
				}
                // A ticket item with no product that is not a nozzle is validated as the pending
                // fueling linked to the ticket item.
                if (itempreConta.Produto == null && vtiposIdentificador != TiposEntidadeItemVenda.Bico)
                {
                    vtiposIdentificador = TiposEntidadeItemVenda.AbastecimentoPendente;
                    entidade = itempreConta.AbastecimentoPendente;
                }
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Validando Entidade item venda");
                // Each check below follows one rule: false with a message aborts the whole ticket
                // and returns that message; false with no message just skips this item and the
                // loop continues.
                if (!ValidarEntidadeItemVenda(vtiposIdentificador, entidade, itemNaoTratado.ModoIdentificacaoEntidadeItemVenda, out string mensagemInconsistencia, out erroValidarEntidadeItemVenda))
				{
                    CacheDados.gravaLogSmartPos("Erro ao validar entidade item venda");
					if (!Util.IsNullOrTrimEmpty(mensagemInconsistencia))
					{
						CacheDados.gravaLogSmartPos("Mensagem de ERRO: " + mensagemInconsistencia);
						erroValidarEntidadeItemVenda = true;
						mensagemErro = mensagemInconsistencia;
						return false;
					}
				}
				else
				{
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Entidade item venda validado");
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Validando preço unitario item venda");
                    TipoInconsistencia tipoInconsistencia = TipoInconsistencia.NaoHaPrecoCusto;
					// The unit-price check uses the special price when one was accepted, otherwise
					// the ticket's unit price, against the cost found for fuel.
					if (!PDV.ValidarPrecoUnitarioItemVenda(vtiposIdentificador, entidade, itemNaoTratado.PrecoEspecial > 0 ? itemNaoTratado.PrecoEspecial : itemNaoTratado.PrecoUnitario, precoCusto, out mensagemInconsistencia,
					   out tipoInconsistencia))
					{
                        CacheDados.gravaLogSmartPos("Erro ao validar preço unitario item venda");
						if (!Util.IsNullOrEmpty(mensagemInconsistencia))
						{
							CacheDados.gravaLogSmartPos("Mensagem de ERRO - Validar preço unitário do item venda: " + mensagemInconsistencia);
							erroValidarEntidadeItemVenda = true;
							mensagemErro = mensagemInconsistencia;
							return false;
						}
					}
					else
					{
						CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Preço unitário item venda validado");
						CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Validando quantidade item venda");

						if (!PDV.ValidarQuantidadeItemVenda(vtiposIdentificador, entidade, itemNaoTratado.Quantidade, true, out mensagemInconsistencia))
						{
                            CacheDados.gravaLogSmartPos("Erro ao validar quantidade item venda");
							if (!Util.IsNullOrEmpty(mensagemInconsistencia))
							{
								CacheDados.gravaLogSmartPos("Mensagem de ERRO - Validar quantidade do item venda: " + mensagemInconsistencia);
								erroValidarEntidadeItemVenda = true;
								mensagemErro = mensagemInconsistencia;
								return false;
							}
						}
						else
						{
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Quantidade item venda validado");
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Validando preço especial cliente");
							// With a special price, the difference between the totals at both
							// prices becomes the item's discount or surcharge, always positive.
							// Example: 10 units at 5.00 give 50.00, at the special 4.80 give
							// 48.00, so 2.00 is stored. Items without product or service (fuel)
							// keep the original total; the others take the special total.
							if (precoEspecial)
							{
								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Cliente tem preço especial");
								var total_com_preco_unitario = Venda.CalcularValorTotalItem(itemNaoTratado.Quantidade, itemNaoTratado.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemNaoTratado.TipoEntidade, itemNaoTratado.AditivoReagente));
								var total_com_preco_unitario_original = Venda.CalcularValorTotalItem(itemNaoTratado.Quantidade, itemNaoTratado.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemNaoTratado.TipoEntidade, itemNaoTratado.AditivoReagente));
								var diferenca_valor = Math.Round((total_com_preco_unitario_original - total_com_preco_unitario), 2);

								if (diferenca_valor < 0)
								{
									diferenca_valor *= -1;
								}

								itemNaoTratado.ValorDescontoAcrescimo = diferenca_valor;
								itemNaoTratado.TipoDescontoAcrescimo = tipoDescontoAcrescimo;

								if (itemNaoTratado.Produto == null && itemNaoTratado.Servico == null)
                                    itemNaoTratado.ValorTotal = total_com_preco_unitario_original;
								else
                                    itemNaoTratado.ValorTotal = total_com_preco_unitario;
							}
							else
								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Cliente não possui preço especial");
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Validando valor entidade item venda");

							if (!PDV.ValidarValorTotalItemVenda(vtiposIdentificador, entidade, itemNaoTratado.ValorTotal, out mensagemInconsistencia))
							{
								CacheDados.gravaLogSmartPos("Erro ao validar total item venda");
								if (!Util.IsNullOrEmpty(mensagemInconsistencia))
								{
									CacheDados.gravaLogSmartPos("Mensagem de ERRO - Validar total do item venda: " + mensagemInconsistencia);
									erroValidarEntidadeItemVenda = true;
									mensagemErro = mensagemInconsistencia;
									return false;
								}
							}
							else
							{
								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Valor total validado");
								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Tratando programa de fidelidade no início da venda");
								
								// The loyalty program is prepared before each item is handed to
								// VenderItem.
								Venda.TratarProgramaFidelidadeInicioVenda();

								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Fidelidade validado");

								if (itemNaoTratado != null)
									CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Transformando o item venda {0} em item venda resumido", itemNaoTratado.Id));
								else
									CacheDados.gravaLogSmartPos("Item venda resumido é nulo");

								ItemVendaResumido item = new ItemVendaResumido(itemNaoTratado);

								if (item != null)
									CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Item venda resumido criado: " + item.Codigo);
								else
									CacheDados.gravaLogSmartPos("Item venda resumido é nulo");

								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Aplicando Desconto/Acréscimos");
								// The net value is built from the stored difference: Fixo adds it
								// and Proporcional subtracts it. With a 50.00 gross and 2.00, Fixo
								// gives 52.00 and Proporcional 48.00; any other type keeps the
								// gross.
								if (itemNaoTratado.ValorDescontoAcrescimo > 0 && itemNaoTratado.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Fixo)
								{
									CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Aplicando acréscimo");
									item.ValorTotalLiquido = item.ValorTotalBruto + itemNaoTratado.ValorDescontoAcrescimo;
								}
								else if (itemNaoTratado.ValorDescontoAcrescimo > 0 && itemNaoTratado.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Proporcional)
								{
									CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Aplicando desconto");
									item.ValorTotalLiquido = item.ValorTotalBruto - itemNaoTratado.ValorDescontoAcrescimo;
								}
								else
								{
									CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Sem desconto ou acréscimo");
									item.ValorTotalLiquido = item.ValorTotalBruto;
								}

								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Iniciando a venda do item resumido");

								// The first successful call opens the receipt for the whole
								// ticket, using the last cash register known to the system.
								var result = VenderItem(item, tipoVenda, TiposOrigemVenda.PreConta, Sistema.UltimoCaixa);

								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Item vendido");

								if (result != null)
									CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Resultado da váriavel result.sucesso: {0}", result.Sucesso));
								else
									CacheDados.gravaLogSmartPos("Result é nulo");

								if (result.Sucesso)
								{                                    
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Entrando no Result.Sucesso");
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Preenchendo os impostos do cupom");
                                    // The tax-total message is recomputed after every item sold so
                                    // it always covers the whole sale, then the customer block is
                                    // added to a local copy of that text.
                                    Sistema.ImpressaoAliquotasCupomAtivada = true;

                                    PDV.VendaAtual.MensagemLeiDeOlhoNoImposto = AliquotasImpostoTotal.ObterAliquotasImpostoTotalVenda(PDV.VendaAtual);
                                    string aliquotasInsercao = PDV.VendaAtual.MensagemLeiDeOlhoNoImposto;
                                    Venda.adicionarTextoCupomBlocoDadosClienteVenda(ref aliquotasInsercao, PDV.VendaAtual);

									vendeuAlgumItemDaFicha = true;
								}
								else
								{
									// A failed item is only logged and the loop moves on, so one
									// item can fail while the rest of the ticket is sold.
									if (itemNaoTratado.Situacao == SituacoesItemVenda.Efetivado)
										CacheDados.gravaLogSmartPos(string.Format("{0} - {1}\r\n\r\nNão foi possível efetivar a venda do item.\r\n\r\nDetalhes: {2}",
											itemNaoTratado.CodigoFiscal, itemNaoTratado.DescricaoItem, result.Mensagem));
								}
							}
						}
					}
				}
			}

			// The ticket is recorded on a started sale so cancelling that sale can reopen it.
			if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
			{
				if (ficha != null)
					CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Ficha baixada");

				PDV.VendaAtual.FichasBaixadasNestaVenda.Add(ficha);
			}

			PDV.FichaEmEdicao = null;

			//Se não vendeu nenhum item da ficha, voltar a situação da ficha para Aberta
			if (!vendeuAlgumItemDaFicha)
			{
				CacheDados.gravaLogSmartPos("Não vendeu item da ficha");
				ficha.Situacao = SituacoesFichaPreConta.Aberta;
				ficha.NumeroTerminalEditando = 0;
				DAO.Salvar(ficha);
			}
			else
			{
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Terminou a baixa da ficha");
			}

			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/PreConta/EfetivarVendaPreConta - Vendeu algum item da ficha: {0}", vendeuAlgumItemDaFicha));

			return vendeuAlgumItemDaFicha;
		}

		/// <summary>
		/// Verifica se a entidade do item venda pode ser usada numa venda
		/// </summary>
		/// <param name="mensagemInconsistencia">Mensagem de inconsistência caso o método retorne false</param>
		/// <returns>Retorna true se passar sem inconsistências, false caso a entidade não seja validada</returns>
		public static bool ValidarEntidadeItemVenda(
			TiposEntidadeItemVenda tipoEntidade,
			Object entidade,
			ModosIdentificacaoEntidadeItemVenda modoIdentificacao,
			out string mensagemInconsistencia,
			Data.Venda venda,
			bool validacaoParaGeracaoVendaAutomatica,
			out bool limiteAbastecimentosPorVendaAtingido,
			out bool validacaoAbastecimentoCartaoRFID,
            out bool vendaClienteItemLoja)
		{

            // All outputs start cleared. With no ticket in edition the method returns false with
            // an empty message, which EfetivarVendaPreConta treats as a silent skip.
            vendaClienteItemLoja = false;

            mensagemInconsistencia = string.Empty;

            limiteAbastecimentosPorVendaAtingido = false;
			validacaoAbastecimentoCartaoRFID = false;
			
			var descricaoConsulta = string.Empty;

			if (PDV.FichaEmEdicao == null)
			{
				return false;
			}

			bool cancelarItem = false;
			var idProdExibicao = 0;

			// Each typed variable is filled only when tipoEntidade matches, so exactly one of them
			// can be non-null on entry.
			Data.Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;

			Data.Servico servico = tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Data.Servico : null;

			Data.Bico bico = tipoEntidade == TiposEntidadeItemVenda.Bico ? entidade as Data.Bico : null;

			Data.ComboMix comboMix = tipoEntidade == TiposEntidadeItemVenda.ComboMix ? entidade as Data.ComboMix : null;

			Data.Combustivel combustivel = null;
			AbastecimentoPendente abastPendente = tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente ? entidade as AbastecimentoPendente : null;

            // A nozzle resolves to the fuel of its tank, or to the tank's product when it has no
            // fuel; a pending fueling resolves the same way through the Abastecimento helpers.
            if (tipoEntidade == TiposEntidadeItemVenda.Bico)
			{
				if (bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Id > 0)
					combustivel = bico.Tanque.Combustivel;
				else if (bico.Tanque.Produto != null && bico.Tanque.Produto.Id > 0) 
					produto = bico.Tanque.Produto;
			}
			else if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
            {
                if (Abastecimento.AbastecimentoPendenteContemCombustivel(abastPendente))
                    combustivel = abastPendente.Combustivel;
                else if (Abastecimento.AbastecimentoPendenteContemProduto(abastPendente))
                    produto = abastPendente.Produto;
            }

			// Product checks run in order and stop at the first failure. vendaClienteItemLoja is
			// raised only for the failures tied to the product or the customer's store-purchase
			// permission, not for inactive, unpriced or non-sale products.
			if (produto != null && produto.Id > 0)
			{
                idProdExibicao = produto.Id;

				if (!produto.ReplicarParaCaixa)
				{
					mensagemInconsistencia = "Produto não encontrado.";
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - Produto não encontrado.");
                    vendaClienteItemLoja = true;
					return false;
				}

				if (!produto.Ativo)
				{
					mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nEsse produto está inativo";
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - Produto {0} Inativo.", produto.Id));
                    return false;
				}

				if (produto.PrecoVendaVista.GetValueOrDefault() <= 0)
				{
					mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nEsse produto não pode ser vendido pois não possui um preço de venda à vista definido";
					return false;
				}

				if (!produto.PermitirVenda)
				{
					mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nProduto de consumo. Venda não permitida.";
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - Produto de consumo {0}, venda não permitida.", produto.Id));
                    return false;
				}

				if (produto.MaterialConsumo)
				{
					mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nMaterial de consumo ou ativo imobilizado. Venda não permitida.";
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - Material de consumo ou ativo imobilizado {0}, venda não permitida.", produto.Id));
                    return false;
				}

				// For store products (level-1 type "L"), the conveniado is checked first, else the
				// customer; when that person's parameter 21 is not "s", any ticket payment whose
				// form id is 5 rejects the item. An exception while reading the payments also
				// returns false, without a message.
				if((produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Tipo == "L") && venda != null)
				{
					Data.Pessoa pessoa = venda.Conveniado;
                    string nomePessoa = "conveniado";
                    if (pessoa == null) { pessoa = venda.Cliente; nomePessoa = "cliente"; }
                    
                    if (pessoa != null && pessoa.LerParametro(21) != "s")
					{
						try
						{
						cancelarItem = true;
						foreach (Data.Pagamento pgt in PDV.FichaEmEdicao.PreConta.Pagamentos)
						{
							if (pgt.FormaPagamento.Id == 5)
							{
								mensagemInconsistencia = string.Format("{0} - {1}", produto.Id, produto.Descricao) + "\r\n\r\nEsse "+ nomePessoa + " não está autorizado a comprar produtos da loja a prazo.\r\nSó serão aceitas outras formas de pagamento para esta venda (Dinheiro e Cartão).";
								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);
                                vendaClienteItemLoja = true;
                                return false;
							}							
						}
						cancelarItem = false;
						}
						catch(Exception erro)
						{
							CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS / FinalizarOperacao / ValidarEntidadeItemVenda - " + string.Format("{0} - {1}", produto.Id, produto.Descricao) + "\r\n\r\nEsse " + nomePessoa + " não está autorizado a comprar produtos da loja a prazo.\r\nSe confirmar a venda desse produto, só serão aceitas outras formas de pagamento para esta venda (Dinheiro e Cartão)");
							CacheDados.gravaLogSmartPos(erro.Message);
							return false;
						}
					}
				}

				if (Sistema.NFCeAtiva)
				{
					
					// With NFC-e, a lubricant needs an ANP code of exactly 9 characters, and a
					// filled CEST needs at least 7: "12345" fails, while an empty CEST passes.
					if (Fiscal.VerificarCTProdutoNivel1Lubrificante(produto) && (produto.CodigoANP == null || (produto.CodigoANP.Length != 9)))
					{
						mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nPara vender esse óleo lubrificante é necessário preencher corretamente o código ANP no cadastro do produto.\r\nO código deve conter 9 dígitos.";
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);
                        return false;
					}

					//Verificar se CEST foi preenchido corretamente
					if (!Util.IsNullOrTrimEmpty(produto.CodigoCEST) && produto.CodigoCEST.Length < 7)
					{
						mensagemInconsistencia = produto.Id + " - " + produto.Descricao + "\r\n\r\nO código CEST desse produto deve conter 7 dígitos.\r\nPor favor, revise esse campo no cadastro do produto.";
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);
                        return false;
					}
				}
			}

			if (tipoEntidade == TiposEntidadeItemVenda.ComboMix)
			{
				if (comboMix == null)
				{
					mensagemInconsistencia = "Produto não encontrado.";
					return false;
				}
			}
			else if (tipoEntidade == TiposEntidadeItemVenda.Bico)
			{								
				// For a nozzle the display id is the fuel's id when the tank has fuel, otherwise
				// the tank product's id; a nozzle whose tank has no product must have a fuel with
				// a type.
				idProdExibicao = bico.Tanque.Combustivel != null ? bico.Tanque.Combustivel.Id : (bico.Tanque.Produto != null ? bico.Tanque.Produto.Id : 0);

				if (bico.Tanque.Produto == null)
				{
					if (!(bico.Tanque != null && bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Tipo != null))
					{
						mensagemInconsistencia = "Bico " + bico.Id.ToString("00") + "\r\n\r\nNão há um tipo de combustível associado a esse bico.\r\nPor favor, revise os cadastros de bico e tanque.";
						return false;
					}
				}

			}

			if (CacheDados.ExecutandoAplicativoPOSWiFi)
			{
				//Abastecimento identificado por cartão RFID de cliente (ou de desconto) não pode ser baixado no terminal POS TEF,
				//pois deve lançar financeiro em vez de gerar uma venda à vista
				if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
				{
					// On POS WiFi a pending fueling identified by a customer or conveniado, or
					// carrying a discount card number, is rejected and flagged through
					// validacaoAbastecimentoCartaoRFID.
					if (abastPendente != null && ((abastPendente.ClienteConveniado != null && abastPendente.ClienteConveniado.Id > 0) || !Util.IsNullOrTrimEmpty(abastPendente.NumeroCartaoDescontoAcrescimo)))
					{
						mensagemInconsistencia = abastPendente.ObterDescricao() + " - Esse abastecimento possui uma identificação de cartão RFID de cliente (ou de desconto), portanto não pode ser baixado no terminal POS TEF";
						CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);
						validacaoAbastecimentoCartaoRFID = true;
						return false;
					}
				}
			}

			if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente || tipoEntidade == TiposEntidadeItemVenda.Bico)
			{
				if (bico == null && tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
					bico = (entidade as AbastecimentoPendente).Bico;

				if (combustivel != null)
				{
					// Unless the fuel type id is 4, the profile flag makes a tank without a recent
					// physical measurement block fuel sales.
					if (combustivel.Tipo.Id != 4)
					{
						//Verificar se a medição física do tanque foi feita recentemente			
						if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_EXIBIR_NOTIFICACAO_SEM_AFERICAO) == "s")
						{
							if (!Combustivel.VerificarExistenciaMedicaoFisicaRecente(bico.Tanque))
							{
								mensagemInconsistencia = string.Format("Bico {0} - Tanque {1} - {2}\r\n\r\nNão será possível fazer vendas de combustível desse tanque, pois ele não possui lançamento de medição física nos últimos 3 dias.\r\nSolicite o lançamento da medição física para prosseguir com esta venda.", bico.Id, bico.Tanque.Id, combustivel.Descricao);

								CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);

								return false;
							}
						}
					}

					var qtdLimiteItensAbastecimento = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_UJ_QTD_LIMITE_ITENS_ABASTECIMENTO));

					// On the PDV app with NFC-e, fueling first passes the legislation limit check,
					// which reports through limiteAbastecimentosPorVendaAtingido, and then needs a
					// 9-character ANP code on the fuel.
					if (Sistema.NFCeAtiva && venda != null && CacheDados.ExecutandoAplicativoPDV)
					{
						var msgRetorno = string.Empty;

						if (!Fiscal.VerificarPossibilidadeVenderAbastecimentoSegundoLegislacao(venda, out msgRetorno))
						{
							mensagemInconsistencia = msgRetorno;
							limiteAbastecimentosPorVendaAtingido = true;
							return false;
						}

						//Caso o tanque esteja associado a um item, o CODIGO ANP é obrigatório
						if (combustivel.CodigoANP == null || combustivel.CodigoANP.Length != 9)
						{
							mensagemInconsistencia = combustivel.Id + " - " + combustivel.Descricao + "\r\n\r\nO código ANP desse combustível deve conter 9 dígitos.\r\nPor favor, revise esse campo no cadastro do combustível.";
	                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);
	                        return false;
						}
					}

					// For manual sales the effective fuel items already in the sale plus this one
					// may not exceed the profile maximum: with a maximum of 5 and 5 present, 6 > 5
					// rejects; a maximum of 0 disables the check.
					if (!validacaoParaGeracaoVendaAutomatica)
					{
						int maxItensPorVenda = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECF_UJ_ITENS_CUPOM));
						if (venda != null && maxItensPorVenda > 0)
						{
							int itensAbastecimentos = 0;
							foreach (var item in venda.Itens)
							{
								if (item.Situacao == SituacoesItemVenda.Efetivado && item.Combustivel != null && item.Combustivel.Id > 0)
								{
									itensAbastecimentos++;
								}
							}

							if (itensAbastecimentos + 1 > maxItensPorVenda)
							{
								mensagemInconsistencia = string.Format("O número máximo de itens de combustíveis vendidos no mesmo cupom foi atingido ({0}).", maxItensPorVenda);
	                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);
	                            limiteAbastecimentosPorVendaAtingido = true;
								return false;
							}
						}
					}
				}

				//Venda a prazo
				if (bico.TipoVenda == (int)TiposVendaRetaguarda.Vista && 
                    venda != null && venda.Cliente != null && venda.Cliente.Prazo != null && venda.Cliente.Prazo.TipoPreco == "P" && !validacaoParaGeracaoVendaAutomatica)
				{
					cancelarItem = true;

                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + venda.Cliente.Nome + " Esse cliente está autorizado a abastecer apenas em bicos com preço a prazo.\r\nSó serão aceitas outras formas de pagamento para esta venda (Dinheiro ou Cartão).");

					return false;
				}

				// A prazo-priced nozzle is refused to a customer without a prazo type or with
				// price type "A"; this return carries no message, so the ticket flow skips the
				// item without an error.
				if (bico.TipoVenda == (int)TiposVendaRetaguarda.Prazo && 
					venda != null && venda.Cliente != null && (venda.Cliente.Prazo == null || venda.Cliente.Prazo.TipoPreco == "A") && !validacaoParaGeracaoVendaAutomatica)
				{
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + venda.Cliente.Nome + " Esse cliente não está autorizado a abastecer em bicos com preço a prazo.");
                    return false;
				}

				// For the national-standard PAF-ECF build on the PDV app, the receipt must still
				// have lines left to print fueling data.
				if (Sistema.VersaoClientePadraoNacional && venda != null && CacheDados.ExecutandoAplicativoPDV)
				{
					int qtdLinhasDisponiveisCupom = Fiscal.ObterQtdLinhasDisponiveisCupomParaImpressaoDadosAbastecimentos_PAFECF(venda);
					if (qtdLinhasDisponiveisCupom <= 0)
					{
						mensagemInconsistencia = "O número máximo de abastecimentos vendidos no mesmo cupom (determinado pelo PAF-ECF) foi atingido.";
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/FinalizarOperacao/ValidarEntidadeItemVenda - " + mensagemInconsistencia);
                        limiteAbastecimentosPorVendaAtingido = true;
						return false;
					}
				}
			}

			// Every entity but a service needs an NCM code. For a combo, all products missing one
			// are listed in a single message; otherwise codigoNCM ends up holding the last
			// non-empty code.
			if (tipoEntidade != TiposEntidadeItemVenda.Servico)
			{
				string codigoNCM = "";
				if (produto != null)
				{
					codigoNCM = produto.CodigoNCM;
					descricaoConsulta = produto.Id + " - " + produto.Descricao;
				}
				else if (combustivel != null)
				{
					codigoNCM = combustivel.CodigoNCM;
					descricaoConsulta = string.Format("Bico {0} - Tanque {1} - {2}", bico.Id, bico.Tanque.Id, combustivel.Descricao);
				}
				else if (tipoEntidade == TiposEntidadeItemVenda.ComboMix)
				{
					foreach (ComboGrupo grupo in comboMix.Grupos)
						foreach (ComboGrupoItem item in grupo.Itens)
						{
							if (Util.IsNullOrTrimEmpty(item.Produto.CodigoNCM))
							{
								if (Util.IsNullOrTrimEmpty(mensagemInconsistencia))
								{
									mensagemInconsistencia = "\r\n\r\nCódigo NCM não cadastrado para este(s) produto(s) do combo:";
								}

								mensagemInconsistencia = mensagemInconsistencia + string.Format("\r\n{0} - {1}", item.Produto.Id, item.Produto.Descricao);
							}
							else
							{
								codigoNCM = item.Produto.CodigoNCM;
							}
						}
					if (!Util.IsNullOrTrimEmpty(mensagemInconsistencia))
					{
						mensagemInconsistencia = mensagemInconsistencia + "\r\nPeça ao operador da retaguarda que inclua esse código.";
						return false;
					}
				}

				if (Util.IsNullOrTrimEmpty(codigoNCM))
				{
					mensagemInconsistencia = descricaoConsulta + "\r\n\r\nCódigo NCM não cadastrado para este produto.\r\nPeça ao operador da retaguarda que inclua esse código.";
					return false;
				}
			}
			//Verifica se algum item não possui CST PIS/COFINS
			if (Sistema.SATAtivo)
			{
				// With SAT active every item needs a CST PIS/COFINS; combos list all missing
				// products at once, and the remaining case reads the fuel and nozzle data.
				var cstPisCofins = CSTPisCofins.SemCST;
				if (produto != null)
				{
					cstPisCofins = produto.CSTPisCofins;
					descricaoConsulta = produto.Id + " - " + produto.Descricao;
				}
				else if (tipoEntidade == TiposEntidadeItemVenda.ComboMix)
				{
					foreach (ComboGrupo grupo in comboMix.Grupos)
						foreach (ComboGrupoItem item in grupo.Itens)
						{
							if (item.Produto.CSTPisCofins == CSTPisCofins.SemCST)
							{
								if (Util.IsNullOrTrimEmpty(mensagemInconsistencia))
								{
									mensagemInconsistencia = "\r\n\r\nCST PIS/ COFINS não cadastrada para este(s) item(s) do combo:";
								}

								mensagemInconsistencia = mensagemInconsistencia + string.Format("\r\n{0} - {1}", item.Produto.Id, item.Produto.Descricao);
							}
							else
							{
								cstPisCofins = item.Produto.CSTPisCofins;
							}
						}
					if (!Util.IsNullOrTrimEmpty(mensagemInconsistencia))
					{
						mensagemInconsistencia = mensagemInconsistencia + "\r\nPeça ao operador da retaguarda que a inclua no cadastro.";
						return false;
					}
				}
				else
				{
					cstPisCofins = combustivel.CSTPisCofins;
					descricaoConsulta = string.Format("Bico {0} - Tanque {1} - {2}", bico.Id, bico.Tanque.Id, combustivel.Descricao);
				}

				if (cstPisCofins == CSTPisCofins.SemCST)
				{
					mensagemInconsistencia = descricaoConsulta + "\r\n\r\nCST PIS/COFINS não cadastrada para este item.\r\nPeça ao operador da retaguarda que a inclua no cadastro.";
					return false;
				}
			}

			//Verificar se o produto/combustivel pode ser vendido em qualquer documento fiscal ou precisa de uma NFC-e.
			if (Sistema.NFCeAtiva && DocumentoFiscal.TipoDocumentoFiscalAtual != TiposDocumentoFiscal.NotaFiscalConsumidorEletronica && !PDV.RegistrandoOperacaoPerdaOuConsumoProprio && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NF2VENDAOLNFCE))
			{
				// With NFC-e active but another current document type, the special function
				// NF2VENDAOLNFCE forbids selling lubricants and fuels on that document.
				string tipoEntidadeEspecial = string.Empty;
				
				bool permitir = false;

				string ufCliente = string.Empty;

				if ((venda.Cliente != null && venda.Cliente.Id > 0 && !(venda.Cliente as Data.Cliente).ValidarClientePreferencialConsumidor()) && (venda.Cliente.EnderecoPrincipal != null && venda.Cliente.EnderecoPrincipal.Cidade != null))
					ufCliente = venda.Cliente.EnderecoPrincipal.Cidade.UF;
				else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Cidade != null)
					ufCliente = venda.ClienteAvulso.Cidade.UF;

				//Validar se o produto/combustivel pode ser vendido
				if (produto != null && produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Lubrificante)
				{
					permitir = true;
					tipoEntidadeEspecial = "óleo lubrificante";
				}
				else if (combustivel != null)
				{
					permitir = true;
					tipoEntidadeEspecial = "combustível";
				}

				if (permitir)
				{
					mensagemInconsistencia = string.Format("De acordo com a legislação não é possível emitir {0} para venda de {1}.", Util.GetDescription(DocumentoFiscal.TipoDocumentoFiscalAtual), tipoEntidadeEspecial);
					return false;
				}
			}

		    //Verificar se a venda vai emitir NF-e ou NFc-e
            if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalEletronica)
            {
                // In NF-e mode CFOP conflicts are checked only once the sale already has items; in
                // NFC-e mode the item's CFOP is checked for every entry.
                if (!Util.IsNullOrEmpty(venda.Itens))
                {
                    if (!Fiscal.ValidarRegraCFOPsConflitantesNFe(venda, tipoEntidade, entidade, out mensagemInconsistencia))
                        return false;
                }
            }
            if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NotaFiscalConsumidorEletronica)
            {
                if (!Fiscal.ValidarCFOPItemVendaPorTipoDocumentoFiscal(TiposDocumentoFiscal.NotaFiscalConsumidorEletronica, venda, tipoEntidade, entidade, out mensagemInconsistencia))
                    return false;
            }

            // When fueling an agricultural machine with a customer set, only fuel entries (pending
            // fueling or nozzle) may be added.
            if (venda.AbastecendoMaquinaAgricola && venda.Cliente != null && tipoEntidade != TiposEntidadeItemVenda.AbastecimentoPendente && tipoEntidade != TiposEntidadeItemVenda.Bico)
            {
                mensagemInconsistencia = "Não é permitida a inclusão de produtos ou serviços nesta venda, pois não foi informada a placa de um veículo cadastrado.";
                return false;
            }

            if (cancelarItem)
				PDV.DadosProximoItemVenda.BloquearPagamentoCreditoPrazo = true;
   
            return true;
		}

        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out string mensagemInconsistencia, out bool vendaClienteItemLoja)
        {
            // Shortcut for the current sale in manual mode; the fueling-limit and RFID flags are
            // discarded.
            return ValidarEntidadeItemVenda(tipoEntidade, entidade, modoIdentificacao, out mensagemInconsistencia, PDV.VendaAtual, false, out bool limiteAbastecimentosPorVendaAtingido, out bool validacaoAbastecimentoCartaoRFID, out vendaClienteItemLoja);
        }

		/// <summary>
		/// Método responsável por efetivar a venda do item no cupom fiscal e banco de dados.
		/// Se for a primeira invocação do método, também é aberto um novo cupom fiscal.
		/// </summary>
		public static ResultadoMetodo VenderItem(ItemVendaResumido itemVendido, TiposVenda tipoVenda, TiposOrigemVenda tipoOrigemVenda, Data.Caixa caixa)
		{
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Iniciando processamento");
            if (!ComunicacaoECF.Console)
            {
                // With no console ECF and NFS-e off, a service with a discount or surcharge has
                // its special price made the unit price and the discount cleared, then the summary
                // is rebuilt: a service with special price 45.00 is sold at 45.00 with no discount
                // line.
                if (!Sistema.NFSeAtiva) if (itemVendido.ItemVenda.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Nenhum)
                    {
                        if (itemVendido.ItemVenda.Servico != null && itemVendido.ItemVenda.Servico.Id > 0)
                        {
                            itemVendido.ItemVenda.PrecoUnitario = itemVendido.ItemVenda.PrecoEspecial;
                            itemVendido.ItemVenda.PrecoEspecial = 0d;
                            itemVendido.ItemVenda.ValorDescontoAcrescimo = 0d;
                            itemVendido.ItemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
                            itemVendido = new ItemVendaResumido(itemVendido.ItemVenda);
                        }
                    }
            }		

			// In garage mode the first item of a sale requires a registered customer linked to a
			// prazo type.
			if (Sistema.Registro.PostoGaragem && PDV.VendaAtual != null && !PDV.VendaAtual.Iniciada)
			{
				if (PDV.VendaAtual.Cliente == null || PDV.VendaAtual.Cliente.Id <= 0)
					return new ResultadoMetodo(false, "É necessário identificar um cliente cadastrado.");
				else
					if (PDV.VendaAtual.Cliente.Prazo == null || PDV.VendaAtual.Cliente.Prazo.Id <= 0)
					return new ResultadoMetodo(false, "O cliente informado não está vinculado a um tipo de prazo.");					
			}

			if (PDV.VendaAtual == null)
				PDV.VendaAtual = new Data.Venda();
					
			// With an ECF attached, the pre-opening fiscal checks run only before the receipt is
			// opened; a failure returns the default result.
			if(ComunicacaoECF.DadosECFAtual != null)
				if (!PDV.VendaAtual.Iniciada)			
					if (!Fiscal.ExecutarValidacoesAntesAberturaCupomFiscal())
						return new ResultadoMetodo(); //retorna fale técnico			

			TipoImpostoECF tipoTotalizador = TipoImpostoECF.ICMS;
			var itemVenda = new ItemVenda();
			TipoTributacaoECF tipoTributacao = TipoTributacaoECF.NaoIncidente;
			// -1 means no ECF rate index; it is copied to the item only when a valid index is
			// found.
			short indiceAliquotaECF = -1;
            AbastecimentoPendente abastPendente = null;

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Verificando se a venda é RPS");
            //Tributação
            if (tipoVenda != TiposVenda.RPS)
			{  
                // The pending fueling is found through the automation record, or, when the item
                // has an ANP code, through the ticket item it came from; lookup errors there are
                // swallowed and leave abastPendente null or partly loaded.
                if (itemVendido.ItemVenda.AbastecimentoAutomacao != null)
                    abastPendente = Abastecimento.RecuperarPorId(itemVendido.ItemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente);
                else if (!Util.IsNullOrEmpty(itemVendido.ItemVenda.CodigoANP))
				{
					var itemPreConta = Sistema.Sessao.QueryOver<ItemPreConta>().Where(i => i.Id == itemVendido.ItemVenda.IdItemPreContaOrigem).Take(1).SingleOrDefault();
					try
					{
						abastPendente = Sistema.Sessao.QueryOver<AbastecimentoPendente>().Where(a => a.Id == itemPreConta.AbastecimentoPendente.Id).Take(1).SingleOrDefault();
						abastPendente.Funcionario = Sistema.Sessao.QueryOver<Data.Funcionario>().Where(f => f.Id == abastPendente.Funcionario.Id).Take(1).SingleOrDefault();
					}
					catch
					{
                    }
				}

				// Fuel is taxed by substitution; the ICMS percentage comes from the item when
				// non-zero, otherwise from the current fuel price.
				if (itemVendido.ItemVenda.Combustivel != null)
				{
					tipoTributacao = TipoTributacaoECF.SubstituicaoTributaria;
					itemVenda.TipoTributacao = Sistema.GetTipoTributacaoItemVenda(itemVendido.ItemVenda.Combustivel.CT);
					if (itemVendido.ItemVenda.PercentualImposto == 0)
					{
						PrecoCombustivel precoCombustivel = Combustivel.RecuperarPrecoVigente(itemVendido.ItemVenda.Combustivel);
						itemVenda.PercentualImposto = precoCombustivel.PercentualICMS.GetValueOrDefault();
					}
					else
						itemVenda.PercentualImposto = itemVendido.ItemVenda.PercentualImposto;
					itemVenda.PercentualFCP = itemVendido.ItemVenda.Combustivel.PercentualICMSFCP.GetValueOrDefault();
					itemVenda.PercentualICMSEfetivo = itemVendido.ItemVenda.Combustivel.PercentualICMSEfetivo.GetValueOrDefault();
					itemVenda.PercentualReducaoICMSEfetivo = itemVendido.ItemVenda.Combustivel.PercentualReducaoICMSEfetivo.GetValueOrDefault();
					itemVenda.CodigoBeneficioFiscal = itemVendido.ItemVenda.Combustivel.CodigoBeneficioFiscal;
					#region CBS/IBS
					// The CBS/IBS state comes from the registered customer's main address, then
					// the walk-in customer's city, then the company; deferred and reduced
					// percentages below zero are stored as 0.
					CBSIBS combustivelCbsIbs = Combustivel.RecuperarCBSIBS(itemVendido.ItemVenda.Combustivel, (PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0 && PDV.VendaAtual.Cliente.EnderecoPrincipal != null && PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade != null ?
							PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF :
							PDV.VendaAtual.ClienteAvulso != null && PDV.VendaAtual.ClienteAvulso.Cidade != null ? PDV.VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF));
					if (combustivelCbsIbs != null)
					{
						itemVenda.CSTCBSIBS = combustivelCbsIbs.CST;
						itemVenda.ClassTrib = combustivelCbsIbs.ClassificacaoTributaria;
						itemVenda.PercentualCBS = combustivelCbsIbs.PerCBS;
						itemVenda.PercentualIBSUF = combustivelCbsIbs.PerIBSEstadual;
						itemVenda.PercentualIBSMun = combustivelCbsIbs.PerIBSMunicipal;
					}
					CBSIBSDiferido combustivelCbsIbsDiferido = Combustivel.RecuperarCBSIBSDiferido(itemVendido.ItemVenda.Combustivel, (PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0 && PDV.VendaAtual.Cliente.EnderecoPrincipal != null && PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade != null ?
							PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF :
							PDV.VendaAtual.ClienteAvulso != null && PDV.VendaAtual.ClienteAvulso.Cidade != null ? PDV.VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF));
					if (combustivelCbsIbsDiferido != null)
					{
						itemVenda.PercentualCBSDif = combustivelCbsIbsDiferido.PerCBSDif > 0 ? combustivelCbsIbsDiferido.PerCBSDif : 0;
						itemVenda.PercentualIBSUFDif = combustivelCbsIbsDiferido.PerIBSEstadualDif > 0 ? combustivelCbsIbsDiferido.PerIBSEstadualDif : 0;
						itemVenda.PercentualIBSMunDif = combustivelCbsIbsDiferido.PerIBSMunicipalDif > 0 ? combustivelCbsIbsDiferido.PerIBSMunicipalDif : 0;
						itemVenda.PercentualCBSRed = combustivelCbsIbsDiferido.PerCBSRed > 0 ? combustivelCbsIbsDiferido.PerCBSRed : 0;
						itemVenda.PercentualIBSUFRed = combustivelCbsIbsDiferido.PerIBSEstadualRed > 0 ? combustivelCbsIbsDiferido.PerIBSEstadualRed : 0;
						itemVenda.PercentualIBSMunRed = combustivelCbsIbsDiferido.PerIBSMunicipalRed > 0 ? combustivelCbsIbsDiferido.PerIBSMunicipalRed : 0;
					}
					#endregion
				}
				else
				{
					itemVenda.PercentualReducaoICMS = itemVendido.ItemVenda.Produto.PercentualReducaoICMS;
					itemVenda.MotivoDesoneracaoICMS = itemVendido.ItemVenda.Produto.MotivoDesoneracaoICMS;
					itemVenda.PercentualICMSDesonerado = itemVendido.ItemVenda.Produto.PercentualICMSDesonerado;
					itemVenda.PercentualFCPDesonerado = itemVendido.ItemVenda.Produto.PercentualFCPDesonerado;
					itemVenda.PercentualReducaoBaseICMSDesoneradoProprio = itemVendido.ItemVenda.Produto.PercentualReducaoBaseICMSDesoneradoProprio;
					itemVenda.CodigoBeneficioFiscal = itemVendido.ItemVenda.Produto.CodigoBeneficioFiscal;
					#region CBS/IBS
					CBSIBS produtoCbsIbs = Produto.RecuperarCBSIBS(itemVendido.ItemVenda.Produto, (PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0 && PDV.VendaAtual.Cliente.EnderecoPrincipal != null && PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade != null ?
							PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF :
							PDV.VendaAtual.ClienteAvulso != null && PDV.VendaAtual.ClienteAvulso.Cidade != null ? PDV.VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF));
					if (produtoCbsIbs != null)
					{
						itemVenda.CSTCBSIBS = produtoCbsIbs.CST;
						itemVenda.ClassTrib = produtoCbsIbs.ClassificacaoTributaria;
						itemVenda.PercentualCBS = produtoCbsIbs.PerCBS;
						itemVenda.PercentualIBSUF = produtoCbsIbs.PerIBSEstadual;
						itemVenda.PercentualIBSMun = produtoCbsIbs.PerIBSMunicipal;
					}
					CBSIBSDiferido produtoCbsIbsDiferido = Produto.RecuperarCBSIBSDiferido(itemVendido.ItemVenda.Produto, (PDV.VendaAtual.Cliente != null && PDV.VendaAtual.Cliente.Id > 0 && PDV.VendaAtual.Cliente.EnderecoPrincipal != null && PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade != null ?
							PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF :
							PDV.VendaAtual.ClienteAvulso != null && PDV.VendaAtual.ClienteAvulso.Cidade != null ? PDV.VendaAtual.ClienteAvulso.Cidade.UF : Sistema.Empresa.UF));
					if (produtoCbsIbsDiferido != null)
					{
						itemVenda.PercentualCBSDif = produtoCbsIbsDiferido.PerCBSDif > 0 ? produtoCbsIbsDiferido.PerCBSDif : 0;
						itemVenda.PercentualIBSUFDif = produtoCbsIbsDiferido.PerIBSEstadualDif > 0 ? produtoCbsIbsDiferido.PerIBSEstadualDif : 0;
						itemVenda.PercentualIBSMunDif = produtoCbsIbsDiferido.PerIBSMunicipalDif > 0 ? produtoCbsIbsDiferido.PerIBSMunicipalDif : 0;
						itemVenda.PercentualCBSRed = produtoCbsIbsDiferido.PerCBSRed > 0 ? produtoCbsIbsDiferido.PerCBSRed : 0;
						itemVenda.PercentualIBSUFRed = produtoCbsIbsDiferido.PerIBSEstadualRed > 0 ? produtoCbsIbsDiferido.PerIBSEstadualRed : 0;
						itemVenda.PercentualIBSMunRed = produtoCbsIbsDiferido.PerIBSMunicipalRed > 0 ? produtoCbsIbsDiferido.PerIBSMunicipalRed : 0;
					}
					#endregion
					// Without SAT or NFC-e, a product with ICMS reduction is sold as exempt;
					// otherwise its CT and percentages apply, and a missing effective ICMS falls
					// back to the regular rate (18 gives 18).
					if ((!Sistema.SATAtivo && !Sistema.NFCeAtiva) && itemVendido.ItemVenda.Produto.PercentualReducaoICMS > 0)
					{
						itemVenda.TipoTributacao = TiposTributacaoItemVenda.IsentoNaoTributado;
						tipoTributacao = TipoTributacaoECF.Isento;
					}
					else
					{
						itemVenda.TipoTributacao = Sistema.GetTipoTributacaoItemVenda(itemVendido.ItemVenda.Produto.CT);
						itemVenda.PercentualImposto = itemVendido.ItemVenda.Produto.PercentualICMS.GetValueOrDefault();
						itemVenda.PercentualFCP = itemVendido.ItemVenda.Produto.PercentualICMSFCP.GetValueOrDefault();
						itemVenda.PercentualICMSEfetivo = itemVendido.ItemVenda.Produto.PercentualICMSEfetivo ?? itemVenda.PercentualImposto;
						itemVenda.PercentualReducaoICMSEfetivo = itemVendido.ItemVenda.Produto.PercentualReducaoICMSEfetivo.GetValueOrDefault();
					}

					if (!ControleECF.Console)
					{
						if (tipoTributacao == TipoTributacaoECF.Tributado)
						{
							if (itemVenda.PercentualImposto > 0)
							{
								indiceAliquotaECF = ComunicacaoECF.ObterIndiceAliquota(itemVenda.PercentualImposto, false);
								if (indiceAliquotaECF < 0)
									return new ResultadoMetodo(false,
									   string.Format("{0} - {1}\r\n\r\nEsse produto não pode ser vendido pois sua alíquota ({2}% ICMS) não existe na impressora fiscal.",
									   itemVendido.ItemVenda.Produto.Id, itemVendido.ItemVenda.Produto.Descricao, itemVenda.PercentualImposto));
							}
							else
								return new ResultadoMetodo(false,
									string.Format("{0} - {1}\r\n\r\nEsse produto não pode ser vendido pois está definido como tributável mas não possui alíquota.\r\nPor favor, corrija o cadastro do produto.",
									itemVendido.ItemVenda.Produto.Id, itemVendido.ItemVenda.Produto.Descricao));
						}
					}
				}
			}
			
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Preenchendo item venda");
			//Abertura de cupom fiscal
			if (!PDV.VendaAtual.Iniciada)
			{
				// The first item opens the receipt; while a loss or own-consumption operation is
				// being recorded the sale type is forced to PerdaOuConsumoProprio, and a failed
				// opening returns the default result.
				if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio) tipoVenda = TiposVenda.PerdaOuConsumoProprio;
				if (!PDV.AbrirCupom(tipoVenda, tipoOrigemVenda, caixa))
					return new ResultadoMetodo(); //retorna fale técnico			
			}

			if (indiceAliquotaECF > -1)
				itemVenda.IndiceAliquotaECF = indiceAliquotaECF;

			itemVenda.Quantidade = itemVendido.Quantidade;
			itemVenda.PrecoUnitario = itemVendido.PrecoUnitario;
			itemVenda.TipoDescontoAcrescimo = itemVendido.ItemVenda.TipoDescontoAcrescimo;
			itemVenda.ValorDescontoAcrescimo = itemVendido.ItemVenda.ValorDescontoAcrescimo;
			itemVenda.PrecoEspecial = itemVendido.ItemVenda.PrecoEspecial;
			string descricaoECF = itemVendido.Descricao;
			// Nozzle items are prefixed "B" plus the two-digit nozzle id (nozzle 7 gives "B07-");
			// the closing meter reading with three decimals and the attendant code are appended
			// when available.
			if (itemVendido.ItemVenda.Bico != null && itemVendido.ItemVenda.Bico.Id > 0)
				descricaoECF = "B" + itemVendido.ItemVenda.Bico.Id.ToString("00") + '-' + descricaoECF;
            if (abastPendente != null && abastPendente.Combustivel != null && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_EX_ENC_IMPRIMIR) == "s")  
				descricaoECF += " - Encerrante: " + abastPendente.EncerranteFinal.ToString("0.000");
			if (abastPendente != null && abastPendente.Funcionario != null && (abastPendente.Funcionario).Codigo > 0)
				descricaoECF += " - ATEND:" + (abastPendente.Funcionario).Codigo.ToString();

			if (itemVendido.ItemVenda.Bico != null)
			{
				// The retail sale type comes from the nozzle's configured type; products and
				// services are always Vista.
				itemVenda.TipoVenda = (TiposVendaRetaguarda)itemVendido.ItemVenda.Bico.TipoVenda.Value;
			}
			else
			{
				itemVenda.TipoVenda = TiposVendaRetaguarda.Vista;
			}

			Fiscal.IncluirCodigosAntesDescricaoItemCupomFiscal(itemVendido, ref descricaoECF);

			// The signed value shown on the receipt is null without discount, negative for
			// Proporcional and positive otherwise: 2.00 Proporcional becomes −2.00.
			if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Nenhum)
				itemVendido.ValorDescontoAcrescimoComSinal = null;
			else if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Proporcional)
				itemVendido.ValorDescontoAcrescimoComSinal = itemVenda.ValorDescontoAcrescimo * -1;
			else
				itemVendido.ValorDescontoAcrescimoComSinal = itemVenda.ValorDescontoAcrescimo;
			// Numbered before AdicionarItem appends the item, so a sale with 3 items gives this
			// one number 4.
			itemVendido.Numero = PDV.VendaAtual.Itens.Count + 1;
			itemVenda.AbastecimentoAutomacao = itemVendido.ItemVenda.AbastecimentoAutomacao;
			itemVenda.Combustivel = itemVendido.ItemVenda.Combustivel;
			itemVenda.Bico = itemVendido.ItemVenda.Bico;
			itemVenda.NumeroItem = (Int16)itemVendido.Numero;
			itemVenda.Produto = itemVendido.ItemVenda.Produto;
			itemVenda.Servico = itemVendido.ItemVenda.Servico;
			itemVenda.ValorTotal = itemVendido.ValorTotalLiquido;
			itemVenda.IdItemPreContaOrigem = itemVendido.ItemVenda.IdItemPreContaOrigem;
			itemVenda.Situacao = SituacoesItemVenda.Efetivado;
			itemVenda.ItemCanceladoNaPreConta = itemVendido.ItemVenda.ItemCanceladoNaPreConta;
			itemVenda.OrigemPreContaExterna = itemVendido.ItemVenda.OrigemPreContaExterna;
			itemVenda.IntegradorPreConta = itemVendido.ItemVenda.IntegradorPreConta;
			itemVenda.NumeroAtendimento = PDV.NumeroAtendimentoAtual;
			itemVenda.ValorISSRetido = itemVendido.ItemVenda.ValorISSRetido;
			itemVenda.EncerranteAbastecimentoSemAutomacao = itemVendido.ItemVenda.EncerranteAbastecimentoSemAutomacao;
			itemVenda.ModoIdentificacaoEntidadeItemVenda = itemVendido.ItemVenda.ModoIdentificacaoEntidadeItemVenda;
			itemVenda.IdContaContabil = PDV.DefinirIdContaContabilItemVenda(itemVenda, PDV.VendaAtual);
			// DadosProximoItemVenda carries defaults for the next item; its credit-block flags are
			// copied here and dropped when it is reset below.
			if(PDV.DadosProximoItemVenda == null)
				PDV.DadosProximoItemVenda = new ItemVenda();
			itemVenda.BloquearPagamentoCreditoPrazo = PDV.DadosProximoItemVenda.BloquearPagamentoCreditoPrazo;
			itemVenda.BloquearPagamentoCreditoCheque = PDV.DadosProximoItemVenda.BloquearPagamentoCreditoCheque;
			itemVenda.PrecoFaturamento = itemVendido.ItemVenda.PrecoFaturamento;
			itemVenda.NumeroTerminal = itemVendido.ItemVenda.NumeroTerminal;
			Data.Funcionario funcionario = PDV.DadosProximoItemVenda.Atendente;
			// The attendant comes from the pending fueling first, then from the ticket item for
			// ticket-origin items, and last from the next-item defaults.
			if (abastPendente != null && abastPendente.Funcionario != null && abastPendente.Funcionario.Id > 0)
				itemVenda.Atendente = abastPendente.Funcionario;
			else if (itemVendido.ItemVenda.IdItemPreContaOrigem > 0 && itemVendido.ItemVenda.Atendente != null && itemVendido.ItemVenda.Atendente.Id > 0)
				itemVenda.Atendente = itemVendido.ItemVenda.Atendente;
			else
				itemVenda.Atendente = PDV.DadosProximoItemVenda.Atendente;
			itemVenda.ModoIdentificacaoAtendente = itemVenda.Atendente != null ? itemVenda.Atendente.ModoIdentificacaoPessoa : ModosIdentificacaoPessoa.Nenhum;
			itemVenda.Venda = PDV.VendaAtual;
			itemVenda.CodigoMix = itemVendido.ItemVenda.CodigoMix;

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Vai adicionar o item à venda");
			AdicionarItem(PDV.VendaAtual, itemVenda, abastPendente);

			itemVendido.ItemVenda = itemVenda;

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Executar Operacoes Durante a Venda");
            GerenciadorProgramasFidelidade.ExecutarOperacoesDuranteVenda(itemVendido.ItemVenda);

			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/PreConta/EfetivarVendaPreConta/VenderItem - Adicionou item à venda");
			// The defaults are replaced after each item, keeping only the attendant that was
			// pending before this item, so block flags apply to a single item.
			PDV.DadosProximoItemVenda = new ItemVenda
			{
				Atendente = funcionario,
				ModoIdentificacaoAtendente = itemVenda.Atendente != null ? itemVenda.Atendente.ModoIdentificacaoPessoa : ModosIdentificacaoPessoa.Nenhum
			};

			return new ResultadoMetodo(true);
		}

		/// <summary>
		/// Método responsável por salvar o item no banco de dados e atualizar o estoque do produto na tabela Tb_Produto
		/// </summary>
		public static void AdicionarItem(Data.Venda venda, ItemVenda itemVenda, AbastecimentoPendente abastPendente)
		{
			// Block flags only accumulate on the sale; nothing here clears them.
			if (itemVenda.BloquearPagamentoCreditoPrazo)
				venda.BloquearPagamentoCreditoPrazo = true;
			if (itemVenda.BloquearPagamentoCreditoCheque)
				venda.BloquearPagamentoCreditoCheque = true;

			venda.Itens.Add(itemVenda);
			venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido, 2);
			itemVenda.Venda = venda;
			itemVenda.ItemRecemInclusoOuAlterado = true;
			var comandos = new List<ComandoBD>();

			// The automation fueling takes the receipt's COO before its PAF-ECF hash is generated,
			// then is saved with the item.
			if (itemVenda.AbastecimentoAutomacao != null)
			{
				itemVenda.AbastecimentoAutomacao.Situacao = SituacoesAbastecimentoAutomacao.Efetivado;
				itemVenda.AbastecimentoAutomacao.NumeroDocumentoFiscal = venda.NumeroCOO;
				itemVenda.AbastecimentoAutomacao.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemVenda.AbastecimentoAutomacao);
				comandos.Add(new ComandoBD { Objeto = itemVenda.AbastecimentoAutomacao, TipoComando = TipoComandoBD.IncluirOuAlterar });
			}

			// The pending fueling is linked to the automation record when there is one and marked
			// as sold on this terminal and sale.
			if (abastPendente != null)
			{
				if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
					abastPendente.AbastecimentoAutomacao = itemVenda.AbastecimentoAutomacao;

				abastPendente.Situacao = SituacoesAbastecimentoPendente.Efetivado;
				abastPendente.NumeroPDV = Sistema.NumeroTerminal;
				abastPendente.IdVenda = venda.Id;

				comandos.Add(new ComandoBD { Objeto = abastPendente, TipoComando = TipoComandoBD.IncluirOuAlterar });
			}

			EstoqueProdutoLocal estoqueLocal = null;
            List<Componente> componentes = null;
            if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
			{			
			    // A kit with components moves stock through its components and is flagged as a
			    // kit; a plain product may instead use the attendant's own stock location when the
			    // profile separates stock per attendant.
			    if (itemVenda.Produto.TipoKitProdutos != TiposKitProdutos.Nenhum &&	itemVenda.Produto.QuantidadeComponentes > 0)
                    componentes = Produto.RecuperarComponentes(itemVenda.Produto);
                if(Util.IsNullOrEmpty(componentes))
                {
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_SEPARAR_ESTOQUES_ATENDENTE) == "s")
                        estoqueLocal = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemVenda.Produto, itemVenda.Atendente);

                    if (estoqueLocal != null && estoqueLocal.LocalEstoque != null && estoqueLocal.LocalEstoque.Id > 0)
                        itemVenda.IdLocalEstoque = estoqueLocal.LocalEstoque.Id;
                }
                else
                    itemVenda.ItemVendaReferenteKitProdutos = true;
			}

			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + "Preparou atualização de estoque");

			comandos.Add(new ComandoBD { Objeto = itemVenda, TipoComando = TipoComandoBD.Incluir });
			comandos.Add(new ComandoBD { Objeto = venda, TipoComando = TipoComandoBD.Alterar });

			// A manual meter reading is inserted only when it has a final reading above zero and
			// has not been saved yet.
			if (itemVenda.EncerranteAbastecimentoSemAutomacao != null && itemVenda.EncerranteAbastecimentoSemAutomacao.EncerranteFinal > 0 && itemVenda.EncerranteAbastecimentoSemAutomacao.Id <= 0)
			{
				itemVenda.EncerranteAbastecimentoSemAutomacao.ItemVenda = itemVenda;
				comandos.Add(new ComandoBD { Objeto = itemVenda.EncerranteAbastecimentoSemAutomacao, TipoComando = TipoComandoBD.Incluir });
			}			

			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + "Vai efetivar comandos");

			// Item, sale, fueling and meter reading commit together; the stock change that follows
			// runs outside that transaction.
			DAO.ExecutarComandosTransacionados(comandos);
            
			CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + "Efetivou comandos");

            // The PDA app only records the ticket reversal (quantity as qtdEstorno). Elsewhere 3
            // units debit −3, and a ticket-origin item not cancelled on the ticket also passes −3
            // as qtdEstorno.
            if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
            {
                double qtdDebito = 0, qtdEstorno = 0;
                if (CacheDados.ExecutandoAplicativoPDA)
                {
                    qtdEstorno = itemVenda.Quantidade;
                }
                else
                {
                    // Atualizar estoque do produto caso ele tenha sido incluido na venda
                    qtdDebito = itemVenda.Quantidade * -1;
                    if (itemVenda.IdItemPreContaOrigem > 0 && !itemVenda.ItemCanceladoNaPreConta)
                        qtdEstorno = qtdDebito;
                }
                Produto.AlterarEstoqueProduto(itemVenda.Produto, qtdDebito, qtdEstorno, estoqueLocal, componentes, itemVenda.Atendente, itemVenda, false, false);
            }
		}

		public static bool CancelarVendaSmartPos(Data.Venda vendaACancelar)
		{
			bool resultado = true;
			RetornoSAT retornoSAT = null;

            CacheDados.gravaLogSmartPos("/PDV/CancelarVenda - Entrando no cancelar venda");
            // The PDA app skips all fiscal cancellation and goes straight to the local teardown.
            if (!CacheDados.ExecutandoAplicativoPDA)
            {
                // The national PAF-ECF rule with function CAN0655 refuses cancelling fuel sales,
                // warning the operator and returning before anything is changed.
                if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CAN0655) && Venda.VerificarSeVendaContemItensCombustivel(vendaACancelar))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! De acordo com a legislação fiscal (PAF-ECF), não é permitido cancelar vendas de combustíveis.", TiposMensagem.Advertencia);
                    return false;
                }

                //Caso a venda seja NFC-e, enviar NFeCancel caso ela tenha sido autorizada
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalConsumidorEletronica)
                {
                    // Only a started NFC-e sale sends a cancellation; with NFC-e disabled the
                    // method returns false before any local change.
                    if (vendaACancelar.Situacao == SituacoesVenda.Iniciada)
                    {
                        if (!Sistema.NFCeAtiva)
                            return false;
                        
                        string ok = null;
                        bool emitirNFCe;
                        resultado = NFCe.CancelarNFCe(vendaACancelar, false, out emitirNFCe, out ok);
                        if (!resultado && Util.ExecutandoAplicativoPDV)
                            CacheDados.gravaLogSmartPos("ATENÇÃO! Não foi possível cancelar a venda." + (Util.IsNullOrTrimEmpty(ok) ? string.Empty : "\r\n\r\nDetalhes: " + ok));
                    }
                }
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalSatEletronico)
                {
                    // A started SAT sale sends the SAT cancellation and takes its success flag as
                    // the fiscal result.
                    if (vendaACancelar.Situacao == SituacoesVenda.Iniciada)
                    {
                        retornoSAT = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.Cancelamento, vendaACancelar);
                        resultado = retornoSAT.SucessoOperacao;
                    }
                }
            }
			// A fiscal cancellation that failed leaves the sale and its document as they are.
			if (!resultado)
				return false;

			// The local teardown runs after the fiscal step without releasing the ticket's pump
			// reservations.
			CancelarSmartPos(vendaACancelar, false, true, false);

			var exibicaoCuponsFidelidadeViaAvisos =
				LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GEMA_FIDE) == "s" &&
				Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing &&
				(vendaACancelar.Situacao == SituacoesVenda.Cancelada || vendaACancelar.Situacao == SituacoesVenda.Suspensa);

			if (exibicaoCuponsFidelidadeViaAvisos)
			{
				GerenciadorProgramasFidelidade.ExecutarCancelamentoAcumuloVenda(vendaACancelar.Id, vendaACancelar.Caixa.PDV.Id, vendaACancelar.EmpresaId, true);
				GerenciadorProgramasFidelidade.ExecutarCancelamentoResgateVenda(vendaACancelar.Id, vendaACancelar.Caixa.PDV.Id, vendaACancelar.EmpresaId, true);
			}

			// Reservations left held for tickets without a valid reason are released after every
			// cancellation.
			PreConta.LiberarReservasIndevidasParaPreContas();

			return true;
		}

    }
}
