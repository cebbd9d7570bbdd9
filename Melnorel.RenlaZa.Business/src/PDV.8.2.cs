/*
 * Finalizes the point-of-sale operation in progress: a started sale (VendaAtual), a revenue entry
 * (ReceitaAtual), a settlement (QuitacaoAtual) or a payment-method exchange
 * (TrocaFormasPgtoAtual), taking the first one found active in that order. FinalizarOperacao first
 * totals the operation's payments and works out the change owed. When change is due it opens the
 * cash drawer and either routes the change through TratarFormasTrocoOperacao or asks the operator
 * to confirm it. It then closes the document through the fiscal printer or electronic-document
 * path for that kind of operation, records cheques used as change, and prints TEF, cheque,
 * credit-sale and voucher receipts before calling IniciarNovaOperacao. Every failure or
 * cancellation returns false early, and the ref flags tell the caller what happened; true is
 * returned only after the whole sequence has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF.ACBr.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.Windows;

using AC = Melnorel.RenlaZa.ECF;
using DA = Melnorel.RenlaZa.Data;
using ET = Melnorel.RenlaZa.Data.Enum;
using IM = Melnorel.RenlaZa.ImpressoraNaoFiscal;


namespace Melnorel.RenlaZa.Business
{
    // Funções relacionadas à comunicação com a ECF
    public static partial class PDV
    {
        /// <summary>
        /// Returns true only when the operation was fully closed and a new one was started.
        /// subtotalizouCupom and ocorreuFalha are reset to false on entry and set to true later.
        /// subtotalizouCupom turns true once the start-of-closing command succeeds on the printer.
        /// ocorreuFalha turns true on printer, totalizer, payment-registration or recharge
        /// failures, but not when the operator cancels the change.
        /// retornarCaixaLivreMesmoEmCasoDeErro is never reset here and is only set to true when a
        /// fiscal-document problem cancels the sale. limparSessao is only forwarded to
        /// IniciarNovaOperacao.
        /// </summary>
        public static bool FinalizarOperacao(ref bool subtotalizouCupom, ref bool ocorreuFalha, ref bool retornarCaixaLivreMesmoEmCasoDeErro, bool limparSessao)
        {
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.PDV, "Iniciando método 'FinalizarOperacao'");
            }

            ocorreuFalha = false;
            subtotalizouCupom = false;

            // Set to true only when the drawer was found already open or was opened successfully.
            // Near the end it decides whether to wait for the drawer to close, when the
            // GAVETA_USAR_CONTROLE_FECHAMENTO profile is "s".
            bool executarProcedimentosFinalizacao = false;
            // Guards against opening the drawer twice. The change branch below sets it, and the
            // later opening through tratarAberturaGaveta runs only while it is still false.
            bool abriuGaveta = false;
            double valorTotalLiquidoOperacao = 0;

            bool abriuGavetaVendaInicialENaoCancelouDemaisVendas = false;

            ET.ClassesFormaPagamento ultimaFormaPagtoUtilizada = ET.ClassesFormaPagamento.DINHEIRO;
            bool permitirTrocoNoCartaoFrete = false;

            // True for a started sale whose type is neither VENDA_PRODUTOS nor RECARGA_PIN. In
            // that case both drawer-opening points skip the actual opening, but abriuGaveta is
            // still marked true.
            abriuGavetaVendaInicialENaoCancelouDemaisVendas = (VendaAtual != null && VendaAtual.Iniciada && (VendaAtual.TipoVenda != TiposVenda.VENDA_PRODUTOS && VendaAtual.TipoVenda != TiposVenda.RECARGA_PIN));

            double valorRecebido = 0;

            List<DA.Pagamento> pagamentos;
            // Picks the payment list and the net total from the active operation. A payment-method
            // exchange uses a total of 0, so everything received counts as change: payments of
            // 150.00 give valorTroco 150.00. ToList gives a separate list to iterate, but the
            // Pagamento objects in it are the operation's own.
            if (VendaAtual.Iniciada)
            {
                pagamentos = VendaAtual.Pagamentos.ToList();

                valorTotalLiquidoOperacao = VendaAtual.ValorTotalLiquido;

                // Clearing ItensTroco here means the change items attached further down are the
                // only ones present, even if this method already ran for the same operation and
                // returned early.
                VendaAtual.ItensTroco.Clear();
            }
            else if (ReceitaAtual != null)
            {
                pagamentos = ReceitaAtual.Pagamentos.ToList();

                // ReceitaAtual is cast to MovimentoCaixa only to read its Valor. The same cast is
                // used wherever the receipt's amount is needed below.
                valorTotalLiquidoOperacao = ((DA.MovimentoCaixa)ReceitaAtual).Valor;

                ReceitaAtual.ItensTroco.Clear();
            }
            else if (QuitacaoAtual != null)
            {
                pagamentos = QuitacaoAtual.Pagamentos.ToList();

                valorTotalLiquidoOperacao = QuitacaoAtual.ValorTotal;

                QuitacaoAtual.ItensTroco.Clear();
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                pagamentos = TrocaFormasPgtoAtual.Pagamentos.ToList();

                valorTotalLiquidoOperacao = 0;

                TrocaFormasPgtoAtual.ItensTroco.Clear();
            }
            else
            {
                // Reached when no sale is started and no receipt, settlement or exchange is set.
                // The method needs one of the four to choose its totals and later its closing
                // path.
                throw new Exception("Tentativa de finalizar operação desconhecida");
            }


            // houvePgtoViaTEF decides whether keyboard and mouse are locked, whether TEF failures
            // are handled without pop-up messages, whether the TEF control file is written and
            // whether dial-up TEF receipts are printed.
            bool houvePgtoViaTEF = false;
            bool houvePgtoCartaoFrete = false;

            double valorPagtoCartaoFrete = 0;
            double valorPgtoCheques = 0;

            // Ends the loop holding the last payment in list order. If the change is cancelled, it
            // is the one handed to TEF.TratarCancelamentoPagamentoSeicon.
            DA.Pagamento pagamentoUltimoAIndex = null;

            foreach (DA.Pagamento pagamento in pagamentos)
            {
                // Rounding after each addition keeps the sum at whole cents. In double arithmetic
                // 10.10 + 20.20 gives 30.299999999999997, and Math.Round(…, 2) brings it back to
                // 30.30 before the next payment is added.
                valorRecebido = Math.Round(valorRecebido + pagamento.Valor, 2);

                // Overwritten on every iteration, so it holds the class of the last payment. When
                // there are no payments it keeps the DINHEIRO default.
                ultimaFormaPagtoUtilizada = pagamento.FormaPagamento.Classe;

                pagamentoUltimoAIndex = pagamento;

                // A payment counts as TEF when it is an integrated-TEF credit/debit card, or a
                // pre-dated cheque whose first cheque was consulted through TEF. Because of the
                // else-if chain, a TEF-consulted cheque is not added to valorPgtoCheques.
                if ((pagamento.FormaPagamento.Classe == ET.ClassesFormaPagamento.CARTAO_CREDITO_DEBITO && pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.TEF_INTEGRADO)
                     ||
                   (pagamento.FormaPagamento.Classe == ET.ClassesFormaPagamento.CHEQUE_PRE && pagamento.DetalhePgtoCheques != null && !pagamento.DetalhePgtoCheques.Cheques.IsNullOrEmpty() &&
                    pagamento.DetalhePgtoCheques.Cheques.ElementAt(0).ConsultadoAtravesTEF)
                        )
                {
                    houvePgtoViaTEF = true;
                }
                else if (pagamento.FormaPagamento.Classe == ET.ClassesFormaPagamento.CARTAO_FROTA)
                {
                    // Fleet-card amounts are summed separately. Any positive total here later
                    // sends the change through TratarFormasTrocoOperacao instead of a simple
                    // confirmation.
                    valorPagtoCartaoFrete = Math.Round(valorPagtoCartaoFrete + pagamento.Valor, 2);
                }
                else if (pagamento.FormaPagamento.Classe == ET.ClassesFormaPagamento.CHEQUE_PRE)
                {
                    valorPgtoCheques = Math.Round(valorPgtoCheques + pagamento.Valor, 2);
                }

                // Becomes true as soon as any payment has a card that allows change on the freight
                // card and whose definitive card was identified. It is never set back to false
                // inside the loop.
                if ((pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.Cartao != null)
                    &&
                    (pagamento.DetalhePgtoCartao.Cartao.PermitirTrocoCartaoFrete == true && pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado == true)
                    )
                {
                    permitirTrocoNoCartaoFrete = true;
                }
            }

            // The lock is applied before any change handling or printer work whenever at least one
            // payment was classified as TEF above.
            if (houvePgtoViaTEF)
            {
                Sistema.TravarTecladoMouse(true);
            }

            // A zero or negative result skips the whole change block. Example: received 100.00
            // against a net total of 87.35 gives 12.65 of change.
            double valorTroco = Math.Round(valorRecebido - valorTotalLiquidoOperacao, 2);

            List<ValorFormaTroco> formasTrocoUsadas = null;
            List<DocumentoQuitacaoPostoFacil> listaChequesPostoFacil = null;
            List<DocumentoQuitacaoPostoFacil> listaChequesUsadosComoTroco = null;
            DA.Quitacao quitacaoChequesTroco = null;
            List<DocumentoQuitacaoPostoFacil> listaDocFinalizadoras = null;
            // Created empty rather than null because it is passed by ref to
            // TratarFormasTrocoOperacao and read later by the receipt printers and by
            // Cheque.TratarImpressaoChequesTroco, including when no change was due. It holds at
            // most one item per FormasTroco key.
            Dictionary<FormasTroco, ItemTrocoOperacao> dictionaryItensTroco = new Dictionary<FormasTroco, ItemTrocoOperacao>();

            if (valorTroco > 0)
            {
                // Change is handled when the last payment is not a credit/debit card, or there are
                // cheques, or this is an exchange, or there is fleet-card money, or change on the
                // freight card is allowed. Example: cash 50.00 followed by a card payment of 60.00
                // on a 100.00 total gives 10.00 of change with a card as the last class, so this
                // block is skipped and nothing is confirmed.
                if ((ultimaFormaPagtoUtilizada != ET.ClassesFormaPagamento.CARTAO_CREDITO_DEBITO || valorPgtoCheques > 0 || TrocaFormasPgtoAtual != null || valorPagtoCartaoFrete > 0) || permitirTrocoNoCartaoFrete)
                {
                    // The drawer is opened only when the system uses one. abriuGaveta becomes true
                    // even when the opening was skipped or failed, so the later opening after the
                    // document is closed does not run again.
                    if (Sistema.UtilizaGaveta && !abriuGaveta)
                    {
                        if (!abriuGavetaVendaInicialENaoCancelouDemaisVendas)
                        {
                            // If the drawer is already open it is not triggered again. The result
                            // of the check, or of gaveta.Acionar, is what later allows waiting for
                            // the drawer to close.
                            executarProcedimentosFinalizacao = verificarGavetaAberta();

                            if (!executarProcedimentosFinalizacao)
                            {
                                executarProcedimentosFinalizacao = gaveta.Acionar().Sucesso;
                            }
                        }

                        abriuGaveta = true;
                    }

                    bool cancelarOperacao = false;

                    // Cheques, exchanges, fleet cards and change on the freight card need the
                    // change split into specific forms, such as cheques, credit or documents.
                    // Every other case only needs the operator to confirm the amount.
                    if (valorPgtoCheques > 0 || TrocaFormasPgtoAtual != null || valorPagtoCartaoFrete > 0 || permitirTrocoNoCartaoFrete)
                    {
                        HaverAdiantamento hav = null;

                        listaDocFinalizadoras = new List<DocumentoQuitacaoPostoFacil>();

                        TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco;

                        // Same priority order as the first operation lookup. Here VendaAtual is
                        // checked for null before Iniciada is read.
                        if (VendaAtual != null && VendaAtual.Iniciada)
                        {
                            tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.Venda;
                        }
                        else if (ReceitaAtual != null)
                        {
                            tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.Receita;
                        }
                        else if (QuitacaoAtual != null)
                        {
                            tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.Quitacao;
                        }
                        else
                        {
                            tipoOperacaoGeradoraTroco = TiposOperacaoGeradoraTroco.TROCA_FORMAS_PGTO;
                        }

                        // A false return cancels the operation. On success, the cheques received
                        // and the cheques given as change are merged into listaDocFinalizadoras,
                        // which each closing branch later hands to
                        // Quitacao.EfetivarQuitacaoChequesUsadosComoTroco.
                        if (TratarFormasTrocoOperacao(tipoOperacaoGeradoraTroco, pagamentos, ref formasTrocoUsadas, valorTroco, ref listaChequesPostoFacil, ref listaChequesUsadosComoTroco, ref hav, ref dictionaryItensTroco))
                        {
                            if (!listaChequesPostoFacil.IsNullOrEmpty())
                            {
                                listaDocFinalizadoras.AddRange(listaChequesPostoFacil);
                            }

                            if (!listaChequesUsadosComoTroco.IsNullOrEmpty())
                            {
                                listaDocFinalizadoras.AddRange(listaChequesUsadosComoTroco);
                            }
                        }
                        else
                        {
                            cancelarOperacao = true;
                        }

                        // The generated credit (hav) is kept only on a sale or an exchange. A
                        // receipt or settlement that produced one does not store it here.
                        if (!cancelarOperacao)
                        {
                            if (VendaAtual.Iniciada && hav != null)
                            {
                                VendaAtual.HaverGerado = hav;
                            }
                            else if (TrocaFormasPgtoAtual != null && hav != null)
                            {
                                TrocaFormasPgtoAtual.HaverGerado = hav;
                            }

                            // Each change item gets a back-reference to its owning operation and
                            // is added to that operation's ItensTroco, which was cleared at the
                            // start. The four loops differ only in which property and collection
                            // they use.
                            if (VendaAtual.Iniciada)
                            {
                                ItemTrocoOperacao itemTrocoAtual;

                                foreach (KeyValuePair<FormasTroco, ItemTrocoOperacao> entryItemTroco in dictionaryItensTroco)
                                {
                                    itemTrocoAtual = entryItemTroco.Value;

                                    itemTrocoAtual.Venda = VendaAtual;

                                    VendaAtual.ItensTroco.Add(itemTrocoAtual);
                                }
                            }
                            else if (ReceitaAtual != null)
                            {
                                ItemTrocoOperacao itemTrocoAtual;

                                foreach (KeyValuePair<FormasTroco, ItemTrocoOperacao> entryItemTroco in dictionaryItensTroco)
                                {
                                    itemTrocoAtual = entryItemTroco.Value;

                                    itemTrocoAtual.Receita = ReceitaAtual;

                                    ReceitaAtual.ItensTroco.Add(itemTrocoAtual);
                                }
                            }
                            else if (QuitacaoAtual != null)
                            {
                                ItemTrocoOperacao itemTrocoAtual;

                                foreach (KeyValuePair<FormasTroco, ItemTrocoOperacao> entryItemTroco in dictionaryItensTroco)
                                {
                                    itemTrocoAtual = entryItemTroco.Value;

                                    itemTrocoAtual.Quitacao = QuitacaoAtual;

                                    QuitacaoAtual.ItensTroco.Add(itemTrocoAtual);
                                }
                            }
                            else if (TrocaFormasPgtoAtual != null)
                            {
                                ItemTrocoOperacao itemTrocoAtual;

                                foreach (KeyValuePair<FormasTroco, ItemTrocoOperacao> entryItemTroco in dictionaryItensTroco)
                                {
                                    itemTrocoAtual = entryItemTroco.Value;

                                    itemTrocoAtual.TrocaFormasPgto = TrocaFormasPgtoAtual;

                                    TrocaFormasPgtoAtual.ItensTroco.Add(itemTrocoAtual);
                                }
                            }
                        }
                    }
                    else if (ReceitaAtual == null || (ReceitaAtual != null && ReceitaAtual.TipoReceita.Subtipo != SubtipoReceita.CONTAS_PAGAR_RECEBER_PAGTO))
                    {
                        //quando for uma receita de "Recebimento de Conta", apenas deduz o valor do troco do recebimento da conta, sem emitir mensagem ou entregar dinheiro

                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Confirma o troco de {0:c}?", valorTroco),
                                                                                    TiposMensagem.PERGUNTA_SIM_NAO_DEFAULT_NAO, true))
                        {
                            // The question defaults to No, so answering No or dismissing it
                            // cancels the operation. Receipts of subtype
                            // CONTAS_PAGAR_RECEBER_PAGTO never reach this question.
                            cancelarOperacao = true;
                        }
                    }

                    // Cancelling here undoes payments and returns false without setting
                    // ocorreuFalha, so the caller can tell an operator cancellation from a printer
                    // failure.
                    if (cancelarOperacao)
                    {
                        if (ultimaFormaPagtoUtilizada == ET.ClassesFormaPagamento.CARTAO_CREDITO_DEBITO)
                        {
                            // With more than one TEF payment every payment is cancelled. With one
                            // or none only the last payment is cancelled, followed by clearing
                            // pending work in each initialized TEF client and the Seicon handling
                            // for the last payment.
                            if (Pagamento.ObterQuantidadePagamentosTEF(pagamentos) > 1)
                            {
                                cancelarTodosPagamentosOperacaoAtual();
                            }
                            else
                            {
                                cancelarUltimoPagamentoOperacaoAtual();

                                // Caso algum problema ocorra durante a verificação do Troco
                                if (Sistema.SiTefInicializado)
                                {
                                    CancelarPendenciasCliSiTef();
                                }

                                if (Sistema.DTEFInicializado)
                                {
                                    CancelarPendenciasDTEF();
                                }

                                if (Sistema.TEFDiscadoInicializado)
                                {
                                    TEF.DesfazerTransacoesTEFDiscado(true);
                                }

                                TEF.TratarCancelamentoPagamentoSeicon(pagamentoUltimoAIndex);
                            }
                        }
                        else
                        {
                            // When the last payment was not a card, only that payment is undone.
                            // The other payments stay on the operation.
                            cancelarUltimoPagamentoOperacaoAtual();
                        }

                        return false;
                    }
                }
            }

            // A started sale with a fiscal document type other than OUTROS shows the
            // document-generation notice. Everything else, including non-sale operations, shows
            // the printing notice.
            if (VendaAtual.Iniciada && VendaAtual.TipoDocumentoFiscal != TiposDocumentoFiscal.OUTROS)
            {
                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Gerando documento fiscal...", TiposMensagemTela.AVISO_OPERADOR_NAO_CONFIRMAR_E_AGUARDAR_PROCESSAMENTO, false);
            }
            else
            {
                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.AVISO_OPERADOR_NAO_CONFIRMAR_E_AGUARDAR_PROCESSAMENTO, false);
            }

            string textoTelaComplementarDocumentoFiscal = null;
            bool documentoFiscalEletronico = false;
            string caminhoBackupArquivoCFeSAT = null;

            // Set only in the sale branch. The final check for an operator error on the closing
            // command reads it, so for receipts, settlements and exchanges it stays null.
            AC.RetornoECF retornoEncerramento = null;

            if (VendaAtual.Iniciada)
            {
                // INICÍO DO TRATAMENTO PARA VENDA
                List<TotalizadorParcialReducaoZ> totalizadoresParciaisRZ = null;

                // Inicia fechamento do cupom
                AC.InicioFechamento comandoInicioFechamento = new AC.InicioFechamento();

                // PIN recharges skip the start-of-closing command, the subtotal discount and the
                // discount proration, because they are closed as a non-fiscal receipt further
                // down.
                if (VendaAtual.TipoVenda != TiposVenda.RECARGA_PIN)
                {
                    if (VendaAtual.ValorDescontoSubtotal > 0)
                    {
                        // The taxed partial totalizers are read before the discount is sent.
                        // Proration needs both this reading and the one taken after the discount.
                        // A null reading cancels any payments and fails the method.
                        totalizadoresParciaisRZ = ComunicacaoECF.ObterTotalizadoresParciaisTributados();

                        if (totalizadoresParciaisRZ == null)
                        {
                            if (VendaAtual.Pagamentos.Count > 0)
                            {
                                Venda.CancelarPagamentos(VendaAtual);
                            }

                            ocorreuFalha = true;
                            return false;
                        }

                        // The subtotal discount travels with the start-of-closing command as a
                        // fixed money value, not as a percentage.
                        comandoInicioFechamento.ValorAcresDesc = VendaAtual.ValorDescontoSubtotal;
                        comandoInicioFechamento.TipoOperacao = AC.TipoOperacao.DESCONTO;
                        comandoInicioFechamento.TipoAcrescimoDesconto = AC.TipoAcrescimoDesconto.VALOR;
                    }

                    // The result is stored in retornoECF, a member outside this method, which
                    // every later printer step overwrites. A failure undoes the payments before
                    // returning.
                    retornoECF = AC.ControleECF.Realizar(comandoInicioFechamento, true);

                    if (!retornoECF.SucessoComando)
                    {
                        if (VendaAtual.Pagamentos.Count > 0)
                        {
                            Venda.CancelarPagamentos(VendaAtual);
                        }

                        ocorreuFalha = true;
                        return false;
                    }

                    // Set only after the printer accepted the start of closing. Every later early
                    // return leaves it true for the caller.
                    subtotalizouCupom = true;

                    // After the discount is on the printer, a second reading of the totalizers
                    // gives the before and after values that RatearDescontoSubtotalEntreItens uses
                    // to spread the discount over the items. A null second reading also cancels
                    // the payments and fails the method.
                    if ((VendaAtual.ValorDescontoSubtotal > 0) && retornoECF.SucessoComando)
                    {
                        //Obter os totalizadores parciais após emissão do desconto para poder calcular o valor a ser rateado
                        List<TotalizadorParcialReducaoZ> totalizadoresParciaisPosDesconto = ComunicacaoECF.ObterTotalizadoresParciaisTributados();

                        if (totalizadoresParciaisPosDesconto == null)
                        {
                            if (VendaAtual.Pagamentos.Count > 0)
                            {
                                Venda.CancelarPagamentos(VendaAtual);
                            }

                            ocorreuFalha = true;
                            return false;
                        }

                        Venda.RatearDescontoSubtotalEntreItens(VendaAtual, totalizadoresParciaisRZ, totalizadoresParciaisPosDesconto);
                    }
                }

                // Efetiva pagamento no ECF
                bool erroEfetivacao = false;

                // Payments carrying a withdrawal (ValorSaque) are held back and registered on the
                // printer after all the others.
                IList<DA.Pagamento> pagamentosVinculadosSummaryIFin = new List<DA.Pagamento>();

                foreach (DA.Pagamento pagamento in VendaAtual.Pagamentos)
                {
                    if (pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.ValorSaque > 0)
                    {
                        pagamentosVinculadosSummaryIFin.Add(pagamento);
                    }
                    else
                    {
                        // The first payment the printer rejects stops this loop and marks the
                        // error. The withdrawal loop below still runs.
                        if (!efetivarPagamentoECF(pagamento.FormaPagamento, pagamento.Valor))
                        {
                            erroEfetivacao = true;
                            break;
                        }
                    }
                }

                foreach (DA.Pagamento pagamento in pagamentosVinculadosSummaryIFin)
                {
                    if (pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.ValorSaque > 0)
                    {
                        // The withdrawal is added to the payment's own Valor before it is
                        // registered. Example: a 50.00 payment with a 20.00 withdrawal is
                        // registered, and left on the payment, as 70.00.
                        pagamento.Valor = Math.Round(pagamento.DetalhePgtoCartao.ValorSaque + pagamento.Valor, 2);
                        if (!efetivarPagamentoECF(pagamento.FormaPagamento, pagamento.Valor))
                        {
                            erroEfetivacao = true;
                            break;
                        }
                    }
                }

                // Trata erro de efetivação
                if (erroEfetivacao)
                {
                    // Unlike the totalizer failures above, this return does not cancel the
                    // payments; it only flags the failure.
                    ocorreuFalha = true;
                    return false;
                }

                // Runs only after every payment was registered on the printer. It distributes the
                // change across the sale's payment forms using the net total.
                FormaPagamento.AtribuirTrocoPorFormasPagamento(VendaAtual.Pagamentos.ToList(), VendaAtual.ValorTotalLiquido);

                // A price-list customer with a positive Id is promoted to the sale's customer only
                // when neither a registered nor a walk-in customer is set. The enviarDadosCliente
                // result is not used afterwards.
                if ((VendaAtual.ClientePrecoEspecial != null) && (((DA.Pessoa)VendaAtual.ClientePrecoEspecial).Id > 0) &&
                    (VendaAtual.Cliente == null) && (VendaAtual.ClienteAvulso == null)
                    )
                {
                    bool enviarDadosCliente = false;

                    AtribuirCliente(VendaAtual.ClientePrecoEspecial,
                                    VendaAtual.Conveniado,
                                    VendaAtual.Veiculo,
                                    ref enviarDadosCliente);
                }

                // Loyalty programs receive end-of-sale operations and points for every sale type
                // except loss or own-consumption operations.
                if (VendaAtual.TipoVenda != TiposVenda.OPERAÇÕES_COMPLEMENTARES_PERDA_OU_CONSUMO_PROPRIO)
                {
                    // Envia dados para programas de fidelidade
                    GerenciadorProgramasFidelidade.ExecutarOperacoesFimVenda(VendaAtual);
                    GerenciadorProgramasFidelidade.EnviarPontuacao(VendaAtual);
                }

                if ((CacheDados.ExecutandoAplicativoPDV) && (Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao()))
                {
                    // The call returns the sale object, and that return value replaces VendaAtual.
                    // Everything after this uses the returned instance.
                    VendaAtual = Venda.CalcularEncerrantesAbastecimentosSemAutomacao(VendaAtual);
                }

                bool documentoFiscalEfetuado = false;
                string textoTelaComplementarCupomNaoFiscal = "";

                // PIN recharges are closed as a non-fiscal receipt on the RPS totalizer. The sale
                // is finalized, and counted as an electronic document, only if the printer
                // accepted it.
                if (VendaAtual.TipoVenda == TiposVenda.RECARGA_PIN)
                {
                    bool emitiuComprovanteNF;

                    retornoECF = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(VendaAtual.ValorTotalLiquido,
                                                                             VendaAtual.Pagamentos.ToList(),
                                                                             Caixa.IndiceTotalizadorNaoFiscalRPS,
                                                                             "SERVICO - RPS", out emitiuComprovanteNF, true);

                    VendaAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = emitiuComprovanteNF;

                    // The non-fiscal operation counter is taken from the last opened printer
                    // document when that record has a positive counter and type OUTROS. Otherwise
                    // the printer is queried, and if the query fails NumeroCONF stays unchanged.
                    if ((Sistema.UltimoRegistroDocumentoECFAberto != null) && (Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal > 0) && (Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.OUTROS))
                    {
                        VendaAtual.NumeroCONF = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal;
                    }
                    else
                    {
                        int contadorOperacaoNaoFiscal = 0;

                        if (ComunicacaoECF.ObterContadorOperacaoNaoFiscal(ref contadorOperacaoNaoFiscal, false))
                        {
                            VendaAtual.NumeroCONF = contadorOperacaoNaoFiscal;
                        }
                    }

                    if (retornoECF.SucessoComando)
                    {
                        Venda.Finalizar(VendaAtual);

                        documentoFiscalEfetuado = true;

                        documentoFiscalEletronico = true;
                    }
                }
                else
                {
                    // For non-PIN sales the complementary text printed at the end of the receipt
                    // is built first. The same text is passed on to the electronic fiscal-document
                    // steps below.
                    textoTelaComplementarCupomNaoFiscal = Venda.DefinirTextoComplementarCupom(VendaAtual,
                                                                                              false,
                                                                                              false,
                                                                                              false,
                                                                                              false);

                    AC.TerminoFechamento terminoFechamento = new AC.TerminoFechamento(textoTelaComplementarCupomNaoFiscal);

                    retornoECF = AC.ControleECF.Realizar(terminoFechamento, true);

                    // Only sales whose fiscal document type is OUTROS are finalized here. Every
                    // other type is finalized later by the NFS-e, SAT, NFC-e or NF-e path, or by
                    // the fallback after those paths.
                    if (retornoECF.SucessoComando && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.OUTROS)
                    {
                        Venda.Finalizar(VendaAtual);

                        documentoFiscalEfetuado = true;

                        documentoFiscalEletronico = true;
                    }

                    // The printer's movement date is stored only on success, when not running in
                    // console mode, and when the sale actually carries a date.
                    if (retornoECF.SucessoComando && !ComunicacaoECF.Console && VendaAtual.DataMovimentoECF > DateTime.MinValue)
                    {
                        ComunicacaoECF.ArmazenarDataMovimentoECF(VendaAtual.DataMovimentoECF);
                    }
                }

                // Kept aside because retornoECF is overwritten by later printer calls. The end of
                // the method checks it for an operator error on the closing command.
                retornoEncerramento = retornoECF;

                // When TEF transactions are involved, a failed closing only sets ocorreuFalha and
                // returns false. Otherwise TratarRetornoECF handles the result and the message,
                // and a false from it fails the method the same way. In neither case are the
                // payments undone here.
                if (houvePgtoViaTEF || (ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty()) || (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty()))
                {
                    //não deve ter mensagens picadas ao usuário durante a efetivação de transação TEF Dedicado
                    //no blindado, isso poderia apenas deixar o PDV esperando uma ordem sem poder efetuar outras tarefas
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

                // Exceptions from the NF-e block are captured here instead of being thrown at
                // once. The sale is then still finalized and any cheques used as change are
                // settled before the exception is rethrown.
                Exception exceptionDocumentosFiscais = null;

                if (VendaAtual.TipoVenda != TiposVenda.RECARGA_PIN)
                {
                    bool emitirNFe = false;
                    bool documentoFiscalGeradoComDadosTemporarios = false;
                    bool cancelarOperacao = false;
                    string msgNaoPossivelEmitirAutomNFCe = null;

                    // Sales with service items, when NFS-e is active and this is not a loss or
                    // own-consumption operation, go only through the RPS authorization. A refusal
                    // cancels the sale, and the message it returns is shown in the cancellation
                    // notice.
                    if (!RegistrandoOperacaoPerdaOuConsumoProprio && Sistema.NFSeAtiva && Venda.VerificarSeVendaContemItensServico(VendaAtual))
                    {
                        if (NFSe.SolicitarAutorizacaoRPS(VendaAtual, out msgNaoPossivelEmitirAutomNFCe))
                        {
                            Venda.Finalizar(VendaAtual);

                            documentoFiscalEfetuado = true;

                            cancelarOperacao = false;

                            NFSe.ImprimirComprovanteNota(VendaAtual, false);
                        }
                        else
                        {
                            cancelarOperacao = true;
                        }
                    }
                    else
                    {
                        // NF-e is planned only when it is enabled, no manual NF link is set on the
                        // sale and the installation is not PostoGaragem.
                        if (Sistema.NFeAtiva && VinculoNFManual == null && !Sistema.Registro.PostoGaragem)
                        {
                            emitirNFe = true;
                        }

                        // Loss or own-consumption operations can be closed only through NF-e.
                        // Without it the operator is told and the operation is cancelled.
                        if (RegistrandoOperacaoPerdaOuConsumoProprio && !emitirNFe)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão de NF-e está desativada, portanto não será possível finalizar a operação de Consumo Próprio", TiposMensagem.Aviso);
                            cancelarOperacao = true;
                        }

                        if (!cancelarOperacao)
                        {
                            // CF-e SAT sales call the VENDER operation with the sale and the
                            // complementary text. A failure cancels the sale.
                            if (!RegistrandoOperacaoPerdaOuConsumoProprio && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                            {
                                Melnorel.RenlaZa.SAT.RetornoSAT resultadoSAT = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.VENDER, new object[] { VendaAtual, textoTelaComplementarCupomNaoFiscal });

                                if (resultadoSAT.SucessoOperacao)
                                {
                                    Venda.Finalizar(VendaAtual);

                                    documentoFiscalEfetuado = true;
                                    caminhoBackupArquivoCFeSAT = resultadoSAT.CaminhoBackupArquivoCFeSAT;

                                    // When the sale has a forward (a prazo) payment, the selected
                                    // SAT extract model is forced to SIMPLIFICADO before anything
                                    // is printed or generated.
                                    if (ContemPagamentoAPrazo(VendaAtual.Pagamentos.ToList()))
                                    {
                                        ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado = ET.ModelosImpressaoExtratoCFeSAT.SIMPLIFICADO;
                                    }

                                    // When the pre-sale prints on the POS terminal, the extract
                                    // text is only generated and stored on PreVendaTEFAtual
                                    // instead of being printed here.
                                    if ((PreVendaTEFAtual != null) && PreVendaTEFAtual.ImpressaoViaPOS)
                                    {
                                        PreVendaTEFAtual.TextoDocumentoFiscal = ComunicacaoSAT.GerarTextoExtratoCFeSAT(resultadoSAT.ArquivoCFeSAT,
                                                                                                                       false,
                                                                                                                       VendaAtual,
                                                                                                                       ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado,
                                                                                                                       42);
                                    }
                                    else
                                    {
                                        string textoCfeSATSimplificado = null;

                                        // The extract is printed unless the selected model is
                                        // NAO_FISCAL, and documentoFiscalEletronico takes the
                                        // print result. When e-mail sending is configured, the
                                        // simplified text (printed or freshly generated) is kept
                                        // for the e-mailed receipt.
                                        if (ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado != ET.ModelosImpressaoExtratoCFeSAT.NAO_FISCAL)
                                        {
                                            documentoFiscalEletronico = ComunicacaoSAT.ImprimirExtratoCFeSAT(resultadoSAT.ArquivoCFeSAT, false, VendaAtual, out textoCfeSATSimplificado);
                                        }

                                        if (Sistema.EnvioEmailConfigurado)
                                        {
                                            if (ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado == ET.ModelosImpressaoExtratoCFeSAT.SIMPLIFICADO)
                                            {
                                                textoTelaComplementarDocumentoFiscal = textoCfeSATSimplificado;
                                            }
                                            else
                                            {
                                                textoTelaComplementarDocumentoFiscal = ComunicacaoSAT.GerarTextoExtratoCFeSAT(resultadoSAT.ArquivoCFeSAT,
                                                                                                                              false,
                                                                                                                              VendaAtual,
                                                                                                                              ET.ModelosImpressaoExtratoCFeSAT.SIMPLIFICADO);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    cancelarOperacao = true;
                                }
                            }

                            bool possibilidadeEmissaoNFCe = false;

                            // NFC-e is possible only for AUTO sales outside loss or
                            // own-consumption, with NFC-e active and the document validation
                            // passing. possibilidadeEmissaoNFCe later decides whether NF-e may
                            // fall back to NFC-e.
                            if (!RegistrandoOperacaoPerdaOuConsumoProprio && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.AUTO && Sistema.NFCeAtiva &&
                               DocumentoFiscal.ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.NFCe).Sucesso)
                            {
                                possibilidadeEmissaoNFCe = true;

                                // NFC-e is generated when no NF-e is planned, when an NFC-e may
                                // cover the sale, or when NFC-e is the current document type. A
                                // failed generation cancels the sale.
                                if (!emitirNFe || (NFCe.PermiteAcobertarNFCe || DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFCe))
                                {
                                    documentoFiscalGeradoComDadosTemporarios = gerarNFCe(out msgNaoPossivelEmitirAutomNFCe);

                                    if (documentoFiscalGeradoComDadosTemporarios)
                                    {
                                        Venda.Finalizar(VendaAtual);

                                        string textoConfirmacaoRetorno;

                                        // The DANFE is printed from a text file. Only the
                                        // SIMPLIFICADO model keeps the confirmation text for the
                                        // e-mailed receipt.
                                        documentoFiscalEletronico = NFCe.TratarImpressaoDanfeNFCeUsandoArquivoTexto(out textoConfirmacaoRetorno);

                                        if (NFCe.ModeloImpressaoDanfeSelecionado == ET.ModelosImpressaoDanfeNFCe.SIMPLIFICADO)
                                        {
                                            textoTelaComplementarDocumentoFiscal = textoConfirmacaoRetorno;
                                        }

                                        documentoFiscalEfetuado = true;
                                        cancelarOperacao = false;
                                    }
                                    else
                                    {
                                        cancelarOperacao = true;
                                    }
                                }
                            }

                            if (!cancelarOperacao)
                            {
                                if (emitirNFe)
                                {
                                    try
                                    {
                                        // The NF-e path continues only for a registered customer
                                        // with a positive Id who is not the preferential consumer,
                                        // or for a walk-in customer, and only when the sale has no
                                        // service items.
                                        if ((VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0 && !((VendaAtual.Cliente as DA.Cliente).ValidarClientePreferencialConsumidor())) ||
                                            VendaAtual.ClienteAvulso != null)
                                        {
                                            if (!Venda.VerificarSeVendaContemItensServico(VendaAtual))
                                            {
                                                // For OUTROS, CF-e SAT, or NFC-e documents that may
                                                // be covered, NF-e is dropped when the customer is a
                                                // registered non-consumer with a positive credit
                                                // term (Prazo), parameter 7 reads "s" and the sale
                                                // contains a forward note or freight-letter payment.
                                                // If Cliente is null, the negated group is false and
                                                // LerParametro is never called.
                                                if (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.OUTROS || VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT
                                                    ||
                                                    (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && NFCe.PermiteAcobertarNFCe))
                                                {
                                                    if (!(VendaAtual.Cliente == null || VendaAtual.Cliente.Id <= 0 || (VendaAtual.Cliente as DA.Cliente).ValidarClientePreferencialConsumidor() || VendaAtual.Cliente.Prazo == null ||
                                                       VendaAtual.Cliente.Prazo.Id <= 0) && VendaAtual.Cliente.LerParametro(7) == "s")
                                                    {
                                                        if (ContemPagamentoNotaPrazo(VendaAtual.Pagamentos.ToList()) || ContemPagamentoCartaFrete(VendaAtual.Pagamentos.ToList()))
                                                        {
                                                            emitirNFe = false;
                                                        }
                                                    }
                                                }

                                                if (emitirNFe)
                                                {
                                                    // deveGerarNFe is always true for loss or
                                                    // own-consumption. With NFC-e active and (no
                                                    // covering allowed, NFC-e not possible, or NF-e as
                                                    // current type) it depends on the customer data
                                                    // check, made only when no NFC-e was generated. In
                                                    // every other case, including NFC-e disabled, the
                                                    // operator is asked, with No as default.
                                                    bool deveGerarNFe = false;

                                                    if (RegistrandoOperacaoPerdaOuConsumoProprio)
                                                    {
                                                        deveGerarNFe = true;
                                                    }
                                                    else
                                                    {
                                                        if (Sistema.NFCeAtiva && (!NFCe.PermiteAcobertarNFCe || !possibilidadeEmissaoNFCe || DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFe))
                                                        {
                                                            if (!documentoFiscalGeradoComDadosTemporarios)
                                                            {
                                                                deveGerarNFe = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(((object)VendaAtual.Cliente ?? VendaAtual.ClienteAvulso));
                                                            }
                                                        }
                                                        else
                                                        {
                                                            deveGerarNFe = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja vincular esta venda a uma NF-e ?", TiposMensagem.PERGUNTA_SIM_NAO_DEFAULT_NAO, false);
                                                        }
                                                    }

                                                    if (deveGerarNFe)
                                                    {
                                                        // A null result means no NF-e was produced. Only
                                                        // AUTO sales react to the result. For other types
                                                        // the sale already has its own document and the flow
                                                        // is unchanged.
                                                        DA.NFModelo1 nf = NotaFiscalEletronica.EmitirNotaFiscalEletronica(VendaAtual);

                                                        bool nfeGerada = (nf != null);

                                                        if (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.AUTO)
                                                        {
                                                            if (nfeGerada)
                                                            {
                                                                // On success the NF-e is wrapped, saved and set as
                                                                // the sale's document before the sale is finalized.
                                                                DA.NFe nfe = new DA.NFe(nf);

                                                                DAO.Salvar(nfe);

                                                                VendaAtual.DocumentoFiscal = nfe;

                                                                Venda.Finalizar(VendaAtual);

                                                                documentoFiscalEfetuado = true;
                                                            }
                                                            else if (Sistema.NFCeAtiva && possibilidadeEmissaoNFCe)
                                                            {
                                                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Não foi possível emitir a nota fiscal (NF-e) para o cliente.\r\n" +
                                                                                                                             "Deseja finalizar a venda emitindo um documento de venda comum (NFC-e)?\r\n" + "\r\n" +
                                                                                                                             "Se a resposta for 'Não', a venda será cancelada.",
                                                                                                                             ET.TiposMensagem.PERGUNTA_SIM_NAO_DEFAULT_SIM))
                                                                {
                                                                    documentoFiscalGeradoComDadosTemporarios = gerarNFCe(out msgNaoPossivelEmitirAutomNFCe);

                                                                    if (documentoFiscalGeradoComDadosTemporarios)
                                                                    {
                                                                        Venda.Finalizar(VendaAtual);

                                                                        string textoConfirmacaoRetorno;

                                                                        documentoFiscalEletronico = NFCe.TratarImpressaoDanfeNFCeUsandoArquivoTexto(out textoConfirmacaoRetorno);

                                                                        if (NFCe.ModeloImpressaoDanfeSelecionado == ET.ModelosImpressaoDanfeNFCe.SIMPLIFICADO)
                                                                        {
                                                                            textoTelaComplementarDocumentoFiscal = textoConfirmacaoRetorno;
                                                                        }

                                                                        documentoFiscalEfetuado = true;
                                                                        cancelarOperacao = false;
                                                                    }
                                                                    else
                                                                    {
                                                                        cancelarOperacao = true;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    cancelarOperacao = true;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                cancelarOperacao = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logged with full details and rethrown only after the
                                        // sale has been finalized and any cheque change settled.
                                        exceptionDocumentosFiscais = ex;

                                        Util.GerarLog(TiposLog.PDV, "ERRO no tratamento de NFe: " + Util.GetExceptionDetails(ex));
                                    }
                                }
                            }
                        }
                    }

                    // The sale is cancelled when any path flagged a cancellation, or when the type
                    // still reads AUTO at this point outside the demonstration version and
                    // PostoGaragem. The notice adds the NFC-e reason when one was returned. The
                    // method returns false with retornarCaixaLivreMesmoEmCasoDeErro set, but
                    // without ocorreuFalha.
                    if (cancelarOperacao || (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.AUTO && (!Sistema.VersaoDemonstracao && !Sistema.Registro.PostoGaragem)))
                    {
                        string descricaoOperacao = RegistrandoOperacaoPerdaOuConsumoProprio ? "operação" : "venda";

                        PDV.CancelarVenda(VendaAtual);

                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve um problema na emissão do documento fiscal" +
                                                                           ", portanto a " + descricaoOperacao + " foi cancelada!" +
                                                                           (Util.IsNullOrTrimEmpty(msgNaoPossivelEmitirAutomNFCe) ? string.Empty : "\r\n" + "\r\n" + msgNaoPossivelEmitirAutomNFCe), ET.TiposMensagem.Aviso);

                        retornarCaixaLivreMesmoEmCasoDeErro = true;

                        return false;
                    }
                }

                // Sales not finalized by any fiscal-document path are finalized here, so every
                // sale that got this far is finalized exactly once by this method.
                if (!documentoFiscalEfetuado)
                {
                    Venda.Finalizar(VendaAtual);
                    documentoFiscalEfetuado = true;
                }

                if (!listaDocFinalizadoras.IsNullOrEmpty())
                {
                    // The settlement for cheques used as change is tied to the sale and its
                    // receipt is stored. It is printed later only for operations that are not
                    // sales.
                    quitacaoChequesTroco = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(listaDocFinalizadoras, VendaAtual, null, null, null, null);

                    GravarReciboQuitacaoCheques(quitacaoChequesTroco, VendaAtual, null, null, null, null);
                }

                if (exceptionDocumentosFiscais != null)
                {
                    // Rethrowing here skips all receipt printing, the drawer handling and
                    // IniciarNovaOperacao, even though the sale has already been finalized.
                    throw exceptionDocumentosFiscais;
                }
                // FIM DO TRATAMENTO PARA VENDA
            }
            else if (ReceitaAtual != null)
            {
                // Change is distributed over the receipt's payments before the receipt is printed.
                // The totalizer and label default to a plain receipt. A mobile recharge overrides
                // them, and bill payments override them again when both are present.
                FormaPagamento.AtribuirTrocoPorFormasPagamento(ReceitaAtual.Pagamentos.ToList(), ((DA.MovimentoCaixa)ReceitaAtual).Valor);

                // INÍCIO DO TRATAMENTO PARA RECEITA

                // verifica se trata-se de receita de recarga de celular
                int indiceTotalizador = IndiceTotalizadorNaoFiscalECFReceita;
                string descricaoOperacao = "RECEITA";
                bool possuiRecargaCelular = false;

                if (!ReceitaAtual.RecargasCelular.IsNullOrEmpty())
                {
                    indiceTotalizador = IndiceTotalizadorNaoFiscalECFRecargaCelular;
                    descricaoOperacao = "RECARGA CELULAR";
                    // The recharge must be closed successfully first. Otherwise the receipt is
                    // marked with OcorreuErro and nothing is printed.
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
                    indiceTotalizador = IndiceTotalizadorNaoFiscalECFPagamentoConta;
                    descricaoOperacao = "RECEB. CONTA";
                }

                bool emitiuComprovanteNF;

                retornoECF = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(((DA.MovimentoCaixa)ReceitaAtual).Valor,
                                                                         ReceitaAtual.Pagamentos.ToList(),
                                                                         indiceTotalizador,
                                                                         descricaoOperacao, out emitiuComprovanteNF);

                // With a recharge, the printer result is not checked and the receipt is saved only
                // when a specific non-fiscal receipt was emitted. Without one, the result is
                // checked, the movement is marked as no longer in progress and saved through
                // Caixa.SalvarMovimentoCaixa.
                if (possuiRecargaCelular)
                {
                    if (emitiuComprovanteNF)
                    {
                        ReceitaAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = emitiuComprovanteNF;

                        DAO.Salvar(ReceitaAtual);
                    }
                }
                else
                {
                    //não deve ter mensagens picadas ao usuário durante a efetivação de transação TEF Dedicado
                    //no blindado, isso poderia apenas deixar o PDV esperando uma ordem sem poder efetuar outras tarefas
                    if ((ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty()) || (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty()))
                    {
                        // TEF-bound receipts fail silently on a printer error, the others through
                        // TratarRetornoECF. Both mark OcorreuErro and set ocorreuFalha.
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

                    ReceitaAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = emitiuComprovanteNF;

                    ReceitaAtual.EmAndamento = false;

                    Caixa.SalvarMovimentoCaixa((DA.MovimentoCaixa)ReceitaAtual, true);
                }

                if (!listaDocFinalizadoras.IsNullOrEmpty())
                {
                    // Cheques used as change are settled against the receipt, after the receipt
                    // itself has been recorded.
                    quitacaoChequesTroco = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(listaDocFinalizadoras, null, ReceitaAtual, null, null, null);

                    GravarReciboQuitacaoCheques(quitacaoChequesTroco, null, null, ReceitaAtual, null, null);
                }
                // FIM DO TRATAMENTO PARA RECEITA
            }
            else if (QuitacaoAtual != null)
            {
                // INÍCIO DO TRATAMENTO PARA QUITAÇÃO

                // efetiva quitação
                if (!Quitacao.FinalizarQuitacao(QuitacaoAtual))
                {
                    ocorreuFalha = true;
                    return false;
                }

                if (!listaDocFinalizadoras.IsNullOrEmpty())
                {
                    quitacaoChequesTroco = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(listaDocFinalizadoras, null, null, QuitacaoAtual, null, null);

                    GravarReciboQuitacaoCheques(quitacaoChequesTroco, null, QuitacaoAtual, null, null, null);
                }
                // FIM DO TRATAMENTO PARA QUITAÇÃO
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                // The extra true argument is passed only for exchanges when the change is
                // distributed. The exchange is then printed as a non-fiscal receipt on its own
                // totalizer.
                FormaPagamento.AtribuirTrocoPorFormasPagamento(TrocaFormasPgtoAtual.Pagamentos.ToList(), TrocaFormasPgtoAtual.ValorTotal, true);

                // INÍCIO DO TRATAMENTO PARA TROCA DE FORMAS DE PAGAMENTO
                bool emitiuComprovanteNF;

                retornoECF = ComunicacaoECF.ImprimirRecebimentoNaoFiscal(TrocaFormasPgtoAtual.ValorTotal,
                                                                         TrocaFormasPgtoAtual.Pagamentos.ToList(),
                                                                         IndiceTotalizadorNaoFiscalECFTrocaFormasPgto,
                                                                         "TROCA DE FORMAS DE PAGAMENTO", out emitiuComprovanteNF);

                if ((ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty()) || (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty()))
                {
                    //não deve ter mensagens picadas ao usuário durante a efetivação de transação TEF Dedicado
                    //no blindado, isso poderia apenas deixar o PDV esperando uma ordem sem poder efetuar outras tarefas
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

                // A missing COO is filled from the last opened printer document when that record
                // has a positive counter and type OUTROS. Otherwise the printer is queried, and a
                // failed query leaves it at 0 for the exchange receipt.
                if (TrocaFormasPgtoAtual.NumeroCOO == 0)
                {
                    if ((Sistema.UltimoRegistroDocumentoECFAberto != null) && (Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao > 0) && (Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.OUTROS))
                    {
                        TrocaFormasPgtoAtual.NumeroCOO = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao;
                    }
                    else
                    {
                        int coo = 0;

                        if (ComunicacaoECF.ObterContadorOrdemOperacao(ref coo, false))
                        {
                            TrocaFormasPgtoAtual.NumeroCOO = coo;
                        }
                    }
                }

                TrocaFormasPgtoAtual.EmitiuComprovanteRecebimentoNaoFiscalEspecifico = emitiuComprovanteNF;

                TrocaFormasPgtoAtual.EmAndamento = false;

                // Called only after the printer accepted the receipt and the exchange was marked
                // as no longer in progress. The cheque-change settlement follows it.
                FinalizarTrocaFormasPagamento(TrocaFormasPgtoAtual);

                if (!listaDocFinalizadoras.IsNullOrEmpty())
                {
                    quitacaoChequesTroco = Quitacao.EfetivarQuitacaoChequesUsadosComoTroco(listaDocFinalizadoras, null, null, null, TrocaFormasPgtoAtual, null);

                    GravarReciboQuitacaoCheques(quitacaoChequesTroco, null, null, null, TrocaFormasPgtoAtual, null);
                }
                // FIM DO TRATAMENTO PARA TROCA DE FORMAS DE PAGAMENTO
            }
            else
            {
                throw new Exception("Tentativa de finalizar operação desconhecida (2)");
            }

            // The file is written empty, and any error while writing it is ignored, so a
            // file-system problem cannot fail an operation that is already closed.
            if (houvePgtoViaTEF && !Sistema.TratamentoOriginalPendenciaTEFDiscado)
            {
                try
                {
                    // Cria o arquivo geral de controle CasoExistente, caso ocorra problema o sistema reativa o TEF
                    System.IO.File.WriteAllText(System.IO.Path.Combine(Util.PastaExecutavel, TEF.NomeArquivoControlePendenciaTEFDiscado), "");
                }
                catch
                {
                }
            }

            // If the change block did not handle the drawer, it is opened here, after the document
            // is closed, using the change amount and the payments.
            if (!abriuGaveta)
            {
                if (!abriuGavetaVendaInicialENaoCancelouDemaisVendas)
                {
                    executarProcedimentosFinalizacao = tratarAberturaGaveta(valorTroco, pagamentos);
                }

                abriuGaveta = true;
            }

            // The grand-total control is updated for every operation except a settlement whose
            // receipt printing failed. The new value goes into ultimoGT.
            if ((QuitacaoAtual == null) || (!QuitacaoAtual.OcorreuErroImpressaoComprovante))
            {
                //atualiza controle de totalizador geral no PDV RENLAZA conforme acréscimo do TotalizadorGeralNaoFiscal e total acumulado do NControleSequenciaProdutoEFluxoCaixa
                Fiscal.AtualizarControleTotalizadorGeralECF(out ultimoGT);
            }

            // The first set of dedicated-TEF transactions is handled only when it has transactions
            // and the type of the last one is not 5501. After a failed settlement receipt the
            // transactions are finalized without printing, otherwise their receipts are printed.
            // The set is then cleared so the next operation starts without it.
            if (ConjuntoTransacoesCliSiTef != null && !ConjuntoTransacoesCliSiTef.Transacoes.IsNullOrEmpty() && (int)ConjuntoTransacoesCliSiTef.Transacoes.Last().TipoTransacao != 5501)
            {
                if ((QuitacaoAtual != null) && QuitacaoAtual.OcorreuErroImpressaoComprovante)
                {
                    TEF.FinalizarConjuntoTransacoesSiTef(ConjuntoTransacoesCliSiTef, false);
                }
                else
                {
                    TEF.TratarImpressaoComprovantesCliSiTef(ConjuntoTransacoesCliSiTef, false);
                }

                ConjuntoTransacoesCliSiTef = null;
            }

            // The DTEF set is handled the same way, without checking the transaction type, and is
            // cleared afterwards.
            if (ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty())
            {
                if ((QuitacaoAtual != null) && QuitacaoAtual.OcorreuErroImpressaoComprovante)
                {
                    TEF.FinalizarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, false);
                }
                else
                {
                    TEF.TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF, false);
                }

                ConjuntoTransacoesDTEF = null;
            }

            // Dial-up TEF receipts are printed for TEF operations, except for started sales whose
            // origin is RPS.
            if (!VendaAtual.Iniciada || VendaAtual.TipoOrigemVenda != ET.TiposOrigemVenda.RPS)
            {
                if (houvePgtoViaTEF)
                {
                    TEF.TratarImpressaoComprovantesTEFDiscado(false);
                }
            }

            TEF.TratarImpressaoComprovantesSeiconOperacaoAtual();

            //devem ser impressos todos os outros comprovantes, antes, porém depois da abertura do comprovante e impressão do CODIGO DE BARRAS NFC-e / SAT

            // Imprime recibo/comprovante de operação (venda ou recebimento)
            if (VendaAtual.Iniciada)
            {
                // Loss or own-consumption operations reactivate the printer and print only their
                // own receipts, skipping the credit-sale, law-report and crediário printing below.
                if (VendaAtual.TipoVenda == ET.TiposVenda.OPERAÇÕES_COMPLEMENTARES_PERDA_OU_CONSUMO_PROPRIO)
                {
                    ComunicacaoECF.ReativarECF();

                    ImprimirComprovantesOperacaoPerdaOuConsumoProprio(VendaAtual, PerdaConsumoProprioAtual);
                }
                else
                {
                    bool vendaContemNotaAPrazo = ContemPagamentoNotaPrazo(pagamentos);

                    // A forward-note sale sends a notice by e-mail to the central address from the
                    // profile when e-mail sending is configured, independent of the printing that
                    // follows.
                    if (vendaContemNotaAPrazo && Sistema.EnvioEmailConfigurado)
                    {
                        string texto = Venda.DefinirTextoComplementarCupom(VendaAtual,
                                                                           false,
                                                                           true,
                                                                           false,
                                                                           false,
                                                                           false,
                                                                           false,
                                                                           true);

                        EnvioEmail.CriarTarefaEnvioEmail(false, "Venda a Prazo", "Aviso de Venda a Prazo", true, null, texto, DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.EnderecoEmailCentral), VendaAtual.DataHoraInicioOperacaoCPU,
                                              VendaAtual.Caixa.NumeroPDV, (int)VendaAtual.NumeroDocumentoFiscal, null, null, VendaAtual, ET.FinalidadesEnvioEmail.AVISO_VENDA_PRAZO, false);
                    }

                    if (vendaContemNotaAPrazo && Util.ToInt32(DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.IMPRESSOES_RELATORIOS_GERENCIAIS_VENDA_PRAZO)) > 0)
                    {
                        string textoRetornoCupomPrazo = Venda.DefinirTextoComplementarCupom(VendaAtual,
                                                                                            false,
                                                                                            true,
                                                                                            false,
                                                                                            false);

                        // Decides whether the first credit-sale copy goes out as a credit/debit
                        // receipt linked to the sale's COO: not the national-standard client
                        // version, the law report enabled for every sale, a document set on the
                        // sale and type OUTROS.
                        bool imprimirComoComprovanteRegime23 = (!Sistema.VersaoClientePadraoNacional && Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.LEI_DE_OLHO_NO_IMPOSTO_IMPRIMIR_PARA_TODA_VENDA) == "s" && VendaAtual.DocumentoFiscal != null && VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.OUTROS);

                        // The law report is printed before the copies in the normal case and after
                        // them in the linked-receipt case, so it is printed once either way.
                        if (!imprimirComoComprovanteRegime23)
                        {
                            imprimirRelatorioGerencialLeiDeOlhoNoImposto();
                        }

                        int qtdePagtosVendaPrazo = Util.ToInt32(DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.IMPRESSOES_RELATORIOS_GERENCIAIS_VENDA_PRAZO_QUANTIDADE));

                        // Only the first copy can become the linked credit/debit receipt; the rest
                        // are management reports. Example: a quantity of 2 with the linked mode on
                        // gives one linked receipt and one report. If the linked receipt fails to
                        // open, that copy is not printed. A quantity of 0 prints no copies.
                        for (int numeroImpressoesAtual = 0; numeroImpressoesAtual < qtdePagtosVendaPrazo; numeroImpressoesAtual++)
                        {
                            bool emitirComprovanteRegime23 = (numeroImpressoesAtual == 0);

                            if (imprimirComoComprovanteRegime23 && emitirComprovanteRegime23)
                            {
                                if (ComunicacaoECF.AbrirComprovanteCreditoDebito(new AC.AberturaComprovanteCreditoDebito()
                                                                                 {
                                                                                     Coo = (int)VendaAtual.DocumentoFiscal.NumeroIdentificacaoDocumento,
                                                                                     DescricaoFormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ET.ClassesFormaPagamento.NOTA_PRAZO).DescricaoECF,
                                                                                     Valor = VendaAtual.ValorTotalLiquido
                                                                                 }))
                                {
                                    ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoRetornoCupomPrazo);

                                    ComunicacaoECF.FecharComprovanteCreditoDebito();
                                }
                            }
                            else
                            {
                                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo,
                                                                          textoRetornoCupomPrazo);
                            }
                        }

                        if (imprimirComoComprovanteRegime23)
                        {
                            imprimirRelatorioGerencialLeiDeOlhoNoImposto();
                        }
                    }
                    else
                    {
                        // Sales without forward notes, or with the report profile at 0 or less,
                        // still get the law report.
                        imprimirRelatorioGerencialLeiDeOlhoNoImposto();
                    }

                    if (ContemPagamentoCrediario(VendaAtual.Pagamentos.ToList()))
                    {
                        enviarEmailPagamentosCrediario(VendaAtual, VendaAtual.Pagamentos.ToList());

                        string textoRetornoCupomPrazoDetalhado = Venda.DefinirTextoComplementarCupom(VendaAtual,
                                                                                                     false,
                                                                                                     false,
                                                                                                     false,
                                                                                                     false,
                                                                                                     false,
                                                                                                     true);

                        // The detailed crediário template is filled per installment with the
                        // requisition value, installment count, installment number, fiscal
                        // document number, due date, installment value and document number.
                        // Example: 2 copies of one payment with 3 installments print 6 reports.
                        int qtdePagtosCrediario = Util.ToInt32(DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.IMPRESSOES_RELATORIOS_GERENCIAIS_CREDIARIO_VENDA_QUANTIDADE));

                        IList<DA.Pagamento> pagamentosCrediario = VendaAtual.Pagamentos.Where(p => p.FormaPagamento.Classe == ET.ClassesFormaPagamento.CREDIARIO).ToList();

                        for (int numeroImpressoesAtual = 0; numeroImpressoesAtual < qtdePagtosCrediario; numeroImpressoesAtual++)
                        {
                            foreach (DA.Pagamento pagamentoCrediario in pagamentosCrediario)
                            {
                                DA.Requisicao reqCrediario = pagamentoCrediario.DetalhePgtoNotaPrazo.Requisicao;

                                foreach (DA.ParcelaCrediario parcelaAtual in reqCrediario.Parcelas)
                                {
                                    ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo,
                                                                              String.Format(textoRetornoCupomPrazoDetalhado,
                                                                                                reqCrediario.Valor,
                                                                                                reqCrediario.Parcelas.Count,
                                                                                                parcelaAtual.NumeroParcela,
                                                                                                VendaAtual.NumeroDocumentoFiscal,
                                                                                                parcelaAtual.DataVencimento,
                                                                                                parcelaAtual.Valor,
                                                                                                parcelaAtual.NumeroDocumento));
                                }
                            }
                        }

                    }
                }
            }

            if (TrocaFormasPgtoAtual != null)
            {
                // An exchange first records a withdrawal of its total, then prints the exchange
                // receipt with value 0 and the change forms, cheques and credit gathered earlier.
                ComunicacaoECF.ImprimirSangria(TrocaFormasPgtoAtual.ValorTotal);

                Pagamento.ImprimirComprovantesTrocaFormasPagamento(0,
                                                                   TrocaFormasPgtoAtual.Pagamentos.ToList(),
                                                                   TrocaFormasPgtoAtual.ECF != null ? TrocaFormasPgtoAtual.ECF.NumeroECF : 0,
                                                                   TrocaFormasPgtoAtual.NumeroCOO,
                                                                   TrocaFormasPgtoAtual.Caixa.DataMovimento,
                                                                   (int)TrocaFormasPgtoAtual.Caixa.Turno,
                                                                   (int)TrocaFormasPgtoAtual.Caixa.NumeroPDV,
                                                                   formasTrocoUsadas, dictionaryItensTroco, true, listaChequesPostoFacil, TrocaFormasPgtoAtual.HaverGerado, TrocaFormasPgtoAtual.Cliente,
                                                                   TrocaFormasPgtoAtual.Motorista, TrocaFormasPgtoAtual.PlacaVeiculo, TrocaFormasPgtoAtual.Kilometragem, TrocaFormasPgtoAtual.MarcaVeiculo);
            }
            else if (ContemPagamentoCartaFrete(pagamentos))
            {
                // For a sale with freight-letter payments, an e-mail is sent, and the
                // complementary text is printed in as many copies as the quantity profile sets
                // when CARTA_FRETE_IMPRIMIR_APOS_OPERACAO is greater than 0. Exchanges never reach
                // this branch.
                if ((VendaAtual != null) && VendaAtual.Iniciada)
                {
                    enviarEmailPagamentosCartaFrete(VendaAtual, VendaAtual.Pagamentos.ToList());

                    string textoRetornoCupomPrazo = Venda.DefinirTextoComplementarCupom(VendaAtual,
                                                                                        false,
                                                                                        false,
                                                                                        false,
                                                                                        true);

                    if (Util.ToInt32(DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.CARTA_FRETE_IMPRIMIR_APOS_OPERACAO)) > 0)
                    {
                        int qtdePagtosVendaCartaFrete = Util.ToInt32(DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.CARTA_FRETE_QUANTIDADE_IMPRESSOES));

                        for (int numeroImpressoesAtual = 0; numeroImpressoesAtual < qtdePagtosVendaCartaFrete; numeroImpressoesAtual++)
                        {
                            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialVendaPrazo,
                                                                      textoRetornoCupomPrazo);
                        }
                    }
                }

                // The change detail is printed per operation type when the profile is "s".
                // valorTrocoCartaFrete receives the operation's total, not valorTroco, and only a
                // sale passes its generated credit.
                if (DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.CARTA_FRETE_IMPRIMIR_DETALHE_TROCO) == "s")
                {
                    double valorTrocoCartaFrete;
                    IList<DA.Pagamento> pags;
                    int numeroECFPagtos;

                    if ((VendaAtual != null) && VendaAtual.Iniciada)
                    {
                        valorTrocoCartaFrete = VendaAtual.ValorTotalLiquido;
                        pags = VendaAtual.Pagamentos.ToList();
                        numeroECFPagtos = VendaAtual.ECF != null ? VendaAtual.ECF.NumeroECF : 0;

                        Pagamento.ImprimirComprovantesTrocaFormasPagamento(valorTrocoCartaFrete,
                                                                          pags,
                                                                          numeroECFPagtos,
                                                                          VendaAtual.NumeroCOO,
                                                                          VendaAtual.Caixa.DataMovimento,
                                                                          (int)VendaAtual.Caixa.Turno,
                                                                          (int)VendaAtual.Caixa.NumeroPDV,
                                                                          formasTrocoUsadas, dictionaryItensTroco, false, listaChequesPostoFacil, VendaAtual.HaverGerado);
                    }
                    else if (ReceitaAtual != null)
                    {
                        DA.MovimentoCaixa movimentoReceita = (DA.MovimentoCaixa)ReceitaAtual;

                        valorTrocoCartaFrete = movimentoReceita.Valor;
                        pags = ReceitaAtual.Pagamentos.ToList();
                        numeroECFPagtos = movimentoReceita.ECF != null ? movimentoReceita.ECF.NumeroECF : 0;

                        Pagamento.ImprimirComprovantesTrocaFormasPagamento(valorTrocoCartaFrete,
                                                                          pags,
                                                                          numeroECFPagtos,
                                                                          movimentoReceita.NumeroCOO,
                                                                          movimentoReceita.Caixa.DataMovimento,
                                                                          (int)movimentoReceita.Caixa.Turno,
                                                                          (int)movimentoReceita.Caixa.NumeroPDV,
                                                                          formasTrocoUsadas, dictionaryItensTroco, false, listaChequesPostoFacil, (HaverAdiantamento)null);
                    }
                    else if (QuitacaoAtual != null)
                    {
                        valorTrocoCartaFrete = QuitacaoAtual.ValorTotal;
                        pags = QuitacaoAtual.Pagamentos.ToList();
                        numeroECFPagtos = QuitacaoAtual.ECF != null ? QuitacaoAtual.ECF.NumeroECF : 0;

                        Pagamento.ImprimirComprovantesTrocaFormasPagamento(valorTrocoCartaFrete,
                                                                          pags,
                                                                          numeroECFPagtos,
                                                                          QuitacaoAtual.NumeroCOO,
                                                                          QuitacaoAtual.Caixa.DataMovimento,
                                                                          (int)QuitacaoAtual.Caixa.Turno,
                                                                          (int)QuitacaoAtual.Caixa.NumeroPDV,
                                                                          formasTrocoUsadas, dictionaryItensTroco, false, listaChequesPostoFacil, (HaverAdiantamento)null);
                    }
                }
            }

            // Cheque printing for the payments runs for every operation that reached this point,
            // whether or not change was given.
            Cheque.TratarImpressaoChequesPagamentos(pagamentos);

            // The wait for the drawer to close happens only when this call actually opened it, or
            // found it open, and the profile enables the control. Resetting the flag keeps the
            // wait from repeating.
            if (executarProcedimentosFinalizacao && (DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.GAVETA_USAR_CONTROLE_FECHAMENTO) == "s"))
            {
                aguardarFechamentoGaveta();

                executarProcedimentosFinalizacao = false;
            }

            if (VendaAtual.Iniciada)
            {
                // PIN recharges reprint the receipt here, because their closing went through the
                // non-fiscal receipt path.
                if (VendaAtual.TipoVenda == ET.TiposVenda.RECARGA_PIN)
                {
                    Venda.ReimprimirCupom(VendaAtual, false, true);
                }

                if (VendaAtual.HaverGerado != null)
                {
                    Caixa.TratarImpressaoComprovantesHaver(VendaAtual.HaverGerado);
                }

                // Promotion vouchers are printed only for product sales that do not come from RPS,
                // while the remote promotion check below runs for every started sale.
                if (VendaAtual.TipoVenda == ET.TiposVenda.VENDA_PRODUTOS)
                {
                    // realiza promoção nos itens da venda
                    if (VendaAtual.TipoOrigemVenda != ET.TiposOrigemVenda.RPS)
                    {
                        //nos pedidos, os vales de promoção devem ser gerados apenas após o término do pedido, pois devem estar decremento do estoque
                        Promocao.TratarImpressaoValesPromocoes(VendaAtual, false);
                    }
                }

                Promocao.VerificarParticipacaoVendaPromocaoServicoRemoto(VendaAtual);

                // The e-mailed receipt uses the text and flags collected while the fiscal document
                // was produced. These stay null or false when no SAT or NFC-e text was kept.
                Venda.EnviarEmailComprovanteVenda(VendaAtual, textoTelaComplementarDocumentoFiscal, documentoFiscalEletronico, false, caminhoBackupArquivoCFeSAT);

                ExibirMensagensAposFinalizarOperacao(VendaAtual);

                // apenas um log informativo
                if (Sistema.HoraInicioVenda == DateTime.MinValue)
                {
                    Util.GerarLog(TiposLog.PDV, "Essa venda foi recuperada após queda do sistema, portanto não foi analisado o tempo total dela");
                }
                else
                {
                    TimeSpan tempoVendaTotal = DateTime.Now.Subtract(Sistema.HoraInicioVenda);

                    Util.GerarLog(TiposLog.PDV, "Tempo total da venda: " + tempoVendaTotal.TotalMinutes.ToString("0.0") + " minutos");

                    bool gerarLogFinalEstendido = false;

                    if (tempoVendaTotal.TotalMinutes > 2)
                    {
                        Util.GerarLog(TiposLog.PDV, "ATENÇÃO! Tempo total da venda possivelmente alto");

                        gerarLogFinalEstendido = true;
                    }

                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLogTodosProcessos(gerarLogFinalEstendido);
                    }
                }
                // Fim apenas um log informativo
            }
            else if (ReceitaAtual != null)
            {
                // Only the first recharge's modality is checked. A PIN recharge gets its PIN
                // receipt printed.
                if ((!ReceitaAtual.RecargasCelular.IsNullOrEmpty()) && (ReceitaAtual.RecargasCelular[0].Modalidade == ET.ModalidadesRecargaCelular.PIN))
                {
                    RecargaCelular.TratarImpressaoComprovanteRecargaPIN(ReceitaAtual);
                }
            }
            else if (QuitacaoAtual != null)
            {
                // The warning appears only when the receipt failed but the settlement was still
                // effective. The settlement reports are printed in both cases.
                if (QuitacaoAtual.OcorreuErroImpressaoComprovante && QuitacaoAtual.Efetivada)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Ocorreu um erro na impressão do comprovante, mas a quitação dos documentos FOI efetivada!", TiposMensagem.Aviso);
                }

                Quitacao.ImprimirRelatoriosQuitacao(QuitacaoAtual);
            }
            else if (TrocaFormasPgtoAtual != null && TrocaFormasPgtoAtual.HaverGerado != null)
            {
                Caixa.TratarImpressaoComprovantesHaver(TrocaFormasPgtoAtual.HaverGerado);
            }

            // atualmente, quitação de termos de cheque apenas imprime em separado
            if (quitacaoChequesTroco != null && !VendaAtual.Iniciada)
            {
                // Depends on quitacaoChequesTroco having been set by the closing branch of a
                // receipt, settlement or exchange.
                Quitacao.ImprimirComprovantesQuitacaoChequesTerceiros(quitacaoChequesTroco);
            }

            // impressão de cheque relativos ao TROCO (sempre no final para que nada mais seja impresso no meio dos comprovantes de cheque)
            Cheque.TratarImpressaoChequesTroco(dictionaryItensTroco, pagamentos);

            // When the executable's expiry check fails for this sale, shutdown is requested only
            // after the sale's receipts have been printed.
            if (VendaAtual.Iniciada && !ValidarDataExpiracaoExecutavel(VendaAtual.Id))
            {
                EventoSolicitacaoEncerramento(true);
            }

            bool wsUsarCentralPdv = DA.LeituraPerfis.LerValorPerfilGenerico(ET.PerfisLogicos.CENTRAL_WEBSERV_USAR_CENTRAL_CONTROLE_DADOS_PDV) == "s";

            // For product or PIN sales using the central web service, a closing command that came
            // back as an operator error is handled once more with TratarRetornoECF, with its last
            // argument set to true. retornoEncerramento is null for every other operation, so they
            // skip it.
            if ((VendaAtual.TipoVenda == ET.TiposVenda.VENDA_PRODUTOS || VendaAtual.TipoVenda == ET.TiposVenda.RECARGA_PIN) && wsUsarCentralPdv && retornoEncerramento != null && retornoEncerramento.TipoMensagem == TiposMensagemRetornoECF.ERRO_OPERADOR)
            {
                ComunicacaoECF.TratarRetornoECF(retornoEncerramento, string.Empty, true);
            }

            ComunicacaoImpressoraNaoFiscal.ApresentarMensagemAviso();

            // Reached only on the success path. Every early return or exception above leaves the
            // current operation in place for the caller to handle.
            IniciarNovaOperacao(limparSessao);

            // Printer data is synchronized only when printer data is loaded and its registries
            // were not yet verified.
            if (AC.ControleECF.DadosECF != null && !AC.ControleECF.DadosECF.VerificouCadastrosECF)
            {
                ComunicacaoECF.VerificarSincronismoDados();
            }

            if (Sistema.NFCeAtiva)
            {
                NFCe.VerificarNecessidadeTratamentoForcadoContingencias();
            }

            // The only true return. It comes after the new operation was started and the
            // post-closing checks ran.
            return true;
        }
    }
}
