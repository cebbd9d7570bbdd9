/*
 * Runs a whole sale through the shared point-of-sale state in one call and reads sale-related data
 * back through the NHibernate session `Sistema.Sessao`. `ImprimirCupomAutomatico` can set aside
 * `PDV.VendaAtual` and `PDV.DadosProximoItemVenda`, sells each item through `PDV`, attaches a cash
 * or card payment and finalizes; it puts the saved state back only when the sale succeeds. The
 * attendant helpers choose a `Funcionario` either from a sale's items or from the pending
 * next-item data. The retrieval methods either build Criteria queries whose projections are mapped
 * onto entities by `FullAliasToBeanResultTransformer`, or run raw SQL and map each row's object
 * array by column position into partly filled entities. Several of the query helpers clear the
 * shared session before querying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Sells the given items as one sale without operator input, pays it and finalizes it. On
        /// success, `Resultado` holds either the `Data.Venda` (when `retornarVendaCompleta` is
        /// true) or its int `Id`. On failure, any fiscal document left open on the ECF is handled,
        /// and the partly built sale is cancelled if it had started. `executarDoEvents` only adds
        /// `Util.DoEvents` calls between the steps.
        /// </summary>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, TiposVenda tipoVenda, TiposOrigemVenda tipoOrigemVenda, Caixa caixa, DetalhePagamentoCartao detalhePgtoCartao, bool executarDoEvents, bool retornarVendaCompleta, bool usarDadosVendaPreviamenteInformados, string mensagemLeiDeOlhoNoImposto, bool limparSessao)
        {
			// In development mode the gross total is summed and rounded to 2 decimals at each
			// step. For example, items of 10.25 and 3.10 give 13.35, which is compared against the
			// configured maximum. Only the two table/comanda sale types are exempt from this
			// limit.
			if (CacheDados.ModoDesenvolvimento)
			{
				double valorTotal = 0;
				foreach (ItemVendaResumido itemVenda in itensVenda)
				{
					valorTotal = Math.Round(valorTotal + itemVenda.ValorTotalBruto, 2);
				}
				if (valorTotal > Sistema.ValorMaximoVendaEmModoDesenvolvimento)
				{
					if (tipoVenda != TiposVenda.MESASERVICOSVENDASPRODUTOS && tipoVenda != TiposVenda.LANCCOMANDAPREDIAL_VENDASPRODUTOS)
					{						
						return new ResultadoMetodo(false, string.Format("As versões para testes do {0} não permitem vendas com valor maior que {1:c}.", Util.ModuloName, Sistema.ValorMaximoVendaEmModoDesenvolvimento));
					}
				}
			}
			Data.Venda vendaAtual = null;
            ItemVenda dadosProximoItemVenda = null;            
            // Unless the caller has already prepared `PDV.VendaAtual`, the in-progress sale and
            // next-item data are stashed and replaced with fresh objects, so the automatic items
            // do not mix with them. They are put back only in the success branch further down.
            if (!usarDadosVendaPreviamenteInformados)
            {
                vendaAtual = PDV.VendaAtual;
                dadosProximoItemVenda = PDV.DadosProximoItemVenda;

                PDV.VendaAtual = new Data.Venda();
                PDV.DadosProximoItemVenda = new ItemVenda();
            }
            // The tax-transparency message is written to whichever sale is now current: the fresh
            // one, or the one the caller prepared.
            if (!Util.IsNullOrTrimEmpty(mensagemLeiDeOlhoNoImposto))
            {
                PDV.VendaAtual.MensagemLeiDeOlhoNoImposto = mensagemLeiDeOlhoNoImposto;
            }
            Data.Venda venda = null;
            
            // `resultado` starts as failed, so an empty `itensVenda` skips every step below and
            // goes straight to the failure handling.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            int id = 0;
            foreach (ItemVendaResumido itemVenda in itensVenda)
            {
                // Items are sold in list order. The first failure stops the loop, and that item's
                // `ResultadoMetodo` becomes the method's result.
                resultado = PDV.VenderItem(itemVenda, false, tipoVenda, tipoOrigemVenda, caixa);
                if (executarDoEvents)
                {
                    Util.DoEvents();
                }
                if (!resultado.Sucesso)
                {
                    break;
                }
            }
            if (resultado.Sucesso)
            {
                // Without card details the sale is settled through the quick cash payment.
                // Otherwise a single payment covering the whole `SaldoAPagar` is added, and its
                // success flag is left as the last item's result.
                if (detalhePgtoCartao == null)
                {
                    resultado.Sucesso = PDV.FinalizarVendaPagamentoRapidoDinheiro();
                    if (executarDoEvents)
                    {
                        Util.DoEvents();
                    }
                }
                else
                {
                    Pagamento pagamento = new Pagamento();
                    pagamento.Venda = PDV.VendaAtual;
                    pagamento.Valor = PDV.VendaAtual.SaldoAPagar;
                    // `TEF_DIAL` selects the dial-up TEF default payment form; every other
                    // `TipoTEF` selects the credit/debit card default.
                    if(detalhePgtoCartao.TipoTEF == TiposTEF.TEF_DIAL)
                    {
                        pagamento.FormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.TEFDiscado);
                    }
                    else
                    {
                        pagamento.FormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);
                    }
                    // The payment and the card detail are linked in both directions before the
                    // payment is added to the sale.
                    pagamento.DetalhePgtoCartao = detalhePgtoCartao;
                    detalhePgtoCartao.Pagamento = pagamento;
                    PDV.VendaAtual.Pagamentos.Add(pagamento);                    
                }
                if (resultado.Sucesso)
                {
                    // `Id` and the sale object are captured before finalizing, because the success
                    // branch later overwrites `PDV.VendaAtual` with the stashed sale. The `Id` is
                    // whatever value the sale holds at this moment.
                    id = PDV.VendaAtual.Id;
                    venda = PDV.VendaAtual;
                    resultado.Sucesso = PDV.FinalizarVendaCupomAutomatico(limparSessao);
                    if (executarDoEvents)
                    {
                        Util.DoEvents();
                    }                    
                }
            }
            if (resultado.Sucesso)
            {
                if (retornarVendaCompleta)
                {
                    resultado.Resultado = venda;
                }
                else
                {
                    resultado.Resultado = id;
                }
                if (!usarDadosVendaPreviamenteInformados)
                {
                    PDV.VendaAtual = vendaAtual;
                    PDV.DadosProximoItemVenda = dadosProximoItemVenda;
                }
            }
            else
            {
                bool houveInterrupcaoEmissaoCupom;
                // Passes `true` and receives whether issuing the fiscal receipt was interrupted;
                // only the boolean return value is used here. If the open document cannot be
                // handled, the user is warned, the PDV is asked to shut down, and the failed
                // result is returned without cancelling the sale.
                bool resultado2 = ComunicacaoECF.TratarDocumentoAberto(true, out houveInterrupcaoEmissaoCupom);
                if (executarDoEvents)
                {
                    Util.DoEvents();
                }
                if (!resultado2)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema será encerrado devido a um problema com o ECF", TiposMensagem.Warning);
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                    return resultado;
                }
                // Only a sale that actually started is cancelled and followed by a new operation;
                // an untouched fresh sale is left as it is.
                if (PDV.VendaAtual.Iniciada)
                {
                    Venda.Cancelar(PDV.VendaAtual);
                    PDV.IniciarNovaOperacao();
                }                
            }
            return resultado;
        }

		/// <summary>
		/// For a sale that has started or is not `Pendente`, returns the attendant of the
		/// lowest-`NumeroItem` item whose attendant has `Id` &gt; 0, or null if there is none; in
		/// that case `PDV.DadosProximoItemVenda` is never consulted. For a null sale, or one not
		/// started and still pending, the attendant preselected for the next item is returned when
		/// the flag allows it and its `Id` is &gt; 0.
		/// </summary>
		public static Funcionario ObterAtendenteResponsavelAberturaVenda(Data.Venda venda, bool considerarAtendenteSelecionadoAntesAbrirVenda)
		{
			if (venda != null && (venda.Iniciada || venda.Situacao != SituacoesVenda.Pendente))
			{
				ItemVenda itemMenorNumeroItensAtendentePreenchido = venda.Itens.OrderBy(i => i.NumeroItem).FirstOrDefault(i => i.Atendente != null && i.Atendente.Id > 0);
				if (itemMenorNumeroItensAtendentePreenchido != null)
				{
					return itemMenorNumeroItensAtendentePreenchido.Atendente;
				}
				return null;
			}
			if (considerarAtendenteSelecionadoAntesAbrirVenda && PDV.DadosProximoItemVenda != null && PDV.DadosProximoItemVenda.Atendente != null && PDV.DadosProximoItemVenda.Atendente.Id > 0)
			{
				return PDV.DadosProximoItemVenda.Atendente;
			}
			return null;
		}

		/// <summary>
		/// Looks only at the single first item, ordered by `SituacaoNumerica` and then `Id`. For
		/// example, items (situacao 1, id 5, with attendant) and (situacao 0, id 9, no attendant)
		/// select id 9 and return null; no later item is tried.
		/// </summary>
		public static Funcionario ObterAtendenteReferentePrimeiroItemVenda(Data.Venda venda)
		{
			if (venda == null || Util.IsNullOrEmpty(venda.Itens))
			{
				return null;
			}
			ItemVenda primeiroItemOrdenado = venda.Itens.OrderBy(i => i.SituacaoNumerica).ThenBy(i=>i.Id).FirstOrDefault();
			if (primeiroItemOrdenado != null && primeiroItemOrdenado.Atendente != null && primeiroItemOrdenado.Atendente.Id > 0)
			{
				return primeiroItemOrdenado.Atendente;
			}
			return null;
		}

		/// <summary>
		/// Finds sales for the given movement date and shift whose `NumeroPDVOrigem` equals the
		/// given number while their `Caixa` belongs to a PDV with a different `Id`. The inner join
		/// drops sales without a `Caixa`.
		/// </summary>
		internal static List<Data.Venda> RecuperarVendasTransferidas(short numeroPDVOrigem, DateTime dataMovimento, short turno)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>().CreateAlias("Caixa", "Caixa", JoinType.InnerJoin)
                                                                       .Add(Restrictions.Eq("NumeroPDVOrigem", numeroPDVOrigem))
                                                                       .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                                                                       .Add(Restrictions.Eq("Caixa.Turno", turno))
                                                                       .Add(Restrictions.Not(Restrictions.Eq("Caixa.PDV.Id", (int)numeroPDVOrigem)));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 5);            
        }

        /// <summary>
        /// IDs in alert from NFC-e and NFS-e are gathered first; both public alert lists are then
        /// refreshed even when nothing was found. An empty union returns an empty list without
        /// querying. Otherwise duplicates are removed and the IDs are sorted, for example [7, 3]
        /// plus [3] becomes [3, 7]. The sales are then loaded by ID with caixa id 0.
        /// </summary>
        public static List<Data.Venda> RecuperarVendasTelaGerenciamentoDocumentosFiscaisEmSituacaoAlerta()
        {
            List<int> idsVendasComNFCe = new List<int>();            
            idsVendasComNFCe.AddRange(NFCe.ObterIDsNotasEmSituacaoAlerta());
            idsVendasComNFCe.AddRange(NFSe.ObterIDsNotasEmSituacaoAlerta());

            NFCe.AtualizarListaPublicaIDsNotasEmSituacaoAlerta();
            NFSe.AtualizarListaPublicaIDsNotasEmSituacaoAlerta();

            if (Util.IsNullOrEmpty(idsVendasComNFCe))
            {
                return new List<Data.Venda>();
            }
            idsVendasComNFCe = idsVendasComNFCe.Distinct().ToList();
            idsVendasComNFCe.Sort();

            return RecuperarVendasSelectDireto(0, idsVendasComNFCe);
        }			

		/// <summary>
		/// `dadosCompletos` is not read. The lookup always uses `caixa.Id` with no ID list.
		/// </summary>
		public static List<Data.Venda> RecuperarVendasCaixaTelaUltimosLancamentos(Caixa caixa, bool dadosCompletos)
		{
            return RecuperarVendasSelectDireto(caixa.Id, null);
        }		

		/// <summary>
		/// Clears the session, then projects the base sale columns, and each flag adds its column
		/// group plus the joins that group needs. All joins are left outer joins, so sales without
		/// a client, conveniado, items or payments still produce a row. The aliases created here
		/// ("Cliente", "Itens", "Produto", "FormaPagamento" and so on) are the prefixes the
		/// projections refer to, so a projection and its alias must be added together.
		/// </summary>
		private static ICriteria obterCriteriaPesquisaDadosPrincipais(bool recuperarClienteConveniado, bool recuperarVeiculo, bool recuperarDadosItens, bool recuperarDadosPagamentos)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>();
            List<IProjection> projectionList = new List<IProjection>();
            projectionList.Add(Data.Extensions.SetAlias("this.Id"));
            projectionList.Add(Data.Extensions.SetAlias("this.ValorTotalLiquido"));
            projectionList.Add(Data.Extensions.SetAlias("this.SituacaoNumerica"));
            projectionList.Add(Data.Extensions.SetAlias("this.Caixa.Id"));
            projectionList.Add(Data.Extensions.SetAlias("this.DataHoraInicioOperacaoCPU"));
            projectionList.Add(Data.Extensions.SetAlias("this.NumeroCOO"));
            if (recuperarVeiculo)
            {
                projectionList.Add(Data.Extensions.SetAlias("this.PlacaVeiculo"));
            }
            if (recuperarClienteConveniado)
            {
                projectionList.Add(Data.Extensions.SetAlias("Cliente.Id"));
                projectionList.Add(Data.Extensions.SetAlias("Cliente.Codigo"));
                projectionList.Add(Data.Extensions.SetAlias("Cliente.Nome"));
                projectionList.Add(Data.Extensions.SetAlias("Conveniado.Id"));
                projectionList.Add(Data.Extensions.SetAlias("Conveniado.Codigo"));
                projectionList.Add(Data.Extensions.SetAlias("Conveniado.Nome"));
                criteria.CreateAlias("this.Cliente", "Cliente", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Conveniado", "Conveniado", JoinType.LeftOuterJoin);
            }
            if (recuperarDadosItens)
            {
                projectionList.Add(Data.Extensions.SetAlias("Itens.Id"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.NumeroItem"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.Combustivel.Id"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.Produto.Id"));
                projectionList.Add(Data.Extensions.SetAlias("Produto.Descricao", "Itens.Produto.Descricao"));
                projectionList.Add(Data.Extensions.SetAlias("Servico.Descricao", "Itens.Servico.Descricao"));
                projectionList.Add(Data.Extensions.SetAlias("Combustivel.Descricao", "Itens.Combustivel.Descricao"));
                projectionList.Add(Data.Extensions.SetAlias("TipoCombustivel.UnidadeMedida", "Itens.Combustivel.Tipo.UnidadeMedida"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.Servico.Id"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.Quantidade"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.PrecoUnitario"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.TipoDescontoAcrescimoNumerico"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.ValorDescontoAcrescimo"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.ValorTotal"));
                projectionList.Add(Data.Extensions.SetAlias("Itens.SituacaoNumerica"));
                criteria.CreateAlias("this.Itens", "Itens", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Produto", "Produto", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Servico", "Servico", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Combustivel", "Combustivel", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Combustivel.Tipo", "TipoCombustivel", JoinType.LeftOuterJoin);
            }
            if (recuperarDadosPagamentos)
            {
                projectionList.Add(Data.Extensions.SetAlias("Pagamentos.Id"));
                projectionList.Add(Data.Extensions.SetAlias("FormaPagamento.Id", "Pagamentos.FormaPagamento.Id"));
                projectionList.Add(Data.Extensions.SetAlias("FormaPagamento.Descricao", "Pagamentos.FormaPagamento.Descricao"));
                projectionList.Add(Data.Extensions.SetAlias("Pagamentos.Valor"));
                criteria.CreateAlias("this.Pagamentos", "Pagamentos", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Pagamentos.FormaPagamento", "FormaPagamento", JoinType.LeftOuterJoin);
            }
            criteria.SetProjection(projectionList.ToArray());
            return criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Venda)));
        }

        /// <summary>
        /// Loads only the listed payment columns for the given sale IDs and maps them into
        /// `Pagamento` objects. The inner join keeps only payments attached to a sale; the left
        /// join keeps payments that have no `FormaPagamento`.
        /// </summary>
        internal static List<Pagamento> RecuperarPagamentos(List<int> idsVendas)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            List<IProjection> projectionList = new List<IProjection>();
            projectionList.Add(Data.Extensions.SetAlias("Id"));
            projectionList.Add(Data.Extensions.SetAlias("FormaPagamento.Id"));
            projectionList.Add(Data.Extensions.SetAlias("FormaPagamento.Descricao"));
            projectionList.Add(Data.Extensions.SetAlias("Valor"));
            projectionList.Add(Data.Extensions.SetAlias("ValorTroco"));
            projectionList.Add(Data.Extensions.SetAlias("Venda.Id"));

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Pagamento>();
            criteria.CreateAlias("FormaPagamento", "FormaPagamento", JoinType.LeftOuterJoin);
            criteria.CreateAlias("Venda", "Venda", JoinType.InnerJoin);
            criteria.Add(Restrictions.In("Venda.Id", idsVendas));
            criteria.SetProjection(projectionList.ToArray()).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Pagamento)));
            var listaPagamentos = criteria.List<Pagamento>();
            return listaPagamentos.ToList();
        }

        /// <summary>
        /// Loads the full `Requisicao` by primary key after clearing the session; `UniqueResult`
        /// gives null when no row matches.
        /// </summary>
        internal static Requisicao RecuperarRequisicao(int idRequisicao)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            var requisicao = Sistema.Sessao.CreateCriteria<Requisicao>()
                .Add(Restrictions.IdEq(idRequisicao))
                .UniqueResult<Requisicao>();

            return requisicao;

        }

        /// <summary>
        /// Reads only the `DataFechamento` column of the requisition with this ID.
        /// </summary>
        internal static DateTime RecuperarDataFechamentoRequisicao(int idRequisicao)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            return Sistema.Sessao.CreateCriteria<Requisicao>()
                                .SetProjection(Data.Extensions.SetAlias("this.DataFechamento"))
                                .Add(Restrictions.IdEq(idRequisicao))
                                .UniqueResult<DateTime>();
        }

        /// <summary>
        /// Same single-column read as for the requisition, applied to `CartaFrete`.
        /// </summary>
        internal static DateTime RecuperarDataFechamentoCartaFrete(int idCartaFrete)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            return Sistema.Sessao.CreateCriteria<CartaFrete>()
                                .SetProjection(Data.Extensions.SetAlias("this.DataFechamento"))
                                .Add(Restrictions.IdEq(idCartaFrete))
                                .UniqueResult<DateTime>();
        }

        /// <summary>
        /// Raw SQL with the int `idVenda` appended as text. Each row is mapped by position: id,
        /// number, series, situation. A NULL value, or one whose runtime type does not match the
        /// `as` cast, becomes 0 for the numeric fields and null for the strings.
        /// </summary>
        public static OrderedSet<NFModelo1> RecuperarNotasFiscaisVendaSelectDireto(int idVenda)
        {
             string sql = string.Format(
                @"
                select
                nf.nf_modelo1_id,
                nf.num_nf,
                nf.num_serie,
                nf.situacao 
                from nf_modelo1 nf
                where nf.venda_id=" + idVenda.ToString());

            IList respostaList = Sistema.Sessao.CreateSQLQuery(sql).List();
            OrderedSet<NFModelo1> nfs = new OrderedSet<NFModelo1>();
            foreach (object[] item in respostaList)
            {
                NFModelo1 nfObj = new NFModelo1();
                nfObj.Id = (item[0] as int?) ?? 0;
                nfObj.NumeroNf = item[1] as string;
                nfObj.NumeroSerie = item[2] as string;
                nfObj.SituacaoNumerica = (item[3] as short?) ?? 0;
                nfs.Add(nfObj);
            }
            return nfs;
        }
        
        /// <summary>
        /// Each ID list is turned into an SQL IN list, for example turnos [1, 3] gives "(1,3)". An
        /// empty list is replaced with "(0)" so the IN clause is never empty.
        /// </summary>
        public static List<ItemVenda> RecuperarItensVendasPorDiaCaixaSelectDireto(DateTime data, List<int> turnos, List<int> idsProdutosNivel2, List<int> idsServicosNivel1)
        {
            string strTurnos = "(" + string.Join(",", turnos.Select(t => t.ToString())) + ")";
            string strPrdsN2 = "(" + string.Join(",", idsProdutosNivel2.Select(t => t.ToString())) + ")";
            string strSrvsN1 = "(" + string.Join(",", idsServicosNivel1.Select(t => t.ToString())) + ")";

            if (Util.IsNullOrEmpty(turnos))
            {
                strTurnos = "(0)";
            }
            if (Util.IsNullOrEmpty(idsProdutosNivel2))
            {
                strPrdsN2 = "(0)";
            }
            if (Util.IsNullOrEmpty(idsServicosNivel1))
            {
                strSrvsN1 = "(0)";
            }

            // The WHERE conditions on caixa and item_venda columns discard rows where those left
            // joins found nothing, so only items with situacao 1 in sales with situacao 1 are
            // returned. A row passes if its product's level-2 group or its service's level-1 group
            // is in the given lists.
            string sql = string.Format(
                @"
                select v.venda_id,
                iv.item_venda_id,
                p.produto_id as IDPRODUTO,
                p.descricao as DESCPROD,
                p1.produto_nivel1_id as IDPRODUTON1,
                p1.descricao as DESCPRODN1,
                p2.produto_nivel2_id as IDPRODUTON2,
                p2.descricao as DESCPRODN2,
                iv.qtde,
                s.servico_id as IDSERVICO,
                s.descricao as DESCSERVICO,
                s1.servico_nivel1_id as IDSERVICON1,
                s1.descricao DESCSERVICON1,
                c.caixa_id,
                c.turno_id
                from venda v
                left join caixa c on v.caixa_id = c.caixa_id
                left join item_venda iv on v.venda_id = iv.venda_id
                left join produto p on iv.produto_id = p.produto_id
                left join produto_nivel1 p1 on p.produto_nivel1_id = p1.produto_nivel1_id
                left join produto_nivel2 p2 on p.produto_nivel2_id = p2.produto_nivel2_id
                left join servico s on iv.servico_id = s.servico_id
                left join servico_nivel1 s1 on s.servico_nivel1_id = s1.servico_nivel1_id
                where c.dat_movimento = '{0}' and v.situacao = 1 and iv.situacao = 1 and c.turno_id in {1} and (p.produto_nivel2_id in{2} or s.servico_nivel1_id in{3}) order by DESCPROD ", data.ToString("yyyy/MM/dd"), strTurnos, strPrdsN2, strSrvsN1);

            IList respostaList = Sistema.Sessao.CreateSQLQuery(sql).List();
            List<ItemVenda> listaRetorno = new List<ItemVenda>();
            // Columns are read by position: 0 sale, 1 item, 2–7 product and its levels, 8
            // quantity, 9–12 service and its level, 13 caixa, 14 turno. Any change to the SELECT
            // order must be mirrored here. Every item receives both a `Produto` and a `Servico`
            // object, so the side that did not match ends with `Id` 0 and null descriptions.
            foreach (object[] item in respostaList)
            {                
                ItemVenda itemVendaObj = new ItemVenda();
                itemVendaObj.Id = (item[1] as int?) ?? 0;
                itemVendaObj.Venda = new Data.Venda();
                itemVendaObj.Venda.Id = (item[0] as int?) ?? 0;
                itemVendaObj.Venda.Caixa = new Caixa();
                itemVendaObj.Venda.Caixa.Id = (item[13] as int?) ?? 0;
                itemVendaObj.Venda.Caixa.Turno = (item[14] as short?) ?? 0;
                itemVendaObj.Produto = new Produto();
                itemVendaObj.Produto.Id = (item[2] as int?) ?? 0;
                itemVendaObj.Produto.Descricao = item[3] as string;
                itemVendaObj.Produto.ProdutoNivel1 = new ProdutoNivel1();
                itemVendaObj.Produto.ProdutoNivel1.Id = (item[4] as int?) ?? 0;
                itemVendaObj.Produto.ProdutoNivel1.Descricao = item[5] as string;
                itemVendaObj.Produto.ProdutoNivel2 = new ProdutoNivel2();
                itemVendaObj.Produto.ProdutoNivel2.Id = (item[6] as int?) ?? 0;
                itemVendaObj.Produto.ProdutoNivel2.Descricao = item[7] as string;
                itemVendaObj.Quantidade = (item[8] as double?) ?? 0;
                itemVendaObj.Servico = new Servico();
                itemVendaObj.Servico.Id = (item[9] as int?) ?? 0;
                itemVendaObj.Servico.Descricao = item[10] as string;
                itemVendaObj.Servico.ServicoNivel1 = new ServicoNivel1();
                itemVendaObj.Servico.ServicoNivel1.Id = (item[11] as int?) ?? 0;
                itemVendaObj.Servico.ServicoNivel1.Descricao = item[12] as string;
                listaRetorno.Add(itemVendaObj);
            }
            return listaRetorno;            
        }

		/// <summary>
		/// Convenience overload that forwards all arguments and passes null as the final argument.
		/// </summary>
		public static EnvioEmail EnviarEmailComprovanteVenda(Data.Venda venda, string textoComprovanteVenda, bool imprimiuComprovanteVenda, bool envioPosteriorSolicitadoPeloUsuario)
		{
			return EnviarEmailComprovanteVenda(venda, textoComprovanteVenda, imprimiuComprovanteVenda, envioPosteriorSolicitadoPeloUsuario, null);
		}
    }    
}
