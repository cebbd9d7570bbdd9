/*
 * Turns the edited tab's items into print tasks and save commands. Each new item joins a fresh
 * production order on its product's queue, and changed items rewrite the order they already belong
 * to. A delivery-control slip per service round can follow when a profile names that queue.
 * EnviarOrdemProducao adds everything to the caller's comandosBD list and saves nothing itself,
 * except that RecuperarTarefa reads through the shared session. The per-terminal routing list is
 * loaded once by CarregarRoteamentoFilaProducaoPDA and read by ObterFilaImpressaoProduto, which
 * both this flow and the delivery-control flow use to pick a queue.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using System.Text;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
	public static class FilaProducao
	{
		/// <summary>
		/// Builds the production print tasks for one tab and appends Salvar commands to comandosBD
		/// in three stages: group new items by queue, rewrite still-pending orders that hold
		/// changed items, then hand off to delivery control.
		/// </summary>
		public static void EnviarOrdemProducao(Data.FichaPreConta fichaPreConta, ref List<ComandoBD> comandosBD)
		{
			FilaImpressao filaImpressao = null;
			IDictionary<FilaImpressao, Iesi.Collections.Generic.ISet<ItemPreConta>> dicionarioFilasOrdemProducao = new Dictionary<FilaImpressao, Iesi.Collections.Generic.ISet<ItemPreConta>>();
			IList<OrdemProducao> listaNovasOrdensProducao = new List<OrdemProducao>();

			int numeroOrdemProducao = 0;
			IList<OrdemProducao> listaOrdensAlteradas = new List<OrdemProducao>();

			// Reloads the editing tab's items from the current sale before any routing decision is
			// made.
			PDV.FichaEmEdicao = PreConta.RecuperarItensPreContaFromVenda(PDV.VendaAtual, PDV.FichaEmEdicao);

			// A cancelled or deleted tab cancels every item and flags it as changed, so each one
			// that already has an order is reprinted under a cancellation header.
			if (fichaPreConta.PreConta.Situacao == SituacoesVenda.Cancelada
				|| fichaPreConta.PreConta.Situacao == SituacoesVenda.Excluida)
			{
				foreach (var itemPreConta in fichaPreConta.PreConta.Itens)
				{
					itemPreConta.Situacao = SituacoesItemVenda.Cancelado;
					itemPreConta.ItemRecemInclusoOuAlterado = true;
				}
			}

			foreach (var item in fichaPreConta.PreConta.Itens)
			{
				if (item.TipoEntidade != TiposEntidadeItemVenda.ItemVenda) continue;

				#region Recupera o último número de ordem de produção

				// Tracks the highest order number already on this tab so new orders continue the
				// sequence; with existing orders 2 and 3, the next two queues get 4 and 5.
				if (item.OrdemProducao != null && item.OrdemProducao.Numero > numeroOrdemProducao)
					numeroOrdemProducao = item.OrdemProducao.Numero;

				#endregion

				#region Determina os itens que serão incluidos em uma nova ordem de produção

				// Cancelled items never sent to production are dropped here, so they are never
				// grouped into a new order.
				if (item.Situacao == SituacoesItemVenda.Cancelado && item.OrdemProducao == null)
				{
					// Caso o item atual esteja cancelado e não possua nenhuma ordem de produção vinculada não é necessário comunicar cancelamento à porduçao.
					continue;
				}

				var filaImpressaoFilaImpressao = ObterFilaImpressaoProduto(item.Produto);

				// Changed items that already have an order only rewrite it while it is still
				// Pendente; once production has moved it on, the change is not sent.
				if (item.OrdemProducao != null && item.ItemRecemInclusoOuAlterado) // Analisa se o item já está em uma ordem de produção
				{
					// Caso a ordem de produção esteja pendente será realizado a sua alteração.
					if (item.OrdemProducao.Situacao == SituacaoOrdemProducao.Pendente)
					{
						if (filaImpressaoFilaImpressao != null) item.OrdemProducao.NumeroColunasImpressao = filaImpressaoFilaImpressao.NumeroColunasImpressao;

						// Single throws unless the stored order holds exactly one entry with this
						// item number, so item numbers must be unique within an order.
						item.OrdemProducao.Itens.Single(i => i.NumeroItem == item.NumeroItem).Situacao = item.Situacao;
						item.OrdemProducao.Itens.Single(i => i.NumeroItem == item.NumeroItem).Observacao = item.Observacao;  

						if (!listaOrdensAlteradas.Contains(item.OrdemProducao))
							listaOrdensAlteradas.Add(item.OrdemProducao);
					}
				}
				else
				{
					// Items with an order and no change are skipped; items without an order reach
					// the grouping below whether or not they are flagged.
					if (!item.ItemRecemInclusoOuAlterado && item.OrdemProducao != null)
						continue;

					// Caso não exista nenhuma ordem de produção será enviado os itens presentes na pré-conta que possuem uma fila de impressão cadastrada
					// Como itens comuns, todos os itens que não possuem nenhuma fila de impressão não serão necessário incluir em ordens de produção.
					if (filaImpressaoFilaImpressao != null && filaImpressaoFilaImpressao.Ativa)
					{
						// Groups items by their resolved queue, so all new items for one station
						// print on a single order; items whose queue is missing or inactive print
						// nowhere.
						if (dicionarioFilasOrdemProducao.ContainsKey(filaImpressaoFilaImpressao))
							dicionarioFilasOrdemProducao[filaImpressaoFilaImpressao].Add(item);
						else
							dicionarioFilasOrdemProducao.Add(filaImpressaoFilaImpressao, new OrderedSet<ItemPreConta>() { item });
					}
				}

				#endregion 
			}

			#region Cria os comandos de escrita para a fila de produção

			foreach (var itensOrdemProducao in dicionarioFilasOrdemProducao)
			{
				// One pending print task per queue, pointed at that queue's Id.
				var tarefa = new Tarefa
				{
					IdentificadorFila = itensOrdemProducao.Key.Id,
					Situacao = SituacoesTarefa.Pendente,
					TipoTarefa = TiposTarefa.Impressao,
					DataHora = DateTime.Now
				};

				// The order takes the grouped set itself as its item list, and the pre-increment
				// continues numbering from the highest existing order.
				var ordemProducao = new OrdemProducao
				{
					Itens = itensOrdemProducao.Value,
					Numero = ++numeroOrdemProducao,
					Tarefa = tarefa,
					Situacao = SituacaoOrdemProducao.Pendente
				};

				tarefa.Conteudo = formatarTextoOrdemProducao(ordemProducao, fichaPreConta, false, itensOrdemProducao.Key.NumeroColunasImpressao, false);

				// Commands are appended task first, then order, then each item, the same order in
				// which they reference each other.
				comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.Salvar));
				comandosBD.Add(new ComandoBD(ordemProducao, TipoComandoBD.Salvar));

				foreach (var item in ordemProducao.Itens)
				{
					// Links each item back to its new order by item number, so a later run sees it
					// as already sent.
					var itemPreconta = fichaPreConta.PreConta.Itens.Single(i => i.NumeroItem == item.NumeroItem);
					itemPreconta.OrdemProducao = ordemProducao;
					comandosBD.Add(new ComandoBD(itemPreconta, TipoComandoBD.SalvarOuAtualizar));
				}
			}

			#endregion 

			#region Cria os comandos de alteração para a fila de produção

			foreach (var ordemProducao in listaOrdensAlteradas)
			{
				// When no effective item remains, the whole order is marked cancelled and its slip
				// prints the cancellation banner.
				if(ordemProducao.Itens.Count(i => i.Situacao == SituacoesItemVenda.Efetivado) == 0)
					ordemProducao.Situacao = SituacaoOrdemProducao.Cancelada;

				// Recupera e atualiza o campo Conteúdo da Tarefa de produção.
				var tarefa = RecuperarTarefa(ordemProducao.Tarefa.Id);
				tarefa.Id = 0;
				// The reprint keeps the original task's time plus one second instead of the
				// current time.
				tarefa.DataHora = tarefa.DataHora.AddSeconds(1);
				tarefa.Situacao = SituacoesTarefa.Pendente;
				tarefa.Conteudo = formatarTextoOrdemProducao(ordemProducao, fichaPreConta, true, ordemProducao.NumeroColunasImpressao, false);

				ordemProducao.Tarefa = tarefa;

				comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.Salvar));
				comandosBD.Add(new ComandoBD(ordemProducao, TipoComandoBD.Salvar));
			}

			#endregion 

			// Runs after the production commands so delivery control sees each item's final state
			// and order link.
			enviarControleEntrega(fichaPreConta, ref comandosBD);
		}

		/// <summary>
		/// Adds delivery-control slips: one consolidated slip for changed items of the current
		/// service round, and a full reprint of every earlier round that had a changed item.
		/// </summary>
		private static void enviarControleEntrega(Data.FichaPreConta fichaPreConta, ref List<ComandoBD> comandosBD)
		{
			FilaImpressao filaImpressao = null, filaControleEntrega = null;
			OrdemProducao ordemProducao = new OrdemProducao();
			IList<int> listaNumerosAtendimentoAlterados = new List<int>();

			if(fichaPreConta.PreConta == null) return;
			// A tab with no valid items before editing that is now cancelled has nothing to report
			// to delivery control.
			if(PDV.QtdItensValidosPreContaAntesEdicao == 0 && fichaPreConta.PreConta.Situacao == SituacoesVenda.Cancelada) return;

			// The profile stores the delivery-control queue number; zero or an empty value turns
			// the feature off.
			int numeroFilaControleEntrega = (int)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FilaControleEntrega));
			if(numeroFilaControleEntrega > 0)
				filaControleEntrega = DAO.RecuperarUnico<FilaImpressao>(numeroFilaControleEntrega);

			if(filaControleEntrega != null && filaControleEntrega.Ativa)
			{
				#region Relaciona os itens que serão enviados para controle de entrega

				foreach(var itemPreConta in fichaPreConta.PreConta.Itens)
				{
					if (itemPreConta.TipoEntidade != TiposEntidadeItemVenda.ItemVenda)
						continue;

					if(itemPreConta.ItemRecemInclusoOuAlterado)
					{
						// Items of the current round go on one slip; changes to older rounds only
						// record the round number for the individual reprints below.
						if(itemPreConta.NumeroAtendimento == PDV.NumeroAtendimentoAtual)
						{
							filaImpressao = ObterFilaImpressaoProduto(itemPreConta.Produto);

							// Caso a configuração não seja para imprimir todos os atendimentos, deve-se verificar se o item a ser impresso possui uma fila para impressão.
							if(filaImpressao != null || (filaImpressao == null && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FilaControleEntrega_ImprimirApenasItensProdutivos) == "n"))
								ordemProducao.Itens.Add(itemPreConta);
						}
						else
						{
							if(!listaNumerosAtendimentoAlterados.Contains((int)itemPreConta.NumeroAtendimento))
								listaNumerosAtendimentoAlterados.Add((int)itemPreConta.NumeroAtendimento);
						}
					}
				}

				#endregion

				#region Envia a ordem de produção consolidada

				if(!Util.IsNullOrEmpty(ordemProducao.Itens))
				{
					// Obs: o número de ordem de produção será igual ao número do atendimento
					ordemProducao.Numero = (int)PDV.NumeroAtendimentoAtual;

					var tarefa = new Tarefa
					{
						IdentificadorFila = filaControleEntrega.Id,
						Situacao = SituacoesTarefa.Pendente,
						TipoTarefa = TiposTarefa.Impressao,
						DataHora = DateTime.Now,
						Conteudo = formatarTextoOrdemProducao(ordemProducao, fichaPreConta, false, filaControleEntrega.NumeroColunasImpressao, true)
					};

					comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.Salvar));
				}

				#endregion

				#region Envia as ordens de produção individuais

				if(!Util.IsNullOrEmpty(listaNumerosAtendimentoAlterados))
				{
					foreach(int numeroAtendimento in listaNumerosAtendimentoAlterados)
					{
						ordemProducao = new OrdemProducao();
						ordemProducao.Numero = numeroAtendimento;

						// For an earlier round, every item of that round is reprinted, changed or
						// not, under the alteration banner.
						foreach(var itemPreConta in fichaPreConta.PreConta.Itens.Where(i => i.NumeroAtendimento == numeroAtendimento).ToList())
						{
							if (itemPreConta.TipoEntidade != TiposEntidadeItemVenda.ItemVenda)
								continue;

							filaImpressao = ObterFilaImpressaoProduto(itemPreConta.Produto);

							// Caso a configuração não seja para imprimir todos os atendimentos, deve-se verificar se o item a ser impresso possui uma fila para impressão.
							if(filaImpressao != null || (filaImpressao == null && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FilaControleEntrega_ImprimirApenasItensProdutivos) == "n"))
								ordemProducao.Itens.Add(itemPreConta);
						}

						// A round with no effective items left prints as a cancellation.
						if(ordemProducao.Itens.Count(i => i.Situacao == SituacoesItemVenda.Efetivado) == 0)
							ordemProducao.Situacao = SituacaoOrdemProducao.Cancelada;

						var tarefaControleEntrega = new Tarefa
						{
							IdentificadorFila = filaControleEntrega.Id,
							Situacao = SituacoesTarefa.Pendente,
							TipoTarefa = TiposTarefa.Impressao,
							DataHora = DateTime.Now,
							Conteudo = formatarTextoOrdemProducao(ordemProducao, fichaPreConta, true, filaControleEntrega.NumeroColunasImpressao, true)
						};

						comandosBD.Add(new ComandoBD(tarefaControleEntrega, TipoComandoBD.Salvar));
					}
				}

				#endregion
			}
		}

		/// <summary>
		/// Renders an order as fixed-width text with the tab header, terminal line, timestamp, a
		/// column header, active items with their notes, and then a separate cancelled-items block.
		/// </summary>
		private static string formatarTextoOrdemProducao(OrdemProducao ordemProducao, Data.FichaPreConta fichaPreConta, bool alteracao, int numeroColunasImpressao, bool controleEntrega)
		{
			var sb = new StringBuilder();
			var sbItemInvalido = new StringBuilder();

			bool itemOrdemProducaoExistente = false;

			int numeroColunasFilaImpressao = numeroColunasImpressao;

			// Widths outside 42 to 56 fall back to 42; for example, 40 becomes 42, while 48 stays
			// and gives metadeColunas 24.
			if (numeroColunasFilaImpressao < 42 || numeroColunasFilaImpressao > 56) numeroColunasFilaImpressao = 42;

			int metadeColunas = numeroColunasFilaImpressao / 2;

			string linhaVazia = new string(' ', numeroColunasFilaImpressao);
			string preenchimentoLinha = new string('-', numeroColunasFilaImpressao);

			// The tab Id, followed by a dash and the barcode when one exists, heads the slip in
			// large bold type.
			sb.AppendLine(Util.FormatarTextoImpressao("Ficha: " + fichaPreConta.Id + (!Util.IsNullOrEmpty(fichaPreConta.CodigoBarras) ? "-" + fichaPreConta.CodigoBarras : ""), FormatacoesTextoImpressao.TamanhoFonteGrandeNegrito));
			
			sb.AppendLine();

			if (!Util.IsNullOrTrimEmpty(fichaPreConta.PreConta.ObservacaoPreConta))
			{
				// A profile value of 1 labels the tab note as a table number instead of a note.
				bool isModoMesa = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DadosSessaoReservaMesa)) == 1;

				sb.AppendLine(Util.FormatarTextoImpressao((isModoMesa ? "Mesa: " : "Obs: ") + fichaPreConta.PreConta.ObservacaoPreConta, FormatacoesTextoImpressao.TamanhoFonteGrandeNegrito));
				sb.AppendLine();
			}

			if (controleEntrega)
				sb.AppendLine(Util.JustificarTexto(numeroColunasFilaImpressao, new string[] {"Controle de Entrega: " + Util.FormatarTextoImpressao(ordemProducao.Numero.ToString(), FormatacoesTextoImpressao.TamanhoFonteMedioNegrito)}));
			else
				sb.AppendLine(Util.JustificarTexto(numeroColunasFilaImpressao, new string[] {"Ordem de Produção: " + Util.FormatarTextoImpressao(ordemProducao.Numero.ToString(), FormatacoesTextoImpressao.TamanhoFonteMedioNegrito)}));

			if ((PDV.DadosProximoItemVenda != null) 
				&& (PDV.DadosProximoItemVenda.Atendente != null) 
				&& (!Util.IsNullOrTrimEmpty(PDV.DadosProximoItemVenda.Atendente.Nome)))
			{
				string atendente = "Atendente: " + PDV.DadosProximoItemVenda.Atendente.Nome,
					pda = "PDA: " + fichaPreConta.NumeroTerminalEditando.ToString();

				// Leaves room for the terminal label plus one space; at 42 columns with "PDA: 3"
				// (6 chars), the attendant text is cut to 35 chars.
				int maxAtendenteCaracteres = numeroColunasFilaImpressao - pda.Length - 1;

				sb.AppendLine(Util.JustificarTexto(numeroColunasFilaImpressao, new string[] {Util.SubstringEx(atendente, maxAtendenteCaracteres), pda}));
			}
			else
				sb.AppendLine("PDA: " + fichaPreConta.NumeroTerminalEditando.ToString());

			sb.AppendLine(preenchimentoLinha);
			// Padding to half the width, not the full width, is used for this line, which prints
			// in large bold type.
			sb.AppendLine(Util.FormatarTextoImpressao(DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss").PadLeft(metadeColunas), FormatacoesTextoImpressao.TamanhoFonteGrandeNegrito));
			sb.AppendLine(preenchimentoLinha);

			sb.Append("QTDE".PadLeft(6));
			sb.AppendLine("  DESCRICAO");
			sb.AppendLine(preenchimentoLinha);

			// A cancelled order takes precedence over the alteration banner; new orders print no
			// banner.
			if (ordemProducao.Situacao == SituacaoOrdemProducao.Cancelada)
				sb.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("*** CANCELAMENTO ***", metadeColunas), FormatacoesTextoImpressao.TamanhoFonteMedioNegrito))
					.AppendLine(linhaVazia);
			else if (alteracao)
				sb.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("*** ALTERAÇÃO ***", metadeColunas), FormatacoesTextoImpressao.TamanhoFonteMedioNegrito))
					.AppendLine(linhaVazia);

			foreach (var item in ordemProducao.Itens)
			{
				// Cancelled items are held back from the main list and printed in their own block
				// below.
				if (item.Situacao == SituacoesItemVenda.Cancelado)
					continue;

				sb.Append(item.Quantidade.ToString().PadLeft(6))
					.Append("".PadLeft(2));
				sb.AppendLine(item.DescricaoItem);

				// Notes are trimmed of surrounding spaces and line breaks so they stay on the
				// single OBS line under the item.
				if (!Util.IsNullOrEmpty(item.Observacao))
				{
					// Inclui a observação referente ao item
					sb.Append("".PadLeft(5))
						.AppendLine(Util.FormatarTextoImpressao("OBS: " + item.Observacao.Trim().Trim(new char[] {'\r', '\n'}),
							FormatacoesTextoImpressao.Expandido));
				}

				// Inclui o espaçamento ao final das informações do item
				sb.AppendLine(linhaVazia);

				// Records that at least one active item was printed, which decides whether the
				// cancelled block needs a separator.
				itemOrdemProducaoExistente = true;
			}

			// The cancelled block lists quantity and description only; it omits notes.
			if (ordemProducao.Itens.Count(i => i.Situacao == SituacoesItemVenda.Cancelado) > 0)
			{
				// Se anteriormente foi impresso algum item na ordem e agora existir algum item cancelado foi incluído as informações
				// de separação da ordem de produção e a impressão dos itens cancelados.
				if (itemOrdemProducaoExistente)
					sb.AppendLine(preenchimentoLinha).AppendLine(linhaVazia);

				sb.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("Itens cancelados", numeroColunasFilaImpressao), FormatacoesTextoImpressao.Negrito));

				foreach (var item in ordemProducao.Itens)
				{
					if (item.Situacao != SituacoesItemVenda.Cancelado)
						continue;

					sbItemInvalido.Clear();
					sbItemInvalido.Append(item.Quantidade.ToString().PadLeft(6)).Append("  ");
					sbItemInvalido.Append(item.DescricaoItem);

					sb.AppendLine(Util.FormatarTextoImpressao(sbItemInvalido.ToString(), FormatacoesTextoImpressao.Expandido));
				}
			}

			var textoOrdemProducao = sb.ToString();
			
			return textoOrdemProducao;
		}

		/// <summary>
		/// Fetches a task by Id and evicts it, so later edits to the returned object are not
		/// flushed back to the stored row by the session.
		/// </summary>
		private static Tarefa RecuperarTarefa(int id)
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Tarefa>().Add(Restrictions.IdEq(id));
			var tarefa = criteria.UniqueResult<Tarefa>();

			if(tarefa != null) Sistema.Sessao.Evict(tarefa);

			return tarefa;
		}

		/// <summary>
		/// Lets the operator set a note on one effective item of the current sale, then saves it
		/// and flags the item so the next production send reprints its order.
		/// </summary>
		public static void IncluirObservacaoItem()
		{
			var itensValidos = new List<ItemVenda>();

			foreach (var item in PDV.VendaAtual.Itens)
			{
				// Only effective items that carry a saved product (Id above zero) can take a note.
				if (item.Situacao == SituacoesItemVenda.Efetivado && item.Produto != null && item.Produto.Id > 0)
					itensValidos.Add(item);
			}

			if (Util.IsNullOrEmpty(itensValidos))
			{
				string condicao = CacheDados.ExecutandoAplicativoPDA ? "pré conta" : "venda";

				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"A {condicao} não contém nenhum item válido para incluir observação.", TiposMensagem.Aviso);
			}
			else
			{
				RetornoComunicacaoUsuario retorno;
				ItemVenda itemVenda;

				// The grid is shown whenever the sale has more than one item of any kind; with
				// exactly one item, the single valid one is used directly.
				if (PDV.VendaAtual.Itens.Count > 1)
				{
					List<ColunaGridSelecao> lstcolSelecao = new List<ColunaGridSelecao>();

					lstcolSelecao.Clear();
					lstcolSelecao.Add(new ColunaGridSelecao("NumeroItem", "#", 25, TiposCampoPesquisa.Numerico, (int)AlinhamentoTexto.Esquerda));
					lstcolSelecao.Add(new ColunaGridSelecao("CodigoFiscal", "Código", 70, TiposCampoPesquisa.Numerico, (int)AlinhamentoTexto.Esquerda));
					lstcolSelecao.Add(new ColunaGridSelecao("DescricaoItem", "Descrição", 280, TiposCampoPesquisa.Texto, (int)AlinhamentoTexto.Esquerda));
					lstcolSelecao.Add(new ColunaGridSelecao("Quantidade", "Qtd", 60, TiposCampoPesquisa.Numerico, (int)AlinhamentoTexto.Justificado));
					lstcolSelecao.Add(new ColunaGridSelecao("ValorTotal", "Valor", 70, TiposCampoPesquisa.Monetario, (int)AlinhamentoTexto.Centralizado));

					retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Observação/Preferência", lstcolSelecao, itensValidos, "Selecione um item para incluir uma observação", false);

					// Closing the grid without choosing ends the operation with no change.
					if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
						return;

					itemVenda = retorno.Conteudo as ItemVenda;
				}
				else
					itemVenda = itensValidos[0];

				// The prompt shows quantity, unit and description, pre-fills the current note and
				// accepts 0 to 50 characters.
				retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Observação/Preferência", string.Format("{0} {1} {2}\r\n\r\nDigite a observação/preferência para esse item", itemVenda.Quantidade, itemVenda.SiglaUnidadeMedida, itemVenda.DescricaoItem), numeroMinimoDigitos: 0, numeroMaximoDigitos: 50, apresentarJanela: true, permitirVoltarPasso: false, conteudoSugerido: itemVenda.Observacao ?? string.Empty); 

				if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
				{
					var observacao = retorno.Conteudo as string ?? string.Empty;

					// Null and empty are treated as equal, so confirming an unchanged note neither
					// saves nor flags the item.
					if (observacao != (itemVenda.Observacao ?? string.Empty))
					{
						itemVenda.Observacao = observacao;
						itemVenda.ItemRecemInclusoOuAlterado = true;
						DAO.Salvar(itemVenda);
					}
				}
			}
		}

		/// <summary>
		/// Per-terminal routing cache; it stays empty, so routing falls back to product settings,
		/// until CarregarRoteamentoFilaProducaoPDA replaces it.
		/// </summary>
		private static IList<RoteamentoFilaProducaoPDA> listaRoteamentoFilaProducaoPDA = new List<RoteamentoFilaProducaoPDA>();

		/// <summary>
		/// Resolves the queue in order: the terminal route for the exact product, the terminal
		/// route for its level-2 group, the product's own queue, then the level-2 group's queue,
		/// reloaded from the database when it is missing or has Id zero or less.
		/// </summary>
		public static FilaImpressao ObterFilaImpressaoProduto(Data.Produto produto)
		{
			FilaImpressao filaImpressao = null;

			if (!Util.IsNullOrEmpty(listaRoteamentoFilaProducaoPDA))
			{
				// Product routes are checked first, so they override a group route for the same
				// product.
				RoteamentoFilaProducaoPDA item = listaRoteamentoFilaProducaoPDA.FirstOrDefault(x => x.Produto != null && x.Produto.Id == produto.Id);

				if (item != null)
					filaImpressao = item.FilaImpressaoPDA;

				if (filaImpressao == null)
				{
					item = listaRoteamentoFilaProducaoPDA.FirstOrDefault(x => x.ProdutoNivel2 != null && x.ProdutoNivel2.Id == produto.ProdutoNivel2.Id);

					if (item != null)
						filaImpressao = item.FilaImpressaoPDA;
				}
			}

			if (filaImpressao == null)
				filaImpressao = produto.FilaImpressao;

			if (filaImpressao == null)
			{
				filaImpressao = produto.ProdutoNivel2.FilaImpressao;

				if (filaImpressao == null || filaImpressao.Id <= 0)
				{
					var prodNv2 = DAO.RecuperarUnico<ProdutoNivel2>(produto.ProdutoNivel2.Id);
					filaImpressao = prodNv2.FilaImpressao;
				}
			}

			return filaImpressao;
		}

		/// <summary>
		/// Recupera as filas de impressão.
		/// </summary>
		public static IList<FilaImpressao> RecuperarFilasImpressao()
		{
			// Lists only active queues of the production-or-staff type, sorted by description, for
			// use in configuration.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<FilaImpressao>()
				.Add(Restrictions.Eq("this.TipoFilaNumerico", (short)TipoFilaImpressao.ProducaoOuStaff))
				.Add(Restrictions.Eq("Ativa", true))
				.AddOrder(Order.Asc("this.Descricao"));

			IList<FilaImpressao> result = criteria.List<FilaImpressao>();

			// Callers always receive a list, never null.
			return result ?? new List<FilaImpressao>();
		}

		/// <summary>
		/// Salva o roteamento de fila de produção por PDA.
		/// </summary>
		public static void SalvarRoteamentoFilaProducaoPDA(RoteamentoFilaProducaoPDA roteamentoFilaProducaoPDA)
		{
			DAO.Salvar(roteamentoFilaProducaoPDA);	
		}

		/// <summary>
		/// Recupera os roteamentos de fila de produção por PDA do tipo produto.
		/// </summary>
		public static IList<RoteamentoFilaProducaoPDA> RecuperarRoteamentosProdutoPDA()
		{
			// Routes for this terminal; the inner joins keep only routes that have both a queue
			// and a product.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<RoteamentoFilaProducaoPDA>()
				.Add(Restrictions.Eq("PDA", Sistema.PDA))
				.CreateAlias("this.FilaImpressaoPDA", "FilaImpressaoPDA", NHibernate.SqlCommand.JoinType.InnerJoin)
				.CreateAlias("this.Produto", "Produto", NHibernate.SqlCommand.JoinType.InnerJoin);

			IList<RoteamentoFilaProducaoPDA> result = criteria.List<RoteamentoFilaProducaoPDA>();

			return result ?? new List<RoteamentoFilaProducaoPDA>();
		}

		/// <summary>
		/// Exclui o roteamento de fila de produção por PDA.
		/// </summary>
		public static void ExcluirRoteamentoFilaProducaoPDA(RoteamentoFilaProducaoPDA roteamentoFilaProducaoPDA)
		{
			DAO.Excluir(roteamentoFilaProducaoPDA);
		}

		/// <summary>
		/// Recupera os roteamentos de fila de produção por PDA do tipo produto nivel 2.
		/// </summary>
		public static IList<RoteamentoFilaProducaoPDA> RecuperarRoteamentosProdutoNivel2PDA()
		{
			// Same query as for products, but the inner join keeps only routes tied to a level-2
			// group.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<RoteamentoFilaProducaoPDA>()
				.Add(Restrictions.Eq("PDA", Sistema.PDA))
				.CreateAlias("this.FilaImpressaoPDA", "FilaImpressaoPDA", NHibernate.SqlCommand.JoinType.InnerJoin)
				.CreateAlias("this.ProdutoNivel2", "ProdutoNivel2", NHibernate.SqlCommand.JoinType.InnerJoin);

			IList<RoteamentoFilaProducaoPDA> result = criteria.List<RoteamentoFilaProducaoPDA>();

			return result ?? new List<RoteamentoFilaProducaoPDA>();
		}

		/// <summary>
		/// On the handheld application, loads product routes and group routes into one list; on any
		/// other terminal the cache is left as it is.
		/// </summary>
		public static void CarregarRoteamentoFilaProducaoPDA()
		{
			if (!CacheDados.ExecutandoAplicativoPDA)
				return;

			IList<RoteamentoFilaProducaoPDA> rotprds = RecuperarRoteamentosProdutoPDA();
			IList<RoteamentoFilaProducaoPDA> rotp2nivs = RecuperarRoteamentosProdutoNivel2PDA();

			// Product routes come first in the list, but lookups filter by kind, so the order does
			// not affect the result.
			listaRoteamentoFilaProducaoPDA = rotprds.Concat(rotp2nivs).ToList();
		}

		/// <summary>
		/// Sets the tab note, labelled as a table number when the mesa profile equals 1, saves the
		/// sale and copies the note onto the editing tab for the print header.
		/// </summary>
		public static void IncluirObservacaoPreConta()
		{
			bool isModoMesa = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DadosSessaoReservaMesa)) == 1;
			string caption = isModoMesa ? "Mesa" : "Observação";
			string label = isModoMesa ? "Informe o número da mesa referente a essa pré-conta" : "Digite a observação para essa pré-conta";
			// Accepts 0 to 35 characters, pre-filled with the current note.
			var retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(caption,
				label, numeroMinimoDigitos: 0, numeroMaximoDigitos: 35, apresentarJanela: true, permitirVoltarPasso: false, conteudoSugerido: PDV.VendaAtual.ObservacaoPreConta ?? string.Empty);

			if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
			{
				var obs = retorno.Conteudo as string ?? string.Empty;

				// Saving happens only when the note actually changed; null and empty count as
				// equal.
				if (obs != (PDV.VendaAtual.ObservacaoPreConta ?? string.Empty))
				{
					PDV.VendaAtual.ObservacaoPreConta = obs;
					DAO.Salvar(PDV.VendaAtual);

					// Creates the tab's PreConta when missing so the note is available to
					// formatarTextoOrdemProducao, which reads it from there.
					if(PDV.FichaEmEdicao.PreConta == null) PDV.FichaEmEdicao.PreConta = new Data.PreConta();
					PDV.FichaEmEdicao.PreConta.ObservacaoPreConta = obs;
				}
			}
		}
	}
}
