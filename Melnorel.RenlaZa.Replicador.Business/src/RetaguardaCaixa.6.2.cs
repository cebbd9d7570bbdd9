/*
 * Replicates one point-of-sale sale into the back-office database by building a list of SQL
 * commands and running them all in one call at the end. After schema checks and early exits, it
 * groups the sale's finished items into product and service movement rows, either merging them
 * into existing rows for the same day, shift, PDV, item and attendant or reserving new ids, and
 * links each item to a new VENDA_CFWIN header through ITEM_VENDA_CFWIN. When a sale that was
 * already replicated is now cancelled, it instead queues commands that subtract those quantities,
 * delete rows left at zero and flag the header as cancelled. It then decides whether a fiscal
 * document is needed and lets other methods of the class add fiscal, change and payment commands
 * to the same shared list. Only after the list has run does it copy the id mappings those methods
 * returned into the Replicador's shared dictionaries.
 */
using FluentNHibernate.Utils;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using System.ServiceProcess;
using Melnorel.RenlaZa.Data.Interfaces.DCP;
using Melnorel.RenlaZa.Data.ControladoresSB;
using System.Data.SqlClient;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Descreve o mapeamento dos dados entre o Retaguarda e o venda.CaixaWin, de forma que os processos de replicação entre ambos possam ser facilitados, 
    /// por meio do reaproveitamento de código, já que os métodos desta classe são agnósticos ao fluxo da replicação.
    /// Obs.: esta classe não deve se referir diretamente à nenhuma classe de qualquer parte do sistema. O único tipo de elementos que ela pode se referir
    /// possivelmente são os auto-implementados (namespace Melnorel.Commerce.Replicador) e os do tipo público (classes, enumerações, etc.)
    /// da camada Data, por exemplo.
    /// </summary>
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Builds every command for one sale and executes them together. The tipo argument matters
        /// only for Cancelamento. vendaLancamentoManual forces fiscal replication and supplies the
        /// number and series. reprocessandoTarefaComFalha is only passed on to the fiscal
        /// replication. Every early return happens before the final execution, so it leaves the
        /// back-office database untouched.
        /// </summary>
        private void processarVenda(Venda venda, TiposOperacaoReplicacao tipo, VendaLancamentoManual vendaLancamentoManual, Boolean reprocessandoTarefaComFalha)
        {
            // The table check runs before any other test, so an outdated schema throws even for
            // calls that would return at the next line.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("VENDA_CFWIN") == false || SQLUtil.VerificarExistenciaTabelaPFWin("ITEM_VENDA_CFWIN") == false)
                throw new Exception("Sua versão do PFWin não contém as tabelas necessárias para o funcionamento da replicação de dados. Atualize a versão.");

            // Cancellation tasks produce nothing here. Cancelled sales are recognised below
            // through venda.Situacao instead.
            if (tipo == TiposOperacaoReplicacao.Cancelamento) return;

            // A consumption or loss sale that has no recorded operation is logged as an activity
            // and as an error event, then skipped without writing anything.
            if (venda.TipoVenda == TiposVenda.PerdaConsumoProprio && verificarExistenciaRegistroOperacaoPerdaConsumoProprio(venda) == false)
            {
                String mensagemAbortarTarefa = string.Format("Abortando replicação da venda com ID {0}, pois ela refere-se a uma operação de Consumo Próprio que foi cancelada antes de sua finalização", venda.Id);
                Util.GerarLog(TiposLog.Atividade, mensagemAbortarTarefa);
                Melnorel.RenlaZa.Business.Sistema.RegistrarEvento(TipoRegistroEvento.Erro, mensagemAbortarTarefa);
                return;
            }

            // These two schema flags choose between the richer and the older forms of the queries
            // and inserts below. The ECF_CONSUMIDOR flag also changes how the fiscal decision is
            // made.
            Boolean existenciaCampoECFConsumidorChaveAcesso = SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "CHAVE_ACESSO");
            Boolean existenciaCampoMovimentoProdutoLocalEstoqueId = SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_PRODUTO", "LOCAL_ESTOQUE_ID");

            // comandosSQL collects every statement in order. Nothing is sent to the back office
            // until the single execution near the end of the method.
            List<string> comandosSQL = new List<string>();
            List<ItemVenda> listaItensFinalizados = new List<ItemVenda>();
            List<Int32> listaIDsProd = new List<Int32>();
            List<Int32> listaIDsServ = new List<Int32>();
            List<Int32> listaIDsPessoasAtendentes = new List<Int32>();
            // Refuels from the automation and fuel items without one are kept apart from product
            // and service items. They get their own ITEM_VENDA_CFWIN rows and never take part in
            // movement grouping.
            List<ItemVenda> listaAbastecimentosAutomacaoAssociar = new List<ItemVenda>();
            List<ItemVenda> listaItensCombustivelAssociar = new List<ItemVenda>();
            // Set only when a finished item carries a product id in the regular branch below. It
            // gates the product-movement lookup on the insert path.
            Boolean existemIDsProdNaoNulos = false;

            // Consumption or loss sales marked CanceladaFinalizado are handled as Finalizada from
            // here on. Their items are classified as in a normal finished sale, and the
            // cancellation logic below does not apply to them.
            if (venda.TipoVenda == TiposVenda.PerdaConsumoProprio && venda.Situacao == SituacoesVenda.CanceladaFinalizado)
                venda.Situacao = SituacoesVenda.Finalizada;

            // ToList iterates over a separate list rather than the sale's own collection. Only
            // items in the Finalizado state are used.
            foreach (ItemVenda item in venda.Itens.ToList())
            {
                // Fuel classification happens only when the whole sale is Finalizada. In a
                // cancelled sale, fuel items drop to the product/service branch and count only if
                // they carry a product or a service.
                if (item.Situacao == SituacoesItemVenda.Finalizado)
                {
                    listaItensFinalizados.Add(item);
                    // Automation refuels are checked first. A fuel item counts as manual fuel only
                    // when it has no automation refuel with a positive id.
                    if (venda.Situacao == SituacoesVenda.Finalizada && item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                        listaAbastecimentosAutomacaoAssociar.Add(item);
                    else if (venda.Situacao == SituacoesVenda.Finalizada && (item.AbastecimentoAutomacao == null || item.AbastecimentoAutomacao.Id <= 0) && item.Combustivel != null && item.Combustivel.Id > 0)
                        listaItensCombustivelAssociar.Add(item);
                    else
                    {
                        // A product takes precedence over a service. Ids are kept without
                        // duplicates because the lists later become SQL IN lists.
                        if (item.Produto != null && item.Produto.Id > 0)
                        {
                            existemIDsProdNaoNulos = true;
                            if (listaIDsProd.Contains(item.Produto.Id) == false)
                                listaIDsProd.Add(item.Produto.Id);
                        }
                        else if (item.Servico != null && item.Servico.Id > 0 && listaIDsServ.Contains(item.Servico.Id) == false)
                            listaIDsServ.Add(item.Servico.Id);
                    }

                    // Attendant ids come from every finished item, fuel items included. They
                    // restrict the older-schema movement queries.
                    if (item.Atendente != null && item.Atendente.Id > 0 && listaIDsPessoasAtendentes.Contains(item.Atendente.Id) == false)
                        listaIDsPessoasAtendentes.Add(item.Atendente.Id);
                }
            }

            // A finished sale with no finished items is logged and skipped. A cancelled sale with
            // no items continues, so its existing records can still be reversed.
            if (listaItensFinalizados.Count <= 0 && venda.Situacao == SituacoesVenda.Finalizada)
            {
                Melnorel.RenlaZa.Business.Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Abortando replicação de venda sem itens válidos (Id = " + venda.Id.ToString() + ")");
                return;
            }

            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            Boolean houveCancelamentoVendaParcialmenteFinalizadaPreviamente = false;
            Boolean vendaAntes_finalizada_PFWin_cancelada_agora = false;
            String tabelaAtual;
            String listaIDsProdStr = string.Empty;
            String listaIDsServStr = string.Empty;
            String listaIDsPessoasAtendentesStr = string.Empty;

            // Joined into comma lists, e.g. ids 10 and 12 become "10,12". An empty string marks
            // that there are no such items.
            if (listaIDsProd.Count > 0)
                listaIDsProdStr = string.Join(",", listaIDsProd);

            if (listaIDsServ.Count > 0)
                listaIDsServStr = string.Join(",", listaIDsServ);

            if (listaIDsPessoasAtendentes.Count > 0)
                listaIDsPessoasAtendentesStr = string.Join(",", listaIDsPessoasAtendentes);

            // Becomes true when the back office already holds a VENDA_CFWIN header for this sale.
            // IdVenda_PFWin keeps that header's id for the cancellation update.
            Boolean venda_existe_PFWin = false;
            Int32 IdVenda_PFWin = 0;
            List<Int32> listaIDsAbastAutomParaDelecao = null;
            // The sale is looked up by its point-of-sale id, company, PDV and the date part of its
            // CPU start time. Each result row is one ITEM_VENDA_CFWIN link, with the linked
            // movement quantities. Because of the inner join, a header with no item rows returns
            // nothing and the sale counts as absent.
            String cmdSQL_SELECT_Tab =
                "SELECT v.VENDA_CFWIN_ID as V_ID, v.SN_CANCELADA as V_CANC, i.MOVIMENTO_PRODUTO_ID as MP_ID, i.MOVIMENTO_SERVICO_ID as MS_ID, i.ABASTECIMENTO_AUTOMACAO_ID as AA_ID, i.CFWIN_ID as I_ID, mp.QTD_VENDA as MP_QTD, ms.QTDE as MS_QTD FROM VENDA_CFWIN v " +
                "INNER JOIN ITEM_VENDA_CFWIN i ON v.VENDA_CFWIN_ID = i.VENDA_CFWIN_ID " +
                "LEFT JOIN MOVIMENTO_PRODUTO mp ON (v.EMPRESA_ID = mp.EMPRESA_ID AND i.MOVIMENTO_PRODUTO_ID = mp.MOVIMENTO_PRODUTO_ID) " +
                "LEFT JOIN MOVIMENTO_SERVICO ms ON (v.EMPRESA_ID = ms.EMPRESA_ID AND i.MOVIMENTO_SERVICO_ID = ms.MOVIMENTO_SERVICO_ID) " +
                string.Format("WHERE v.CFWIN_ID = {0} AND v.EMPRESA_ID = {1} AND v.PDV_ID = {2} AND v.DATA_VENDA_CPU = '{3:yyyy-MM-dd}'", venda.Id, Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.DataHoraInicioOperacaoCPU);

            // The same result set is read again below to find the movements and automation refuels
            // to reverse.
            DataSet dsRegistrosAssociados = Replicador.ComunicacaoRetaguarda.ObterDados(cmdSQL_SELECT_Tab);

            if (!Util.IsEmpty(dsRegistrosAssociados) && !Util.IsEmpty(dsRegistrosAssociados.Tables[0]))
            {
                // Every row carries the same header id, so the first row is enough.
                IdVenda_PFWin = Replicador.Field<Int32>(dsRegistrosAssociados.Tables[0].Rows[0], "V_ID");
                venda_existe_PFWin = IdVenda_PFWin > 0;
            }

            if (venda_existe_PFWin)
            {
                // Reversal is needed only when the stored header is not yet flagged cancelled and
                // the sale is now Cancelada or CanceladaFinalizado. Both other cases end here: a
                // finished sale already present, and a cancellation already applied.
                houveCancelamentoVendaParcialmenteFinalizadaPreviamente = (Replicador.Field<Int16>(dsRegistrosAssociados.Tables[0].Rows[0], "V_CANC") != 1 && (venda.Situacao == SituacoesVenda.CanceladaFinalizado || venda.Situacao == SituacoesVenda.Cancelada));
                if (houveCancelamentoVendaParcialmenteFinalizadaPreviamente == false)
                {
                    String mensagemLogEvento = String.Format("Abortando replicação redundante desta venda (Id = {0}) - venda já existe no banco de dados do PFWin", venda.Id);
                    Util.GerarLog(TiposLog.Atividade, mensagemLogEvento);
                    Melnorel.RenlaZa.Business.Sistema.RegistrarEvento(TipoRegistroEvento.Erro, mensagemLogEvento);
                    return;
                }

                // Each automation refuel linked to the stored sale is queued for deletion when the
                // cancellation is applied. A null AA_ID fails the lifted comparison with zero and
                // is skipped.
                listaIDsAbastAutomParaDelecao = new List<int>();
                foreach (DataRow row in dsRegistrosAssociados.Tables[0].Rows)
                {
                    Int32? idAbastParaDelecao = Replicador.Field<Int32?>(row, "AA_ID");
                    if (idAbastParaDelecao > 0)
                        listaIDsAbastAutomParaDelecao.Add((Int32)idAbastParaDelecao);
                }
            }
            else if (venda.Situacao == SituacoesVenda.CanceladaFinalizado || venda.Situacao == SituacoesVenda.Cancelada)
            {
                //Situação em que a venda já foi finalizada no CaixaWin e mandada para o Retaguarda, porém em razão de alguma interrupção de
                //comunicação ou falha nela, não foi replicada para o banco do Retaguarda.
                vendaAntes_finalizada_PFWin_cancelada_agora = true;
            }

            // vendaID stays 0 on the cancellation path, because no new header is inserted there.
            Int32 vendaID = 0;
            DataSet dsConsultas;
            Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda> movimentosProdutoASeremAlterados;
            Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda> movimentosServicoASeremAlterados;

            // A sale cancelled before it ever reached the back office has no movements to create
            // or reverse, so this whole block is skipped. Its fiscal data later goes to the
            // cancellation table instead.
            if (!vendaAntes_finalizada_PFWin_cancelada_agora)
            {
                // Keyed by movement id, so several items mapped to the same movement row add up
                // into one entry and produce one UPDATE or INSERT.
                movimentosProdutoASeremAlterados = new Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda>();
                movimentosServicoASeremAlterados = new Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda>();

                // Reversal path. Quantities are gathered per movement that is already linked to
                // the stored sale, so they can be subtracted.
                if (houveCancelamentoVendaParcialmenteFinalizadaPreviamente)
                {
                    #region Adição e atualização de produtos que já tem MOVIMENTO_PRODUTO_ID associado

                    // The stored rows are scanned only when the current sale has at least one
                    // product item. A sale made only of services leaves the product reversal
                    // empty.
                    if (!Util.IsNullOrTrimEmpty(listaIDsProdStr))
                    {
                        foreach (DataRow row in dsRegistrosAssociados.Tables[0].Rows)
                        {
                            Int32? idMovProdAssoc = Replicador.Field<Int32?>(row, "MP_ID");
                            // A null MP_ID means that link points at a service or a refuel. It
                            // becomes 0 and is ignored.
                            Int32 idMovProd = idMovProdAssoc ?? 0;

                            if (idMovProd > 0)
                            {
                                int idItemVenda = Replicador.Field<Int32>(row, "I_ID");
                                ItemVenda itemVendaAssoc = null;
                                // Finds the finished item whose id equals the link's CFWIN_ID. A
                                // link whose item is no longer finished finds nothing, and its
                                // quantity is not subtracted.
                                foreach (ItemVenda itemVenda in listaItensFinalizados)
                                    if (itemVenda.Id == idItemVenda)
                                    {
                                        itemVendaAssoc = itemVenda;
                                        break;
                                    }

                                if (itemVendaAssoc != null)
                                {
                                    if (!movimentosProdutoASeremAlterados.ContainsKey(idMovProd))
                                    {
                                        // QtdVendaAtualTabela holds the quantity currently stored
                                        // in the movement row. The DELETE test further down
                                        // compares it with the total being subtracted.
                                        ItemReplicacaoSumarizadaMovimentoItemVenda idMovProdAlterar = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                        idMovProdAlterar.IDMovProd = idMovProd;
                                        idMovProdAlterar.QtdVendaAtualTabela = (Double)Replicador.Field<Decimal>(row, "MP_QTD");
                                        movimentosProdutoASeremAlterados.Add(idMovProd, idMovProdAlterar);
                                    }

                                    // Example: two items of 3 and 2 units linked to movement 55,
                                    // with stored quantity 5, give QtdSumarizada 5. The row is
                                    // updated to zero and then queued for deletion.
                                    movimentosProdutoASeremAlterados[idMovProd].QtdSumarizada += itemVendaAssoc.Quantidade;
                                    movimentosProdutoASeremAlterados[idMovProd].ValorTotalSumarizado += itemVendaAssoc.ValorTotal;
                                }
                            }
                        }
                    }

                    #endregion

                    #region Adição e atualização de serviços que já tem MOVIMENTO_SERVICO_ID associado

                    // Same reversal gathering for services. It reads MS_ID and the stored service
                    // quantity MS_QTD instead of the product columns.
                    if (!Util.IsNullOrTrimEmpty(listaIDsServStr))
                    {
                        foreach (DataRow row in dsRegistrosAssociados.Tables[0].Rows)
                        {
                            Int32? idMovServAssoc = Replicador.Field<Int32?>(row, "MS_ID");
                            Int32 idMovServ = idMovServAssoc ?? 0;

                            if (idMovServ > 0)
                            {
                                int idItemVenda = Replicador.Field<Int32>(row, "I_ID");
                                ItemVenda itemVendaAssoc = null;
                                foreach (ItemVenda itemVenda in listaItensFinalizados)
                                    if (itemVenda.Id == idItemVenda)
                                    {
                                        itemVendaAssoc = itemVenda;
                                        break;
                                    }

                                if (itemVendaAssoc != null)
                                {
                                    if (!movimentosServicoASeremAlterados.ContainsKey(idMovServ))
                                    {
                                        ItemReplicacaoSumarizadaMovimentoItemVenda idMovServAlterar = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                        idMovServAlterar.IDMovServ = idMovServ;
                                        idMovServAlterar.QtdVendaAtualTabela = (Double)Replicador.Field<Decimal>(row, "MS_QTD");
                                        movimentosServicoASeremAlterados.Add(idMovServ, idMovServAlterar);
                                    }

                                    movimentosServicoASeremAlterados[idMovServ].QtdSumarizada += itemVendaAssoc.Quantidade;
                                    movimentosServicoASeremAlterados[idMovServ].ValorTotalSumarizado += itemVendaAssoc.ValorTotal;
                                }
                            }
                        }
                    }

                    #endregion
                }
                else
                {
                    #region Adição e atualização de produtos que ainda não tem MOVIMENTO_PRODUTO_ID associado

                    // A separate copy of the finished items, so matched items can be removed while
                    // the loops below still iterate over listaItensFinalizados. Whatever is left
                    // at the end needs new movement rows.
                    List<ItemVenda> idsItensVendaNaoReplicados = new List<ItemVenda>(listaItensFinalizados);
                    if (existemIDsProdNaoNulos)
                    {
                        if (existenciaCampoMovimentoProdutoLocalEstoqueId)
                        {
                            // One exact-match condition per product item, joined with OR. Example:
                            // product 10, attendant 7, stock location 3, company 1 gives
                            // (PRODUTO_ID=10 AND PESSOA_ID=7 AND EMPRESA_LOCAL_ESTOQUE_ID=1 AND
                            // LOCAL_ESTOQUE_ID=3). An item without an attendant or a location uses
                            // IS NULL instead.
                            List<string> condicoesSQL = new List<string>();
                            foreach (ItemVenda item in listaItensFinalizados)
                            {
                                if (item.Produto != null && item.Produto.Id > 0)
                                {
                                    condicoesSQL.Add(string.Format("(PRODUTO_ID={0} AND PESSOA_ID{1} AND EMPRESA_LOCAL_ESTOQUE_ID{2} AND LOCAL_ESTOQUE_ID{3})", item.Produto.Id, item.Atendente != null && item.Atendente.Id > 0 ? "=" + item.Atendente.Id.ToString() : " IS NULL", item.IdLocalEstoque > 0 ? "=" + Replicador.RegistroConexaoAtual.IdEmpresa.ToString() : " IS NULL", item.IdLocalEstoque > 0 ? "=" + item.IdLocalEstoque.ToString() : " IS NULL"));
                                }
                            }
                            // Candidates are limited to the cash register's movement date, shift
                            // and PDV for the company. Movement rows are therefore shared across
                            // all sales of the same shift.
                            string comando = string.Format("SELECT MOVIMENTO_PRODUTO_ID, PRODUTO_ID, PESSOA_ID, LOCAL_ESTOQUE_ID FROM MOVIMENTO_PRODUTO WHERE EMPRESA_ID={0} AND DAT_MOVIMENTO='{1:yyyy-MM-dd}' AND TURNO_ID={2} AND PDV_ID={3} AND \r\n(\r\n{4}\r\n)", Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.DataMovimento, venda.Caixa.Turno, venda.Caixa.NumeroPDV, string.Join(" OR\r\n", condicoesSQL));

                            dsConsultas = Replicador.ComunicacaoRetaguarda.ObterDados(comando);
                        }
                        else
                        {
                            // The older schema has no stock location column. It filters by IN
                            // lists of products and, when any item has one, of attendants. Exact
                            // pairing is then done in memory.
                            dsConsultas = Replicador.ComunicacaoRetaguarda.ObterDados(
                                    string.Format("SELECT MOVIMENTO_PRODUTO_ID, PRODUTO_ID, PESSOA_ID FROM MOVIMENTO_PRODUTO WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{2}' AND TURNO_ID = {3} AND PRODUTO_ID IN ({4}) AND PDV_ID = {1}{5}",
                                    Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Caixa.DataMovimento.ToString("yyyy-MM-dd"), venda.Caixa.Turno, listaIDsProdStr,
                                    (listaIDsPessoasAtendentesStr.Length > 0 ? " AND PESSOA_ID IN (" + listaIDsPessoasAtendentesStr + ")" : string.Empty)));
                        }

                        // Matching starts only when the query returned rows and the first row has
                        // a positive movement id.
                        if (!Util.IsEmpty(dsConsultas) && !Util.IsEmpty(dsConsultas.Tables[0]) && dsConsultas.Tables[0].Rows[0].Field<Int32>(0) > 0)
                        {
                            // For each product item the first row that matches wins, because of
                            // the break. Several items can land on the same movement row.
                            foreach (ItemVenda itemAssociar in listaItensFinalizados)
                            {
                                if (itemAssociar.Produto != null && itemAssociar.Produto.Id > 0)
                                {
                                    foreach (DataRow row in dsConsultas.Tables[0].Rows)
                                    {
                                        Boolean produtoBateu = false;
                                        if (existenciaCampoMovimentoProdutoLocalEstoqueId)
                                        {
                                            // A row matches on product, on attendant (both absent
                                            // or both equal) and on stock location (both absent or
                                            // both equal). A null or non-positive column counts as
                                            // absent.
                                            produtoBateu = row.Field<Object>(1) != null && itemAssociar.Produto.Id == row.Field<Int32>(1) &&
                                                            (((itemAssociar.Atendente == null || itemAssociar.Atendente.Id <= 0) && (row.Field<Object>(2) == null || row.Field<Int32>(2) <= 0)) ||
                                                            (itemAssociar.Atendente != null && itemAssociar.Atendente.Id > 0 && row.Field<Object>(2) != null && itemAssociar.Atendente.Id == row.Field<Int32>(2))) &&
                                                            ((itemAssociar.IdLocalEstoque <= 0 && (row.Field<Object>(3) == null || row.Field<Int32>(3) <= 0)) ||
                                                            (itemAssociar.IdLocalEstoque > 0 && row.Field<Object>(3) != null && itemAssociar.IdLocalEstoque == row.Field<Int32>(3)));

                                        }
                                        else
                                        {
                                            // Same match without the stock location test, for
                                            // schemas lacking that column.
                                            produtoBateu = row.Field<Object>(1) != null && itemAssociar.Produto.Id == row.Field<Int32>(1) &&
                                                            (((itemAssociar.Atendente == null || itemAssociar.Atendente.Id <= 0) && (row.Field<Object>(2) == null || row.Field<Int32>(2) <= 0)) ||
                                                            (itemAssociar.Atendente != null && itemAssociar.Atendente.Id > 0 && row.Field<Object>(2) != null && itemAssociar.Atendente.Id == row.Field<Int32>(2)));
                                        }

                                        if (produtoBateu)
                                        {
                                            Int32 idCandidatoLancamentoOuAtualizacaoMovProd = row.Field<Int32>(0);
                                            if (!movimentosProdutoASeremAlterados.ContainsKey(idCandidatoLancamentoOuAtualizacaoMovProd))
                                            {
                                                ItemReplicacaoSumarizadaMovimentoItemVenda itemLancarOuAtualizarMovProd = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                                itemLancarOuAtualizarMovProd.IDMovProd = idCandidatoLancamentoOuAtualizacaoMovProd;
                                                // Inclusao false marks an existing row, which later
                                                // gets an UPDATE adding the totals instead of an
                                                // INSERT.
                                                itemLancarOuAtualizarMovProd.Inclusao = false;
                                                movimentosProdutoASeremAlterados.Add(idCandidatoLancamentoOuAtualizacaoMovProd, itemLancarOuAtualizarMovProd);
                                            }

                                            movimentosProdutoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovProd].QtdSumarizada += itemAssociar.Quantidade;
                                            movimentosProdutoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovProd].ValorTotalSumarizado += itemAssociar.ValorTotal;
                                            // Each later item overwrites the price, so the
                                            // movement takes the unit price of the last matched
                                            // item.
                                            movimentosProdutoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovProd].UltimoPrecoVenda = itemAssociar.PrecoUnitario;
                                            movimentosProdutoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovProd].IDsItensVendaAssociados.Add(itemAssociar.Id);
                                            idsItensVendaNaoReplicados.Remove(itemAssociar); //Este item agora já foi associado a algum MovimentoProduto preexistente
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    #endregion

                    #region Adição e atualização de serviços que ainda não tem MOVIMENTO_SERVICO_ID associado

                    // Services follow the same lookup as the older product form: IN lists of
                    // services and attendants for the register's date, shift and PDV.
                    if (!Util.IsNullOrTrimEmpty(listaIDsServStr))
                    {
                        dsConsultas = Replicador.ComunicacaoRetaguarda.ObterDados(
                            string.Format("SELECT MOVIMENTO_SERVICO_ID, SERVICO_ID, PESSOA_ID FROM MOVIMENTO_SERVICO WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{2}' AND TURNO_ID = {3} AND SERVICO_ID IN ({4}) AND PDV_ID = {1}{5}",
                            Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Caixa.DataMovimento.ToString("yyyy-MM-dd"), venda.Caixa.Turno, listaIDsServStr,
                            (listaIDsPessoasAtendentesStr.Length > 0 ? " AND PESSOA_ID IN (" + listaIDsPessoasAtendentesStr + ")" : string.Empty)));

                        if (!Util.IsEmpty(dsConsultas) && !Util.IsEmpty(dsConsultas.Tables[0]) && dsConsultas.Tables[0].Rows[0].Field<Int32>(0) > 0)
                        {
                            foreach (ItemVenda itemAssociar in listaItensFinalizados)
                            {
                                if (itemAssociar.Servico != null && itemAssociar.Servico.Id > 0)
                                {
                                    foreach (DataRow row in dsConsultas.Tables[0].Rows)
                                    {
                                        // A row matches on service and on attendant (both absent
                                        // or both equal). The first matching row is used.
                                        if (row.Field<Object>(1) != null && itemAssociar.Servico.Id == row.Field<Int32>(1)
                                            && (((itemAssociar.Atendente == null || itemAssociar.Atendente.Id <= 0) && (row.Field<Object>(2) == null || row.Field<Int32>(2) <= 0)) ||
                                            (itemAssociar.Atendente != null && itemAssociar.Atendente.Id > 0 && row.Field<Object>(2) != null && itemAssociar.Atendente.Id == row.Field<Int32>(2))))
                                        {
                                            Int32 idCandidatoLancamentoOuAtualizacaoMovServ = row.Field<Int32>(0);
                                            if (!movimentosServicoASeremAlterados.ContainsKey(idCandidatoLancamentoOuAtualizacaoMovServ))
                                            {
                                                ItemReplicacaoSumarizadaMovimentoItemVenda itemLancarOuAtualizarMovServ = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                                itemLancarOuAtualizarMovServ.IDMovServ = idCandidatoLancamentoOuAtualizacaoMovServ;
                                                itemLancarOuAtualizarMovServ.Inclusao = false;
                                                movimentosServicoASeremAlterados.Add(idCandidatoLancamentoOuAtualizacaoMovServ, itemLancarOuAtualizarMovServ);
                                            }

                                            movimentosServicoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovServ].QtdSumarizada += itemAssociar.Quantidade;
                                            movimentosServicoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovServ].ValorTotalSumarizado += itemAssociar.ValorTotal;
                                            movimentosServicoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovServ].UltimoPrecoVenda = itemAssociar.PrecoUnitario;
                                            movimentosServicoASeremAlterados[idCandidatoLancamentoOuAtualizacaoMovServ].IDsItensVendaAssociados.Add(itemAssociar.Id);
                                            idsItensVendaNaoReplicados.Remove(itemAssociar); //Este item agora já foi associado a algum MovimentoServico preexistente
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    #endregion

                    // Items still listed here found no existing movement. They are grouped in
                    // memory so each distinct key gets one new row.
                    if (idsItensVendaNaoReplicados.Count > 0)
                    {
                        #region Sumarização e agrupamento de produtos que não tiveram relação com registro preexistente em MOVIMENTO_PRODUTO

                        List<ItemReplicacaoSumarizadaMovimentoItemVenda> movimentosProdutoASeremLancados = new List<ItemReplicacaoSumarizadaMovimentoItemVenda>();
                        foreach (ItemVenda itemLancar in idsItensVendaNaoReplicados)
                        {
                            if (itemLancar.Produto != null && itemLancar.Produto.Id > 0)
                            {
                                Boolean produtoExisteNaListaDeItensProcessados = false;
                                // Linear search over the groups built so far. Each new item either
                                // joins a group or starts one.
                                foreach (ItemReplicacaoSumarizadaMovimentoItemVenda itemJaProcessado in movimentosProdutoASeremLancados)
                                {
                                    Boolean prodBateu = false;
                                    if (existenciaCampoMovimentoProdutoLocalEstoqueId)
                                    {
                                        // The key is product, attendant and stock location.
                                        // Example: product 10 with no attendant, sold as 2 units
                                        // at 4.00 and then 3 units at 4.50, becomes one group of 5
                                        // units priced 4.50.
                                        prodBateu = itemJaProcessado.IDProduto == itemLancar.Produto.Id
                                            && (itemJaProcessado.IDVendedor <= 0 && (itemLancar.Atendente == null || itemLancar.Atendente.Id <= 0) || (itemLancar.Atendente != null && itemLancar.Atendente.Id > 0 && itemJaProcessado.IDVendedor == itemLancar.Atendente.Id))
                                            && itemJaProcessado.IDLocalEstoque == itemLancar.IdLocalEstoque;
                                    }
                                    else
                                    {
                                        // Without the stock location column, the key is product
                                        // plus attendant only.
                                        prodBateu = itemJaProcessado.IDProduto == itemLancar.Produto.Id
                                            && (itemJaProcessado.IDVendedor <= 0 && (itemLancar.Atendente == null || itemLancar.Atendente.Id <= 0) || (itemLancar.Atendente != null && itemLancar.Atendente.Id > 0 && itemJaProcessado.IDVendedor == itemLancar.Atendente.Id));
                                    }

                                    if (prodBateu)
                                    {
                                        itemJaProcessado.QtdSumarizada += itemLancar.Quantidade;
                                        itemJaProcessado.ValorTotalSumarizado += itemLancar.ValorTotal;
                                        itemJaProcessado.UltimoPrecoVenda = itemLancar.PrecoUnitario;
                                        itemJaProcessado.IDsItensVendaAssociados.Add(itemLancar.Id);
                                        produtoExisteNaListaDeItensProcessados = true;
                                        break;
                                    }
                                }

                                if (produtoExisteNaListaDeItensProcessados == false)
                                {
                                    ItemReplicacaoSumarizadaMovimentoItemVenda itemLancarMovProd = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                    // -1 is a placeholder until the id block is reserved below.
                                    // Inclusao true makes it an INSERT.
                                    itemLancarMovProd.IDMovProd = -1;
                                    itemLancarMovProd.IDProduto = itemLancar.Produto.Id;
                                    itemLancarMovProd.Inclusao = true;
                                    itemLancarMovProd.QtdSumarizada = itemLancar.Quantidade;
                                    itemLancarMovProd.ValorTotalSumarizado = itemLancar.ValorTotal;
                                    itemLancarMovProd.UltimoPrecoVenda = itemLancar.PrecoUnitario;
                                    itemLancarMovProd.IDsItensVendaAssociados.Add(itemLancar.Id);
                                    if (itemLancar.Atendente != null && itemLancar.Atendente.Id > 0)
                                    {
                                        itemLancarMovProd.IDVendedor = itemLancar.Atendente.Id;
                                    }

                                    // The location is copied only when the column exists.
                                    // Otherwise it keeps its default value and is never written.
                                    if (existenciaCampoMovimentoProdutoLocalEstoqueId)
                                        itemLancarMovProd.IDLocalEstoque = itemLancar.IdLocalEstoque;

                                    movimentosProdutoASeremLancados.Add(itemLancarMovProd);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(movimentosProdutoASeremLancados))
                        {
                            // The returned value is treated as the last of Count consecutive ids.
                            // Example: Count 3 and a return of 102 give 100, 101 and 102, one per
                            // group in list order.
                            Int32 temp = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("MOVIMENTO_PRODUTO", movimentosProdutoASeremLancados.Count);
                            temp -= (movimentosProdutoASeremLancados.Count - 1);
                            foreach (ItemReplicacaoSumarizadaMovimentoItemVenda itemAdicionarNoDicionario in movimentosProdutoASeremLancados)
                            {
                                itemAdicionarNoDicionario.IDMovProd = temp++;
                                // New movements join the dictionary with existing ones, so the
                                // command loop below handles inserts and updates together.
                                movimentosProdutoASeremAlterados.Add(itemAdicionarNoDicionario.IDMovProd, itemAdicionarNoDicionario);
                            }
                        }

                        #endregion

                        #region Sumarização e agrupamento de serviços que não tiveram relação com registro preexistente em MOVIMENTO_SERVICO

                        // Service grouping mirrors the product grouping, keyed by service and
                        // attendant only.
                        List<ItemReplicacaoSumarizadaMovimentoItemVenda> movimentosServicoASeremLancados = new List<ItemReplicacaoSumarizadaMovimentoItemVenda>();

                        foreach (ItemVenda itemLancar in idsItensVendaNaoReplicados)
                        {
                            if (itemLancar.Servico != null && itemLancar.Servico.Id > 0)
                            {
                                Boolean servicoExisteNaListaDeItensProcessados = false;

                                foreach (ItemReplicacaoSumarizadaMovimentoItemVenda itemJaProcessado in movimentosServicoASeremLancados)
                                {
                                    if (itemJaProcessado.IDServico == itemLancar.Servico.Id &&
                                        ((itemJaProcessado.IDVendedor <= 0 && (itemLancar.Atendente == null || itemLancar.Atendente.Id <= 0)) || (itemLancar.Atendente != null && itemLancar.Atendente.Id > 0 && itemJaProcessado.IDVendedor == itemLancar.Atendente.Id)))
                                    {
                                        itemJaProcessado.QtdSumarizada += itemLancar.Quantidade;
                                        itemJaProcessado.ValorTotalSumarizado += itemLancar.ValorTotal;
                                        itemJaProcessado.UltimoPrecoVenda = itemLancar.PrecoUnitario;
                                        itemJaProcessado.IDsItensVendaAssociados.Add(itemLancar.Id);
                                        servicoExisteNaListaDeItensProcessados = true;
                                        break;
                                    }
                                }

                                if (servicoExisteNaListaDeItensProcessados == false)
                                {
                                    ItemReplicacaoSumarizadaMovimentoItemVenda itemLancarMovServ = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                    itemLancarMovServ.IDMovServ = -1;
                                    itemLancarMovServ.IDServico = itemLancar.Servico.Id;
                                    itemLancarMovServ.Inclusao = true;
                                    itemLancarMovServ.QtdSumarizada = itemLancar.Quantidade;
                                    itemLancarMovServ.ValorTotalSumarizado = itemLancar.ValorTotal;
                                    itemLancarMovServ.UltimoPrecoVenda = itemLancar.PrecoUnitario;
                                    itemLancarMovServ.IDsItensVendaAssociados.Add(itemLancar.Id);
                                    if (itemLancar.Atendente != null && itemLancar.Atendente.Id > 0)
                                    {
                                        itemLancarMovServ.IDVendedor = itemLancar.Atendente.Id;
                                    }

                                    movimentosServicoASeremLancados.Add(itemLancarMovServ);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(movimentosServicoASeremLancados))
                        {
                            // Same block reservation as for products, applied to
                            // MOVIMENTO_SERVICO.
                            Int32 temp = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("MOVIMENTO_SERVICO", movimentosServicoASeremLancados.Count);
                            temp -= (movimentosServicoASeremLancados.Count - 1);
                            foreach (ItemReplicacaoSumarizadaMovimentoItemVenda itemAdicionarNoDicionario in movimentosServicoASeremLancados)
                            {
                                itemAdicionarNoDicionario.IDMovServ = temp++;
                                movimentosServicoASeremAlterados.Add(itemAdicionarNoDicionario.IDMovServ, itemAdicionarNoDicionario);
                            }
                        }

                        #endregion
                    }
                }

                // Reversal commands. The dictionaries here hold only movements linked to the
                // stored sale.
                if (houveCancelamentoVendaParcialmenteFinalizadaPreviamente)
                {
                    #region Montagem de comandos SQL genéricos para UPDATE ou DELETE (caso venda preexistente no PFWin tenha sido cancelada)

                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda atualizarMovProd in movimentosProdutoASeremAlterados.Values)
                    {
                        // Replace swaps a comma decimal separator for a dot so the number is a
                        // valid SQL literal. Example: 2.5 formatted as "2,5" becomes "2.5".
                        comandosSQL.Add(string.Format("UPDATE MOVIMENTO_PRODUTO SET QTD_VENDA = QTD_VENDA - {0}, VAL_TOTAL = VAL_TOTAL - {1} WHERE EMPRESA_ID = {2} AND MOVIMENTO_PRODUTO_ID = {3}",
                                                      atualizarMovProd.QtdSumarizada.ToString().Replace(",", "."), atualizarMovProd.ValorTotalSumarizado.ToString().Replace(",", "."), Replicador.RegistroConexaoAtual.IdEmpresa, atualizarMovProd.IDMovProd));

                        // The DELETE is queued after the UPDATE, and its QTD_VENDA < 0.001 clause
                        // tests the quantity left after the subtraction. So a row is removed only
                        // if nothing remains in it.
                        if (atualizarMovProd.QtdVendaAtualTabela <= atualizarMovProd.QtdSumarizada)
                            comandosSQL.Add(string.Format("DELETE FROM MOVIMENTO_PRODUTO WHERE EMPRESA_ID = {0} AND MOVIMENTO_PRODUTO_ID = {1} AND QTD_VENDA < 0.001", Replicador.RegistroConexaoAtual.IdEmpresa, atualizarMovProd.IDMovProd));
                    }

                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda atualizarMovServ in movimentosServicoASeremAlterados.Values)
                    {
                        comandosSQL.Add(string.Format("UPDATE MOVIMENTO_SERVICO SET QTDE = QTDE - {0}, VAL_TOTAL = VAL_TOTAL - {1} WHERE EMPRESA_ID = {2} AND MOVIMENTO_SERVICO_ID = {3}",
                                                      atualizarMovServ.QtdSumarizada.ToString().Replace(",", "."), atualizarMovServ.ValorTotalSumarizado.ToString().Replace(",", "."), Replicador.RegistroConexaoAtual.IdEmpresa, atualizarMovServ.IDMovServ));

                        // Same reversal for services, using the QTDE column.
                        if (atualizarMovServ.QtdVendaAtualTabela <= atualizarMovServ.QtdSumarizada)
                            comandosSQL.Add(string.Format("DELETE FROM MOVIMENTO_SERVICO WHERE EMPRESA_ID = {0} AND MOVIMENTO_SERVICO_ID = {1} AND QTDE < 0.001", Replicador.RegistroConexaoAtual.IdEmpresa, atualizarMovServ.IDMovServ));
                    }

                    // Every automation refuel that was linked to the stored sale is removed.
                    if (!Util.IsNullOrEmpty(listaIDsAbastAutomParaDelecao))
                    {
                        String cmdStrIdsAbastAutom = String.Join(",", listaIDsAbastAutomParaDelecao);
                        comandosSQL.Add(String.Format("DELETE FROM ABASTECIMENTO_AUTOMACAO WHERE EMPRESA_ID = {0} AND ABASTECIMENTO_AUTOMACAO_ID IN ({1})", Replicador.RegistroConexaoAtual.IdEmpresa, cmdStrIdsAbastAutom));
                    }

                    // The header is kept and only flagged as cancelled. A later replay of the same
                    // cancellation then sees V_CANC = 1 and stops early.
                    String cmdSQL_UPDATE_SN_CANCELADA = String.Format("UPDATE VENDA_CFWIN SET SN_CANCELADA = 1 WHERE VENDA_CFWIN_ID = {0}", IdVenda_PFWin);
                    comandosSQL.Add(cmdSQL_UPDATE_SN_CANCELADA);

                    #endregion
                }
                else
                {
                    #region Montagem de comandos SQL genéricos para INSERT

                    tabelaAtual = "VENDA_CFWIN";
                    // A new header id is reserved. Every ITEM_VENDA_CFWIN row written below refers
                    // to it.
                    vendaID = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabelaAtual);
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", vendaID));
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("CFWIN_ID", venda.Id));
                    campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
                    campos.Add(new CampoInstrucaoSQL("DATA_VENDA_CPU", venda.DataHoraInicioOperacaoCPU));
                    // SN_CANCELADA starts at 0. Only the reversal path sets it to 1.
                    campos.Add(new CampoInstrucaoSQL("SN_CANCELADA", 0));
                    comandosSQL.Add(obterComandoSQL(tabelaAtual, campos, TiposComandoSQL.INSERT, string.Empty));

                    #region Agregamento dos registros para inclusão (IDMovProd < 0)

                    // Each movement produces either a full INSERT (new group) or an UPDATE that
                    // adds the totals (existing row), followed by one link row per item it
                    // absorbed.
                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda itemMovProdIncluir in movimentosProdutoASeremAlterados.Values)
                    {
                        if (itemMovProdIncluir.Inclusao == true)
                        {
                            //Se chegou neste ponto, trata-se de geração de registro de inserção no PFWin.
                            campos.Clear();
                            tabelaAtual = "MOVIMENTO_PRODUTO";
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_PRODUTO_ID", itemMovProdIncluir.IDMovProd));
                            campos.Add(new CampoInstrucaoSQL("PRC_VENDA", itemMovProdIncluir.UltimoPrecoVenda));
                            campos.Add(new CampoInstrucaoSQL("PRODUTO_ID", itemMovProdIncluir.IDProduto));
                            campos.Add(new CampoInstrucaoSQL("TIPO_VENDA_ID", 1)); //Tipo de venda varejo
                            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", venda.Caixa.DataMovimento, true, false)); //Esses campos de datas precisam ir como string no formato "YYYY-MM-DD"
                            campos.Add(new CampoInstrucaoSQL("TURNO_ID", venda.Caixa.Turno));
                            campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
                            // Stock location columns are written only when the schema has them and
                            // the group has a positive location. Otherwise they are left out of
                            // the INSERT.
                            if (existenciaCampoMovimentoProdutoLocalEstoqueId && itemMovProdIncluir.IDLocalEstoque > 0)
                            {
                                campos.Add(new CampoInstrucaoSQL("EMPRESA_LOCAL_ESTOQUE_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                                campos.Add(new CampoInstrucaoSQL("LOCAL_ESTOQUE_ID", itemMovProdIncluir.IDLocalEstoque));
                            }
                            // PESSOA_ID is written only for groups with an attendant. This keeps
                            // such rows findable by the IS NULL conditions used in the lookup
                            // above.
                            if (itemMovProdIncluir.IDVendedor > 0)
                                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", itemMovProdIncluir.IDVendedor));
                            campos.Add(new CampoInstrucaoSQL("QTD_VENDA", itemMovProdIncluir.QtdSumarizada));
                            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", itemMovProdIncluir.ValorTotalSumarizado));
                            comandosSQL.Add(obterComandoSQL(tabelaAtual, campos, TiposComandoSQL.INSERT, string.Empty));
                        }
                        else
                        {
                            //Se chegou neste ponto, trata-se de geração de registro de alteração de um reg. já existente no PFWin.
                            comandosSQL.Add(
                                string.Format("UPDATE MOVIMENTO_PRODUTO SET QTD_VENDA = QTD_VENDA + {0}, VAL_TOTAL = VAL_TOTAL + {1}, PRC_VENDA = {2} WHERE EMPRESA_ID = {3} AND MOVIMENTO_PRODUTO_ID = {4}",
                                                          itemMovProdIncluir.QtdSumarizada.ToString().Replace(",", "."), itemMovProdIncluir.ValorTotalSumarizado.ToString().Replace(",", "."),
                                                          itemMovProdIncluir.UltimoPrecoVenda.ToString().Replace(",", "."), Replicador.RegistroConexaoAtual.IdEmpresa, itemMovProdIncluir.IDMovProd));
                        }

                        //Geração de registros de 'ITEM_VENDA_CFWIN'
                        tabelaAtual = "ITEM_VENDA_CFWIN";
                        // One link row per item, pointing at the new header and at this movement's
                        // id, whether reserved here or found existing.
                        foreach (Int32 IdItemVenda in itemMovProdIncluir.IDsItensVendaAssociados)
                        {
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", vendaID));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", IdItemVenda));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_PRODUTO_ID", itemMovProdIncluir.IDMovProd));
                            comandosSQL.Add(obterComandoSQL(tabelaAtual, campos, TiposComandoSQL.INSERT, string.Empty));
                        }
                    }

                    // Services follow the same insert-or-update pattern. There are no stock
                    // location columns.
                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda itemMovServIncluir in movimentosServicoASeremAlterados.Values)
                    {
                        if (itemMovServIncluir.Inclusao == true)
                        {
                            campos.Clear();
                            tabelaAtual = "MOVIMENTO_SERVICO";
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_SERVICO_ID", itemMovServIncluir.IDMovServ));
                            campos.Add(new CampoInstrucaoSQL("PRC_VENDA", itemMovServIncluir.UltimoPrecoVenda));
                            campos.Add(new CampoInstrucaoSQL("SERVICO_ID", itemMovServIncluir.IDServico));
                            campos.Add(new CampoInstrucaoSQL("TIPO_VENDA_ID", 1)); //Tipo de venda varejo
                            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", venda.Caixa.DataMovimento, true, false)); //Esses campos de datas precisam ir como string no formato "YYYY-MM-DD"
                            campos.Add(new CampoInstrucaoSQL("TURNO_ID", venda.Caixa.Turno));
                            campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
                            if (itemMovServIncluir.IDVendedor > 0)
                                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", itemMovServIncluir.IDVendedor));
                            campos.Add(new CampoInstrucaoSQL("QTDE", itemMovServIncluir.QtdSumarizada));
                            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", itemMovServIncluir.ValorTotalSumarizado));
                            comandosSQL.Add(obterComandoSQL(tabelaAtual, campos, TiposComandoSQL.INSERT, string.Empty));
                        }
                        else
                        {
                            comandosSQL.Add(
                                string.Format("UPDATE MOVIMENTO_SERVICO SET QTDE = QTDE + {0}, VAL_TOTAL = VAL_TOTAL + {1}, PRC_VENDA = {2} WHERE EMPRESA_ID = {3} AND MOVIMENTO_SERVICO_ID = {4}",
                                              itemMovServIncluir.QtdSumarizada.ToString().Replace(",", "."), itemMovServIncluir.ValorTotalSumarizado.ToString().Replace(",", "."),
                                              itemMovServIncluir.UltimoPrecoVenda.ToString().Replace(",", "."), Replicador.RegistroConexaoAtual.IdEmpresa, itemMovServIncluir.IDMovServ));
                        }

                        //Geração de registros de 'ITEM_VENDA_CFWIN'
                        tabelaAtual = "ITEM_VENDA_CFWIN";
                        foreach (Int32 IdItemVenda in itemMovServIncluir.IDsItensVendaAssociados)
                        {
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", vendaID));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", IdItemVenda));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_SERVICO_ID", itemMovServIncluir.IDMovServ));
                            comandosSQL.Add(obterComandoSQL(tabelaAtual, campos, TiposComandoSQL.INSERT, string.Empty));
                        }
                    }

                    #endregion

                    #region Agregamento dos registros de abastecimentos automáticos e itens de combustíveis que também não fazem parte de nenhum

                    // Automation refuels get their own id block, read in the same way as the
                    // movement blocks: for example Count 2 and a return of 41 give 40 and 41.
                    if (listaAbastecimentosAutomacaoAssociar.Count > 0)
                    {
                        tabelaAtual = "ABASTECIMENTO_AUTOMACAO";
                        int idAbastAutom = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabelaAtual, listaAbastecimentosAutomacaoAssociar.Count);
                        idAbastAutom -= (listaAbastecimentosAutomacaoAssociar.Count - 1);
                        foreach (ItemVenda itemCombAutoAssociar in listaAbastecimentosAutomacaoAssociar)
                        {
                            AbastecimentoAutomacao abastAutom = itemCombAutoAssociar.AbastecimentoAutomacao;
                            campos.Clear();
                            // The refuel row's columns come from
                            // obterCamposAbastecimentoAutomacao, using the register and the sale's
                            // CPU start time.
                            campos.AddRange(obterCamposAbastecimentoAutomacao(idAbastAutom, abastAutom, venda.Caixa, venda.DataHoraInicioOperacaoCPU));
                            comandosSQL.Add(obterComandoSQL(tabelaAtual, campos, TiposComandoSQL.INSERT, string.Empty));

                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", vendaID));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", itemCombAutoAssociar.Id));
                            campos.Add(new CampoInstrucaoSQL("ABASTECIMENTO_AUTOMACAO_ID", idAbastAutom));
                            comandosSQL.Add(obterComandoSQL("ITEM_VENDA_CFWIN", campos, TiposComandoSQL.INSERT, string.Empty));

                            // The id advances after both commands, so the refuel row and its link
                            // row share the same id.
                            idAbastAutom++;
                        }
                    }

                    // Fuel items without an automation refuel get a link row with no movement or
                    // refuel id.
                    if (listaItensCombustivelAssociar.Count > 0)
                    {
                        foreach (ItemVenda itemVenda in listaItensCombustivelAssociar)
                        {
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", vendaID));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", itemVenda.Id));
                            comandosSQL.Add(obterComandoSQL("ITEM_VENDA_CFWIN", campos, TiposComandoSQL.INSERT, string.Empty));
                        }
                    }

                    #endregion

                    #endregion
                }

                // Runs on both the insert and the reversal paths, adding its stock location
                // commands to the same list before the fiscal steps.
                tratarReplicacaoMovimentoLocalEstoque(venda, listaItensFinalizados, houveCancelamentoVendaParcialmenteFinalizadaPreviamente, ref comandosSQL);
            }

            Boolean emitirDocFiscal;

            // When the access key column exists, the document type decides. A manual sale always
            // qualifies.
            if (existenciaCampoECFConsumidorChaveAcesso)
            {
                if (vendaLancamentoManual != null)
                    emitirDocFiscal = true;
                else
                {
                    emitirDocFiscal = venda.TipoDocumentoFiscal != TiposDocumentoFiscal.Nenhum;
                    // A cancelled sale whose NFC-e never got an authorisation result, or whose RPS
                    // was never processed, has no fiscal record to write.
                    if (emitirDocFiscal && venda.Situacao == SituacoesVenda.CanceladaFinalizado)
                    {
                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && (venda.DocumentoFiscal as NFCe).SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Nenhum)
                            emitirDocFiscal = false;
                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.RPS && (venda.DocumentoFiscal as NFSe).SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoProcessado)
                            emitirDocFiscal = false;
                    }
                }
                // As a fallback, a sale with no other document but with an ECF and positive COO
                // and CCF counters gets a coupon built from those counters. That coupon replaces
                // venda.DocumentoFiscal on the passed-in object, so later fiscal methods see it.
                if (emitirDocFiscal == false && venda.ECF != null && venda.ECF.Id > 0 && venda.NumeroCOO > 0 && venda.NumeroCCF > 0)
                {
                    CupomFiscal cupom = new CupomFiscal();
                    cupom.Id = Int32.MaxValue;
                    cupom.ContadorCuponsFiscais = venda.NumeroCCF;
                    cupom.ContadorOrdemOperacao = venda.NumeroCOO;
                    cupom.DataHoraAberturaECF = venda.DataHoraInicioOperacaoECF;
                    cupom.DataHoraCPUEncerramento = venda.DataHoraInicioOperacaoCPU;
                    cupom.ECF = venda.ECF;
                    cupom.NumeroIdentificacaoDocumento = venda.NumeroCOO;

                    venda.DocumentoFiscal = cupom;
                    emitirDocFiscal = true;
                }
            }
            else
                emitirDocFiscal = venda.TipoVenda != TiposVenda.Faturada && venda.ECF != null && venda.ECF.Id > 0 || vendaLancamentoManual != null;

            // Holds the consumer row found or created for this sale. It is passed to the payment
            // processing below and stays 0 when no document is involved.
            Int32 idConsumidorEncontradoPFWin = 0;

            if (emitirDocFiscal)
            {
                Boolean vendaEncontradaNoPFWin = false;
                tabelaAtual = "ECF_CONSUMIDOR";
                Int32 idConsumidorVinculadoEncontradoPFWin = 0;
                // A sale that never reached the back office cannot have a consumer row, so the
                // lookup is skipped and the row counts as not found.
                if (!vendaAntes_finalizada_PFWin_cancelada_agora)
                {
                    //Para verificar se a venda existe no SPED
                    if (existenciaCampoECFConsumidorChaveAcesso)
                    {
                        // Looks for the sale's fiscal consumer row by company, PDV, point-of-sale
                        // id and movement date. The second column holds a linked row id, which is
                        // handled together with the main one.
                        dsConsultas = Replicador.ComunicacaoRetaguarda.ObterDados(
                            string.Format("SELECT FIRST 1 ECF_CONSUMIDOR_ID, ECF_CONSUMIDOR_ID_ACOBERTADO FROM ECF_CONSUMIDOR WHERE EMPRESA_ID={0} AND PDV_ID={1} AND CFWIN_ID={2} AND DAT_MOVIMENTO='{3:yyyy-MM-dd}' ORDER BY ECF_CONSUMIDOR_ID_ACOBERTADO DESC",
                                Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id, venda.Caixa.DataMovimento));
                        if (!Util.IsEmpty(dsConsultas) && !Util.IsEmpty(dsConsultas.Tables[0]))
                        {
                            DataRow row = dsConsultas.Tables[0].Rows[0];
                            idConsumidorEncontradoPFWin = row.Field<Int32>(0);
                            vendaEncontradaNoPFWin = idConsumidorEncontradoPFWin > 0;
                            if (row.ItemArray.Length > 1)
                                idConsumidorVinculadoEncontradoPFWin = row.Field<Int32?>(1) ?? 0;
                        }
                    }
                    else
                    {
                        dsConsultas = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 ECF_CONSUMIDOR_ID FROM ECF_CONSUMIDOR WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'", Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id, venda.Caixa.DataMovimento));
                        if (!Util.IsEmpty(dsConsultas) && !Util.IsEmpty(dsConsultas.Tables[0]))
                        {
                            idConsumidorEncontradoPFWin = dsConsultas.Tables[0].Rows[0].Field<Int32>(0);
                            vendaEncontradaNoPFWin = idConsumidorEncontradoPFWin > 0;
                        }
                    }
                }

                // Reversal of fiscal data: the rows are archived in the cancellation tables and
                // removed from the live ones.
                if (houveCancelamentoVendaParcialmenteFinalizadaPreviamente)
                {
                    if (vendaEncontradaNoPFWin)
                    {
                        #region Exclusão dos registros do consumidor da venda agora modificada no SPED

                        // The column lists must match between each live table and its cancellation
                        // table. Optional columns are added only when the schema has them.
                        String camposEcfConsumidor = "EMPRESA_ID,ECF_CONSUMIDOR_ID,DAT_MOVIMENTO,TURNO_ID,PDV_ID,DAT_EMISSAO,DAT_REDUCAO,ECF_ID,NUM_SERIE,NUM_ECF,NUM_NF,NUM_COO,FUNCIONARIO_ID,EMPRESA_PESSOA_ID,PESSOA_ID,NUM_CPF_CNPJ,CONVENIADO_ID,NF_MODELO1_ID,PLACA_ID,MARCA,KM,MOTORISTA,VAL_TOTAL,VENDA_ID,CFWIN_ID";
                        if (existenciaCampoECFConsumidorChaveAcesso)
                            camposEcfConsumidor += ",MODELO,SERIE,NUM_CCF,NUM_SERIE_SAT,CHAVE_ACESSO,ECF_CONSUMIDOR_ID_ACOBERTADO";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "NUM_DOCUMENTO_CONVERTIDO") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "NUM_DOCUMENTO_CONVERTIDO"))
                            camposEcfConsumidor += ",NUM_DOCUMENTO_CONVERTIDO";

                        // STATUS is carried only for NFC-e and RPS documents, and only when both
                        // tables have the column.
                        Boolean incluirCampoStatus = SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "STATUS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "STATUS") && (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.RPS);
                        String camposInsercaoEcfConsumidorCanc = camposEcfConsumidor + (incluirCampoStatus ? ",STATUS" : string.Empty);
                        // On the SELECT side STATUS becomes a constant from the sale's current
                        // fiscal state, so every archived row gets that same value. Example: if
                        // the conversion yields 3, the list ends in ",CFWIN_ID,3".
                        String camposSelecaoEcfConsumidor = camposEcfConsumidor + (incluirCampoStatus ? string.Format(",{0}", (Int16)converterSituacaoDocumentoFiscalParaPFWin(venda)) : string.Empty);

                        // When a linked row exists, both ids are archived, e.g. ECF_CONSUMIDOR_ID
                        // IN (88,90). Otherwise only the found row is archived.
                        comandosSQL.Add(string.Format("INSERT INTO ECF_CONSUMIDOR_CANC ({0}) SELECT {1} FROM ECF_CONSUMIDOR WHERE EMPRESA_ID={2} AND {3}",
                            camposInsercaoEcfConsumidorCanc, camposSelecaoEcfConsumidor, Replicador.RegistroConexaoAtual.IdEmpresa, idConsumidorVinculadoEncontradoPFWin > 0 ? string.Format("ECF_CONSUMIDOR_ID IN ({0},{1})", idConsumidorVinculadoEncontradoPFWin, idConsumidorEncontradoPFWin) : string.Format("ECF_CONSUMIDOR_ID={0}", idConsumidorEncontradoPFWin)));

                        String camposItemEcfConsumidor = "EMPRESA_ID,ECF_CONSUMIDOR_ID,ITEM_ECF_CONSUMIDOR_ID,PRODUTO_ID,SERVICO_ID,COMBUSTIVEL_ID,CT,CTO,SN_LUBRIFICANTE,PER_ICMS,PER_RED_ICMS,QTDE,PRC_UNITARIO,PRC_ESPECIAL,VAL_ITEM,VAL_COMISSAO,PER_COMISSAO,CFWIN_ID,FUNCIONARIO_ID";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CFOP"))
                            camposItemEcfConsumidor += ",CFOP";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "PER_ISSQN"))
                            camposItemEcfConsumidor += ",PER_ISSQN";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "VAL_ISS_RETIDO") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "VAL_ISS_RETIDO"))
                            camposItemEcfConsumidor += ",VAL_ISS_RETIDO";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CONTA_CONTABIL") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "CONTA_CONTABIL"))
                            camposItemEcfConsumidor += ",CONTA_CONTABIL";

                        // The same column list is used on both sides, so item rows are copied
                        // unchanged.
                        comandosSQL.Add(string.Format("INSERT INTO ITEM_ECF_CONSUMIDOR_CANC ({0}) SELECT {0} FROM ITEM_ECF_CONSUMIDOR WHERE EMPRESA_ID={1} AND {2}",
                            camposItemEcfConsumidor, Replicador.RegistroConexaoAtual.IdEmpresa, idConsumidorVinculadoEncontradoPFWin > 0 ? string.Format("ECF_CONSUMIDOR_ID IN ({0},{1})", idConsumidorVinculadoEncontradoPFWin, idConsumidorEncontradoPFWin) : string.Format("ECF_CONSUMIDOR_ID={0}", idConsumidorEncontradoPFWin)));

                        // The deletes are queued after the INSERT...SELECT copies, so the copies
                        // still read the live rows. Items go before their header.
                        comandosSQL.Add(string.Format("DELETE FROM ITEM_ECF_CONSUMIDOR WHERE EMPRESA_ID={0} AND {1}", Replicador.RegistroConexaoAtual.IdEmpresa, idConsumidorVinculadoEncontradoPFWin > 0 ? string.Format("ECF_CONSUMIDOR_ID IN ({0},{1})", idConsumidorVinculadoEncontradoPFWin, idConsumidorEncontradoPFWin) : string.Format("ECF_CONSUMIDOR_ID={0}", idConsumidorEncontradoPFWin)));
                        comandosSQL.Add(string.Format("DELETE FROM ECF_CONSUMIDOR WHERE EMPRESA_ID={0} AND {1}", Replicador.RegistroConexaoAtual.IdEmpresa, idConsumidorVinculadoEncontradoPFWin > 0 ? string.Format("ECF_CONSUMIDOR_ID IN ({0},{1})", idConsumidorVinculadoEncontradoPFWin, idConsumidorEncontradoPFWin) : string.Format("ECF_CONSUMIDOR_ID={0}", idConsumidorEncontradoPFWin)));

                        #endregion
                    }
                    else
                    {
                        // Returning here drops every command queued so far, including the movement
                        // reversal. The sale is left exactly as it was in the back office.
                        Melnorel.RenlaZa.Business.Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Tentando excluir registro inexistente na tabela ECF_CONSUMIDOR. Id da venda no CFWin: " + venda.Id.ToString());
                        return;
                    }
                }
                else if (vendaEncontradaNoPFWin == false)
                {
                    // A sale cancelled before replication writes its fiscal data straight into the
                    // cancellation table. If that table already has the sale, the method returns
                    // and nothing is executed.
                    if (vendaAntes_finalizada_PFWin_cancelada_agora)
                    {
                        tabelaAtual = "ECF_CONSUMIDOR_CANC";
                        dsConsultas = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 ECF_CONSUMIDOR_ID FROM ECF_CONSUMIDOR_CANC WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'", Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id, venda.Caixa.DataMovimento));
                        if (!Util.IsEmpty(dsConsultas) && !Util.IsEmpty(dsConsultas.Tables[0]) && (dsConsultas.Tables[0].Rows[0].Field<Int32?>(0) ?? 0) > 0)
                            return;// Se o documento fiscal em questão já se encontra entre os cancelados, não há razão de regenerar estes dados em ECF_CONSUMIDOR_CANC.
                    }
                    else
                        tabelaAtual = "ECF_CONSUMIDOR";

                    // For a manual sale, the document is written with the manual sale's own number
                    // and series.
                    if (vendaLancamentoManual != null)
                        idConsumidorEncontradoPFWin = replicarDocumentoFiscal(venda, listaItensFinalizados, vendaLancamentoManual.Numero, vendaLancamentoManual.Serie, ref comandosSQL, vendaAntes_finalizada_PFWin_cancelada_agora, tabelaAtual, 0, existenciaCampoECFConsumidorChaveAcesso, reprocessandoTarefaComFalha);
                    else
                    {
                        Int32 idConsumidorStrRepDocFiscalPrimario = 0;

                        // DadosNFManualVinculada is read as "number|series", e.g. "1234|1". It is
                        // used only when it has exactly two parts and a positive number, and that
                        // document is written first.
                        if (Util.IsNullOrTrimEmpty(venda.DadosNFManualVinculada) == false && existenciaCampoECFConsumidorChaveAcesso)
                        {
                            String[] detalhesNFManual = venda.DadosNFManualVinculada.Split('|');
                            if (detalhesNFManual.Length == 2 && Util.ToInt64(detalhesNFManual[0]) > 0)
                            {
                                idConsumidorStrRepDocFiscalPrimario = replicarDocumentoFiscal(venda, listaItensFinalizados, Util.ToInt64(detalhesNFManual[0]), detalhesNFManual[1], ref comandosSQL, vendaAntes_finalizada_PFWin_cancelada_agora, tabelaAtual, 0, existenciaCampoECFConsumidorChaveAcesso, reprocessandoTarefaComFalha);
                            }
                        }

                        // The sale's own document is written next. The id returned for the linked
                        // manual document is passed in so the two can be tied together.
                        idConsumidorEncontradoPFWin = replicarDocumentoFiscal(venda, listaItensFinalizados, 0, null, ref comandosSQL, vendaAntes_finalizada_PFWin_cancelada_agora, tabelaAtual, idConsumidorStrRepDocFiscalPrimario, existenciaCampoECFConsumidorChaveAcesso, reprocessandoTarefaComFalha);

                        //Geração adicional do documento auxiliar se se tratar de um RPS posteriormente processado.
                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.RPS && (venda.DocumentoFiscal as NFSe).SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Processado)
                            replicarDocumentoFiscal(venda, listaItensFinalizados, 0, null, ref comandosSQL, vendaAntes_finalizada_PFWin_cancelada_agora, tabelaAtual, idConsumidorEncontradoPFWin, existenciaCampoECFConsumidorChaveAcesso, reprocessandoTarefaComFalha);
                    }
                }
            }

            Dictionary<Int32, Int32> dicIdsCHEmitidosReplicados = null;
            // Change items are added to the same command list. The returned map is recorded only
            // after execution succeeds.
            processarItensTroco(vendaAntes_finalizada_PFWin_cancelada_agora, houveCancelamentoVendaParcialmenteFinalizadaPreviamente, venda, null, null, null, null, ref comandosSQL, out dicIdsCHEmitidosReplicados);

            Dictionary<Int32, Int32> dicIdsNPReplicados = null, dicIdsCHReplicados = null, dicIdsCFReplicados = null;
            // Payments receive the consumer id found or created above and return three id maps,
            // which are also held until execution.
            processarPagamentos(vendaAntes_finalizada_PFWin_cancelada_agora, houveCancelamentoVendaParcialmenteFinalizadaPreviamente, idConsumidorEncontradoPFWin, venda, listaItensFinalizados, null, null, null, ref comandosSQL, out dicIdsNPReplicados, out dicIdsCHReplicados, out dicIdsCFReplicados);

            // Only a sale whose origin PDV is unset or equal to the register's PDV updates that
            // register's closing row.
            if (venda.NumeroPDVOrigem <= 0 || venda.NumeroPDVOrigem == venda.Caixa.NumeroPDV)
            {
                #region Registro de que o pagamento foi finalizado

                campos.Clear();
                campos.Add(new CampoInstrucaoSQL("APENAS_TRANSF", "N", true));
                //Colocado no WHERE APENAS_TRANSF = 'S' para fins de otimização na execução do CFWin.
                string instrucaoBloqueio = obterComandoSQL("FECHAMENTO_CAIXA", campos, TiposComandoSQL.UPDATE,
                    string.Format("WHERE APENAS_TRANSF = 'S' AND EMPRESA_ID = {0} AND PDV_ID = {1} AND TURNO_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                    Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Caixa.Turno, venda.Caixa.DataMovimento));

                comandosSQL.Add(instrucaoBloqueio);

                #endregion
            }

            // Every queued statement runs in this single call. If it throws, the exception
            // propagates and the shared maps below stay unchanged.
            if (comandosSQL.Count > 0)
            {
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosSQL);
                // The id pairs are added to the Replicador's shared maps only after execution.
                // Dictionary.Add throws if a key is already present, so each key must be new
                // there.
                if (dicIdsCHReplicados != null && dicIdsCHReplicados.Count > 0)
                {
                    foreach (KeyValuePair<Int32, Int32> registro in dicIdsCHReplicados)
                        Replicador.AssociacaoIdsChequesReplicados.Add(registro.Key, registro.Value);
                }
                if (dicIdsNPReplicados != null && dicIdsNPReplicados.Count > 0)
                {
                    foreach (KeyValuePair<Int32, Int32> registro in dicIdsNPReplicados)
                        Replicador.AssociacaoIdsNotasPrazoReplicadas.Add(registro.Key, registro.Value);
                }
                if (dicIdsCFReplicados != null && dicIdsCFReplicados.Count > 0)
                {
                    foreach (KeyValuePair<Int32, Int32> registro in dicIdsCFReplicados)
                        Replicador.AssociacaoIdsCartasFreteReplicados.Add(registro.Key, registro.Value);
                }
                if (dicIdsCHEmitidosReplicados != null && dicIdsCHEmitidosReplicados.Count > 0)
                {
                    foreach (KeyValuePair<Int32, Int32> registro in dicIdsCHEmitidosReplicados)
                        Replicador.AssociacaoIdsChequesEmitidosReplicados.Add(registro.Key, registro.Value);
                }
            }
        }
    }
}
