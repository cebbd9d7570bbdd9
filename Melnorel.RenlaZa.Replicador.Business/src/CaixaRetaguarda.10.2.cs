/*
 * Applies replicated rows from the back office to the local NHibernate session `Sessao`, for
 * second-level product groups, products and product stock. Each process method looks up the local
 * record by id. It then deletes that record, or fills it from the DataRow's columns and saves or
 * updates it, and then flushes. Products take extra steps: prices may go into a schedule instead
 * of the product, ICMS rates are kept up to date through the atualizarAliquota helpers, and a
 * first insert also creates a stock record with quantity zero. A cached flag with its last-check
 * time, shared across calls, chooses how products are classified, while small helpers map the CST
 * PIS/COFINS code and find an Aliquota by percentage and ISS flag.
 */
using System;
using System.Data;
using System.Collections.Generic;
using NHibernate.Criterion;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data;
using NHibernate;
using DAO = Melnorel.RenlaZa.Business.DAO;
using ComandoBD = Melnorel.RenlaZa.Business.ComandoBD;
using TipoComandoBD = Melnorel.RenlaZa.Business.TipoComandoBD;
using Sistema = Melnorel.RenlaZa.Business.Sistema;


namespace Melnorel.RenlaZa.Replicador.Business
{
	public partial class CaixaRetaguarda
	{
		#region processarProdutoNivel2
		private void processarProdutoNivel2(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
		{
			ICriteria criteria = Sessao.CreateCriteria< ProdutoNivel2 >();
			criteria.Add(Restrictions.IdEq(id));

			// UniqueResult gives null when no row matches this id, and that null decides between
			// insert and update below.
			Data.ProdutoNivel2 registro = criteria.UniqueResult< ProdutoNivel2 >();
			bool existeRegistro = registro != null;
			
			registrarAviso("PRODUTO_NIVEL2_ID", existeRegistro, tipo, id);

			// A delete needs nothing from the row, so none of the columns are read on this path.
			if (tipo == TiposOperacaoReplicacao.Excluir)
			{
				// se for registro vazio, não faz nada
				if (existeRegistro)
				{
					Sessao.Delete(registro);
				}
			}
			else
			{
				// existeRegistro keeps the result of the original lookup, so a record created here
				// is still treated as new when choosing Save or Update.
				if (registro == null)
				{
					registro = new Data.ProdutoNivel2();
				}

				registro.Id                                = Replicador.Field< Int32 >(dadosPF, "PRODUTO_NIVEL2_ID");
				registro.Descricao                         = Replicador.Field< String >(dadosPF, "DESCRICAO");
				// Each flag is true only when the column holds exactly 1; null becomes 0 and any
				// other number gives false.
				registro.ExigirLeituraCodigoBarrasNaVenda  = Replicador.Field< Int16? >(dadosPF, "EXIGIR_LEITURA_COD_BARRAS").GetValueOrDefault() == 1;
				registro.BloquearVendaComCartaoCredito     = Replicador.Field< Int16? >(dadosPF, "BLOQUEAR_VENDA_CARTAO_CRED_PDV").GetValueOrDefault() == 1;
				registro.BloquearVendaComCartaoDebito      = Replicador.Field< Int16? >(dadosPF, "BLOQUEAR_VENDA_CARTAO_DEB_PDV").GetValueOrDefault() == 1;
				registro.BloquearVendaComCartaoParcelado   = Replicador.Field< Int16? >(dadosPF, "BLOQUEAR_VENDA_CARTAO_PARCELADA").GetValueOrDefault() == 1;

				// The parent group is set by id only; no other ProdutoNivel1 field is filled.
				registro.ProdutoNivel1 = new Data.ProdutoNivel1
				{
					Id = Replicador.Field< Int32 >(dadosPF, "PRODUTO_NIVEL1_ID")
				};

				registro.IdContaContabilCreditoRevenda    = Replicador.Field< Int32? >(dadosPF, "CONTA_ID_CREDITO_REVENDA");
				registro.IdContaContabilCreditoConsumo    = Replicador.Field< Int32? >(dadosPF, "CONTA_ID_CREDITO_CONSUMO");
				registro.IdContaContabilCreditoAtivo      = Replicador.Field< Int32? >(dadosPF, "CONTA_ID_CREDITO_ATIVO");
				registro.IdContaContabilCreditoCestaBasica   = Replicador.Field< Int32? >(dadosPF, "CONTA_ID_CREDITO_CESTA");

				// A null queue id becomes 0, so null, zero and negative ids all clear the print
				// queue.
				int filaImpressaoId = Replicador.Field<Int32?>(dadosPF, "FILA_PRODUCAO_ID").GetValueOrDefault();

				if (filaImpressaoId <= 0)
				{
					registro.FilaImpressao = null;
				}
				else
				{
					registro.FilaImpressao = new FilaImpressao() { Id = filaImpressaoId };
				}

				if (!existeRegistro)
				{
					Sessao.Save(registro);
				}
				else
				{
					Sessao.Update(registro);
				}
			}

			// The flush runs on every path, including a delete of a record that was never found.
			Sessao.Flush();
		}
		#endregion processarProdutoNivel2

		#region processarProduto
		private void processarProduto(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
		{
			ICriteria criteria = Sessao.CreateCriteria< Data.Produto >();
			criteria.Add(Restrictions.IdEq(id));

			Produto produto = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Produto>(Sessao, criteria, 3);
			AgendamentoAlteracaoPreco agendamentoPreco = null;
			bool existeRegistro = produto != null;
			Boolean usarPrecosAgendados = false;
			DateTime dataVigenciaAgendamento = DateTime.MinValue;
			int turnoVigenciaAgendamento = 0;

			// The schedule check runs only when a row was supplied, so a call without data leaves
			// usarPrecosAgendados false.
			if (dadosPF != null)
			{
				dataVigenciaAgendamento = Replicador.Field<DateTime?>(dadosPF, "CFWIN_DATA_VIGENCIA").GetValueOrDefault();
				turnoVigenciaAgendamento = Replicador.Field<Int16?>(dadosPF, "CFWIN_TURNO_ID_VIGENCIA").GetValueOrDefault();

				Data.Caixa ultimoCaixa = RenlaZa.Business.Caixa.RecuperarUltimoCaixa(Sessao, false, true);

				if (ultimoCaixa != null)
				{
					// Prices are scheduled when they take effect after the last cash session.
					// Example: the last session is on day 10, shift 2. A row effective on day 10,
					// shift 3 is scheduled, a row for day 10, shift 2 applies at once, and so does
					// any row when there is no last session.
					if (dataVigenciaAgendamento > ultimoCaixa.DataMovimento || (dataVigenciaAgendamento == ultimoCaixa.DataMovimento && turnoVigenciaAgendamento > ultimoCaixa.Turno))
					{
						usarPrecosAgendados = true;
					}
				}
			}

			// The flag stays false only when a delete finds no record, and in that case the final
			// flush is skipped.
			Boolean preciseFlush = false;

			if (tipo == TiposOperacaoReplicacao.Excluir)
			{
				if (existeRegistro)
				{
					DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD( produto, TipoComandoBD.Excluir ) );
					preciseFlush = true;

					// PercentualICMS is null-safe here: a null or zero rate skips the rate update.
					if (produto.PercentualICMS > 0)
					{
						Aliquota aliquota = new Aliquota() { ISS = false, Percentual = produto.PercentualICMS.GetValueOrDefault() };
						atualizarAliquotaAposExclusaoProdutoServico(aliquota);
					}
				}
				else 
				{
					// No change is made in this case; the attempt is only logged, and only when
					// additional logging is on.
					if (Sistema.GerarLogsAdicionais)
						Util.GerarLog(TiposLog.ReplicacaoDados, $"Processando produto: tentou deletar ID inexistente: {id}");
				}
			}
			else
			{
				if (produto == null)
				{
					produto = new Data.Produto();
				}

				produto.Id                  = Replicador.Field< Int32 >(dadosPF, "PRODUTO_ID");
				produto.Descricao           = Replicador.Field< String >(dadosPF, "DESCRICAO");
				produto.DescricaoAbreviada  = Replicador.Field< String >(dadosPF, "DESC_ABREVIADO");

				Int32 produtoNivel1Id = Replicador.Field< Int32 >(dadosPF, "PRODUTO_NIVEL1_ID");
				// The loaded association object is kept when the id has not changed and is
				// replaced by an id-only object otherwise.
				if (produto.ProdutoNivel1 == null || produto.ProdutoNivel1.Id != produtoNivel1Id)
				{
					produto.ProdutoNivel1 = new Data.ProdutoNivel1 { Id = produtoNivel1Id };
				}

				Int32 produtoNivel2Id = Replicador.Field< Int32 >(dadosPF, "PRODUTO_NIVEL2_ID");
				if (produto.ProdutoNivel2 == null || produto.ProdutoNivel2.Id != produtoNivel2Id)
				{
					produto.ProdutoNivel2 = new Data.ProdutoNivel2 { Id = produtoNivel2Id };
				}

				produto.UnidadeVenda         = Replicador.Field< Int32? >(dadosPF, "UND_VENDA");
				produto.UnidadeMedida        = Replicador.Field< Int32? >(dadosPF, "UND_MEDIDA");
				produto.QuantidadeEmbalagem  = (Double?)Replicador.Field< Decimal? >(dadosPF, "QTD_EMBALAGEM");
				produto.QuantidadeCaixa      = (Double?)Replicador.Field< Decimal? >(dadosPF, "QTD_CAIXA");
				produto.CT                   = (Int32)Replicador.Field< Int16 >(dadosPF, "CT");
				produto.CTO                  = (Int32)Replicador.Field< Int16 >(dadosPF, "CTO");
				produto.Observacao           = Replicador.Field< String >(dadosPF, "OBSERVACAO");
				produto.CodigoNCM            = Replicador.Field< String >(dadosPF, "CODIGO_NCM");

				// Yes/no columns compare against an exact upper-case "S", so null, lowercase or
				// any other value gives false.
				produto.QuantidadeFracionada = Replicador.Field< String >(dadosPF, "SN_QUANTIDADE_FRACIONARIA") == "S";
				produto.Componente = Replicador.Field< String >(dadosPF, "SN_COMPONENTE") == "S";
				String tipoComponente = Replicador.Field< String >(dadosPF, "TIPO_COMPONENTE");
				// Trim and ToUpper let values such as " k " match. A non-empty value other than K
				// or P leaves TipoKitProdutos as it was loaded, or as a new object has it.
				if (Util.IsNullOrTrimEmpty(tipoComponente))
				{
					produto.TipoKitProdutos = TiposKitProdutos.Nenhum;
				}
				else if (tipoComponente.Trim().ToUpper() == "K")
				{
					produto.TipoKitProdutos = TiposKitProdutos.Kit;
				}
				else if (tipoComponente.Trim().ToUpper() == "P")
				{
					produto.TipoKitProdutos = TiposKitProdutos.Promocao;
				}

				produto.ValorComissao        = (Double?)Replicador.Field< Decimal? >(dadosPF, "VAL_COMISSAO");
				produto.PercentualComissao   = (Double?)Replicador.Field< Decimal? >(dadosPF, "PER_COMISSAO");

				produto.PrecoCustoInicial          = (Double?)Replicador.Field<Decimal?>(dadosPF, "PRC_CUSTO_INICIAL");

				// Only positive prices are rounded; null, zero and negative values are kept as
				// read. Math.Round rounds half to even, so 1.125 becomes 1.12.
				if (produto.PrecoCustoInicial > 0)
				{
					produto.PrecoCustoInicial = Math.Round(produto.PrecoCustoInicial.GetValueOrDefault(), 2);
				}

				// When prices are scheduled, the product keeps its current cost and sale prices.
				// The incoming values go to agendamentoPreco instead, and a new product is left
				// without them.
				if (!usarPrecosAgendados)
				{
					produto.PrecoCusto                 = (Double?)Replicador.Field< Decimal? >(dadosPF, "PRC_CUSTO");
					if (produto.PrecoCusto > 0)
					{
						produto.PrecoCusto = Math.Round(produto.PrecoCusto.GetValueOrDefault(), 2);
					}

					produto.PrecoVendaVista            = (Double?)Replicador.Field< Decimal? >(dadosPF, "PRC_VEN_VISTA");
					if (produto.PrecoVendaVista > 0)
					{
						produto.PrecoVendaVista = Math.Round(produto.PrecoVendaVista.GetValueOrDefault(), 2);
					}

					produto.PrecoVendaPrazo            = (Double?)Replicador.Field< Decimal? >(dadosPF, "PRC_VEN_PRAZO");
					if (produto.PrecoVendaPrazo > 0)
					{
						produto.PrecoVendaPrazo = Math.Round(produto.PrecoVendaPrazo.GetValueOrDefault(), 2);
					}
				}

				produto.PrecoVendaPromocional      = (Double?)Replicador.Field< Decimal? >(dadosPF, "PRC_VEN_PROMOCAO");
				if (produto.PrecoVendaPromocional > 0)
				{
					produto.PrecoVendaPromocional = Math.Round(produto.PrecoVendaPromocional.GetValueOrDefault(), 2);
				}

				produto.QuantidadeMinima           = (Double?)Replicador.Field< Decimal? >(dadosPF, "QTD_MINIMA");

				produto.Markup                     = (Double?)Replicador.Field< Decimal? >(dadosPF, "MARKUP");

				produto.Ativo                      = Replicador.Field< Int16? >(dadosPF, "SN_ATIVO").GetValueOrDefault() == 1;

				Double percentualICMSAntigo = 0.0;
				Double percentualAliquotaAntigo = 0.0;
				if (existeRegistro)
				{
					// The old rate is read before PercentualICMS is overwritten below; for a new
					// product both values stay 0.
					percentualICMSAntigo = produto.PercentualICMS.GetValueOrDefault();
					percentualAliquotaAntigo = (Double)(Replicador.Field<Decimal?>(dadosPF, "PER_ALIQUOTA").GetValueOrDefault());
				}

				produto.PercentualICMS             = (Double?)Replicador.Field< Decimal? >(dadosPF, "PER_ALIQUOTA");
				produto.PercentualReducaoICMS      = (Double?)Replicador.Field< Decimal? >(dadosPF, "RED_ICMS");

				produto.ConcederDescontoVenda      = Replicador.Field<String>(dadosPF, "SN_CONCEDER_DESCONTO_VENDA") == "S";
				// The column is read as a plain object and converted from its string form; a null
				// keeps PontuacaoPromocional null.
				var pontuacaoPromocional           = Replicador.Field<object>(dadosPF, "PONTUACAO_PROMOCIONAL"); //DOUBLE PRECISION

				if(pontuacaoPromocional == null)
				{
					produto.PontuacaoPromocional = null;
				}
				else
				{
					produto.PontuacaoPromocional = Util.ToDouble(pontuacaoPromocional.ToString());
				}

				produto.PermitirVenda              = Replicador.Field< String >(dadosPF, "SN_PERMITIR_VENDA") == "S";
				produto.MostrarRelatorioPlanilhaDiaria = Replicador.Field< String >(dadosPF, "SN_MOSTRAR_RELAT_PLAN_DIARIA") == "S";
				produto.MostrarRelatorioEstoque    = Replicador.Field< String >(dadosPF, "SN_MOSTRAR_RELATORIO_ESTOQUE") == "S";

				// Once the parameter has been found it is never checked again. While it is
				// missing, the back office is queried again only after more than one hour since
				// the last check.
				if (!existeParametroClassificacaoProdutoPFWin)
				{
					TimeSpan intervaloUltimaVerificacao = DateTime.Now.Subtract(dataHoraUltimaVerificacaoExistenciaParametroClassificacaoProdutoPFWin);

					if (intervaloUltimaVerificacao.TotalHours > 1)
					{
						existeParametroClassificacaoProdutoPFWin = verificarExistenciaParametroClassificacaoProdutoPFWin();
						dataHoraUltimaVerificacaoExistenciaParametroClassificacaoProdutoPFWin = DateTime.Now;
					}
				}

				if (existeParametroClassificacaoProdutoPFWin)
				{
					String categoriaProdutoPFWin = Replicador.Field<String>(dadosPF, "CATEGORIA_PRODUTO");
					// A category that is "1" or "2" after trimming marks the product as consumable
					// material.
					produto.MaterialConsumo            = !Util.IsNullOrTrimEmpty(categoriaProdutoPFWin) && (categoriaProdutoPFWin.Trim() == "1" || categoriaProdutoPFWin.Trim() == "2");

					// A category number outside the ClassificacoesProdutosPFWin values falls back
					// to Outros.
					if (Enum.IsDefined(typeof(ClassificacoesProdutosPFWin), Util.ToInt32(categoriaProdutoPFWin)))
					{
						produto.Classificacao          = (ClassificacoesProdutosPFWin)Util.ToInt32(categoriaProdutoPFWin);

					}
					else
					{
						produto.Classificacao          = ClassificacoesProdutosPFWin.Outros;
					}
				}
				else
				{
					// Without the parameter, classification depends only on the
					// SN_MATERIAL_CONSUMO flag, so it can be MaterialConsumo or Outros.
					String materialConsumo = Replicador.Field< String >(dadosPF, "SN_MATERIAL_CONSUMO");
					produto.MaterialConsumo = !Util.IsNullOrTrimEmpty(materialConsumo) && materialConsumo.Trim() == "S";

					if (produto.MaterialConsumo)
					{
						produto.Classificacao = ClassificacoesProdutosPFWin.MaterialConsumo;
					}
					else
					{
						produto.Classificacao = ClassificacoesProdutosPFWin.Outros;
					}
				}

				produto.VerificarEstoqueInsuficiente = Replicador.Field< String >(dadosPF, "SN_VERIF_ESTOQUE_INSUFICIENTE") == "S";
				// Replication to the cash register stays on when the flag is null, blank or
				// exactly "N"; for example "S" turns it off.
				produto.ReplicarParaCaixa            = Util.IsNullOrTrimEmpty(Replicador.Field< String >(dadosPF, "SN_NAO_REPLICAR_PARA_CAIXA")) || Replicador.Field< String >(dadosPF, "SN_NAO_REPLICAR_PARA_CAIXA") == "N";


				produto.CSTPisCofins = obterCSTPisCofins(Replicador.Field<Int16?>(dadosPF, "CST_PIS_COFINS").GetValueOrDefault());
				produto.CodigoANP = Replicador.Field<String>(dadosPF, "CODIGO_ANP");
				produto.CodigoCEST = Replicador.Field<String>(dadosPF, "CODIGO_CEST");

				// This queue id comes from a string column parsed by Util.ToInt32, and as with
				// groups, a value of zero or less clears the queue.
				int filaImpressaoId = Util.ToInt32(Replicador.Field<String>(dadosPF, "FILA_PRODUCAO"));

				if (filaImpressaoId <= 0)
				{
					produto.FilaImpressao = null;
				}
				else
				{
					produto.FilaImpressao = new FilaImpressao() { Id = filaImpressaoId };
				}

				if (usarPrecosAgendados)
				{
					// An existing schedule for the product is reused so it gets updated rather
					// than duplicated; if none exists, a new one is created.
					agendamentoPreco = RenlaZa.Business.Produto.RecuperarAgendamentoAlteracaoPrecoProduto(produto.Id);
					if (agendamentoPreco == null)
					{
						agendamentoPreco = new AgendamentoAlteracaoPreco();
					}
					
					agendamentoPreco.Produto = produto;
					agendamentoPreco.PrecoAVista = (Double?)Replicador.Field<Decimal?>(dadosPF, "PRC_VEN_VISTA");
					if (agendamentoPreco.PrecoAVista > 0)
					{
						agendamentoPreco.PrecoAVista = Math.Round(agendamentoPreco.PrecoAVista.GetValueOrDefault(), 2);
					}

					agendamentoPreco.PrecoCusto = (Double?)Replicador.Field<Decimal?>(dadosPF, "PRC_CUSTO");
					if (agendamentoPreco.PrecoCusto > 0)
					{
						agendamentoPreco.PrecoCusto = Math.Round(agendamentoPreco.PrecoCusto.GetValueOrDefault(), 2);
					}

					agendamentoPreco.PrecoPrazo = (Double?)Replicador.Field<Decimal?>(dadosPF, "PRC_VEN_PRAZO");
					if (agendamentoPreco.PrecoPrazo > 0)
					{
						agendamentoPreco.PrecoPrazo = Math.Round(agendamentoPreco.PrecoPrazo.GetValueOrDefault(), 2);
					}

					// The schedule stores the effective date and shift that made
					// usarPrecosAgendados true.
					agendamentoPreco.DataMovimento = dataVigenciaAgendamento;
					agendamentoPreco.Turno = turnoVigenciaAgendamento;
				}

				if (!existeRegistro)
				{
					// A first insert also creates a stock record with quantity 0 through the same
					// DAO command path.
					DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD( produto, TipoComandoBD.Incluir ) );
					preciseFlush = true;

					if (produto.PercentualICMS > 0)
					{
						Aliquota aliquota = new Aliquota() { ISS = false, Percentual = produto.PercentualICMS.GetValueOrDefault() };
						atualizarAliquotaAposInclusaoProdutoServico(aliquota);
					}


					EstoqueProduto estoque = new EstoqueProduto();
					estoque.Produto = produto;
					estoque.DataHoraUltimaAlteracao = DateTime.Now;
					estoque.Quantidade = 0;

					DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD( estoque, TipoComandoBD.Incluir ) );
				}
				else
				{
					DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD( produto, TipoComandoBD.Alterar ) );
					preciseFlush = true;

					// Both Aliquota objects have ISS set to false, and the helper gets the rate
					// read before the update along with the row's PER_ALIQUOTA value.
					atualizarAliquotaAposAlteracaoProdutoServico(	new Aliquota () { ISS = false, Percentual = percentualICMSAntigo },
																	new Aliquota () { ISS = false, Percentual = percentualAliquotaAntigo } );
				}

