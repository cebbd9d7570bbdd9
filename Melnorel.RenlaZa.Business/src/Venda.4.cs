/*
 * Cancels a sale (Venda) and reverses everything it touched, and also links an issued invoice to a
 * sale and answers two questions about a sale's items. Cancelar captures the sale's previous
 * situation, works out whether closed pre-contas must be reopened, and builds one list of
 * ComandoBD objects covering the sale, fuel fillings, fichas, payments and till cash.
 * ExecutarComandosTransacionados then runs that list as a single transaction. Stock, customer
 * credit, loyalty, card pendencies and e-mail are handled only after it returns, outside the list.
 * The private helpers either add commands to the shared list passed by ref, or compute the
 * pre-conta item ids that later decide which stock and fillings are returned.
 */
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business {
    public partial class Venda {
        /// <summary>
        /// Cancels the sale and undoes its effects; cancelamentoDevidoFalhaTEF stops dial-up TEF
        /// transactions from being undone, cancelarPendenciasTEF asks for card pendencies to be
        /// cleared, and liberarAbastecimento is not read anywhere in this method.
        /// </summary>
        public static void Cancelar(Data.Venda venda, bool cancelamentoDevidoFalhaTEF, bool cancelarPendenciasTEF, bool liberarAbastecimento) {
            // Saved before the situation is overwritten below, because nearly every later branch
            // (fuel filling return, ficha restore, loyalty points, e-mail) depends on the state
            // the sale had before cancelling.
            Data.Enum.SituacoesVenda situacaoAnterior = venda.Situacao;
            // Ids of pre-conta items whose stock and pending fillings must be returned; filled by
            // the reopening check or by the fichas lowered in this sale, and read again in the
            // stock loop after the transaction.
            List<int> idsItemPreContaPreContasBaixadasEParciais = new List<int>();

            // A sale still being edited always has its card pendencies cancelled, whatever the
            // caller passed.
            if (venda.Situacao == Data.Enum.SituacoesVenda.EmEdicao)
                cancelarPendenciasTEF = true;

            List<ComandoBD> comandos = new List<ComandoBD>();

            // A sale still in edition becomes Cancelada, except an own-consumption fuel operation,
            // which becomes OperacaoCancelada; any sale that had already been closed becomes
            // OperacaoCancelada.
            if (situacaoAnterior == Enum.SituacoesVenda.EmEdicao) {
                if (venda.TipoVenda == Enum.TiposVenda.OperacaoEntradaSaidaCombustivelParaConsumoProprio)
                    venda.Situacao = Enum.SituacoesVenda.OperacaoCancelada;
                else
                    venda.Situacao = Enum.SituacoesVenda.Cancelada;
            }
            else {
                venda.Situacao = Enum.SituacoesVenda.OperacaoCancelada;
            }

            // True only when the sale being cancelled is the last one of a ficha, so its
            // pre-contas can be reopened for the customer.
            bool reaberturaUltimaVenda = false;
            IList<Data.FichaPreConta> fichasNaoReabertas = new List<Data.FichaPreConta>();
            IList<Data.PreConta> preContasNaoReabertas = new List<Data.PreConta>();

            //verificar se ta cancelando ultima venda de ficha PAA
            if (CacheDados.ExecutandoAplicativoPDV && situacaoAnterior == Enum.SituacoesVenda.FechadaSemNotaFiscal ) {
                if (!Util.IsNullOrEmpty(venda.NumCartaoClientePaa)) {
                    reaberturaUltimaVenda = VendaAuto.ValidarCancelamentoUltimaVendaFichaPAA(venda);
                    if (reaberturaUltimaVenda)
                        idsItemPreContaPreContasBaixadasEParciais = obterIdsItemPreContaPreContasReabertasEPreContasBaixadasPorVenda(venda, out preContasNaoReabertas);
                }
                //verifica se ta cancelando ultima venda de ficha SIMPLIFICADA
                if(LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PERFIL_restauracao_automatica_ficha_simplificada).ToLower().Equals("s")) {
                    int idUltimaVendaEfetuada = RecuperarIdUltimaVendaEfetuadaNestePDV();
                    reaberturaUltimaVenda = reaberturaUltimaVenda || idUltimaVendaEfetuada == venda.Id;

                    if (reaberturaUltimaVenda)
                        idsItemPreContaPreContasBaixadasEParciais = obterIdsItemPreContaPreContasReabertasEPreContasBaixadasPorVenda(venda, out preContasNaoReabertas);
                }
            }

            // The sale is the first command, so it is written before the dependent records; the
            // POS WiFi application only updates it and never inserts.
            comandos.Add(new ComandoBD() { Objeto = venda, TipoComando = CacheDados.ExecutandoAplicativoPOSWiFi ? TipoComandoBD.Atualizar : TipoComandoBD.SalvarOuAtualizar });

            foreach (ItemVenda item in venda.Itens) {
                //estorno de combustivel
                if (CacheDados.ExecutandoAplicativoPDV) {
                    // Fuel from a nozzle without an automation filling has its tank movement
                    // reversed; this runs before the skip below, so it only sees active items.
                    if (item.Situacao == Enum.SituacoesItemVenda.Ativo && item.Bico != null && item.Bico.Id > 0 && (item.AbastecimentoAutomacao == null || item.AbastecimentoAutomacao.Id <= 0)) {
                        EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref comandos, venda, item, true);
                    }
                }

                //verifica se eh um item que nao foi cancelado ou um item que nao eh de venda com ficha ou venda com ficha ja fechada sem nota fiscal
                if (item.Situacao != Enum.SituacoesItemVenda.Ativo && (item.IdItemPreContaOrigem <= 0 || situacaoAnterior == Enum.SituacoesVenda.FechadaSemNotaFiscal))
                    continue;
                
                // An automation filling is marked as cancelled by the PDV and loses its fiscal
                // document number, so it no longer counts as sold.
                if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0) {
                    item.AbastecimentoAutomacao.Situacao = Enum.SituacoesAbastecimentoAutomacao.CanceladoPDV;
                    item.AbastecimentoAutomacao.NumeroDocumentoFiscal = 0;
                    comandos.Add(new ComandoBD() { Objeto = item.AbastecimentoAutomacao, TipoComando = TipoComandoBD.SalvarOuAtualizar });
                }

                if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.IdAbastecimentoPendente > 0) {
                    bool novoComandoComunicacaoPDV = false;
                    // The pending filling is looked up by id; if it no longer exists, one is
                    // rebuilt from the automation filling and inserted instead of updated.
                    AbastecimentoPendente abastecimentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(item.AbastecimentoAutomacao.IdAbastecimentoPendente);

                    //se o abastecimento pendente nao eh do tipo ficha PAA, somente atualiza
                    if (abastecimentoPendente != null && string.IsNullOrEmpty(abastecimentoPendente.NumeroCartaoClientePAA)) {
                        // A non-PAA filling is detached from the sale so it can be sold again.
                        abastecimentoPendente.IdVenda = 0;

                        if (CacheDados.ExecutandoAplicativoPOSWiFi) {
                            abastecimentoPendente.Situacao = Enum.SituacoesAbastecimentoPendente.EmPAA;
                            // On POS WiFi the filling goes back to EmPAA under the venda's
                            // IdSmartPos offset by 1000 (IdSmartPos 3 gives terminal 1003);
                            // elsewhere it becomes Pendente with no terminal.
                            abastecimentoPendente.NumeroPDV = (short)(item.Venda.IdSmartPos + 1000);
                        }
                        else {
                            abastecimentoPendente.Situacao = Enum.SituacoesAbastecimentoPendente.Pendente;
                            abastecimentoPendente.NumeroPDV = 0;
                        }
                    }
                    //se eh do tipo ficha PAA, retorna a ficha para o PDV que esta na ficha
                    else if (abastecimentoPendente != null && !string.IsNullOrEmpty(abastecimentoPendente.NumeroCartaoClientePAA)) {
                        // A PAA filling returns to EmPAA with no terminal and no sale, so it is
                        // free again.
                        abastecimentoPendente.Situacao = Enum.SituacoesAbastecimentoPendente.EmPAA;
                        abastecimentoPendente.NumeroPDV = 0;
                        abastecimentoPendente.IdVenda = 0;
                    }
                    else {
                        abastecimentoPendente = new AbastecimentoPendente(item.AbastecimentoAutomacao);
                        novoComandoComunicacaoPDV = true;
                    }

                    //verifica situacoes em que o atendente cancela abastecimento de ficha
                    if (item.IdItemPreContaOrigem > 0 && situacaoAnterior == Enum.SituacoesVenda.EmEdicao
                        || (item.IdItemPreContaOrigem > 0 && situacaoAnterior == Enum.SituacoesVenda.FechadaSemNotaFiscal) && reaberturaUltimaVenda && idsItemPreContaPreContasBaixadasEParciais.Contains(item.IdItemPreContaOrigem)) {
                        //verifica se eh abastecimento do tipo PAA
                        if (!string.IsNullOrEmpty(abastecimentoPendente.NumeroCartaoClientePAA)) {
                            // A PAA filling is then handed back to the terminal recorded on the
                            // item rather than released.
                            abastecimentoPendente.Situacao = Enum.SituacoesAbastecimentoPendente.EmPAA;
                            abastecimentoPendente.NumeroPDV = item.NumeroTerminal;
                        }
                    }

                    // The command is an insert only for a filling rebuilt in the else branch
                    // above.
                    comandos.Add(new ComandoBD() { Objeto = abastecimentoPendente, TipoComando = novoComandoComunicacaoPDV ? TipoComandoBD.Inserir : TipoComandoBD.Atualizar });
                }
            }

            //operador pos nao deve atualizar encerrante do bico
            if (CacheDados.ExecutandoAplicativoPDV && Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                obterComandosRetornoEncerrantesAbastecimentosSemAutomacao(venda, ref comandos);

            // On the PDA application only the ficha held in edition is restored; payments, till
            // cash and ficha returns are handled only in the else branch.
            if (CacheDados.ExecutandoAplicativoPDA) {
                //atualizar a ficha que foi cancelada a alteração (ocorre em edição de venda)
                if (PDV.FichaEmEdicao != null && PDV.FichaEmEdicao.Id > 0) {
                    string perfilReplicacaoProdutosParaFilaProducao = LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PERFIL_envia_produtos_filaproducao);
                    // This profile is compared with an exact lowercase "s", unlike the ToLower
                    // check used for the simplified-ficha profile.
                    if (perfilReplicacaoProdutosParaFilaProducao == "s") {
                        PDV.FichaEmEdicao.PreConta.Situacao = venda.Situacao;
                        FilaProducao.EnviarOrdemProducao(PDV.FichaEmEdicao, ref comandos);
                    }

                    // The profile is read as a category id, and any value above zero undoes the
                    // external pre-conta lowering.
                    int idCategoriaBaixaPreContaFichaSimplificada = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PERFIL_baixa_pre_conta_ficha_simplificada));
                    if (idCategoriaBaixaPreContaFichaSimplificada > 0)
                        PreConta.DesfazerBaixaPreContaExterna(PDV.VendaAtual);

                    // The ficha is released: no pre-conta, no terminal editing it, situation OK.
                    PDV.FichaEmEdicao.PreConta = null;
                    PDV.FichaEmEdicao.NumeroTerminalEditando = 0;
                    PDV.FichaEmEdicao.Situacao = Enum.SituacoesFichaPreConta.OK;
                    comandos.Add(new ComandoBD(PDV.FichaEmEdicao, TipoComandoBD.Atualizar));

                    //libera o item da pré-conta, caso exista transferencia de item que estava lancada no pre
                    PreConta.PrepararExclusaoTransferenciasItensParaFicha(PDV.FichaEmEdicao, ref comandos);

                    //informar a catraca para decrementar o valor da conta do cliente
                    ComunicacaoCatraca.InformarEncerramentoConsumoFicha(PDV.FichaEmEdicao, venda);
                }
            } else {
                // Each payment is handled by the first matching detail kind only: cheques, then a
                // credit note, then freight letters.
                foreach (Pagamento pagamento in venda.Pagamentos) {
                    //limpa referencia dos cheques (necessario para cheques)
                    if (pagamento.DetalhePgtoCheques != null && pagamento.DetalhePgtoCheques.Cheques != null) {
                        foreach (Cheque cheque in pagamento.DetalhePgtoCheques.Cheques) {
                            cheque.Situacao = Enum.SituacoesCheque.Cancelado;
                            comandos.Add(new ComandoBD(cheque, TipoComandoBD.Atualizar));
                        }
                    }
                    else if (pagamento.DetalhePgtoNotaPrazo != null && pagamento.DetalhePgtoNotaPrazo.Id > 0) {
                        // An empty or null instalment list is skipped, but the credit note
                        // requisition itself is still cancelled.
                        if (!Util.IsNullOrEmpty(pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas)) {
                            foreach (ParcelaCrediario parcela in pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas) {
                                parcela.Situacao = Enum.SituacoesNotaPrazo.Cancelada;
                                comandos.Add(new ComandoBD(parcela, TipoComandoBD.Atualizar));
                            }
                        }

                        pagamento.DetalhePgtoNotaPrazo.Requisicao.Situacao = Enum.SituacoesNotaPrazo.Cancelada;
                        comandos.Add(new ComandoBD(pagamento.DetalhePgtoNotaPrazo.Requisicao, TipoComandoBD.Atualizar));
                    }
                    else if (pagamento.DetalhePgtoCartasFrete != null && pagamento.DetalhePgtoCartasFrete.CartasFrete != null) {
                        foreach (CartaFrete cartaFrete in pagamento.DetalhePgtoCartasFrete.CartasFrete) {
                            cartaFrete.Situacao = Enum.SituacoesNotaPrazo.Cancelada;
                            comandos.Add(new ComandoBD(cartaFrete, TipoComandoBD.Atualizar));
                        }
                    }
                }

                //atualiza saldo do caixa quando a venda passa para operacao cancelada
                if (venda.Situacao == Enum.SituacoesVenda.OperacaoCancelada && venda.TipoVenda != Enum.TiposVenda.OperacaoEntradaSaidaCombustivelParaConsumoProprio) {
                    double valorSubtraido = PDV.ObterValorRecebidoDinheiroLiquido(venda.Pagamentos, venda.ItensTroco);

                    // When the net cash received is zero, the till is neither changed nor saved.
                    if (valorSubtraido != 0) {
                        venda.Caixa = Caixa.AtualizarDinheiroContabilCaixa(venda.Caixa, valorSubtraido, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Subtrair);
                        comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.SalvarOuAtualizar, Objeto = venda.Caixa });
                    }
                }

                //verifica se eh PDV, pois o saldo do cliente nao eh atualizado no retaguarda
                if (!CacheDados.ExecutandoAplicativoPDA) {
                    //devolve as fichas que ja foram baixadas nessa venda
                    if (situacaoAnterior == Enum.SituacoesVenda.EmEdicao) {
                        // Fichas lowered during this edition are put back as open with their
                        // pre-conta, and their item ids join the list so their stock is returned
                        // later.
                        if (!Util.IsNullOrEmpty(venda.FichasBaixadasNestaVenda)) {
                            foreach (Data.FichaPreConta fichaBaixada in venda.FichasBaixadasNestaVenda) {
                                idsItemPreContaPreContasBaixadasEParciais.AddRange(fichaBaixada.PreConta.Itens.Select(i => i.Id));

                                fichaBaixada.Situacao = Enum.SituacoesFichaPreConta.AbertaComPreConta;
                                fichaBaixada.NumeroTerminalEditando = 0;
                                comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Atualizar, Objeto = fichaBaixada });
                            }
                        }
                    }
                    else if (situacaoAnterior == Enum.SituacoesVenda.FechadaSemNotaFiscal) {

                        //verifica desfazer abertura da pre conta, na verdade eh reabertura por causa do cancelamento e nao serh mais finalizada a venda, caso o cliente nao pague a pre-conta ao final do cancelamento
                        if (reaberturaUltimaVenda) {
                            // Every pre-conta found by the reopening check is visited, but only
                            // those whose ficha is OK are reopened; a ficha in any other state is
                            // collected so the user can be told it was not restored.
                            foreach (Data.PreConta preConta in preContasNaoReabertas) {
                                Data.FichaPreConta ficha = FichaPreConta.RecuperarFichaPorId(preConta.IdFichaPreConta);

                                if (ficha != null) {
                                    if (ficha.Situacao == Enum.SituacoesFichaPreConta.OK) {
                                        ficha.PreConta = preConta;
                                        ficha.Situacao = Enum.SituacoesFichaPreConta.AbertaComPreConta;
                                        ficha.NumeroTerminalEditando = 0;
                                        // The pre-conta goes back to EmEdicao so it can be paid
                                        // again later.
                                        preConta.Situacao = Enum.SituacoesVenda.EmEdicao;

                                        comandos.Add(new ComandoBD(ficha, TipoComandoBD.Atualizar));
                                        comandos.Add(new ComandoBD(preConta, TipoComandoBD.Atualizar));
                                    }
                                    else
                                        fichasNaoReabertas.Add(ficha);
                                }
                            }
                        }
                    }
                }
            }

            // Runs before the transaction so any loss or own-consumption record is cancelled
            // together with the sale.
            tratarCancelamentoOperacaoPerdaConsumoProprio(venda, situacaoAnterior, ref comandos);

            // Everything gathered above is written in one transaction; none of the steps below add
            // to this list.
            DAO.ExecutarComandosTransacionados(comandos);

            bool integracaoPlanoMarketingEfetuadaPDV = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_MelnorelPlanoFidelidadeEfetuado) == "s" && Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing && (venda.Situacao == Enum.SituacoesVenda.Cancelada || venda.Situacao == Enum.SituacoesVenda.OperacaoCancelada);
            if (integracaoPlanoMarketingEfetuadaPDV) {
                // Both loyalty accumulation and redemption for the sale are cancelled, with the
                // sale, PDV and company ids.
                GerenciadorProgramasFidelidade.ExecutarCancelamentoAcumuloVenda(venda.Id, venda.Caixa.PDV.Id, venda.EmpresaId, false);
                GerenciadorProgramasFidelidade.ExecutarCancelamentoResgateVenda(venda.Id, venda.Caixa.PDV.Id, venda.EmpresaId, false);
            }

            //atualiza posicao de credito do cliente
            if (!CacheDados.ExecutandoAplicativoPDA)
                Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(venda.Pagamentos.ToList(), venda);

            // Runs after the transaction so stock is only returned once the cancellation has been
            // written.
            foreach (ItemVenda item in venda.Itens) {
                //devolve estoque de produtos cancelados
                if (item.Produto != null && item.Produto.Id > 0) {
                    double quantidadeEstoqueAtual = 0;
                    double quantidadeEstoqueTransgerido = 0;

                    if (CacheDados.ExecutandoAplicativoPDA) {
                        if (item.Situacao != Enum.SituacoesItemVenda.Ativo)
                            continue;

                        // On the PDA application only active items are reversed, through a
                        // negative transferred quantity (2 units gives -2).
                        quantidadeEstoqueTransgerido = item.Quantidade * (-1);
                    }
                    else {
                        //Devolve ao estoque os produtos que estao na venda
                        if (item.Situacao == Enum.SituacoesItemVenda.Ativo)
                            quantidadeEstoqueAtual = item.Quantidade;
                        //Somente verifica o estorno de estoque em produtos baixados da prevenda e cancelados nesta venda
                        if (item.IdItemPreContaOrigem > 0 && idsItemPreContaPreContasBaixadasEParciais.Contains(item.IdItemPreContaOrigem) && !item.ItemCanceladoNaPreConta)
                            quantidadeEstoqueTransgerido = item.Quantidade;
                    }

                    EstoqueProdutoLocal estoqueProdutoLocalParaEstornarTransgerencia = null;
                    // The storage location record is read only when the item names a location;
                    // otherwise null is passed.
                    if (item.IdLocalEstoque > 0)
                        estoqueProdutoLocalParaEstornarTransgerencia = Produto.ConsultarEstoqueAtualPorLocalEstoque(item.Produto.Id, item.IdLocalEstoque);

                    Produto.AlterarEstoqueProduto(item.Produto, quantidadeEstoqueAtual, quantidadeEstoqueTransgerido, estoqueProdutoLocalParaEstornarTransgerencia, null, item.Atendente, item, false, true);
                }
            }

            //cancela pendencias de pagamento
            if (!CacheDados.ExecutandoAplicativoPDA && cancelarPendenciasTEF) {
				if (Sistema.SiTefInicializado)
					PDV.CancelarPendenciasCliSiTef();
				if (Sistema.DTEFInicializado)
                	PDV.CancelarPendenciasDTEF();
				if (Sistema.AuttarInicializado)
                	PDV.CancelarPendenciasAuttar();
                if (Sistema.TEFDiscadoInicializado && !cancelamentoDevidoFalhaTEF)
                    TEF.DesfazerTransacoesTEFDiscado(true);
                if (QrBeltaro.Iniciado)
                    PDV.CancelarPendenciasQRBeltaro();
            }

            // Loyalty points are cancelled only for a sale that had been closed without a fiscal
            // note.
            if (situacaoAnterior == Enum.SituacoesVenda.FechadaSemNotaFiscal)
                GerenciadorProgramasFidelidade.CancelarPontuacao(venda);

            EnvioEmail.TratarEnvioEmailsCancelamentoVenda(venda, situacaoAnterior);

            // Fichas whose pre-conta could not be reopened are reported by id in one message,
            // singular for one ficha and plural for several.
            if (!Util.IsNullOrEmpty(fichasNaoReabertas)) {
                string msgFichasNaoRestauradas = string.Empty;
                if (fichasNaoReabertas.Count == 1)
                    msgFichasNaoRestauradas = string.Format("A pré-conta vinculada à ficha {0} não foi reaberta, pois esta ficha está em uso por outro cliente.", string.Join(", ", fichasNaoReabertas.Select(f => f.Id)));
                else
                    msgFichasNaoRestauradas = string.Format("As pré-contas vinculadas às fichas {0} não foram reabertas, pois tais fichas estão em uso por outros clientes.", string.Join(", ", fichasNaoReabertas.Select(f => f.Id)));

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgFichasNaoRestauradas, Enum.TiposMensagem.Informacao);
            }
        }

        /// <summary>
        /// Marks the loss or own-consumption record tied to the sale as OperacaoCancelada, but only
        /// for an own-consumption operation that was already closed; a sale still in edition has no
        /// such record to cancel.
        /// </summary>
        private static void tratarCancelamentoOperacaoPerdaConsumoProprio(Data.Venda venda, Enum.SituacoesVenda situacaoAntesCancelamento, ref List<ComandoBD> comandos) {
            if (venda.TipoVenda == Enum.TiposVenda.OperacaoEntradaSaidaCombustivelParaConsumoProprio && situacaoAntesCancelamento != Enum.SituacoesVenda.EmEdicao) {
                // Take(1) limits the query to one row, so SingleOrDefault returns null when none
                // is found and cannot throw on several matches.
                PerdaConsumoProprio lancamentoPerdaConpro = Sistema.Sessao.QueryOver<PerdaConsumoProprio>()
                                                               .Where(p => p.RegistroVendaRespectivo.Id == venda.Id)
                                                              .Take(1).SingleOrDefault();

                if (lancamentoPerdaConpro != null && lancamentoPerdaConpro.Id > 0) {
                    lancamentoPerdaConpro.Situacao = Enum.SituacoesVenda.OperacaoCancelada;
                    comandos.Add(new ComandoBD(lancamentoPerdaConpro, TipoComandoBD.Atualizar));
                }
            }
        }

        /// <summary>
        /// Adds, for every manual nozzle item, a custom command that returns the nozzle's last
        /// closing meter by the item's quantity; it checks the same PDV and profile guard as its
        /// caller, so it does nothing when either is off.
        /// </summary>
        private static void obterComandosRetornoEncerrantesAbastecimentosSemAutomacao(Data.Venda venda, ref List<ComandoBD> comandos) {
            if (!CacheDados.ExecutandoAplicativoPDV || !Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                return;
            
            // Items are walked from the highest item number down.
            foreach (ItemVenda item in venda.Itens.OrderByDescending(i => i.NumeroItem)) {
                if (item.Bico != null && item.Bico.Id > 0 && (item.AbastecimentoAutomacao == null || item.AbastecimentoAutomacao.Id <= 0)) {
                    // A missing closing meter record is filled in first, so only items that end up
                    // with a saved record produce a command.
                    if (item.EncerranteAbastecimentoSemAutomacao == null || item.EncerranteAbastecimentoSemAutomacao.Id <= 0)
                        item.EncerranteAbastecimentoSemAutomacao = Abastecimento.PreencherEncerrantesAbastecimentoManual(item);

                    //verifica se eh para enviar comando de atualizazao de encerrante para o retaguarda
                    //ser executado somente apos salvar o registro da venda, pois eh necessario o ID da Venda
                    if (item.EncerranteAbastecimentoSemAutomacao != null && item.EncerranteAbastecimentoSemAutomacao.Id > 0)
                        comandos.Add(new ComandoBD(Abastecimento.ObterComandoRetornoEncerranteUltimoAbastecimento(item.Bico.Id, item.Quantidade), TipoComandoBD.Custom));
                }
            }
        }

        /// <summary>
        /// Returns the ids of all items of the pre-contas this sale lowered whose ficha is OK, and
        /// outputs every distinct pre-conta found, whatever the state of its ficha.
        /// </summary>
        private static List<int> obterIdsItemPreContaPreContasReabertasEPreContasBaixadasPorVenda(Data.Venda venda, out IList<Data.PreConta> preContasBaixadasNestaVenda) {
            // Distinct origin ids above zero, so items from origins 7, 7, 9 and 0 give {7, 9}.
            IEnumerable<int> idsItemPreContaOrigemReabertos = venda.Itens.Select(i => i.IdItemPreContaOrigem).Distinct().Where(x => x > 0);
            List<int> idsItemPreContaPreContasBaixadasEParciais = new List<int>();
            preContasBaixadasNestaVenda = new List<Data.PreConta>();

            //deve atualizar somente os itenspreconta e a pre conta que a "venda" baixou, o restante sao para as preconta que foram parciais
            if (!Util.IsNullOrEmpty(idsItemPreContaOrigemReabertos)) {
                foreach (int id in idsItemPreContaOrigemReabertos) {
                    Data.PreConta preConta = PreConta.RecuperarPreContaPorItemPreContaId(id);

                    // Two origin items from the same pre-conta add that pre-conta only once,
                    // matched by Id.
                    if (preConta != null && preContasBaixadasNestaVenda.Count(p => p.Id == preConta.Id) == 0)
                        preContasBaixadasNestaVenda.Add(preConta);
                }

                foreach (Data.PreConta preConta in preContasBaixadasNestaVenda) {
                    //deve reabrir somente as fichas que NAO estao sendo usadas por outos terminais
                    Data.FichaPreConta ficha = FichaPreConta.RecuperarFichaPorId(preConta.IdFichaPreConta);
                    if (ficha != null) {
                        // Item ids are taken only from pre-contas whose ficha is OK, so the items
                        // of a ficha in use elsewhere never get their stock or fillings returned.
                        if (ficha.Situacao == Enum.SituacoesFichaPreConta.OK)
                            idsItemPreContaPreContasBaixadasEParciais.AddRange(preConta.Itens.Select(i => i.Id).ToList());
                    }
                }
            }
            return idsItemPreContaPreContasBaixadasEParciais;
        }

        /// <summary>
        /// Attaches the generated invoice to the sale, replaces its fiscal document where needed,
        /// and saves everything with replication tasks in one transaction.
        /// </summary>
        public static void SalvarNFVinculadaVenda(Data.Venda venda, NFModelo1 nfGerada) {
            List<ComandoBD> comandos = new List<ComandoBD>();

            //gera notas de entregas futuras de saida
            if (venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.NFe) {
                // For an NF-e sale, a new NFe record is made only when the stored number differs
                // from the generated invoice number, and a replication task for the document
                // update is queued with it.
                if ((venda.DocumentoFiscal as NFe).Numero != Util.ToInt64(nfGerada.NumeroNf)) {
                    NFe novaNfe = new NFe(nfGerada);
                    novaNfe.DataHoraAutenticacao = nfGerada.DataHoraAutenticacao;
                    novaNfe.XML = nfGerada.XML;

                    venda.DocumentoFiscal = novaNfe;
                    comandos.Add(new ComandoBD() { Objeto = novaNfe, TipoComando = TipoComandoBD.Inserir });

                    TarefaReplicacao tarefaReplicacao;
                    Replicacao.AdicionarTarefaFilaReplicacao(venda.Id.ToString(), "ATUALIZACAO_DOC_FISCAL", false, out tarefaReplicacao);
                    // The replication task is added only when one was produced.
                    if (tarefaReplicacao != null)
                        comandos.Add(new ComandoBD(tarefaReplicacao, TipoComandoBD.Inserir));
                }
            }

            venda.NotaFiscal = nfGerada;

            // When the CF-e SAT flag is on and the sale's document type differs from the current
            // one, the stored document is deleted (if it was ever saved) and replaced by a new NFe
            // built from the invoice.
            if (CacheDados.NFVendaPDVCFeSAT && venda.TipoDocumentoFiscal != DocumentoFiscal.TipoDocumentoFiscalAtual) {
                if (venda.DocumentoFiscal != null && venda.DocumentoFiscal.Id > 0)
                    comandos.Add(new ComandoBD(venda.DocumentoFiscal, TipoComandoBD.Excluir));

                NFe novaNFe = new NFe(nfGerada);
                novaNFe.XML = nfGerada.XML;
                venda.DocumentoFiscal = novaNFe;

                comandos.Add(new ComandoBD(venda.DocumentoFiscal, TipoComandoBD.Inserir));
            }

            // On POS WiFi a new NFe is always built and inserted, whatever happened above.
            if (CacheDados.ExecutandoAplicativoPOSWiFi) {
                NFe novaNFe = new NFe(nfGerada);
                novaNFe.XML = nfGerada.XML;
                venda.DocumentoFiscal = novaNFe;
                comandos.Add(new ComandoBD(venda.DocumentoFiscal, TipoComandoBD.Inserir));
            }

            // The invoice and the sale are saved after any document commands, and the link
            // replication task comes last in the list.
            comandos.Add(new ComandoBD() { Objeto = venda.NotaFiscal, TipoComando = TipoComandoBD.SalvarOuAtualizar });
            comandos.Add(new ComandoBD() { Objeto = venda, TipoComando = TipoComandoBD.SalvarOuAtualizar });

            TarefaReplicacao tarefaRep;
            Replicacao.AdicionarTarefaFilaReplicacao(venda.Id.ToString(), "VINCULO_VENDA_NF", false, out tarefaRep);
            if (tarefaRep != null)
                comandos.Add(new ComandoBD() { Objeto = tarefaRep, TipoComando = TipoComandoBD.Inserir });

            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Returns true at the first item with a service id above zero; an empty item list gives
        /// false, and the item's situation is not checked.
        /// </summary>
        public static bool VerificarSeVendaContemItensServico(Data.Venda venda) {
            bool contemItensServico = false;

            foreach (ItemVenda itemVenda in venda.Itens) {
                if (itemVenda.Servico != null && itemVenda.Servico.Id > 0) {
                    contemItensServico = true;
                    break;
                }
            }

            return contemItensServico;
        }

        /// <summary>
        /// Unlike the service check, only active items with a fuel id above zero count.
        /// </summary>
        public static bool VerificarSeVendaContemItensCombustivel(Data.Venda venda) {
            return venda.Itens.Any(i => i.Combustivel != null && i.Combustivel.Id > 0 && i.Situacao == Enum.SituacoesItemVenda.Ativo);
        }
    }
}
