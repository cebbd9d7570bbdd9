/*
 * Turns the products of a pre-conta into production orders and queued print tasks, and handles the
 * observation prompts and print-queue routing that feed them. EnviarOrdemProducao groups new
 * product items by the print queue that ObterFilaImpressaoProduto picks, and reissues tasks for
 * existing active orders whose items changed. It then calls enviarControleEntrega for the
 * delivery-control printer, and both paths build their printed text through
 * formatarTextoOrdemProducao. Nothing is saved directly there: every task, order and item to
 * persist is appended as a ComandoBD to the caller's list. The static routing list is shared state
 * that CarregarRoteamentoFilaProducaoPDA must fill before ObterFilaImpressaoProduto can use
 * per-PDA routings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static class FilaProducao
    {
		#region Propriedades Estáticas

        /// <summary>
        /// Per-PDA routing rules, product-level rows first and then product-group rows. The list
        /// starts empty and is replaced only by CarregarRoteamentoFilaProducaoPDA, so until that
        /// runs, or outside the PDA app, ObterFilaImpressaoProduto falls back to the product's own
        /// queues.
        /// </summary>
        private static IList<RoteamentoFilaProducaoPDA> listaRoteamentoFilaProducaoPDA = new List<RoteamentoFilaProducaoPDA>();

		#endregion
		
		#region Métodos Estáticos

        #region Ordem Produção

        /// <summary>
        /// Appends to comandosBD the commands that create or reissue production orders and their
        /// print tasks for the ficha's product items, then adds the delivery-control tasks. New
        /// orders are numbered after the highest order number already held by any of the ficha's
        /// items.
        /// </summary>
        public static void EnviarOrdemProducao(FichaPreConta fichaPreConta, ref List<ComandoBD> comandosBD)
        {
            FilaImpressao filaImpressaoProduto = null;
            IDictionary<FilaImpressao, ISet<ItemPreConta>> listaOrdemProducao = new Dictionary<FilaImpressao, ISet<ItemPreConta>>();
            IList<OrdemProducao> listaConsolidacaoOrdemProducao = new List<OrdemProducao>();
            int maiorNumeroOrdemProducao = 0;

            // Reloads the edited ficha's items from the current sale before the flags below are
            // read.
            PDV.FichaEmEdicao = PreConta.RecuperarItensPreContaFromVenda(PDV.VendaAtual, PDV.FichaEmEdicao);

            // Closing or cancelling the pre-conta marks every item as excluded and changed. Each
            // item that already has an active order then goes to consolidation, and that order
            // becomes cancelled once no item in it is Ativo. Items never sent are dropped by the
            // check further down.
            if (fichaPreConta.PreConta.Situacao == SituacoesVenda.PreContaFechamento || fichaPreConta.PreConta.Situacao == SituacoesVenda.PreContaCancelada)
            {
                foreach (var itemExclusao in fichaPreConta.PreConta.Itens)
                {
                    itemExclusao.Situacao = SituacoesItemVenda.Excluido;
                    itemExclusao.ItemRecemInclusoOuAlterado = true;
                }
            }

            foreach (ItemPreConta item in fichaPreConta.PreConta.Itens)
            {
                if (item.TipoEntidade != TiposEntidadeItemVenda.Produto)
                    continue;

                // This runs before any skip, so excluded items still count toward the next order
                // number. For example, if the items hold orders 3 and 5, the next new orders are
                // 6, 7 and so on.
                if (item.OrdemProducao != null && item.OrdemProducao.Numero > maiorNumeroOrdemProducao)
                    maiorNumeroOrdemProducao = item.OrdemProducao.Numero;

                if (item.Situacao == SituacoesItemVenda.Excluido && item.OrdemProducao == null)
                    continue; // Isso pode ocorrer quando um item é excluído sem ter sido enviado uma ordem de produção para tal.
                
                filaImpressaoProduto = ObterFilaImpressaoProduto(item.Produto);

                // Changed items that already belong to an order only update that order. Inactive
                // orders are left untouched.
                if (item.OrdemProducao != null && item.ItemRecemInclusoOuAlterado)
                {
                    if (item.OrdemProducao.Situacao == SituacaoOrdemProducao.Ativa) // Atualizar itens já contemplados no documento a produzir.
                    {
                        if (filaImpressaoProduto != null)
                            item.OrdemProducao.NumeroColunasImpressao = filaImpressaoProduto.NumeroColunasImpressao;

                        // Single throws unless the order holds exactly one item with this
                        // NumeroItem. The item's situation and observation are copied into the
                        // order's own entry so the reprint shows them.
                        item.OrdemProducao.Itens.Single(i => i.NumeroItem == item.NumeroItem).Situacao = item.Situacao;
                        item.OrdemProducao.Itens.Single(i => i.NumeroItem == item.NumeroItem).Observacao = item.Observacao;

                        if (!listaConsolidacaoOrdemProducao.Contains(item.OrdemProducao))
                            listaConsolidacaoOrdemProducao.Add(item.OrdemProducao);
                    }
                }
                else if (item.ItemRecemInclusoOuAlterado || item.OrdemProducao == null)
                {
                    // Items whose queue is missing or inactive get no order and stay unsent.
                    if (filaImpressaoProduto != null && filaImpressaoProduto.Ativa)
                    {
                        if (listaOrdemProducao.ContainsKey(filaImpressaoProduto))
                        {
                            listaOrdemProducao[filaImpressaoProduto].Add(item);
                        }
                        else
                        {
                            // OrderedSet keeps the pre-conta's item order for printing and ignores
                            // repeated items.
                            listaOrdemProducao.Add(filaImpressaoProduto, new OrderedSet<ItemPreConta>(new[] { item }));
                        }
                    }
                }
            }

            // Each queue gets one pending print task and one active order, with consecutive
            // numbers.
            foreach (var ordemProdutionKeyPair in listaOrdemProducao)
            {
                var tarefa = new Tarefa
                {
                    IdentificadorFila = ordemProdutionKeyPair.Key.Id,
                    Situacao = SituacoesTarefa.Pendente,
                    TipoTarefa = TiposTarefa.ImpressaoFila,
                    DataHora = DateTime.Now
                };
                
                var ordemProducao = new OrdemProducao
                {
                    Itens = ordemProdutionKeyPair.Value,
                    Numero = ++maiorNumeroOrdemProducao,
                    Tarefa = tarefa,
                    Situacao = SituacaoOrdemProducao.Ativa
                };

                tarefa.Conteudo = formatarTextoOrdemProducao(ordemProducao, fichaPreConta, false, ordemProdutionKeyPair.Key.NumeroColunasImpressao, false);

                comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.InserirOuAtualizar));
                comandosBD.Add(new ComandoBD(ordemProducao, TipoComandoBD.InserirOuAtualizar));

                // Each item sent is linked back to its new order through the ficha's own item,
                // found by NumeroItem. This keeps a later call on the same ficha from sending it
                // again.
                foreach (ItemPreConta item in ordemProducao.Itens)
                {
                    ItemPreConta itemFicha = fichaPreConta.PreConta.Itens.Single(i => i.NumeroItem == item.NumeroItem);
                    itemFicha.OrdemProducao = ordemProducao;

                    comandosBD.Add(new ComandoBD(itemFicha, TipoComandoBD.InserirOuAtualizar));
                }
            }

            // Existing orders are reprinted as an alteration, or as a cancellation when none of
            // their items remain Ativo.
            foreach (var ordemProducaoConsilida in listaConsolidacaoOrdemProducao)
            {
                if (ordemProducaoConsilida.Itens.Count(i => i.Situacao == SituacoesItemVenda.Ativo) == 0)
                    ordemProducaoConsilida.Situacao = SituacaoOrdemProducao.Cancelada;

                // A detached copy of the stored task is reused with its Id cleared, dated one
                // second after the original, and set back to pending. The order is then pointed at
                // this copy.
                Tarefa tarefa = RecuperarTarefa(ordemProducaoConsilida.Tarefa.Id);
                tarefa.Id = 0;
                tarefa.DataHora = tarefa.DataHora.AddSeconds(1);
                tarefa.Situacao = SituacoesTarefa.Pendente;
                tarefa.Conteudo = formatarTextoOrdemProducao(ordemProducaoConsilida, fichaPreConta, true, ordemProducaoConsilida.NumeroColunasImpressao, false);
                ordemProducaoConsilida.Tarefa = tarefa;

                comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.InserirOuAtualizar));
                comandosBD.Add(new ComandoBD(ordemProducaoConsilida, TipoComandoBD.InserirOuAtualizar));
            }

            enviarControleEntrega(fichaPreConta, ref comandosBD);
        }

        /// <summary>
        /// Sends the changed product items to the print queue set in the delivery-control profile.
        /// Items from the current manual attendance get one task, and each other attendance number
        /// found among the changed items gets its own reprint.
        /// </summary>
        private static void enviarControleEntrega(FichaPreConta fichaPreConta, ref List<ComandoBD> comandosBD)
        {
            FilaImpressao filaImpressaoProduto = null;
            FilaImpressao filaImpressao = null; 
            var ordemProducao = new OrdemProducao();
            IList<int> listaControleEntregaEnvio = new List<int>();

            if (fichaPreConta.PreConta == null)
                return;

            // Returns without adding any command when the pre-conta is null or the queue is
            // missing or inactive.
            if (PDV.QtdItensValidosPreContaAntesEdicao == 0 && fichaPreConta.PreConta.Situacao == SituacoesVenda.PreContaFechamento) //Pré-conta recém incluída. Produtos já devem ter chegado a preparação na PDV.
                return; //Não enviar para outra fila.

            // Itens da pré-conta com produtos definidos para filas da impressão direta também serão enviados para a impressora do controle de entrega.
            // Caso os itens de pré-conta sejam de atendimentos manuais distintos da PDA, eles serão combinados para cada número de atendimento.

            int idPerfilControleEntrega = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FilaImpressaoControleEntrega));

            // A profile value of zero or less, or one that is not a number, leaves filaImpressao
            // null, and nothing is sent.
            if (idPerfilControleEntrega > 0)
                filaImpressao = DAO.RecuperarUnico<FilaImpressao>(idPerfilControleEntrega);

            if (filaImpressao != null && filaImpressao.Ativa)
            {
                foreach (ItemPreConta item in fichaPreConta.PreConta.Itens)
                {
                    if (item.TipoEntidade != TiposEntidadeItemVenda.Produto)
                        continue;

                    if (!item.ItemRecemInclusoOuAlterado)
                        continue;

                    // Items from other attendance numbers are only recorded here; each number is
                    // kept once and rebuilt in full below.
                    if (item.NumeroAtendimento == PDV.NumeroAtendimentoAtual) //Itens do atendimento manual atual pertencentes à thread.
                    {
                        filaImpressaoProduto = ObterFilaImpressaoProduto(item.Produto);

                        // An item is included when a queue resolves for its product, or, if none
                        // does, when the generic delivery-control profile is "n".
                        if (filaImpressaoProduto != null || (filaImpressaoProduto == null && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControleEntregaGenerico) == "n"))
                            ordemProducao.Itens.Add(item);
                    }
                    else if (!listaControleEntregaEnvio.Contains((int)item.NumeroAtendimento))
                        listaControleEntregaEnvio.Add((int)item.NumeroAtendimento);
                }

                if (!Util.IsNullOrEmpty(ordemProducao.Itens))
                {
                    // The attendance number stands in as the printed order number. Only the task
                    // is persisted; this OrdemProducao itself is never saved.
                    ordemProducao.Numero = (int)PDV.NumeroAtendimentoAtual;

                    var tarefa = new Tarefa
                    {
                        IdentificadorFila = filaImpressao.Id,
                        Situacao = SituacoesTarefa.Pendente,
                        TipoTarefa = TiposTarefa.ImpressaoFila,
                        DataHora = DateTime.Now
                    };

                    tarefa.Conteudo = formatarTextoOrdemProducao(ordemProducao, fichaPreConta, false, filaImpressao.NumeroColunasImpressao, true);

                    comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.InserirOuAtualizar));
                }

                if (!Util.IsNullOrEmpty(listaControleEntregaEnvio))
                {
                    foreach (int numeroAtendimento in listaControleEntregaEnvio)
                    {
                        var ordemProducaoPendente = new OrdemProducao();
                        ordemProducaoPendente.Numero = numeroAtendimento;

                        // Unlike the current attendance, this takes every product item of the
                        // attendance, changed or not, and prints them as an alteration.
                        foreach (ItemPreConta itemPendente in fichaPreConta.PreConta.Itens.Where(i => i.NumeroAtendimento == numeroAtendimento).ToList())
                        {

                            if (itemPendente.TipoEntidade != TiposEntidadeItemVenda.Produto)
                                continue;
                            
                            filaImpressaoProduto = ObterFilaImpressaoProduto(itemPendente.Produto);

                            if (filaImpressaoProduto != null || (filaImpressaoProduto == null && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControleEntregaGenerico) == "n"))
                                ordemProducaoPendente.Itens.Add(itemPendente);
                        }

                        if (ordemProducaoPendente.Itens.Count(i => i.Situacao == SituacoesItemVenda.Ativo) == 0)
                            ordemProducaoPendente.Situacao = SituacaoOrdemProducao.Cancelada;

                        var tarefa = new Tarefa
                        {
                            IdentificadorFila = filaImpressao.Id,
                            Situacao = SituacoesTarefa.Pendente,
                            TipoTarefa = TiposTarefa.ImpressaoFila,
                            DataHora = DateTime.Now
                        };

                        tarefa.Conteudo = formatarTextoOrdemProducao(ordemProducaoPendente, fichaPreConta, true, filaImpressao.NumeroColunasImpressao, true);

                        comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.InserirOuAtualizar));
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds the plain-text ticket for a production order or a delivery-control slip. Printer
        /// formatting comes from Util.FormatarTextoImpressao, and the layout width comes from
        /// numeroColunasImpressao. The text holds a header, the active items, and then a separate
        /// list of excluded items.
        /// </summary>
        private static string formatarTextoOrdemProducao(OrdemProducao ordemProducao, FichaPreConta fichaPreConta,
            bool alteracao, int numeroColunasImpressao, bool controleEntrega)
        {
            var sb = new System.Text.StringBuilder();
            var sbItemVenda = new System.Text.StringBuilder();
            bool itemAdicionado = false;

            int numeroColunasCorrigido = numeroColunasImpressao;

            // Widths outside 42..56 fall back to 42. For example, 48 stays 48 with a half width of
            // 24, while 80 becomes 42 with a half width of 21.
            if (numeroColunasCorrigido < 42 || numeroColunasCorrigido > 56)
                numeroColunasCorrigido = 42;

            // The half width is used for the date and for the banners, which are printed in a
            // larger font.
            int numeroColunas1 = numeroColunasCorrigido / 2;

            var linhaBranco = new string(' ', numeroColunasCorrigido);
            var separador = new string('-', numeroColunasCorrigido);

            sb.AppendLine(Util.FormatarTextoImpressao(
                "Ficha: " + fichaPreConta.Id + (!Util.IsNullOrEmpty(fichaPreConta.CodigoBarras) ? "-" + fichaPreConta.CodigoBarras : string.Empty),
                FormatacoesTextoImpressao.NegritoEFonteCondensada));

            sb.AppendLine();

            if (!Util.IsNullOrTrimEmpty(fichaPreConta.PreConta.ObservacaoPreConta))
            {
                // A profile value of 1 labels the pre-conta observation as a table number ("Mesa")
                // instead of an observation.
                bool preencheMesaNumero = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreenchimentoTituloObservacaoPreConta)) == 1;

                sb.AppendLine(Util.FormatarTextoImpressao((preencheMesaNumero ? "Mesa: " : "Obs: ") + fichaPreConta.PreConta.ObservacaoPreConta, FormatacoesTextoImpressao.NegritoEFonteCondensada));
                sb.AppendLine();
            }

            if (controleEntrega)
                sb.AppendLine(Util.JustificarTexto(numeroColunasCorrigido, "Controle de Entrega: " + Util.FormatarTextoImpressao(ordemProducao.Numero.ToString(), FormatacoesTextoImpressao.Fonte10Cpp)));
            else
                sb.AppendLine(Util.JustificarTexto(numeroColunasCorrigido, "Ordem de Produção: " + Util.FormatarTextoImpressao(ordemProducao.Numero.ToString(), FormatacoesTextoImpressao.Fonte10Cpp)));

            // The attendant's name is cut so that it fits alongside the PDA label plus one space.
            // For example, at 42 columns with "PDA: 3" (6 characters), the name part gets 35
            // columns.
            if (PDV.DadosProximoItemVenda != null && PDV.DadosProximoItemVenda.Atendente != null && !Util.IsNullOrTrimEmpty(PDV.DadosProximoItemVenda.Atendente.Nome))
            {
                string atendente = $"Atendente: {PDV.DadosProximoItemVenda.Atendente.Nome}";
                string complementoPDA = "PDA: " + fichaPreConta.NumeroTerminalEditando;
                int colunasAtendente = numeroColunasCorrigido - complementoPDA.Length - 1;

                sb.AppendLine(Util.JustificarTexto(numeroColunasCorrigido, Util.SubstringEx(atendente, colunasAtendente), complementoPDA));
            }
            else
                sb.AppendLine("PDA: " + fichaPreConta.NumeroTerminalEditando);

            sb.AppendLine(separador);

            sb.AppendLine(Util.FormatarTextoImpressao(DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss").PadLeft(numeroColunas1), FormatacoesTextoImpressao.NegritoEFonteCondensada));
            sb.AppendLine(separador);
            sb.Append("QTDE".PadLeft(6));
            sb.AppendLine("  DESCRICAO");
            sb.AppendLine(separador);

            // The cancellation banner takes priority over the alteration banner; a new, unaltered
            // order gets neither.
            if (ordemProducao.Situacao == SituacaoOrdemProducao.Cancelada)
                sb.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("*** CANCELAMENTO ***", numeroColunas1), FormatacoesTextoImpressao.Fonte10Cpp))
                    .AppendLine(linhaBranco);
            else if (alteracao)
                    sb.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("*** ALTERAÇÃO ***", numeroColunas1), FormatacoesTextoImpressao.Fonte10Cpp))
                        .AppendLine(linhaBranco);

            foreach (ItemPreConta item in ordemProducao.Itens)
            {
                // Every item not marked Excluido is printed here, including items in states other
                // than Ativo.
                if (item.Situacao != SituacoesItemVenda.Excluido)
                {
                    // Quantity is right-aligned in 6 columns with 2 spaces before the description,
                    // matching the "QTDE  DESCRICAO" header above.
                    sb.Append(item.Quantidade.ToString().PadLeft(6)).Append("".PadLeft(2));
                    sb.AppendLine(item.DescricaoItem);

                    if (!Util.IsNullOrEmpty(item.Observacao))
                        sb.Append("".PadLeft(5)).AppendLine(Util.FormatarTextoImpressao("OBS: " + item.Observacao.Trim().Trim('\r', '\n'), FormatacoesTextoImpressao.Italico));

                    sb.AppendLine(linhaBranco);
                    itemAdicionado = true;
                }
            }

            // Excluded items are listed last under their own heading. A separator comes first only
            // when some active item was printed.
            if (ordemProducao.Itens.Count(i => i.Situacao == SituacoesItemVenda.Excluido) > 0)
            {
                if (itemAdicionado)
                    sb.AppendLine(separador).AppendLine(linhaBranco);

                sb.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("Itens cancelados", numeroColunasCorrigido), FormatacoesTextoImpressao.CondensadoNull));
                
                foreach (ItemPreConta item in ordemProducao.Itens)
                {
                    if (item.Situacao == SituacoesItemVenda.Excluido)
                    {
                        sbItemVenda.Clear();
                        sbItemVenda.Append(item.Quantidade.ToString().PadLeft(6)).Append("  ");
                        sbItemVenda.Append(item.DescricaoItem);

                        sb.AppendLine(Util.FormatarTextoImpressao(sbItemVenda.ToString(), FormatacoesTextoImpressao.Italico));
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Loads a task by id and evicts it from the NHibernate session. Changes made to the
        /// returned object are then no longer tracked by the session and reach the database only
        /// through an explicit save. Returns null when no task has that id.
        /// </summary>
        private static Tarefa RecuperarTarefa(int id)
        {
            var tarefa = Sistema.Sessao.CreateCriteria<Tarefa>().Add(NHibernate.Criterion.Restrictions.IdEq(id)).UniqueResult<Tarefa>();

            if (tarefa != null)
                Sistema.Sessao.Evict(tarefa);

            return tarefa;
        }
        #endregion

        #region Observação

        /// <summary>
        /// Lets the operator add or edit the observation of one active sale item whose product has
        /// a saved Id. The item is then flagged as changed, so the next EnviarOrdemProducao
        /// reprints its order.
        /// </summary>
        public static void IncluirObservacaoItem()
        {
            var itensVenda = new List<ItemVenda>();
            foreach (ItemVenda item in PDV.VendaAtual.Itens)
            {
                if (item.Situacao == SituacoesItemVenda.Ativo && item.Produto != null && item.Produto.Id > 0)
                {
                    itensVenda.Add(item);
                }
            }

            if (Util.IsNullOrEmpty(itensVenda))
            {
                string strTipoVenda = CacheDados.ExecutandoAplicativoPDA ? "pré conta" : "venda";
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A " + strTipoVenda + " não contém nenhum item válido para incluir observação.", TiposMensagem.Advertencia);
                return;
            }

            ItemVenda itemObservacao;
            RetornoComunicacaoUsuario retorno;

            // This tests the sale's total item count, not the filtered list. The grid can
            // therefore appear even when only one item qualifies, while a one-item sale goes
            // straight to that item.
            if (PDV.VendaAtual.Itens.Count > 1)
            {
                var colunasSelecao = new List<ColunaGridSelecao>();
                colunasSelecao.Clear();
                colunasSelecao.Add(new ColunaGridSelecao("NumeroItem", "#", (double)25, TiposCampoPesquisa.Inteiro, 0));
                colunasSelecao.Add(new ColunaGridSelecao("CodigoFiscal", "Código", (double)70, TiposCampoPesquisa.Inteiro, 0));
                colunasSelecao.Add(new ColunaGridSelecao("DescricaoItem", "Descrição", (double)280, TiposCampoPesquisa.String, 0));
                colunasSelecao.Add(new ColunaGridSelecao("Quantidade", "Qtd", (double)60, TiposCampoPesquisa.Inteiro, 3));
                colunasSelecao.Add(new ColunaGridSelecao("ValorTotal", "Valor", (double)70, TiposCampoPesquisa.Moeda, 2));

                retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Observação/Preferência", colunasSelecao, itensVenda, "Selecione um item para incluir uma observação", false);

                // Any answer other than Ok cancels without changes.
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Ok)
                    return;

                itemObservacao = retorno.Conteudo as ItemVenda;
            }
            else
                itemObservacao = itensVenda[0];

            // The prompt accepts up to 50 characters and comes prefilled with the current
            // observation.
            retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Observação/Preferência", string.Format("{0} {1} {2}\r\n\r\nDigite a observação/preferência para esse item", itemObservacao.Quantidade, itemObservacao.SiglaUnidadeMedida, itemObservacao.DescricaoItem), 0, 50, true, false, itemObservacao.Observacao ?? string.Empty);

            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Ok)
            {
                string observacao = retorno.Conteudo as string ?? string.Empty;
                // A null observation counts as empty, so confirming an unchanged or empty value
                // neither saves nor flags the item.
                if (observacao != (itemObservacao.Observacao ?? string.Empty))
                {
                    itemObservacao.Observacao = observacao;
                    itemObservacao.ItemRecemInclusoOuAlterado = true;
                    DAO.Salvar(itemObservacao);
                }
            }
        }

        #endregion

        #region Métodos FilaProducao

        /// <summary>
        /// Picks the production print queue for a product, first match wins. The order is the PDA
        /// routing for the product, then the PDA routing for its product group, then the product's
        /// own queue, then the group's queue. As a last step the group is reloaded from the
        /// database when its queue is missing or has no saved Id. The result can still be null.
        /// </summary>
        public static FilaImpressao ObterFilaImpressaoProduto(Produto produto)
        {
            FilaImpressao filaImpressao = null;

            if (!Util.IsNullOrEmpty(listaRoteamentoFilaProducaoPDA))
            {
                RoteamentoFilaProducaoPDA roteamentoFilaProducaoPDA = listaRoteamentoFilaProducaoPDA.FirstOrDefault(x => x.Produto != null && x.Produto.Id == produto.Id);

                if (roteamentoFilaProducaoPDA != null)
                    filaImpressao = roteamentoFilaProducaoPDA.FilaImpressaoPDA;

                if (filaImpressao == null)
                {
                    // Group routings are matched through the product's ProdutoNivel2 Id.
                    roteamentoFilaProducaoPDA = listaRoteamentoFilaProducaoPDA.FirstOrDefault(x => x.ProdutoNivel2 != null && x.ProdutoNivel2.Id == produto.ProdutoNivel2.Id);

                    if (roteamentoFilaProducaoPDA != null)
                        filaImpressao = roteamentoFilaProducaoPDA.FilaImpressaoPDA;
                }
            }

            if (filaImpressao == null)
                filaImpressao = produto.FilaImpressao;

            if (filaImpressao == null)
            {
                filaImpressao = produto.ProdutoNivel2.FilaImpressao;

                if (filaImpressao == null || filaImpressao.Id <= 0)
                    filaImpressao = DAO.RecuperarUnico<ProdutoNivel2>(produto.ProdutoNivel2.Id).FilaImpressao;
            }

            return filaImpressao;
        }

        /// <summary>
        /// Returns active production queues sorted by description, or an empty list instead of
        /// null.
        /// </summary>
        public static IList<FilaImpressao> RecuperarFilasImpressao()
        {
            IList<FilaImpressao> lista = Sistema.Sessao
                .CreateCriteria<FilaImpressao>()
                .Add(NHibernate.Criterion.Restrictions.Eq("this.TipoFilaNumerico", (short)TiposFilaImpressao.Producao))
                .Add(NHibernate.Criterion.Restrictions.Eq("Ativa", true))
                .AddOrder(NHibernate.Criterion.Order.Asc("this.Descricao"))
                .List<FilaImpressao>();

            return lista ?? new List<FilaImpressao>();
        }

        #endregion

        #region Métodos RoteamentoFilaProducaoPDA

        public static void SalvarRoteamentoFilaProducaoPDA(RoteamentoFilaProducaoPDA roteamentoFilaProducaoPDA)
        {
            DAO.Salvar(roteamentoFilaProducaoPDA);
        }

        public static IList<RoteamentoFilaProducaoPDA> RecuperarRoteamentosProdutoPDA()
        {
            // Only routings of the current PDA that have both a queue and a product come back,
            // because both joins are inner.
            IList<RoteamentoFilaProducaoPDA> lista = Sistema.Sessao.CreateCriteria<RoteamentoFilaProducaoPDA>().Add(NHibernate.Criterion.Restrictions.Eq("PDA", Sistema.PDA)).CreateAlias("this.FilaImpressaoPDA", "FilaImpressaoPDA", NHibernate.SqlCommand.JoinType.InnerJoin).CreateAlias("this.Produto", "Produto", NHibernate.SqlCommand.JoinType.InnerJoin).List<RoteamentoFilaProducaoPDA>();
            return lista ?? new List<RoteamentoFilaProducaoPDA>();
        }

        public static void ExcluirRoteamentoFilaProducaoPDA(RoteamentoFilaProducaoPDA roteamentoFilaProducaoPDA)
        {
            DAO.Excluir(roteamentoFilaProducaoPDA);
        }

        public static IList<RoteamentoFilaProducaoPDA> RecuperarRoteamentosProdutoNivel2PDA()
        {
            // Same as the product query, but kept to routings that have a product group.
            IList<RoteamentoFilaProducaoPDA> lista = Sistema.Sessao.CreateCriteria<RoteamentoFilaProducaoPDA>().Add(NHibernate.Criterion.Restrictions.Eq("PDA", Sistema.PDA)).CreateAlias("this.FilaImpressaoPDA", "FilaImpressaoPDA", NHibernate.SqlCommand.JoinType.InnerJoin).CreateAlias("this.ProdutoNivel2", "ProdutoNivel2", NHibernate.SqlCommand.JoinType.InnerJoin).List<RoteamentoFilaProducaoPDA>();
            return lista ?? new List<RoteamentoFilaProducaoPDA>();
        }

        /// <summary>
        /// Only the PDA app loads routings. Product-level rows go before group rows, and each
        /// replaces the whole shared list with a fresh one.
        /// </summary>
        public static void CarregarRoteamentoFilaProducaoPDA()
        {
            if (!CacheDados.ExecutandoAplicativoPDA)
                return;

            IList<RoteamentoFilaProducaoPDA> roteamentoFilaProducaoPDAProdutos = RecuperarRoteamentosProdutoPDA();
            IList<RoteamentoFilaProducaoPDA> roteamentoFilaProducaoPDAProduto2ProdutosNivel = RecuperarRoteamentosProdutoNivel2PDA();
            listaRoteamentoFilaProducaoPDA = roteamentoFilaProducaoPDAProdutos.Concat(roteamentoFilaProducaoPDAProduto2ProdutosNivel).ToList();
        }
        #endregion

        #region Métodos PreConta

        /// <summary>
        /// Edits the pre-conta observation, or table number when the profile value is 1, up to 35
        /// characters. When the value changes, the sale is saved.
        /// </summary>
        public static void IncluirObservacaoPreConta()
        {
            bool preencheMesaNumero = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreenchimentoTituloObservacaoPreConta)) == 1;

            string titulo = preencheMesaNumero ? "Mesa" : "Observação";
            string mensagem = preencheMesaNumero ? "Informe o número da mesa referente a essa pré-conta" : "Digite a observação para essa pré-conta";

            string observacao = PDV.VendaAtual.ObservacaoPreConta ?? string.Empty;

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(titulo, mensagem, 0, 35, true, false, observacao);

            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Ok)
            {
                observacao = retorno.Conteudo as string ?? string.Empty;
                if (observacao != (PDV.VendaAtual.ObservacaoPreConta ?? string.Empty))
                {
                    PDV.VendaAtual.ObservacaoPreConta = observacao;
                    DAO.Salvar(PDV.VendaAtual);

                    // The value is mirrored onto the edited ficha, creating its PreConta if
                    // needed. The ficha then carries the text that the ticket header reads from
                    // PreConta.ObservacaoPreConta.
                    if (PDV.FichaEmEdicao.PreConta == null)
                    {
                        PDV.FichaEmEdicao.PreConta = new PreConta();
                    }

                    PDV.FichaEmEdicao.PreConta.ObservacaoPreConta = observacao;
                }
            }
        }

		#endregion

		#endregion
	}
}
