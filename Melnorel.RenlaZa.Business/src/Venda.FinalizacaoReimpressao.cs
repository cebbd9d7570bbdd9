using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Implementa a lógica de negócios para a classe Venda.
    /// </summary>
    public partial class Venda
    {
        #region [ Métodos Privados ]

        /// <summary>
        /// Returns the ids of every item on the pre-bills that the sale's reopened items came from,
        /// counting only pre-bills whose tab is still Aberto. The out list is never null and holds
        /// each pre-bill once, whatever the state of its tab.
        /// </summary>
        private static List<int> obterIdsItemPreContaPreContasReabertasEPreContasBaixadasPorVenda(Data.Venda venda, out IList<Data.PreConta> preContasBaixadasNestaVenda)
        {
            //Obtém os Ids de Itens de PreConta de itens reabertos
            IEnumerable<int> itensPreContaReabertos = (from i in venda.Itens select i.IdItemPreContaOrigem).Distinct().Where(x => x > 0);

            List<int> retorno = new List<int>();
            preContasBaixadasNestaVenda = new List<Data.PreConta>();

            if (!Util.IsNullOrEmpty(itensPreContaReabertos))
            {
                foreach (int itemPreContaId in itensPreContaReabertos)
                {
                    Data.PreConta preConta = PreConta.RecuperarPreContaPorItemPreContaId(itemPreContaId);
                    // Several items can map to one pre-bill, so duplicates are rejected by Id.
                    if (preConta != null && preContasBaixadasNestaVenda.Count(p => p.Id == preConta.Id) == 0)
                        preContasBaixadasNestaVenda.Add(preConta);
                }

                //Obtém os Ids de Itens de PreConta que estão nas PreContas que já foram baixadas
                foreach (Data.PreConta preConta in preContasBaixadasNestaVenda)
                {
                    Data.FichaPreConta ficha = FichaPreConta.RecuperarFichaPorId(preConta.IdFichaPreConta);
                    // Pre-bills whose tab is missing or not Livre still go into the out list, but
                    // their item ids are not returned.
                    if (ficha != null && ficha.Situacao == SituacoesFichaPreConta.Livre)
                    {
                        retorno.AddRange((from i in preConta.Itens select i.Id).ToList<int>());
                    }
                }
            }

            return retorno;
        }

        #endregion [ Métodos Privados ]

        #region [ Métodos Internos ]

        /// <summary>
        /// Salva uma instância da classe Venda e a Nota Fiscal vinculada,
        /// adicionando a tarefa de replicação de atualização.
        /// </summary>
        /// <param name="venda">Instância da classe Venda a ser persistida.</param>
        /// <param name="nfGerada">Nota Fiscal gerada a ser vinculada à venda.</param>
        public static void SalvarNFVinculadaVenda(Data.Venda venda, NFModelo1 nfGerada)
        {
            List<ComandoBD> comandosBD = new List<ComandoBD>();

            Data.TarefaReplicacao tarefaReplicacao;

            //Se a venda emitia NFC-e, mas a NF-e foi gerada, precisa sobrescrever o tipo do documento fiscal, inserir o novo documento
            //e atualizar o vínculo no terminal Caixa
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalEletronico &&
                ((Data.NFe)venda.DocumentoFiscal).Numero != Util.ToInt64(nfGerada.NumeroNf))
            {
                Data.NFe novoDocumentoFiscal = new Data.NFe(nfGerada);
                venda.DocumentoFiscal = novoDocumentoFiscal;
                // The new document is queued before the sale so it is inserted before the sale
                // that references it.
                comandosBD.Add(new ComandoBD { Objeto = novoDocumentoFiscal, TipoComando = TipoComandoBD.Inserir });

                Data.TarefaReplicacao tarefaConversaoDocFiscal;
                Replicacao.AdicionarTarefaFilaReplicacao(venda.Id.ToString(), "ATUALIZACAO_DOC_FISCAL", false, out tarefaConversaoDocFiscal);
                // A null task means no replication entry was created, and nothing is queued for
                // it.
                if (tarefaConversaoDocFiscal != null)
                {
                    comandosBD.Add(new ComandoBD(tarefaConversaoDocFiscal, TipoComandoBD.Inserir));
                }
            }

            venda.NotaFiscal = nfGerada;
            // The invoice is queued before the sale, and the link task after both, all in one
            // transaction.
            comandosBD.Add(new ComandoBD { Objeto = venda.NotaFiscal, TipoComando = TipoComandoBD.InserirOuAtualizar });
            comandosBD.Add(new ComandoBD { Objeto = venda, TipoComando = TipoComandoBD.InserirOuAtualizar });

            Replicacao.AdicionarTarefaFilaReplicacao(venda.Id.ToString(), "VINCULO_VENDA_NF", false, out tarefaReplicacao);
            if (tarefaReplicacao != null)
            {
                comandosBD.Add(new ComandoBD { Objeto = tarefaReplicacao, TipoComando = TipoComandoBD.Inserir });
            }

            DAO.ExecutarComandosTransacionados(comandosBD);
        }

        /// <summary>
        /// Verificar se a Venda contém pelo menos um serviço.
        /// </summary>
        /// <param name="venda">Venda a ser verificada.</param>
        /// <returns>Retorna True quando a venda contém pelo menos um serviço e False caso contrário.</returns>
        public static bool VerificarSeVendaContemItensServico(Data.Venda venda)
        {
            bool contemServico = false;
            foreach (var item in venda.Itens)
            {
                if (item.Servico != null && item.Servico.Id > 0)
                {
                    contemServico = true;
                    break;
                }
            }

            return contemServico;
        }

        public static bool VerificarSeVendaContemItensCombustivel(Data.Venda venda)
        {
            // Unlike the service check, only active items count here.
            return venda.Itens.Any(i => i.Combustivel != null && i.Combustivel.Id > 0 && i.Situacao == SituacoesItemVenda.Ativo);
        }

        /// <summary>
        /// Verifica quais dos itens da venda estão pagos através de sistema integrado e retorna a lista de abastecimentos.
        /// </summary>
        /// <param name="venda">Venda da qual serão obtidos os abastecimentos.</param>
        /// <returns>Lista com os dadospara pagamento efetuado em sistema integrado.</returns>
        public static List<PagamentoEfetuadoSistemaIntegrado> ObterAbastecimentosPagosComSistemaIntegrado(Data.Venda venda)
        {
            List<AbastecimentoAutomacao> abastecimentos = (from i in venda.Itens
                                                           where i.Situacao == SituacoesItemVenda.Ativo && i.AbastecimentoAutomacao != null && i.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado > 0
                                                           select i.AbastecimentoAutomacao).ToList();

            // Returns null, not an empty list, when no active item was paid through an integrated
            // system.
            if (Util.IsNullOrEmpty(abastecimentos))
            {
                return null;
            }

            List<PagamentoEfetuadoSistemaIntegrado> pagamentos = new List<PagamentoEfetuadoSistemaIntegrado>();
            foreach (var abastecimento in abastecimentos)
            {
                PagamentoEfetuadoSistemaIntegrado pagamento = new PagamentoEfetuadoSistemaIntegrado();
                pagamento.AbastecimentoAutomacao = abastecimento;
                // One payment per fueling, worth the fueling's full total.
                pagamento.Valor = abastecimento.ValorTotal;
                pagamento.CodigoSistemaIntegrado = abastecimento.CodigoSistemaPagamentoIntegrado;
                pagamento.CPFCNPJ = abastecimento.CPF_CNPJ_ClienteTransacaoSistemaIntegrado;
                pagamento.NSU = abastecimento.NSUTransacaoSistemaIntegrado;
                pagamentos.Add(pagamento);
            }

            return pagamentos;
        }

        /// <summary>
        /// Chama o método da regra de negócio para finalizar uma venda, persistindo os dados.
        /// </summary>
        /// <param name="venda">Referência a ser finalizada.</param>
        public static void Finalizar(Data.Venda venda)
        {
            bool alterouDinheiroContabilCaixa = false;
            //Lista de comandos a ser executada na transação
            List<ComandoBD> comandosBD = new List<ComandoBD>();

            //Marca a venda como Finalizada
            venda.Situacao = SituacoesVenda.Finalizada;

            #region Situação de Caixa da Venda

            if (PDV.VinculoNFManual != null && PDV.VinculoNFManual.Numero > 0)
            {
                // Stored as "number|series", for example "1234|" when the series is null.
                venda.DadosNFManualVinculada = string.Format("{0}|{1}", PDV.VinculoNFManual.Numero, PDV.VinculoNFManual.Serie ?? string.Empty);
            }

            bool essaVendaFoiTransferida = false;

            //Aqui verifica se a venda será transferida para outro movimento
            if (venda.TipoVenda != TiposVenda.ConsumoProprio)
            {
                if (!Util.IsNullOrEmpty(venda.Itens))
                {
                    // Only the first item's attendant decides whether the whole sale is moved to
                    // another PDV's Caixa.
                    Data.ItemVenda primeiroItemVenda = venda.Itens.ElementAt(0);

                    short numeroPDVTransferencia = 0;

                    if (primeiroItemVenda.Atendente != null && primeiroItemVenda.Atendente.Id > 0)
                        numeroPDVTransferencia = (primeiroItemVenda.Atendente.NumeroPDVTransferencia ?? 0);

                    //Transfere a venda para um turno no qual para o atendente esteja liberado informar o movimento
                    if (numeroPDVTransferencia > 0 && numeroPDVTransferencia != venda.Caixa.NumeroPDV)
                    {
                        Data.Caixa caixaSobrescreverVenda = Caixa.VerificarAberturaCaixaParaTransferenciaMovimento(venda.Caixa.DataMovimento, venda.Caixa.Turno, numeroPDVTransferencia, primeiroItemVenda.Atendente, false);

                        // When the target Caixa is not open, the user is warned and the sale stays
                        // in its current Caixa instead of aborting.
                        if (caixaSobrescreverVenda.Status != TiposStatusCaixa.Aberto)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O caixa já foi fechado para o PDV {0}, portanto não foi possível transferir a venda para ele.", numeroPDVTransferencia), TiposMensagem.Aviso);
                        }
                        else
                        {
                            // Keep the original PDV number before venda.Caixa is replaced. After
                            // this line the sale's own Caixa no longer holds it.
                            venda.NumeroPDVOrigem = venda.Caixa.NumeroPDV;
                            venda.Caixa = caixaSobrescreverVenda;
                            essaVendaFoiTransferida = true;

                            // The target Caixa is saved in the same transaction as the sale it now
                            // holds.
                            comandosBD.Add(new ComandoBD { Objeto = venda.Caixa, TipoComando = TipoComandoBD.InserirOuAtualizar });
                        }
                    }
                }

                //Entrou aqui, porque o Caixa a apenas para Reabertura (Permite Alteração, mas não permite incluir novas vendas)
                if (!essaVendaFoiTransferida && venda.Caixa.ApenasTransferencia)
                {
                    // Clearing the reopen-only flag changes the Caixa.
                    // alterouDinheiroContabilCaixa is reused so the Caixa is queued for saving
                    // further down, even when no cash was moved.
                    venda.Caixa.ApenasTransferencia = false;
                    alterouDinheiroContabilCaixa = true;
                }
            }

            #endregion Situação de Caixa da Venda

            //Atualiza a venda na comanda
            comandosBD.Add(new ComandoBD { Objeto = venda, TipoComando = TipoComandoBD.InserirOuAtualizar });

            if (venda.TipoVenda != TiposVenda.ConsumoProprio)
            {
                #region Ação CPU/PDV

                //Atualiza o dinheiro contábil do PDV Aberto
                double totalDinheiroVenda;
                if (!CacheDados.ExecutandoAplicativoPDA)
                {
                    Data.PDV terminal = null;
                    // Reuse the in-memory terminal when it is the sale's PDV. Otherwise it is
                    // loaded from the database, as it is for a transferred sale.
                    if (Sistema.PDV != null && Sistema.PDV.Id > 0 && Sistema.PDV.Id == venda.Caixa.NumeroPDV)
                    {
                        terminal = Sistema.PDV;
                    }
                    else
                    {
                        terminal = PDV.RecuperarPorId(venda.Caixa.NumeroPDV);
                    }
                    // Runs only outside the PDA application. On a PDA the terminal's last-sale
                    // time is not updated.
                    terminal.DataHoraUltimaVenda = venda.DataHoraInicioOperacaoCPU;
                    comandosBD.Add(new ComandoBD { Objeto = terminal, TipoComando = TipoComandoBD.InserirOuAtualizar });
                }

                // Net cash is cash received minus cash change. When it is zero, the Caixa balance
                // is left untouched and is saved only if the reopen flag changed it.
                totalDinheiroVenda = PDV.ObterValorRecebidoDinheiroLiquido(venda.Pagamentos, venda.ItensTroco);
                if (totalDinheiroVenda != 0)
                {
                    venda.Caixa = Caixa.AtualizarDinheiroContabilCaixa(venda.Caixa, totalDinheiroVenda, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Somar);
                    alterouDinheiroContabilCaixa = true;
                }

                if (alterouDinheiroContabilCaixa)
                {
                    comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = venda.Caixa });
                }

                // The generated credit is inserted before its cheques, and each cheque is linked
                // back to it first.
                if (venda.HaverGerado != null)
                {
                    comandosBD.Add(new ComandoBD { Objeto = venda.HaverGerado, TipoComando = TipoComandoBD.Inserir });
                    if (venda.HaverGerado.Cheques != null)
                    {
                        foreach (Data.Cheque c in venda.HaverGerado.Cheques)
                        {
                            c.HaverAdiantamento = venda.HaverGerado;
                            comandosBD.Add(new ComandoBD { Objeto = c, TipoComando = TipoComandoBD.Inserir });
                        }
                    }
                }

                #endregion Ação CPU/PDV
            }

            #region Pagamentos (todos os tipos de venda - Inclusive Perda/Serviço)

            //Atualiza os pagamentos dela
            foreach (Data.Pagamento p in venda.Pagamentos)
                comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = p });

            #endregion Pagamentos

            #region Troco

            foreach (Data.ItemTrocoOperacao ito in venda.ItensTroco)
            {
                comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = ito });

                foreach (Data.ChequeEmitido ce in ito.ChequesEmitidos)
                {
                    //Garante que o número do cheque tem sempre 6 dígitos, pois, em alguns casos, a impressora pode
                    //retornar com o número zerado pela esquerda
                    ce.NumeroCheque = Util.ToInt32(ce.NumeroCheque).ToString("000000");
                    ce.ItemTrocoOperacao = ito;
                    comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = ce });
                }
            }

            #endregion Troco

            #region Ficha de Pré-conta

            // Each settled tab is set back to Livre, unbound from its terminal and pre-bill, and
            // its item transfers are queued for deletion.
            if (!CacheDados.ExecutandoAplicativoPDA && !Util.IsNullOrEmpty(venda.FichasBaixadasNestaVenda))
            {
                foreach (Data.FichaPreConta fpcBaixada in venda.FichasBaixadasNestaVenda)
                {
                    //Devolve a situação de PreConta para Finalizada
                    if (fpcBaixada.PreConta != null && fpcBaixada.PreConta.Id > 0)
                    {
                        fpcBaixada.PreConta.Situacao = SituacoesVenda.Finalizada;
                        comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Atualizar, Objeto = fpcBaixada.PreConta });
                    }

                    //Libera a ficha da PreConta
                    fpcBaixada.Situacao = SituacoesFichaPreConta.Livre;
                    fpcBaixada.NumeroTerminalEditando = 0;
                    fpcBaixada.PreConta = null;

                    comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Atualizar, Objeto = fpcBaixada });

                    // Appends its own commands to comandosBD through ref, so they join the same
                    // transaction.
                    PreConta.PrepararExclusaoTransferenciasItensParaFicha(fpcBaixada, ref comandosBD);

                    // Called for each tab before the transaction is executed, so it runs even if
                    // the commit later fails.
                    ComunicacaoCatraca.InformarEncerramentoConsumoFicha(fpcBaixada, venda);
                }
            }
            #endregion Ficha de pré-conta

            #region Reatualização de Itens Venda

            // && binds tighter than ||, so every item is re-saved for a SAT sale, but for
            // CupomFiscal only when the subtotal discount is above zero.
            if(venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalSAT || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal 
                && venda.ValorDescontoSubtotal > 0)
            {
                //Necessário pois na emissão da NF-e ou NFC-e o ItemVendaNumeroItem pode ter sido modificado
                //Na CFe este feito pode gerar problema.
                foreach (Data.ItemVenda iv in venda.Itens)
                {
                    comandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Atualizar, Objeto = iv });
                }
            }

            #endregion Reatualização de Itens Venda

            #region Perda por Consumo Próprio

            if (venda.TipoVenda == TiposVenda.ConsumoProprio)
            {
                PDV.FinalizarOperacaoPerdaConsumoProprio(venda, ref comandosBD);
                // Set after the sale's command is queued but before the transaction runs.
                // Own-consumption sales go through Finalizada and end up shown as Cancelada.
                venda.Situacao = SituacoesVenda.Cancelada; //Deve aparecer para atendentes que em na verdade é uma venda "carona".
            }

            #endregion Perda por Consumo Próprio

            #region Envio da transação ao serviço de dados para finalizar venda

            // Everything queued above is committed in this single transaction. The steps below run
            // only after it returns and are outside that transaction.
            DAO.ExecutarComandosTransacionados(comandosBD);

            #endregion Envio da transação ao serviço de dados para finalizar venda

            #region Marcar quando foi emitida o primeiro NFC-e de um PDV para ser possível emit-la apenas para medicamentos
            //Utilizado em PDV.EmitirUltimaNotaFiscalPorChaveUnica()
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
            {
                // Recorded only after the commit. A failed transaction leaves the first-NFC-e
                // marker unset.
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.PrimeiroNFCeEmitida, string.Empty);
            }
            #endregion
            
            #region Fim da Venda

            //Apaga os abastecimentos reservados para a venda que foram editados
            Abastecimento.ExcluirAbastecimentosPendentesAntigos(venda.Id);

            //Liberar abastecimentos reservados como pendentes quando a venda for concluída.
            if (venda.TipoVenda == TiposVenda.Venda)
            {
                // Pending reservations are released only for TiposVenda.Venda. Pending fuelings
                // tied to this sale id are removed for every sale type.
                Abastecimento.LiberarReservasAbastecimentosPendentes();
            }

            //Verifica se é necessário apresentar a mensagem de porcentagem de sangria atingida
            Caixa.VerificarAvisoSangria(venda.Caixa);

            #endregion Fim da Venda
        }

        #region Reimpressão de Cupom

        /// <summary>
        /// Rotina de reimpressão de cupom para a última venda realizada.
        /// </summary>
        [AssemblyMethod("ImprimeUltimoCupom")]
        public static void ReimprimirCupom()
        {
            ReimprimirCupom(null, true, false);
        }

        /// <summary>
        /// Rotina de reimpressão de cupom para a última venda realizada.
        /// </summary>
        [AssemblyMethod("Venda.ReimprimirCupom")]
        public static void ReimprimirCupom(Data.Venda venda, bool fazerPerguntaConfirmacao, bool impressaoRPS)
        {
            Data.Venda ultimaVenda = venda;

            // A null sale or an id of zero or less falls back to the terminal's latest sale.
            if ((venda == null) || (venda.Id <= 0))
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando última venda");
                ultimaVenda = RecuperarUltimaVenda();
            }

            if (ultimaVenda == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe cupom fiscal a ser reimpresso");
                return;
            }

            // Linked sales are also refused, under the same message as cancelled ones.
            if ((ultimaVenda.Situacao == SituacoesVenda.Cancelada) || (ultimaVenda.Situacao == SituacoesVenda.Vinculada))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A última venda foi cancelada, portanto não pode ser reimpressa");
                return;
            }

            string textoComplementarCupom;

            if (fazerPerguntaConfirmacao)
            {
                string mensagemConfirmacao;

                if ((ultimaVenda.DocumentoFiscal != null) && (ultimaVenda.DocumentoFiscal.Id > 0))
                {
                    // {1} appears twice, so the document type name is shown in both the line and
                    // the question.
                    mensagemConfirmacao = string.Format("Hora: {0:HH:mm}\r\n{1}: {2}\r\nValor: {3:c}\r\n\r\n" + "Deseja reimprimir o {1} acima?",
                        ultimaVenda.DataHoraInicioOperacaoCPU, ultimaVenda.NomeTipoDocumentoFiscal, ultimaVenda.DocumentoFiscal.NumeroIdentificacaoDocumento, ultimaVenda.ValorTotalLiquido);
                }
                else
                {
                    mensagemConfirmacao = string.Format("Hora: {0:HH:mm}\r\nValor: {1:c}\r\n\r\n" + "Deseja reimprimir a venda acima?", ultimaVenda.DataHoraInicioOperacaoCPU, ultimaVenda.ValorTotalLiquido);
                }

                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemConfirmacao, TiposMensagem.Pergunta))
                    return;
            }

            // Built before branching, but used only by the RPS branch and the plain report branch.
            textoComplementarCupom = DefinirTextoComplementarCupom(ultimaVenda, true, false, impressaoRPS, false);

            if (ultimaVenda.TipoVenda == TiposVenda.RPS)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo RPS");

                ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialRPS, textoComplementarCupom);
            }
            else if (ultimaVenda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscalSAT)
            {
                ResultadoMetodo resultado = ComunicacaoSAT.ReimprimirExtratoCFeSAT(ultimaVenda);
                if (!resultado.Sucesso && !Util.IsNullOrTrimEmpty(resultado.Mensagem))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem);
                }
            }
            else if (ultimaVenda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
            {
                NFCe.ReimprimirDanfeNFCe(ultimaVenda);
            }
            else if (ultimaVenda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSEModelo57)
            {
                NFSe.ImprimirComprovanteNota(ultimaVenda, true);
            }
            else
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Reimprimindo cupom");
                ComunicacaoECF.ImprimirRelatorioGerencial(textoComplementarCupom);
            }

            // Reached only after printing. The early returns above leave any status display as it
            // is.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Apresenta o espelho do cupom da venda na tela.
        /// </summary>
        /// <param name="venda">Venda para apresentação do cupom.</param>
        public static void ApresentarEspelhoCupomFiscal(Data.Venda venda)
        {
            string textoComplementarCupom = DefinirTextoComplementarCupom(venda, true, false, false, false);
            // Same text as a reprint, relabelled for on-screen preview.
            textoComplementarCupom = textoComplementarCupom.Replace("REIMPRESSÃO", "VISUALIZAÇÃO");
            // A monospaced font keeps the receipt columns aligned.
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(textoComplementarCupom, TiposMensagem.InformacaoSemIcone, "Visualização de Cupom", new System.Windows.Media.FontFamily("Courier New"));
        }

        #endregion Reimpressão de Cupom

        #region RecuperarPor

        /// <summary>
        /// Recupera os dados da venda pelo Id.
        /// </summary>
        /// <param name="id">Id da venda.</param>
        /// <returns>Registro da venda recuperado do BD.</returns>
        public static Melnorel.RenlaZa.Data.Venda RecuperarPorId(int id)
        {
            return RecuperarPorId(id, true);
        }

        /// <summary>
        /// Recupera os dados da venda pelo Id.
        /// </summary>
        /// <param name="id">Id da venda.</param>
        /// <returns>Registro da venda recuperado do BD.</returns>
        public static Melnorel.RenlaZa.Data.Venda RecuperarPorId(int id, bool limparSessao)
        {
            if (limparSessao)
            {
                // Clearing the session forces a fresh read instead of cached entities. The tree is
                // unproxied to depth 6.
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            }

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Venda>();
            criteria.Add(Restrictions.IdEq(id));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 6);
        }

        /// <summary>
        /// Recupera a última venda de um PDV em um dia de venda.
        /// </summary>
        /// <returns>Retorna a última venda do PDV e data.</returns>
        public static Data.Venda RecuperarUltimaVenda()
        {
            // Cria uma subconsulta que retorna o Id da última venda
            DetachedCriteria maximoId = DetachedCriteria.For<Data.Venda>().Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                .Add(Restrictions.Not(Restrictions.Eq("TipoVendaNumerico", (short)TiposVenda.ConsumoProprio)))
                .SetProjection(Projections.Max("Id"));

            // The alias lets "Caixa.PDV.Id" above resolve through the join.
            maximoId.CreateAlias("this.Caixa", "Caixa");

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>()
                .Add(Subqueries.PropertyEq("Id", maximoId));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 6);
        }

        /// <summary>
        /// Consulta os dados básicos da última venda do PDV (Id, tipo de venda e situação).
        /// </summary>
        /// <returns>Sempre retorna null.</returns>
        public static Data.Venda RecuperarDadosBasicosUltimaVenda()
        {
            Data.Venda vendaAlias = null;
            Data.Caixa caixaAlias = null;
            object[] retornoQuery = Sistema.Sessao.QueryOver<Data.Venda>(() => vendaAlias)
                .JoinAlias(() => vendaAlias.Caixa, () => caixaAlias)
                .Where(() => caixaAlias.PDV.Id == Sistema.NumeroTerminal && vendaAlias.TipoVendaNumerico != (short)TiposVenda.ConsumoProprio)
                .OrderBy(() => vendaAlias.Id).Desc
                .SelectList(list => list
                    .Select(() => vendaAlias.Id).Select(() => vendaAlias.TipoVendaNumerico).Select(() => vendaAlias.SituacaoNumerica))
                .Take(1).SingleOrDefault<object[]>();

            return null;
        }

        /// <summary>
        /// Verifica se no caixa existe vendas.
        /// </summary>
        /// <param name="caixa">Caixa a ser verificado.</param>
        /// <returns>Retorna True quando encontra alguma venda no caixa e False caso contrário.</returns>
        public static bool VerificarExistenciaVendasCaixa(Data.Caixa caixa)
        {
            // No row gives null, which becomes 0 and so false. This relies on stored ids being
            // above zero.
            return Sistema.Sessao.QueryOver<Data.Venda>().Where(v => v.Caixa.Id == caixa.Id).Select(v => v.Id).Take(1).SingleOrDefault<int?>().GetValueOrDefault() > 0;
        }

        /// <summary>
        /// Recupera a última data e hora de realização de uma venda efetuada no PDV.
        /// Se não houver venda, a data e hora retornada será DateTime.MinValue.
        /// </summary>
        /// <returns>Data e hora da última venda efetuada.</returns>
        public static DateTime RecuperarUltimaDataHoraRealizacaoVenda()
        {
            return Sistema.Sessao.CreateCriteria<Data.Venda>()
                .CreateAlias("Caixa", "Caixa", JoinType.InnerJoin)
                .CreateAlias("Caixa.PDV", "PDV", JoinType.InnerJoin)
                .Add(Restrictions.Eq("PDV.Id", (int)Sistema.NumeroTerminal))
                .SetProjection(Projections.Max("DataHoraInicioOperacaoCPU"))
                .UniqueResult<DateTime?>() ?? DateTime.MinValue;
        }

        /// <summary>
        /// Recupera o Id da última venda finalizada do banco de dados.
        /// </summary>
        public static int RecuperarIdUltimaVendaFinalizadaBancoDados()
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            // Counts sales from every terminal, excluding only open ones.
            return Sistema.Sessao.CreateCriteria<Data.Venda>()
                .Add(Restrictions.Not(Restrictions.Eq("SituacaoNumerica", (short)SituacoesVenda.Aberta)))
                .SetProjection(Projections.Max("Id"))
                .UniqueResult<int>();
        }

        /// <summary>
        /// Recupera o Id da última venda emitida em um Caixa no PDV.
        /// </summary>
        /// <returns>Retorna o Id da última venda.</returns>
        public static int RecuperarIdUltimaVendaEfetuadaNestePDV()
        {
            // Unlike RecuperarUltimaVenda, own-consumption sales are included here.
            return Sistema.Sessao.CreateCriteria<Data.Venda>()
                .CreateCriteria("this.Caixa", "Caixa", JoinType.InnerJoin)
                .Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
                .SetProjection(Projections.Max("this.Id"))
                .UniqueResult<int>();
        }

        /// <summary>
        /// Recupera o Id da última venda de lançamento manual.
        /// </summary>
        /// <returns>Retorna o Id da venda.</returns>
        public static int RecuperarIdUltimaVendaLancamentoManual()
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return Sistema.Sessao.CreateCriteria<Data.VendaLancamentoManual>()
                .SetProjection(Projections.Max("Id"))
                .UniqueResult<int>();
        }

		/// <summary>
		/// Returns true when at least one active item's product belongs to a level-1 group flagged
		/// Lubrificante.
		/// </summary>
		public static bool VerificarSeVendaContemItensLubrificante(Data.Venda venda)
		{
			// Items with no Produto or no ProdutoNivel1 are skipped by the null checks instead of
			// throwing, and inactive items never count.
			return venda.Itens.Any(i => i.Produto != null && i.Produto.ProdutoNivel1 != null && i.Produto.ProdutoNivel1.Lubrificante && i.Situacao == SituacoesItemVenda.Ativo);
		}

        #endregion RecuperarPor

        #endregion [ Métodos Internos ]
    }
}
