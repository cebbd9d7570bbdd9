/*
 * Cancels a single sale item and sums sold quantities of fuel per nozzle (Bico) and of products
 * per product id, using NHibernate criteria queries. CancelarItem marks the item and lowers the
 * sale total. It then builds a list of ComandoBD objects that is run in one
 * DAO.ExecutarComandosTransacionados call, and only after that adjusts product stock. The quantity
 * methods build a projection grouped by id with a summed quantity and read each row, an object
 * array, into a dictionary rounded to three decimals; some merge a second query over manual
 * launches or kit components into the same dictionary. All queries use the shared Sistema.Sessao,
 * and the turn-based ones filter by the date and turn of Sistema.UltimoCaixa.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    using global::Melnorel.RenlaZa.Data;
    using global::Melnorel.RenlaZa.Data.Enum;
    using NHibernate;
    using NHibernate.Criterion;
    using System.Linq;
    public partial class Venda
    {
        #region Métodos

        /// <summary>
        /// Does nothing when no item has the given number; otherwise it persists the cancellation,
        /// then the dependent supply, tank and stock records, in that order.
        /// </summary>
        public static void CancelarItem(global::Melnorel.RenlaZa.Data.Venda venda, short numeroItem)
        {
            // One pass over the items finds the target item and the highest cancellation sequence
            // already used; if several items share the number, the last one in the collection
            // wins.
            global::Melnorel.RenlaZa.Data.ItemVenda itemVenda = null;
            short sequenciaCancelamentoAux = 0;
            foreach (global::Melnorel.RenlaZa.Data.ItemVenda item in venda.Itens)
            {
                if (item.NumeroItem == numeroItem)
                {
                    itemVenda = item;
                }

                // Only items already cancelled feed the maximum, so with cancelled sequences 1 and
                // 3 the maximum becomes 3.
                if (item.Situacao == SituacoesItemVenda.Cancelado && item.SequenciaCancelamento > sequenciaCancelamentoAux)
                {
                    sequenciaCancelamentoAux = item.SequenciaCancelamento;
                }
            }

            // An empty Itens collection or an unknown number ends here with no change and no
            // database command.
            if (itemVenda == null)
            {
                return;
            }

            //REQUISITO 6.2
            //O Desenvolvedor Deverá Permitir o Cancelamento Pós Finalização da Venda Setando os Campos
            // Cancelled Item Reference, Cancelled Sequence e Cancelled Item
            itemVenda.ItemReferenciaCancelamento = venda.Itens.GetObjectInSpecifiedPosition(venda.Itens.Count - 1).NumeroItem;
            // The previous line points the cancellation at the number of the item at position
            // Count - 1 of the collection; the sequence becomes the maximum plus one, so with
            // existing cancelled sequences 1 and 3 this item gets 4, and with none it gets 1.
            itemVenda.SequenciaCancelamento = ++sequenciaCancelamentoAux;
            itemVenda.ItemRecemInclusoOuAlterado = true;
            itemVenda.Situacao = SituacoesItemVenda.Cancelado;

            // The cancelled item's full ValorTotal is taken from the net total and the result is
            // rounded to two places with the default half-to-even rule; for example 100.00 minus
            // 33.3333 gives 66.6667, stored as 66.67.
            venda.ValorTotalLiquido = venda.ValorTotalLiquido - itemVenda.ValorTotal;
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido, 2);

            // Recalcular o ISS caso tenha valor para retenção.
            if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
                NFSe.RecalcularRetencaoISSVenda(venda);

            // Nothing has been written yet: the item and the sale, already changed above including
            // the ISS recalculation, are queued first with InserirOuAtualizar, and every later
            // change is appended to this same list so that one call at the end runs them together.
            List<ComandoBD> comandos = new List<ComandoBD>();
            comandos.Add(new ComandoBD() { Objeto = itemVenda, TipoComando = TipoComandoBD.InserirOuAtualizar });
            comandos.Add(new ComandoBD() { Objeto = venda, TipoComando = TipoComandoBD.InserirOuAtualizar });

            // A pump automation supply record with a saved Id is set to cancelled and its fiscal
            // document number is zeroed; the hash is generated only after both field changes so it
            // is computed from the updated record, and it must stay after them.
            if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0)
            {
                itemVenda.AbastecimentoAutomacao.Situacao = SituacoesAbastecimentoAutomacao.Cancelado;
                itemVenda.AbastecimentoAutomacao.NumeroDocumentoFiscal = 0;
                itemVenda.AbastecimentoAutomacao.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemVenda.AbastecimentoAutomacao);
                comandos.Add(new ComandoBD() { Objeto = itemVenda.AbastecimentoAutomacao, TipoComando = TipoComandoBD.Atualizar });
            }

            // Checked independently of the Id test above, so this runs for any automation record
            // whose IdAbastecimentoPendente is positive.
            if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
            {
                AbastecimentoPendente abastecimentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente);

                // A pending supply that is found goes back to Pendente with IdVenda and NumeroPDV
                // zeroed and is updated; when DAO finds no row for that id, a new one is built
                // from the automation record and inserted.
                if (abastecimentoPendente != null)
                {
                    abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Pendente;
                    abastecimentoPendente.IdVenda = 0;
                    abastecimentoPendente.NumeroPDV = 0;

                    comandos.Add(new ComandoBD() { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.Atualizar });
                }
                else
                {
                    abastecimentoPendente = new AbastecimentoPendente(itemVenda.AbastecimentoAutomacao);
                    comandos.Add(new ComandoBD() { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.Inserir });
                }
            }

            // Tank movement is prepared here only in the PDV application, for an item with a saved
            // nozzle and no saved automation record. The helper receives the command list by ref
            // so that its work joins the same execution, which means it must run before the
            // commands execute.
            if (CacheDados.ExecutandoAplicativoPDV && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
            {
                if (itemVenda.AbastecimentoAutomacao == null || itemVenda.AbastecimentoAutomacao.Id <= 0)
                {
                    // Se for PDV atualiza estoque do tanque do combustível
                    // Se foi realizado o cancelamento ou se Sistema estava configurado e foi alterado o bico ou o combustível, a operação será baseada na configuração anterior
                    EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref comandos, venda, itemVenda, true);
                }
            }

            // All queued commands run here in one call; the stock adjustment below happens
            // afterwards as a separate step and is not part of this list.
            DAO.ExecutarComandosTransacionados(comandos);

            //ATUALIZA ESTOQUE DE PRODUTOS COMERCIALIZADOS
            //REQUISITO 6.11
            //O Desenvolvedor Deverá Atualizar o Saldo de Produtos Comercializados e Combustíveis Registrando um Novo Registro na Tabela de Movimento de Estoque com o Tipo
            // de Registro Zero. O Registro da Tabela Movimento de Estoque Deverá ser Gerado com o Valor Positivo da Quantidade Comercializada da Mercadoria ou Combustível.
            if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
            {
                // Exactly one of the two amounts is set, depending on the application mode: for a
                // quantity of 2, PDA gives transfer -2 and adjustment 0, and any other mode gives
                // adjustment 2 and transfer 0.
                double quantidadeAjuste = 0;
                double quantidadeTransferencia = 0;
                //PDA
                if (global::Melnorel.RenlaZa.Data.CacheDados.ExecutandoAplicativoPDA)
                {
                    quantidadeTransferencia = itemVenda.Quantidade * (-1);
                }
                else
                {
                    quantidadeAjuste = itemVenda.Quantidade;
                }

                EstoqueProdutoLocal estoqueProdutoLocal = null;

                // A stock location is looked up only when the item has a positive IdLocalEstoque;
                // otherwise null is passed as the location.
                if (itemVenda.IdLocalEstoque > 0)
                {
                    estoqueProdutoLocal = Produto.ConsultarEstoqueAtualPorLocalEstoque(itemVenda.Produto.Id, itemVenda.IdLocalEstoque);
                }

                Produto.AlterarEstoqueProduto(itemVenda.Produto, quantidadeAjuste, quantidadeTransferencia, estoqueProdutoLocal, null, itemVenda.Atendente, itemVenda, false, true);
            }

        }

        /// <summary>
        /// Sums fuel quantity per nozzle id for the turn of Sistema.UltimoCaixa, first from the
        /// normal items of finalized sales and then from manual launches with the same date and
        /// turn, merging both into one dictionary.
        /// </summary>
        public static Dictionary<int,double> ObterQuantidadeTotalCombustiveisVendidosNoTurnoPorBico(List<EncerranteTurno> encerrantesTurno)
        {
            // Multi-nozzle management counts as on only when pump automation is enabled and the
            // profile value is exactly "s"; any other value, including "S", leaves it off.
            bool utilizandoGerenciamentoMultibicos = Sistema.UtilizaAutomacaoBombas &&
                    Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UTILIZAR_GERENCIAMENTO_EMPRESA_COM_MULTIBICOS_POR_BOMBA) == "s";

            // Item filter: sale finalized, item normal, nozzle set, and cashier date and turn
            // equal to those of the last cashier.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ItemVenda>()
                .CreateAlias("this.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin)
                .CreateAlias("Venda.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin)
                .Add(Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento))
                .Add(Restrictions.Eq("Caixa.Turno", Sistema.UltimoCaixa.Turno))
                .Add(Restrictions.Eq("Venda.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesVenda.Finalizada))
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Normal))
                .Add(Restrictions.IsNotNull("this.Bico"));
            // With multi-nozzle management off and at least one turn closing reading, automated
            // supplies are limited to ids after each nozzle's last id from the previous turn,
            // while items without an automation record always count. Example: a reading for nozzle
            // 5 with last id 1200 keeps an automated item on nozzle 5 with pending id 1201, drops
            // one with 1200, and drops automated items on nozzles that have no reading in the
            // list.
            if (utilizandoGerenciamentoMultibicos == false && Util.IsNullOrEmpty(encerrantesTurno) == false)
            {
                criteria.CreateAlias("this.AbastecimentoAutomacao", "AbastecimentoAutomacao", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

                Disjunction condicoesAbastecimentosTurnoAtual = Restrictions.Disjunction();

                foreach (EncerranteTurno encerranteTurno in encerrantesTurno)
                {
                    condicoesAbastecimentosTurnoAtual.Add(Restrictions.And(Restrictions.Eq("this.Bico.Id", encerranteTurno.Bico.Id),
                        Restrictions.Gt("AbastecimentoAutomacao.IdAbastecimentoPendente", encerranteTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior)));
                }

                criteria.Add(Restrictions.Or(
                        Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                        condicoesAbastecimentosTurnoAtual)
                    );
            }

            // Grouping by nozzle id returns one row per nozzle, so the Add calls below never meet
            // the same key twice; each row is an object array holding the id and the summed
            // quantity.
            criteria.SetProjection(Projections.ProjectionList()
                .Add(Projections.Alias(Projections.GroupProperty("this.Bico.Id"), "GrupoBico"))
                .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
                );

            IList result = criteria.List();
            Dictionary<int, double> retorno = new Dictionary<int, double>();

            foreach (Object[] item in result)
            {
                retorno.Add(Util.ToInt32(item[0].ToString()), Math.Round(Util.ToDouble(item[1].ToString()), 3));
            }

            // Manual launches use DataEmissao instead of the cashier date and have no sale
            // situation filter; they apply the same supply-id rule through their Abastecimento
            // relation.
            criteria = Sistema.Sessao.CreateCriteria<ItemVendaLancamentoManual>()
                .CreateAlias("this.VendaLancamentoManual", "VendaLancamentoManual", NHibernate.SqlCommand.JoinType.InnerJoin)
                .Add(Restrictions.Eq("VendaLancamentoManual.DataEmissao", Sistema.UltimoCaixa.DataMovimento))
                .Add(Restrictions.Eq("VendaLancamentoManual.Turno", Sistema.UltimoCaixa.Turno))
                .Add(Restrictions.IsNotNull("this.Bico"));
            if (utilizandoGerenciamentoMultibicos == false && Util.IsNullOrEmpty(encerrantesTurno) == false)
            {
                criteria.CreateAlias("this.Abastecimento", "Abastecimento", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

                Disjunction condicoesAbastecimentosTurnoAtual = Restrictions.Disjunction();

                foreach (EncerranteTurno encerranteTurno in encerrantesTurno)
                {
                    condicoesAbastecimentosTurnoAtual.Add(Restrictions.And(Restrictions.Eq("this.Bico.Id", encerranteTurno.Bico.Id),
                        Restrictions.Gt("Abastecimento.IdAbastecimentoPendente", encerranteTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior)));
                }

                criteria.Add(Restrictions.Or(
                        Restrictions.IsNull("this.Abastecimento.Id"),
                        condicoesAbastecimentosTurnoAtual)
                    );
            }

            criteria.SetProjection(Projections.ProjectionList()
                .Add(Projections.Alias(Projections.GroupProperty("this.Bico.Id"), "GrupoBico"))
                .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
                );

            result = criteria.List();

            foreach (Object[] item in result)
            {
                int idBico = Util.ToInt32(item[0].ToString());
                double quantidadeVenda = Util.ToDouble(item[1].ToString());

                // A nozzle found only in manual launches starts at 0. Each part is rounded to
                // three places before and after adding, so 10.1234 from sales (stored as 10.123)
                // plus 2.5006 manual (rounded to 2.501) gives 12.624.
                if (retorno.ContainsKey(idBico) == false)
                {
                    retorno.Add(idBico, 0);
                }

                retorno[idBico] = Math.Round(retorno[idBico] + Math.Round(quantidadeVenda, 3), 3);
            }

            return retorno;
        }

        /// <summary>
        /// Sums fuel per nozzle over the normal, nozzle-bearing items of finalized sales in an id
        /// range, optionally widened by an explicit list of sale ids; unlike the turn version, it
        /// does not read the multi-nozzle profile.
        /// </summary>
        public static Dictionary<int, double> ObterQuantidadeTotalCombustiveisVendidosPorBicoEmIntervaloVendasCuponsFiscais(int idVendaInicial, int idVendaFinal, List<ControleEncerrantesPAF> controlesEncerrantes, List<int> idsVendasGeradasBaixaAbastecimentosPendentes)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ItemVenda>()
                .CreateAlias("this.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin);

            // The range excludes the start and includes the end, so 100 to 105 covers sales 101 to
            // 105; listed ids are added with OR, even when they fall outside the range.
            if (Util.IsNullOrEmpty(idsVendasGeradasBaixaAbastecimentosPendentes))
            {
                criteria.Add(Restrictions.Gt("Venda.Id", idVendaInicial))
                    .Add(Restrictions.Le("Venda.Id", idVendaFinal));
            }
            else
            {
                criteria.Add(
                    Restrictions.Or(
                        Restrictions.And(Restrictions.Gt("Venda.Id", idVendaInicial), Restrictions.Le("Venda.Id", idVendaFinal)),
                        Restrictions.In("Venda.Id", (ICollection)idsVendasGeradasBaixaAbastecimentosPendentes)
                    )
                );
            }

            // The situation and nozzle filters are added after the range, so they also apply to
            // the listed sale ids.
            criteria.Add(Restrictions.Eq("Venda.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesVenda.Finalizada))
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Normal))
                .Add(Restrictions.IsNotNull("this.Bico"));
            // Each ControleEncerrantesPAF limits automated supplies on its nozzle to pending ids
            // above its IdUltimoAbastecimentoPendente; items with no automation record always
            // pass.
            if (Util.IsNullOrEmpty(controlesEncerrantes) == false)
            {
                criteria.CreateAlias("this.AbastecimentoAutomacao", "AbastecimentoAutomacao", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

                Disjunction condicoesAbastecimentosTurnoAtual = Restrictions.Disjunction();

                foreach (ControleEncerrantesPAF controle in controlesEncerrantes)
                {
                    condicoesAbastecimentosTurnoAtual.Add(Restrictions.And(Restrictions.Eq("this.Bico.Id", controle.Bico.Id),
                        Restrictions.Gt("AbastecimentoAutomacao.IdAbastecimentoPendente", controle.IdUltimoAbastecimentoPendente)));
                }

                criteria.Add(Restrictions.Or(
                        Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                        condicoesAbastecimentosTurnoAtual)
                    );
            }

            criteria.SetProjection(Projections.ProjectionList()
                .Add(Projections.Alias(Projections.GroupProperty("this.Bico.Id"), "GrupoBico"))
                .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
                );

            IList result = criteria.List();
            Dictionary<int, double> retorno = new Dictionary<int, double>();

            foreach (Object[] item in result)
            {
                retorno.Add(Util.ToInt32(item[0].ToString()), Math.Round(Util.ToDouble(item[1].ToString()), 3));
            }

            return retorno;
        }


        /// <summary>
        /// Unlike the coupon version, both ends of the range are inclusive here, so 100 to 105
        /// covers launches 100 to 105, and there is no extra id list.
        /// </summary>
        public static Dictionary<int,double> ObterQuantidadeTotalCombustiveisVendidosPorBicoEmIntervaloVendasLancamentoManual(int idVendaInicial, int idVendaFinal, List<ControleEncerrantesPAF> controlesEncerrantes)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ItemVendaLancamentoManual>()
                .CreateAlias("this.VendaLancamentoManual", "VendaLancamentoManual", NHibernate.SqlCommand.JoinType.InnerJoin)
                .Add(Restrictions.Ge("VendaLancamentoManual.Id", idVendaInicial))
                .Add(Restrictions.Le("VendaLancamentoManual.Id", idVendaFinal))
                .Add(Restrictions.IsNotNull("this.Bico"));
            if (Util.IsNullOrEmpty(controlesEncerrantes) == false)
            {
                criteria.CreateAlias("this.Abastecimento", "Abastecimento", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

                Disjunction condicoesAbastecimentosTurnoAtual = Restrictions.Disjunction();

                foreach (ControleEncerrantesPAF controle in controlesEncerrantes)
                {
                    condicoesAbastecimentosTurnoAtual.Add(Restrictions.And(Restrictions.Eq("this.Bico.Id", controle.Bico.Id),
                        Restrictions.Gt("Abastecimento.IdAbastecimentoPendente", controle.IdUltimoAbastecimentoPendente)));
                }

                criteria.Add(Restrictions.Or(
                        Restrictions.IsNull("this.Abastecimento.Id"),
                        condicoesAbastecimentosTurnoAtual)
                    );
            }

            criteria.SetProjection(Projections.ProjectionList()
                .Add(Projections.Alias(Projections.GroupProperty("this.Bico.Id"), "GrupoBico"))
                .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
                );

            IList result = criteria.List();
            Dictionary<int, double> retorno = new Dictionary<int, double>();

            foreach (Object[] item in result)
            {
                retorno.Add(Util.ToInt32(item[0].ToString()), Math.Round(Util.ToDouble(item[1].ToString()), 3));
            }

            return retorno;
        }

        /// <summary>
        /// Sums sold quantity per product id for the last cashier's turn, or from that turn onward,
        /// adding kit component movements to direct item sales; with no last cashier it returns an
        /// empty dictionary without querying.
        /// </summary>
        public static Dictionary<int, double> ObterQuantidadeTotalProdutosVendidosNoTurno(List<int> idsProdutos, int idLocalEstoque, bool apenasVendasBaixadasDoLocalEstoque, bool considerarVendasTurnosPosteriores)
        {
            if (Sistema.UltimoCaixa == null)
            {
                return new Dictionary<int, double>();
            }

            ICriteria criteria,
                criteriaMovimentoEstoqueComponentesKit;
            Dictionary<int, double> retorno = new Dictionary<int, double>();
            // Product ids are sent in IN clauses of at most 1500 values; the loop repeats until
            // the last chunk, or the single unfiltered pass, sets executarConsulta.
            int maxInQueryOracleLimit = 1500;
            bool executarConsulta = false;

            do
            {
                List<int> idsProdutosSelect = new List<int>();

                // Direct items count from finalized and also cancelled sales, as long as the item
                // is normal and not flagged as a kit item; kit sales are counted through their
                // components in the second query.
                criteria = Sistema.Sessao.CreateCriteria<ItemVenda>()
                    .CreateAlias("this.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin)
                    .CreateAlias("Venda.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin)
                    .Add(Restrictions.Or(
                        Restrictions.Eq("Venda.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesVenda.Finalizada),
                        Restrictions.Eq("Venda.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesVenda.Cancelada)
                    ))
                    .Add(Restrictions.Eq("this.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Normal))
                    .Add(Restrictions.Eq("this.ItemVendaReferenteKitProdutos", false));

                // Later turns means a later date, or the same date with an equal or higher turn;
                // with the last cashier at turn 2 on a given day, turn 1 of that day is excluded
                // and turn 1 of the next day is included.
                if (considerarVendasTurnosPosteriores)
                {
                    criteria.Add(
                        Restrictions.Or(
                            Restrictions.Gt("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                            Restrictions.And(
                                Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                                Restrictions.Ge("Caixa.Turno", Sistema.UltimoCaixa.Turno)
                            )
                        )
                    );
                }
                else
                {
                    criteria.Add(Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento));
                    criteria.Add(Restrictions.Eq("Caixa.Turno", Sistema.UltimoCaixa.Turno));
                }

                // The location filter applies only when the flag is set and the id is positive.
                if (apenasVendasBaixadasDoLocalEstoque && idLocalEstoque > 0)
                {
                    criteria.Add(Restrictions.Eq("this.IdLocalEstoque", idLocalEstoque));
                }

                // No id list means every product with a positive id, queried in a single pass.
                if (Util.IsNullOrEmpty(idsProdutos))
                {
                    criteria.Add(Restrictions.IsNotNull("this.Produto"))
                        .Add(Restrictions.Gt("this.Produto.Id", 0));

                    executarConsulta = true;
                }
                else
                {
                    // The caller's list is consumed in place. With 3200 ids, pass one queries ids
                    // 0 to 1499 and removes them, pass two does the same with the next 1500, and
                    // pass three queries the remaining 200 and ends the loop, leaving those 200 in
                    // the caller's list. Ids must be distinct across chunks, since Add below
                    // throws on a key left by an earlier pass.
                    if (idsProdutos.Count > maxInQueryOracleLimit)
                    {
                        idsProdutosSelect = idsProdutos.GetRange(0, maxInQueryOracleLimit);
                        idsProdutos.RemoveRange(0, maxInQueryOracleLimit);
                    }
                    else
                    {
                        idsProdutosSelect = idsProdutos;
                        executarConsulta = true;
                    }

                    criteria.Add(Restrictions.In("this.Produto.Id", (ICollection)idsProdutosSelect));
                }

                criteria.SetProjection(Projections.ProjectionList()
                    .Add(Projections.Alias(Projections.GroupProperty("this.Produto.Id"), "GrupoProduto"))
                    .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
                    );

                IList resultadoConsultaItens = criteria.List();

                foreach (Object[] item in resultadoConsultaItens)
                {
                    retorno.Add(Util.ToInt32(item[0].ToString()), Math.Round(Util.ToDouble(item[1].ToString()), 3));
                }

                // Kit items contribute the QuantidadeMovimentada of each component, grouped by
                // component product, under the same sale, turn and location rules as the item
                // query.
                criteriaMovimentoEstoqueComponentesKit = Sistema.Sessao.CreateCriteria<MovimentoEstoqueLocalComponentesKits>()
                    .CreateAlias("this.ItemVenda", "ItemVenda", NHibernate.SqlCommand.JoinType.InnerJoin)
                    .CreateAlias("ItemVenda.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin)
                    .CreateAlias("Venda.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin)
                    .Add(Restrictions.Or(
                        Restrictions.Eq("Venda.SituacaoNumerica", (short)SituacoesVenda.Finalizada),
                        Restrictions.Eq("Venda.SituacaoNumerica", (short)SituacoesVenda.Cancelada)
                    ))
                    .Add(Restrictions.Eq("ItemVenda.SituacaoNumerica", (short)global::Melnorel.RenlaZa.Data.Enum.SituacoesItemVenda.Normal))
                    .Add(Restrictions.Eq("ItemVenda.ItemVendaReferenteKitProdutos", true));

                if (considerarVendasTurnosPosteriores)
                {
                    criteriaMovimentoEstoqueComponentesKit.Add(
                        Restrictions.Or(
                            Restrictions.Gt("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                            Restrictions.And(
                                Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                                Restrictions.Ge("Caixa.Turno", Sistema.UltimoCaixa.Turno)
                            )
                        )
                    );
                }
                else
                {
                    criteriaMovimentoEstoqueComponentesKit.Add(Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento));
                    criteriaMovimentoEstoqueComponentesKit.Add(Restrictions.Eq("Caixa.Turno", Sistema.UltimoCaixa.Turno));
                }

                if (apenasVendasBaixadasDoLocalEstoque && idLocalEstoque > 0)
                {
                    criteriaMovimentoEstoqueComponentesKit.Add(Restrictions.Eq("this.LocalEstoque.Id", idLocalEstoque));
                }

                // This empty check matches the item query's unfiltered case, since
                // idsProdutosSelect stays empty only when no id list was given.
                if (Util.IsNullOrEmpty(idsProdutosSelect))
                {
                    criteriaMovimentoEstoqueComponentesKit.Add(Restrictions.IsNotNull("this.ProdutoComponente"))
                        .Add(Restrictions.Gt("this.ProdutoComponente.Id", 0));

                    executarConsulta = true;
                }
                else
                {
                    criteriaMovimentoEstoqueComponentesKit.Add(Restrictions.In("this.ProdutoComponente.Id", (ICollection)idsProdutosSelect));
                }

                criteriaMovimentoEstoqueComponentesKit.SetProjection(Projections.ProjectionList()
                        .Add(Projections.Alias(Projections.GroupProperty("this.ProdutoComponente.Id"), "GrupoProduto"))
                        .Add(Projections.Alias(Projections.Sum("this.QuantidadeMovimentada"), "SomaQuantidade"))
                        );

                resultadoConsultaItens = criteriaMovimentoEstoqueComponentesKit.List();

                foreach (Object[] item in resultadoConsultaItens)
                {
                    int idProduto = Util.ToInt32(item[0].ToString());
                    double quantidadeVenda = Util.ToDouble(item[1].ToString());

                    // Components may match products already summed from direct items, so values
                    // are merged and rounded as in the nozzle merge instead of being added with
                    // Add.
                    if (retorno.ContainsKey(idProduto) == false)
                    {
                        retorno.Add(idProduto, 0);
                    }

                    retorno[idProduto] = Math.Round(retorno[idProduto] + Math.Round(quantidadeVenda, 3), 3);
                }
            }
            while (executarConsulta == false);

            return retorno;
        }

        public static string ObterCodigoFiscalItem(TiposEntidadeItemVenda tipoEntidade, object entidade)
        {
            return CacheDados.ObterCodigoFiscalItem(tipoEntidade, entidade);
        }

        /// <summary>
        /// Both this method and ObterCodigoFiscalItem pass their arguments straight to the
        /// CacheDados methods of the same name.
        /// </summary>
        public static double CalcularValorTotalItem(double quantidade, double precoUnitario, bool arredondar)
        {
            return CacheDados.CalcularValorTotalItem(quantidade, precoUnitario, arredondar);
        }

        /// <summary>
        /// Totals the quantity of the normal items in the given sale that refer to the entity; a
        /// null sale gives 0, and the sum is rounded to three places.
        /// </summary>
        private static Double consultarQuantidadeTotalItemVendaAtual(TiposEntidadeItemVenda tipoEntidade, int idEntidade,
            global::Melnorel.RenlaZa.Data.Venda venda)
        {
            Double quantidade = 0;

            if (venda != null)
            {
                foreach (ItemVenda item in venda.Itens)
                {
                    if (item.Situacao == SituacoesItemVenda.Normal)
                    {
                        // && binds tighter than ||, so each line is a separate case. The fuel and
                        // lubricant types are both matched against the item's Combustivel, so two
                        // items of 1.5 and 2.25 for the same fuel give 3.75.
                        if (tipoEntidade == TiposEntidadeItemVenda.Produto && item.Produto != null && item.Produto.Id == idEntidade
                            || tipoEntidade == TiposEntidadeItemVenda.Servico && item.Servico != null && item.Servico.Id == idEntidade
                            || (tipoEntidade == TiposEntidadeItemVenda.Combustivel || tipoEntidade == TiposEntidadeItemVenda.Lubrificante) && item.Combustivel != null && item.Combustivel.Id == idEntidade)
                        {
                            quantidade = quantidade + item.Quantidade;
                        }
                    }
                }
            }

            return Math.Round(quantidade, 3);
        }

        /// <summary>
        /// Runs DAO.LimparSessaoAcessoBancoDados on the shared session and then returns a criteria
        /// for Venda with no restrictions added, so the clearing step always happens before the
        /// caller can use the query.
        /// </summary>
        private static ICriteria obterCriteriaPesquisaReplicacaoPendente(Boolean recuperarCliente, Boolean recuperarConveniado, Boolean recuperarVeiculo, Boolean recuperarDadosItens)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return Sistema.Sessao.CreateCriteria<global::Melnorel.RenlaZa.Data.Venda>();
        }


        #endregion
   }
}
