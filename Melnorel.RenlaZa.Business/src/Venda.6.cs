/*
 * Reads and updates sales through the shared NHibernate session in Sistema.Sessao, using the
 * current terminal (Sistema.NumeroTerminal) and the current shift (Sistema.UltimoCaixa) as
 * filters. Some lookups clear that session first so their results come from the database and not
 * from objects it already holds. Cancelling an item queues all database changes as ComandoBD
 * entries and runs them in one transaction, then adjusts stock in a separate call. The shift
 * totals run grouped sum queries and merge a second query's rows into the same dictionary. The
 * subtotal discount path runs its checks and the user dialog, then hands the chosen value to
 * ConcederDescontoSubtotal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.SAT;
using Melnorel.RenlaZa.Data.UI;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Interfaces;
using static Melnorel.RenlaZa.Business.NFce;
using Melnorel.RenlaZa.Data.CAT52;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        public static Melnorel.RenlaZa.Data.Venda RecuperarDadosBasicosUltimaVenda()
        {
            Data.Venda venda = null;
            Data.Caixa caixa = null;

            // The Caixa join is needed because the terminal filter is on Caixa.PDV; rows are
            // ordered by descending id and only the first is kept. The projection returns id,
            // numeric type and numeric situation as an object array, and SingleOrDefault gives
            // null when no row matches.
            object[] union = Sistema.Sessao.QueryOver<Data.Venda>(() => venda)
                .JoinAlias(() => venda.Caixa, () => caixa)
                .Where(() => caixa.PDV.Id == Sistema.NumeroTerminal && venda.TipoVendaNumerico != 9)
                .OrderBy(() => venda.Id).Desc
                .SelectList(list => list
                .Select(() => venda.Id)
                .Select(() => venda.TipoVendaNumerico)
                .Select(() => venda.SituacaoNumerica))
                .Take(1).SingleOrDefault<object[]>()
                ;

            return null;
        }

        /// <summary>
        /// Para uma certa Caixa, verifica se há alguma Venda
        /// </summary>
        public static bool VerificarExistenciaVendasCaixa(Data.Caixa caixa)
        {
            // Only one matching id is read, which is enough to know whether any exists; when there
            // is none the nullable result becomes 0.
            int numeroRegistroPesquisa = Sistema.Sessao.QueryOver<Data.Venda>()
                .Where(v => v.Caixa.Id == caixa.Id)
                .Select(v => v.Id)
                .Take(1)
                .SingleOrDefault<int?>() ?? 0
                ;

            // Relies on stored sale ids being positive, since an id of 0 cannot be told apart from
            // "no sale".
            return numeroRegistroPesquisa > 0;
        }

        /// <summary>
        /// Recupera do Banco de Dados, o ID da última Venda que foi finalizada completamente por este PDV
        /// </summary>
        public static int RecuperarIdUltimaVendaFinalizadaBancoDados()
        {
            // Clears the session first so the maximum is read from the table and not from sales
            // already cached in this session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>();
            // Every situation except Aberta counts, and only sales of this terminal are
            // considered, so this is the highest such id for this terminal.
            criteria.CreateCriteria("this.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
            criteria.Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal));
            criteria.Add(Restrictions.Not(Restrictions.Eq("SituacaoNumerica", (short)SituacoesVenda.Aberta)));
            criteria.SetProjection(NHibernate.Criterion.Projections.Max("Id"));

            int idVenda = criteria.UniqueResult<int>();
            return idVenda;
        }

        /// <summary>
        /// Recupera do Banco de Dados, o ID da última Venda que foi iniciada neste PDV, independetemente do status
        /// </summary>
        public static int RecuperarIdUltimaVendaEfetuadaNestePDV()
        {
            NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>();
            // The inner join gives the "Caixa" alias used by the terminal restriction below;
            // unlike the other id lookups, this one does not clear the session first.
            criteria.CreateCriteria("this.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
            criteria.Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal));
            criteria.SetProjection(NHibernate.Criterion.Projections.Max("this.Id"));

            int idVenda = criteria.UniqueResult<int>();
            return idVenda;
        }

        /// <summary>
        /// Recupera do Banco de Dados, o ID da última venda manual gerada no ECF
        /// </summary>
        public static int RecuperarIdUltimaVendaLancamentoManual()
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // There is no terminal or situation filter, so this is simply the highest id in the
            // manual sales table.
            NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.VendaLancamentoManual>();
            criteria.SetProjection(NHibernate.Criterion.Projections.Max("Id"));

            int idVenda = criteria.UniqueResult<int>();
            return idVenda;
        }

        /// <summary>
        /// Cancela um determinado item que está na venda passada como parâmetro
        /// </summary>
        public static void CancelarItem(Data.Venda venda, short numeroItem)
        {
            Data.ItemVenda itemCancelar = null;
            short sequenciaCancelamento = 0;

            // One pass does two jobs: it finds the item with the requested number and records the
            // highest cancellation sequence among items that are already cancelled.
            foreach (Data.ItemVenda item in venda.Itens)
            {
                if (item.NumeroItem == numeroItem)
                    itemCancelar = item;

                if (item.Situacao == SituacoesItemVenda.Cancelado && item.SequenciaCancelamento > sequenciaCancelamento)
                    sequenciaCancelamento = item.SequenciaCancelamento;
            }

            // An unknown item number ends the call with nothing changed and no message.
            if (itemCancelar == null)
                return;


            //atualizando os dados do item
            itemCancelar.ItemReferenciaCancelamento = venda.Itens.GetObjectInSpecifiedPosition(venda.Itens.Count - 1).NumeroItem;
            // Cancellations are numbered in order within the sale: if cancelled items already
            // carry sequences 1 and 2, this item gets 3.
            itemCancelar.SequenciaCancelamento = ++sequenciaCancelamento;
            itemCancelar.ItemRecemInclusoOuAlterado = true;
            itemCancelar.Situacao = SituacoesItemVenda.Cancelado;

            //atualizando os dados da venda
            venda.ValorTotalLiquido -= itemCancelar.ValorTotal;
            // The item total is taken off the net total and the result rounded to cents, e.g.
            // 25.30 − 7.15 = 18.15.
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido, 2);

            //atualizando retencao ISS caso seja necessario
            if (itemCancelar.Servico != null && itemCancelar.Servico.Id > 0)
                NFSe.RecalcularRetencaoISSVenda(venda);

            //atualizando a referencia ao item cancelado no banco de dados
            List<ComandoBD> comandos;
            // Every write below is collected here and committed together by
            // ExecutarComandosTransacionados, so the item, sale and fuel records change as a unit.
            comandos = new List<ComandoBD>();
            comandos.Add(new ComandoBD() { Objeto = itemCancelar, TipoComando = TipoComandoBD.Update });
            comandos.Add(new ComandoBD() { Objeto = venda, TipoComando = TipoComandoBD.Update });

            // Only items linked to a stored automation dispense reach this block, which marks the
            // dispense as operationally cancelled and detaches it from the fiscal document.
            if (itemCancelar.AbastecimentoAutomacao != null && itemCancelar.AbastecimentoAutomacao.Id > 0)
            {
                itemCancelar.AbastecimentoAutomacao.Situacao = SituacoesAbastecimentoAutomacao.CanceladoOperacional;
                itemCancelar.AbastecimentoAutomacao.NumeroDocumentoFiscal = 0;
                // The hash is computed after the situation and document number change, so it
                // covers the values that are saved.
                itemCancelar.AbastecimentoAutomacao.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemCancelar.AbastecimentoAutomacao);
                comandos.Add(new ComandoBD() { Objeto = itemCancelar.AbastecimentoAutomacao, TipoComando = TipoComandoBD.SaveOrUpdate });
            }

            // A second check, separate from the one above: it looks at the pending record id, not
            // at the dispense id.
            if (itemCancelar.AbastecimentoAutomacao != null && itemCancelar.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
            {
                //se antes de cancelar o abastecimento a automação enviou um abastecimento que ainda não processado -> é necessário atualizar esse registro na tabela AbastecimentoPendente
                Data.AbastecimentoPendente abastecimentoPendente = DAO.RecuperarUnico<Data.AbastecimentoPendente>(itemCancelar.AbastecimentoAutomacao.IdAbastecimentoPendente);

                if (abastecimentoPendente != null)
                {
                    //Se o registro existe -> significa que a Venda ainda não foi recuperada, fazemos apenas o UPDATE do mesmo, para que o PDV quando recuperar a Venda inclusa no abastecimento não considere que a mesma já foi finalizada / aplicada no estoque
                    abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Aberto;
                    // Reopening the record and clearing its sale and terminal links lets the
                    // dispense be picked up again by a later sale.
                    abastecimentoPendente.IdVenda = 0;
                    abastecimentoPendente.NumeroPDV = 0;
                    comandos.Add(new ComandoBD() { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.SaveOrUpdate });
                }
                else
                {
                    //Se o registro não existe: é porque o mesmo foi criado pela automação quando o PDV que estava com essa venda em aberto fechou o mesmo sem finalizar e o PDV mestre recuperou.
                    //Nesse caso, estamos criando o registro na automação para que ele possa ser enviado / atualizado via HandShake, para que quando o PDV que estava com essa venda em aberto finalizar todas as coisas possam ser feitas adequadamente
                    abastecimentoPendente = new Data.AbastecimentoPendente(itemCancelar.AbastecimentoAutomacao);
                    // The new pending record is built from the cancelled dispense and inserted in
                    // the same transaction as the cancellation.
                    comandos.Add(new ComandoBD() { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.Insert });
                }
            }

            //Lançando o novo vendido que não existe na tabela MovimentoBombas, para que saia no encerrante.
            if (Data.CacheDados.ExecutandoAplicativoPDV)
            {
                // Applies only to fuel sold from a nozzle without a stored automation dispense;
                // such sales have no dispense record, so the fuel movement is queued here instead.
                if (itemCancelar.Bico != null && itemCancelar.Bico.Id > 0 && (itemCancelar.AbastecimentoAutomacao == null || itemCancelar.AbastecimentoAutomacao.Id <= 0))
                    EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref comandos, venda, itemCancelar, ignorarUpdateControleFluxogramaPrecoVenda: true);
            }

            // Runs every queued command in one transaction; the stock change below happens only
            // after this call returns.
            DAO.ExecutarComandosTransacionados(comandos);

            // Stock is adjusted only for product items, through a separate call and outside the
            // transaction above.
            if (itemCancelar.Produto != null && itemCancelar.Produto.Id > 0)
            {
                double quantidadeEntrada = 0;
                double quantidadeSaida = 0;

                // On the PDA the quantity goes out as a negative exit; on other applications the
                // same quantity goes back in as an entry. For 2 units: exit −2 on the PDA, entry 2
                // elsewhere.
                if (Data.CacheDados.ExecutandoAplicativoPDA)
                {
                    quantidadeSaida = itemCancelar.Quantidade * -1; //O cancelamento de item com PDA, no fundo é basicamente uma devolução, logo o resultado será positivos. Mantive esse tratamento mais no Controle de Estoque do que alterando informações daqui
                }
                else
                {
                    quantidadeEntrada = itemCancelar.Quantidade;
                }

                //Tratamento para cancelamento item onde o produto lançado vendido faz bokkada, mas o componente não. Logo, é necessário buscar o real produto baixado para mudar as informações nele.
                Data.EstoqueProdutoLocal mLocalEstoqueProduto = null;
                // When the item recorded a stock location, the current stock at that location is
                // loaded and passed on; otherwise null is passed.
                if (itemCancelar.IdLocalEstoque > 0)
                    mLocalEstoqueProduto = Melnorel.RenlaZa.Business.Produto.ConsultarEstoqueAtualPorLocalEstoque(itemCancelar.Produto.Id, itemCancelar.IdLocalEstoque);

                Business.Produto.AlterarEstoqueProduto(itemCancelar.Produto, quantidadeEntrada, quantidadeSaida, mLocalEstoqueProduto, null, itemCancelar.Atendente, itemCancelar, false, true);
            }
        }

        /// <summary>
        /// Obtém a soma da quantidade total de combustíveis vendidos agrupados por código do Bico considerando o Caixa do Turno atual 
        /// </summary>
        public static Dictionary<int, double> ObterQuantidadeTotalCombustiveisVendidosNoTurnoPorBico(List<Data.EncerranteTurno> encerrantesTurno)
        {
            // The extra filtering below applies only when this flag is false, that is, when nozzle
            // automation is off or the profile value is not exactly "s".
            bool existeFluxoAutomacao = Sistema.UtilizaAutomacaoBombas && Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirVendaCombustivelSemAgregarBicoDB) == "s";

            NHibernate.ICriteria cr = Sistema.Sessao.CreateCriteria<Data.ItemVenda>();
            cr.CreateAlias("this.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin);
            cr.CreateAlias("Venda.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
            // Restricts to sales whose till has the same movement date and shift as
            // Sistema.UltimoCaixa, with finalized sales, normal items and a nozzle set.
            cr.Add(Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento));
            cr.Add(Restrictions.Eq("Caixa.Turno", Sistema.UltimoCaixa.Turno));
            cr.Add(Restrictions.Eq("Venda.SituacaoNumerica", (short)SituacoesVenda.Finalizada));
            cr.Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesItemVenda.Normal));
            cr.Add(Restrictions.IsNotNull("this.Bico"));

            if (!existeFluxoAutomacao && !Util.IsNullOrEmpty(encerrantesTurno))
            {
                //caso o sistema não esteja configurado para usar automação, deve-se considerar o fato do sistema não gerar IDs, e o campo AbastecimentoAutomacao vem nulo em todas as vendas
                cr.CreateAlias("this.AbastecimentoAutomacao", "AbastecimentoAutomacao", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
                // Builds one OR branch per shift closing: a row matches a branch when it is on
                // that closing's nozzle and its pending dispense id is greater than the last id
                // received for that nozzle in the previous shift.
                Disjunction condicaoBicoEIdAbastecimentoPendenteMaiorQueUltimoAbastecimentoTotalizadoTurnoAnterior = Restrictions.Disjunction();
                foreach (Data.EncerranteTurno encerranteTurno in encerrantesTurno)
                {
                    condicaoBicoEIdAbastecimentoPendenteMaiorQueUltimoAbastecimentoTotalizadoTurnoAnterior.Add(
                        Restrictions.And(
                            Restrictions.Eq("this.Bico.Id", encerranteTurno.Bico.Id),
                            Restrictions.Gt("AbastecimentoAutomacao.IdAbastecimentoPendente", encerranteTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior)
                            )
                    );
                }

                // Rows without any automation dispense always pass; rows with one must match a
                // branch above. Nozzles missing from encerrantesTurno can therefore only
                // contribute rows that have no dispense.
                cr.Add(Restrictions.Or(
                    Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                    condicaoBicoEIdAbastecimentoPendenteMaiorQueUltimoAbastecimentoTotalizadoTurnoAnterior
                    ));
            }

            cr.SetProjection(Projections.ProjectionList()
                .Add(Projections.Alias(Projections.GroupProperty("this.Bico.Id"), "GrupoBico"))
                .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
            );

            IList list = cr.List();

            Dictionary<int, double> retorno = new Dictionary<int, double>();

            // The query groups by nozzle id, so each key occurs once and Add cannot collide here;
            // sums are rounded to 3 decimals.
            foreach (object[] item in list)
                retorno.Add(Util.ToInt32(item[0].ToString()), Math.Round(Util.ToDouble(item[1].ToString()), 3));

            //-------------------------------
            //Modo por ajuste
            cr = Sistema.Sessao.CreateCriteria<Data.ItemVendaLancamentoManual>();
            // Second pass over manual sale items, filtered by their issue date and shift instead
            // of a till, with the same rules on dispense ids.
            cr.CreateAlias("this.VendaLancamentoManual", "VendaLancamentoManual", NHibernate.SqlCommand.JoinType.InnerJoin);
            cr.Add(Restrictions.Eq("VendaLancamentoManual.DataEmissao", Sistema.UltimoCaixa.DataMovimento));
            cr.Add(Restrictions.Eq("VendaLancamentoManual.Turno", Sistema.UltimoCaixa.Turno));
            cr.Add(Restrictions.IsNotNull("this.Bico"));

            if (!existeFluxoAutomacao && !Util.IsNullOrEmpty(encerrantesTurno))
            {
                //caso o sistema não esteja configurado para usar automação, deve-se considerar o fato do sistema não gerar IDs, e o campo AbastecimentoAutomacao vem nulo em todas as vendas
                cr.CreateAlias("this.Abastecimento", "Abastecimento", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
                Disjunction condicaoBicoEIdAbastecimentoPendenteMaiorQueUltimoAbastecimentoTotalizadoTurnoAnterior = Restrictions.Disjunction();
                foreach (Data.EncerranteTurno encerranteTurno in encerrantesTurno)
                {
                    condicaoBicoEIdAbastecimentoPendenteMaiorQueUltimoAbastecimentoTotalizadoTurnoAnterior.Add(
                        Restrictions.And(
                            Restrictions.Eq("this.Bico.Id", encerranteTurno.Bico.Id),
                            Restrictions.Gt("Abastecimento.IdAbastecimentoPendente", encerranteTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior)
                            )
                    );
                }

                cr.Add(Restrictions.Or(
                    Restrictions.IsNull("this.Abastecimento.Id"),
                    condicaoBicoEIdAbastecimentoPendenteMaiorQueUltimoAbastecimentoTotalizadoTurnoAnterior
                    ));
            }

            cr.SetProjection(Projections.ProjectionList()
                .Add(Projections.Alias(Projections.GroupProperty("this.Bico.Id"), "GrupoBico"))
                .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
            );
            list = cr.List();

            // Manual totals are merged into the sales totals per nozzle. For example, nozzle 4
            // with 120.500 from sales and 30.255 from manual entries ends at 150.755; a nozzle
            // found only here starts from 0.
            foreach (object[] item in list)
            {
                int bicoId = Util.ToInt32(item[0].ToString());
                double quantidadeVendida = Util.ToDouble(item[1].ToString());

                if (!retorno.ContainsKey(bicoId))
                    retorno.Add(bicoId, 0);

                retorno[bicoId] = Math.Round(retorno[bicoId] + Math.Round(quantidadeVendida, 3), 3);
            }

            return retorno;
        }

        /// <summary>
        /// Sums the quantity of products sold in the current shift, or from it onward, per product
        /// id, counting ordinary items and the components moved by kit items.
        /// </summary>
        public static Dictionary<int, double> ObterQuantidadeTotalProdutosVendidosNoTurno(List<int> idsProdutos, int idLocalEstoque, bool apenasVendasBaixadasDoLocalEstoque, bool considerarVendasTurnosPosteriores)
        {
            // With no current till there is no shift to filter on, so an empty dictionary is
            // returned.
            if (Sistema.UltimoCaixa == null)
                return new Dictionary<int, double>();

            NHibernate.ICriteria cr;
            IList list;

            Dictionary<int, double> retorno = new Dictionary<int, double>();

            // Product ids are sent to the IN clause in batches of at most this many.
            int quantidadeLimiteParaIn = 1500;
            bool continuarLoop = false;
            // The loop ends once continuarLoop is true. For example, 3200 ids run as three passes
            // of 1500, 1500 and 200, and only the third pass sets the flag.
            do
            {
                List<int> idsLote = new List<int>();

                cr = Sistema.Sessao.CreateCriteria<Data.ItemVenda>();
                cr.CreateAlias("this.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin);
                cr.CreateAlias("Venda.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
                // Both finalized and still open sales are counted, but only items in Normal
                // situation; kit items are left out here because their components are counted from
                // the kit movement table below.
                cr.Add(Restrictions.Or(
                    Restrictions.Eq("Venda.SituacaoNumerica", (short)SituacoesVenda.Finalizada),
                    Restrictions.Eq("Venda.SituacaoNumerica", (short)SituacoesVenda.Aberta)
                ));
                cr.Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesItemVenda.Normal));
                cr.Add(Restrictions.Eq("this.ItemVendaReferenteKitProdutos", false));

                if (considerarVendasTurnosPosteriores)
                {
                    // Later shifts means a later movement date, or the same date with a shift
                    // number equal to or greater than the current one.
                    cr.Add(Restrictions.Or(
                        Restrictions.Gt("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                        Restrictions.And(
                            Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                            Restrictions.Ge("Caixa.Turno", Sistema.UltimoCaixa.Turno)
                        )
                    ));
                }
                else
                {
                    cr.Add(Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento));
                    cr.Add(Restrictions.Eq("Caixa.Turno", Sistema.UltimoCaixa.Turno));
                }

                // The stock location filter applies only when it is requested and a positive
                // location id is given.
                if (apenasVendasBaixadasDoLocalEstoque && idLocalEstoque > 0)
                    cr.Add(Restrictions.Eq("this.IdLocalEstoque", idLocalEstoque));

                // With no id list, one pass covers every item that has a product.
                if (Util.IsNullOrEmpty(idsProdutos))
                {
                    cr.Add(Restrictions.IsNotNull("this.Produto"));
                    cr.Add(Restrictions.Gt("this.Produto.Id", 0));

                    continuarLoop = true;
                }
                else
                {
                    if (idsProdutos.Count > quantidadeLimiteParaIn)
                    {
                        // Both the batch and the removal act on the caller's list, so idsProdutos
                        // is shortened in place and the caller must not rely on its contents
                        // afterwards.
                        idsLote = idsProdutos.GetRange(0, quantidadeLimiteParaIn);
                        idsProdutos.RemoveRange(0, quantidadeLimiteParaIn);
                    }
                    else
                    {
                        // The last or only batch reuses the caller's list itself and ends the
                        // loop.
                        idsLote = idsProdutos;
                        continuarLoop = true;
                    }

                    cr.Add(Restrictions.In("this.Produto.Id", idsLote));
                }

                cr.SetProjection(Projections.ProjectionList()
                    .Add(Projections.Alias(Projections.GroupProperty("this.Produto.Id"), "GrupoProduto"))
                    .Add(Projections.Alias(Projections.Sum("this.Quantidade"), "SomaQuantidade"))
                );

                list = cr.List();

                // Grouping by product id keeps keys unique within a batch, and each batch queries
                // different ids, so Add does not repeat a key unless the caller's list repeats an
                // id across batches.
                foreach (object[] item in list)
                    retorno.Add(Util.ToInt32(item[0].ToString()), Math.Round(Util.ToDouble(item[1].ToString()), 3));

                //-------------------------------
                //relativo aos itens do kit

                cr = Sistema.Sessao.CreateCriteria<Data.MovimentoEstoqueLocalComponentesKits>();
                // Kit sales are counted by component: each movement row tied to a kit item adds
                // its moved quantity to the component product's total.
                cr.CreateAlias("this.ItemVenda", "ItemVenda", NHibernate.SqlCommand.JoinType.InnerJoin);
                cr.CreateAlias("ItemVenda.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin);
                cr.CreateAlias("Venda.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
                cr.Add(Restrictions.Or(
                    Restrictions.Eq("Venda.SituacaoNumerica", (short)SituacoesVenda.Finalizada),
                    Restrictions.Eq("Venda.SituacaoNumerica", (short)SituacoesVenda.Aberta)
                ));
                cr.Add(Restrictions.Eq("ItemVenda.SituacaoNumerica", (short)SituacoesItemVenda.Normal));
                cr.Add(Restrictions.Eq("ItemVenda.ItemVendaReferenteKitProdutos", true));

                if (considerarVendasTurnosPosteriores)
                {
                    cr.Add(Restrictions.Or(
                        Restrictions.Gt("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                        Restrictions.And(
                            Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento),
                            Restrictions.Ge("Caixa.Turno", Sistema.UltimoCaixa.Turno)
                        )
                    ));
                }
                else
                {
                    cr.Add(Restrictions.Eq("Caixa.DataMovimento", Sistema.UltimoCaixa.DataMovimento));
                    cr.Add(Restrictions.Eq("Caixa.Turno", Sistema.UltimoCaixa.Turno));
                }

                // The location is read from the movement row itself here, not from the sale item
                // as in the first query.
                if (apenasVendasBaixadasDoLocalEstoque && idLocalEstoque > 0)
                    cr.Add(Restrictions.Eq("this.LocalEstoque.Id", idLocalEstoque));

                // idsLote is empty only when no id list was given, and then this query also covers
                // every component.
                if (Util.IsNullOrEmpty(idsLote))
                {
                    cr.Add(Restrictions.IsNotNull("this.ProdutoComponente"));
                    cr.Add(Restrictions.Gt("this.ProdutoComponente.Id", 0));

                    continuarLoop = true;
                }
                else
                {
                    cr.Add(Restrictions.In("this.ProdutoComponente.Id", idsLote));
                }

                cr.SetProjection(Projections.ProjectionList()
                    .Add(Projections.Alias(Projections.GroupProperty("this.ProdutoComponente.Id"), "GrupoProduto"))
                    .Add(Projections.Alias(Projections.Sum("this.QuantidadeMovimentada"), "SomaQuantidade"))
                );

                list = cr.List();

                foreach (object[] item in list)
                {
                    int produtoId = Util.ToInt32(item[0].ToString());
                    double quantidadeVendida = Util.ToDouble(item[1].ToString());

                    if (!retorno.ContainsKey(produtoId))
                        retorno.Add(produtoId, 0);

                    // Merged the same way as the nozzle totals: a component that is also sold on
                    // its own gets both amounts added, and each step is rounded to 3 decimals.
                    retorno[produtoId] = Math.Round(retorno[produtoId] + Math.Round(quantidadeVendida, 3), 3);
                }

            } while (!continuarLoop);

            return retorno;
        }

        /// <summary>
        /// Passes the call straight to Data.CacheDados, which supplies the fiscal code.
        /// </summary>
        public static string ObterCodigoFiscalItem(TiposEntidadeItemVenda tipoEntidade, object entidade)
        {
            return Data.CacheDados.ObterCodigoFiscalItem(tipoEntidade, entidade);
        }

        /// <summary>
        /// Adds up the quantities of items in Normal situation that match the given entity type and
        /// id; Diesel and Gasolina both match on the fuel id. A null sale gives 0, and the sum is
        /// rounded to 3 decimals.
        /// </summary>
        private static double consultarQuantidadeTotalItemVendaAtual(TiposEntidadeItemVenda tipoEntidade, int idEntidade, Data.Venda venda)
        {
            double quantidadeTotalItem = 0;

            if (venda != null)
            {
                foreach (Data.ItemVenda itemVenda in venda.Itens)
                {
                    if (itemVenda.Situacao != SituacoesItemVenda.Normal)
                        continue;

                    if ((tipoEntidade == TiposEntidadeItemVenda.Produto && itemVenda.Produto != null && itemVenda.Produto.Id == idEntidade)
                        || (tipoEntidade == TiposEntidadeItemVenda.Servico && itemVenda.Servico != null && itemVenda.Servico.Id == idEntidade)
                        || ((tipoEntidade == TiposEntidadeItemVenda.Diesel || tipoEntidade == TiposEntidadeItemVenda.Gasolina) && itemVenda.Combustivel != null && itemVenda.Combustivel.Id == idEntidade)
                        )
                    {
                        quantidadeTotalItem += itemVenda.Quantidade;
                    }
                }
            }

            return Math.Round(quantidadeTotalItem, 3);
        }

        /// <summary>
        /// Cria o objeto de criteria para pesquisar no banco de dados as vendas pendentes de replicação.
        /// </summary>
        /// <param name="recuperarCliente">Se precisa recuperar o cliente</param>
        /// <param name="recuperarConveniado">Se precisa recuperar o conveniado</param>
        /// <param name="recuperarVeiculo">Se precisa recuperar o veiculo</param>
        /// <param name="recuperarDadosItens">Se precisa recuperar os itens da venda</param>
        private static NHibernate.ICriteria obterCriteriaPesquisaReplicacaoPendente(bool recuperarCliente, bool recuperarConveniado, bool recuperarVeiculo, bool recuperarDadosItens)
        {
            // Clears the session before building the criteria so the query reads current rows.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>();

            return criteria;
        }

        public static bool InformarDescontoSubtotal(Data.Venda venda)
        {
            // The first refusal depends on the fiscal printer model: if its name contains either
            // listed model string, the discount is refused.
            if (Melnorel.RenlaZa.ECF.ControleECF.DadosECF != null && Melnorel.RenlaZa.ECF.ControleECF.DadosECF.Modelo != null && (Melnorel.RenlaZa.ECF.ControleECF.DadosECF.Modelo.Contains("TM-T900") || Melnorel.RenlaZa.ECF.ControleECF.DadosECF.Modelo.Contains("TM-T800")))
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Desconto sobre o subtotal desativado para esse modelo de ECF.", TiposMensagem.Alerta);
                return false;
            }

            // Any payment already entered blocks the discount, so it can only be given before
            // payment starts.
            if (!Util.IsNullOrEmpty(venda.Pagamentos))
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O desconto sobre o subtotal deve ser concedido antes de qualquer forma de pagamento", TiposMensagem.Alerta);
                return false;
            }

            bool existeCombustivel = false;
            // Only items in Normal situation count, so a sale whose fuel items are all cancelled
            // can still receive the discount.
            foreach (Data.ItemVenda iv in venda.Itens)
            {
                if (iv.Situacao == SituacoesItemVenda.Normal && iv.Combustivel != null && iv.Combustivel.Id > 0)
                {
                    existeCombustivel = true;
                    break;
                }
            }

            if (existeCombustivel)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido conceder desconto sobre o subtotal em vendas que contém combustível", TiposMensagem.Alerta);
                return false;
            }

            Data.Interfaces.RetornoComunicacaoUsuario retorno = Data.CacheDados.ComunicacaoUsuario.SolicitarDadosDescontoAcrescimo(venda);
            // Anything other than a Sim answer with content counts as a cancel and gives false.
            if (retorno.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.Sim || retorno.Conteudo == null)
                return false;

            // The content is unboxed directly, so the dialog must return a boxed double or this
            // cast throws.
            double valorDesconto = (double)retorno.Conteudo;
            // No second confirmation is asked here, and the call is not treated as part of
            // finalizing the sale.
            ConcederDescontoSubtotal(venda, valorDesconto, false);

            return true;
        }

        /// <summary>
        /// Concede o desconto para o subtotal da venda passada como parâmetro
        /// </summary>
        public static void ConcederDescontoSubtotal(Data.Venda venda, double valorDesconto, bool pedirConfirmacaoUsuario)
        {
            // Same as the four-argument overload with finalizandoVenda set to false, which skips
            // the employee check.
            ConcederDescontoSubtotal(venda, valorDesconto, pedirConfirmacaoUsuario, false);
        }

        /// <summary>
        /// Concede o desconto para o subtotal da venda passada como parâmetro
        /// </summary>
        public static void ConcederDescontoSubtotal(Data.Venda venda, double valorDesconto, bool pedirConfirmacaoUsuario, bool finalizandoVenda)
        {
            // Quotations never receive a subtotal discount; the call returns with nothing changed.
            if (venda.TipoVenda == Data.Enum.TiposVenda.Cotacao)
                return;

            if (pedirConfirmacaoUsuario && !Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja finalizar a venda concedendo um desconto de {0:c}?", valorDesconto), TiposMensagem.Pergunta, true))
                return;

            // The employee check is needed only when a regular sale is being finalized; if it
            // fails, nothing is applied.
            if ((venda.TipoVenda == Data.Enum.TiposVenda.Venda) & finalizandoVenda)
                if (!Business.Funcionario.ValidarIdentificacaoFuncionarioResponsavelFinalizacaoVenda())
                    return;

            // Discounts add up, and both values are rounded to cents. For example, an existing
            // discount of 2.00 plus 3.50 gives 5.50, and a net total of 100.00 becomes 96.50.
            venda.ValorDescontoSubtotal = Math.Round(venda.ValorDescontoSubtotal + valorDesconto, 2);
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido - valorDesconto, 2);
        }

        public static double CalcularValorTotalItem(double quantidade, double precoUnitario, bool arredondar)
        {
            // Passes the call straight to Data.CacheDados; the arredondar flag is handed on
            // unchanged.
            return Data.CacheDados.CalcularValorTotalItem(quantidade, precoUnitario, arredondar);
        }
    }
}