				// agendamentoPreco is non-null only when prices are scheduled. Id greater than 0
				// means a stored schedule, which is updated, and Id 0 means a new one, which is
				// saved.
				if (agendamentoPreco != null && agendamentoPreco.Id > 0)
				{
					Sessao.Update(agendamentoPreco);
				}
				else if (agendamentoPreco != null && agendamentoPreco.Id == 0)
				{
					Sessao.Save(agendamentoPreco);
				}
				else if (false == usarPrecosAgendados)
				{
					agendamentoPreco = RenlaZa.Business.Produto.RecuperarAgendamentoAlteracaoPrecoProduto(produto.Id);
					if (agendamentoPreco != null && agendamentoPreco.Id > 0)
					{
						Sessao.Delete(agendamentoPreco);
					}
				}
			}

			// On every insert or update path the flag is true, so the schedule's Save, Update or
			// Delete is flushed together with the product.
			if (preciseFlush)
			{
				Sessao.Flush();
			}
		}
		#endregion processarProduto

		#region obterCSTPisCofins
		private CSTPisCofins obterCSTPisCofins(int codigoCSTPISCofinsPFWin)
		{
			// Codes outside 1 to 9 give the enum's zero value, and so does a null column, because
			// it is read as 0.
			CSTPisCofins cstPisCofins = default(CSTPisCofins);

			switch (codigoCSTPISCofinsPFWin)
			{
				case 1: cstPisCofins = CSTPisCofins.OperacoesTributavelMaiorAliquota; break;
				case 2: cstPisCofins = CSTPisCofins.OperacoesTributavelMonofasicaAliquotaZero; break;
				case 3: cstPisCofins = CSTPisCofins.OperacoesTributavelSujeitaSubstituicao; break;
				case 4: cstPisCofins = CSTPisCofins.OperacoesTributavelAliquotaZero; break;
				case 5: cstPisCofins = CSTPisCofins.OperacoesIsenta; break;
				case 6: cstPisCofins = CSTPisCofins.OperacoesSemIncidenciaContribuicao; break;
				case 7: cstPisCofins = CSTPisCofins.OutrasOperacoes; break;
				case 8: cstPisCofins = CSTPisCofins.OutrasOperacoesSemie; break;
				case 9: cstPisCofins = CSTPisCofins.OperacoesSuspensao; break;
			}

			return cstPisCofins;
		}
		#endregion obterCSTPisCofins

		#region verificarExistenciaParametroClassificacaoProdutoPFWin
		private bool verificarExistenciaParametroClassificacaoProdutoPFWin()
		{
			// The query runs on the back-office database through ComunicacaoRetaguarda and looks
			// only for the parameter row with that fixed id.
			DataSet ds = Replicador.ComunicacaoRetaguarda.ObterDados("SELECT FIRST 1 PRM_ATR_LOGICO_ID from PRM_ATR_LOGICO where PRM_ATR_LOGICO_ID = 88");

			// Each level is checked in turn, so a null, empty or table-less result gives false
			// rather than an exception.
			if (ds != null && !Util.IsEmpty(ds) && !Util.IsNullOrEmpty(ds.Tables) && !Util.IsNullOrEmpty(ds.Tables[0].Rows))
			{
				return ds.Tables[0].Rows[0].Field<Int32?>(0).GetValueOrDefault() > 0;
			}

			return false;
		}
		#endregion verificarExistenciaParametroClassificacaoProdutoPFWin

		#region processarEstoqueProduto
		private void processarEstoqueProduto(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
		{
			ICriteria criteria = Sessao.CreateCriteria< Data.EstoqueProduto >();
			// Stock is looked up by its product's id, parsed from the string id, not by a stock
			// record id.
			criteria.Add(Restrictions.Eq("Produto.Id", Util.ToInt32(id)));

			EstoqueProduto registro = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.EstoqueProduto>(Sessao, criteria, 3);
			bool existeRegistro = registro != null;
			Double quantidade = 0;

			// For a delete, quantidade stays 0, so an existing stock record is set to zero instead
			// of being removed.
			if (tipo != TiposOperacaoReplicacao.Excluir)
				quantidade = (Double)Replicador.Field< Decimal? >(dadosPF, "QTDE_CONTABIL").GetValueOrDefault();

			// Nothing is written when the stored quantity already equals the incoming one; for
			// example, a delete of a record already at 0 is a no-op.
			if (existeRegistro && registro.Quantidade == quantidade)
				return;

			// A delete with no local record has nothing to set to zero.
			if (!existeRegistro && tipo == TiposOperacaoReplicacao.Excluir)
				return;

			if (!existeRegistro)
			{
				registro = new Data.EstoqueProduto();
				// A new record needs the row's product id; deletes never reach this point.
				registro.Produto = new Data.Produto { Id = Replicador.Field< Int32 >(dadosPF, "PRODUTO_ID") };
			}

			// DataHoraUltimaAlteracao is refreshed only when the quantity actually changes,
			// because of the early returns above.
			registro.Quantidade = quantidade;
			registro.DataHoraUltimaAlteracao = DateTime.Now;

			if (!existeRegistro)
			{
				DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD( registro, TipoComandoBD.Incluir ) );
			}
			else
			{
				DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD( registro, TipoComandoBD.Alterar ) );
			}

			Sessao.Flush();
		}
		#endregion processarEstoqueProduto


		#region obterAliquota
		private Data.Aliquota obterAliquota(Double percentual, Boolean iss)
		{
			// The projection with AliasToBeanResultTransformer returns Aliquota objects filled
			// with only these four properties. They are built from the projected values rather
			// than loaded as session entities.
			ICriteria aliquotaCriteria = Sessao.CreateCriteria<Data.Aliquota>()
				.SetProjection( "this.Id".SetAlias(),
					"this.Percentual".SetAlias(),
					"this.ISS".SetAlias(),
					"this.QtdProdutosServicos".SetAlias() )
					.SetResultTransformer( new AliasToBeanResultTransformer( typeof( Data.Aliquota ) ) );
			// Matching uses exact equality on the double percentage together with the ISS flag.
			aliquotaCriteria.Add(Restrictions.Eq("Percentual", percentual));
			aliquotaCriteria.Add(Restrictions.Eq("ISS", iss));

			IList<Data.Aliquota> aliquotas = aliquotaCriteria.List<Data.Aliquota>();

			// When no rate matches, the result is null; when several match, only the first is
			// returned.
			if (aliquotas == null || aliquotas.Count < 1)
				return null;

			return aliquotas[0];
		}
		#endregion obterAliquota
	}
}
