/*
 * Turns one terminal sale into a batch of SQL statements against the back-office database and runs
 * them in a single transaction at the end. processarVenda first drops sales that must not be
 * replicated. It then asks the back office whether the sale was already written, and the answer
 * picks either the insert path or the cancellation path. Item quantities are summed into product
 * and service movement rows per day, shift, terminal, attendant and stock location, and each item
 * is linked to its movement. The fiscal receipt is then written or moved to the cancellation
 * tables, followed by change items, payments and auxiliary records. Any early return discards
 * every statement gathered so far, so nothing partial reaches the database.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Enum = Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Classe responsável pela replicação de dados do PDV para o sistema da retaguarda.
    /// </summary>
    public partial class RetaguardaCaixa
    {
        #region [ Chamadas no PDV ]

        #region => processarVenda()

        /// <summary>
        /// Processa a venda informada, gerando o INSERT ou o UPDATE na tabela VENDA_CFWIN
        /// e na tabela ITEM_VENDA_CFWIN.
        /// </summary>
        /// 
        /// <param name="venda">Venda a ser processada.</param>
        /// <param name="tipo">Se deve pegar os itens inseridos neste processamento da venda (Inserção) ou os itens cancelados (Cancelamento).</param>
        /// <param name="vendaLancamentoManual">Se a nota fiscal desta venda foi inserida através da funcionalidade de Lançamento Manual, informar o objeto da associação. Senão, informar nulo.</param>
        /// <param name="reprocessandoTarefaComFalha">Se o processamento está reprocessando a tarefa do log de falha de processamento (e tenta excluir registros a serem reinseridos)</param>
        private void processarVenda(Venda venda, Enum.TiposOperacaoReplicacao tipo, VendaLancamentoManual vendaLancamentoManual, bool reprocessandoTarefaComFalha)
        {
            // Sales cancelled before closing are never replicated, except
            // OperacaoPerdaConsumoProprio sales, which carry the Cancelada situation and are
            // handled further down. This return comes before the schema checks, so such sales
            // never raise the missing-table exception.
            if ((venda.Situacao == Enum.SituacoesVenda.Cancelada) && (venda.TipoVenda != Enum.TiposVenda.OperacaoPerdaConsumoProprio))
            {
                string mensagem = String.Format("Não será replicada a venda {0}, pois está com a situação 'CANCELADA ANTES DO ENCERRAMENTO'", venda.Id);
                Util.GerarLog(TiposLog.Captura, mensagem);
                return;
            }
            else if (!SQLUtil.VerificarExistenciaTabelaPFWin("VENDA_CFWIN"))
            {
                // Both tables are required because every replicated sale writes one VENDA_CFWIN
                // header and ITEM_VENDA_CFWIN link rows. The exception reaches the caller before
                // any statement has been built.
                throw new Exception("Sua versão do PFWin não contém as tabelas necessárias para o funcionamento da replicação de dados. Atualize a versão.");
            }
            else if (!SQLUtil.VerificarExistenciaTabelaPFWin("ITEM_VENDA_CFWIN"))
            {
                throw new Exception("Sua versão do PFWin não contém as tabelas necessárias para o funcionamento da replicação de dados. Atualize a versão.");
            }
            else if (tipo == Enum.TiposOperacaoReplicacao.Cancelamento)
            {
                // A Cancelamento request writes nothing here. A cancellation is detected later,
                // when the situation of a sale already in the back office is compared with its
                // SN_CANCELADA flag, so this branch only returns after the table checks have run.
                return;
            }

            //  Vendas de operações de Consumo Próprio devem ser removidas se foram adicionadas a partir de uma venda cancelada
            if (venda.TipoVenda == Enum.TiposVenda.OperacaoPerdaConsumoProprio)
            {
                // For OperacaoPerdaConsumoProprio sales the helper decides whether the operation
                // still exists. When it reports false, the sale is dropped with both a capture log
                // entry and a system event, and nothing is queued.
                if (!verificarExistenciaRegistroOperacaoPerdaConsumoProprio(venda))
                {
                    String mensagemProc = String.Format("Abortando replicação da venda com ID {0}, pois ela refere-se a uma operação de Consumo Próprio " +
                        "que foi cancelada antes de sua finalização", venda.Id);
                    Util.GerarLog(TiposLog.Captura, mensagemProc);
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, mensagemProc);
                    return;
                }
            }
            
            //  Verifica se as colunas referentes à chave de acesso da DA-E existem na tabela ECF_CONSUMIDOR
            bool isCliche_ECF_CHAVE_ACESSO = SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "CHAVE_ACESSO");

            // Verifica se a tabela movimento_produto tem o campo LOCAL_ESTOQUE_ID
            Boolean seTabelaMovimentoProdutoTemLocalEstoque = SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_PRODUTO", "LOCAL_ESTOQUE_ID");

            //  Variáveis de apoio a serem usadas na montagem dos comandos SQL
            List<string> comandosSQL = new List<String>();
            // itensProduto holds every active item of any kind, including fuel and service items.
            // The movement matching, the fiscal document helper and the payment helper all receive
            // this list. The three id lists are kept free of duplicates so they can be joined
            // straight into SQL IN lists.
            List<ItemVenda> itensProduto = new List<ItemVenda>();
            List<int> idsProdutosVenda = new List<int>();
            List<int> idsServicosVenda = new List<int>();
            List<int> idsAtendentesVenda = new List<int>();
            // Fuel items are split by whether they carry a pump automation record with a positive
            // id. Both lists are filled only for Finalizada sales, so a sale cancelled after
            // closing never writes fuelling rows or fuel-only links.
            List<ItemVenda> itensAbastecimentoAutomacao = new List<ItemVenda>();
            List<ItemVenda> itensCombustivel = new List<ItemVenda>();
            // This flag is set as soon as one item is a plain product. It gates the
            // MOVIMENTO_PRODUTO lookup, so a sale made only of services or fuel skips that query
            // and the product matching entirely.
            Boolean seOperadorDeCupomFoiUsado = false;
            if (venda.TipoVenda == Enum.TiposVenda.OperacaoPerdaConsumoProprio)
            {
                // An OperacaoPerdaConsumoProprio sale that arrived as Cancelada is switched to
                // Finalizada on the loaded entity itself. The item split, the empty-sale check,
                // the OBSFISC step and the app discount step below therefore treat it as a
                // finished sale.
                if (venda.Situacao == Enum.SituacoesVenda.Cancelada)
                    venda.Situacao = Enum.SituacoesVenda.Finalizada;
            }

            foreach (var item in venda.Itens.ToList())
            {
                // Only Ativo items count. Cancelled or otherwise inactive items are left out of
                // every list, movement, link and total written by this method.
                if (item.Situacao != Enum.SituacoesItemVenda.Ativo)
                {
                    continue;
                }
                itensProduto.Add(item);

                // The branches are exclusive and tested in order: automation fuelling, then fuel,
                // then product, then service. The first two require a Finalizada sale. In any
                // other situation a fuel item is therefore classified by its product or service,
                // if it has one.
                if ((venda.Situacao == Enum.SituacoesVenda.Finalizada) && (item.AbastecimentoAutomacao != null) && (item.AbastecimentoAutomacao.Id > 0))
                {
                    itensAbastecimentoAutomacao.Add(item);
                }
                else if ((venda.Situacao == Enum.SituacoesVenda.Finalizada) && ((item.AbastecimentoAutomacao == null) || (item.AbastecimentoAutomacao.Id <= 0)) && (item.Combustivel != null) && (item.Combustivel.Id > 0))
                {
                    itensCombustivel.Add(item);
                }
                else if ((item.Produto != null) && (item.Produto.Id > 0))
                {
                    seOperadorDeCupomFoiUsado = true;
                    if (!idsProdutosVenda.Contains(item.Produto.Id))
                        idsProdutosVenda.Add(item.Produto.Id);
                }
                else if ((item.Servico != null) && (item.Servico.Id > 0))
                {
                    if (!idsServicosVenda.Contains(item.Servico.Id))
                        idsServicosVenda.Add(item.Servico.Id);
                }

                // Attendants are gathered from every active item, fuel items included. They are
                // used only as the PESSOA_ID IN filter of the movement lookups.
                if ((item.Atendente != null) && (item.Atendente.Id > 0) && (!idsAtendentesVenda.Contains(item.Atendente.Id)))
                    idsAtendentesVenda.Add(item.Atendente.Id);
            }
            // A Finalizada sale without any active item is dropped with an event. A sale cancelled
            // after closing that has no active items still goes on to the cancellation steps for
            // its receipt and payments.
            if ((itensProduto.Count <= 0) && (venda.Situacao == Enum.SituacoesVenda.Finalizada))
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro,
                    String.Format("Abortando replicação de venda sem itens válidos (Id = {0})", venda.Id));
                return;
            }

            //  Monta lista de campos da venda e realiza o INSERT/UPDATE da VENDA_CFWIN
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            string tabela;
            bool isVendaJaReplicada = false;
            bool isVendaCancelada = false;
            string idsProdutos = String.Empty;
            string idsServicos = String.Empty;
            string idsAtendentes = String.Empty;
            // Ids are joined with commas for IN lists. For example, products 12 and 40 become
            // "12,40". Empty lists stay String.Empty, which the service lookup and the
            // cancellation summaries test for.
            if (idsProdutosVenda.Count > 0)
                idsProdutos = String.Join(",", idsProdutosVenda);
            if (idsServicosVenda.Count > 0)
                idsServicos = String.Join(",", idsServicosVenda);
            if (idsAtendentesVenda.Count > 0)
                idsAtendentes = String.Join(",", idsAtendentesVenda);

            // seNotasFiscaisUtilizadas tells whether the electronic document has reached a final
            // state that allows the cancellation to go ahead. abastecimentoNaoExclusivo marks a
            // cancelled sale that was never replicated. That case skips the header and the
            // movements and writes its receipt straight into the cancellation table.
            bool seNotasFiscaisUtilizadas = false;
            bool abastecimentoNaoExclusivo = false;
            // idVendaInseridaPFW is either the id read from an existing VENDA_CFWIN row or a
            // freshly reserved one, and every link insert and the SN_CANCELADA update use it.
            // idCupomFiscalPFW stays 0 until a receipt row is found or written, and the payment
            // and OBSFISC helpers receive whatever value it ends with.
            int idVendaInseridaPFW = 0;
            int idCupomFiscalPFW = 0;
            DataSet dados;
            // This list stays null unless the sale was already replicated. Both null and empty
            // skip the ABASTECIMENTO_AUTOMACAO delete.
            List<Int32> idsAbastecimentosAutomacao = null;

            //  Faz uma consulta única a fim de obter os IDs da venda, dos movimentos e quais abastecimentos na automação
            //  foram associados com esta venda, caso o sistema esteja tentando reprocessar uma venda já processada anteriormente.
            String sqlConsultaIdsRetag = "SELECT v.VENDA_CFWIN_ID as V_ID, v.SN_CANCELADA as V_CANC, i.MOVIMENTO_PRODUTO_ID as MP_ID, i.MOVIMENTO_SERVICO_ID as MS_ID, " +
                "i.ABASTECIMENTO_AUTOMACAO_ID as AA_ID, i.CFWIN_ID as I_ID, mp.QTD_VENDA as MP_QTD, ms.QTDE as MS_QTD " +
                "FROM VENDA_CFWIN v INNER JOIN ITEM_VENDA_CFWIN i ON v.VENDA_CFWIN_ID = i.VENDA_CFWIN_ID " +
                "LEFT JOIN MOVIMENTO_PRODUTO mp ON (v.EMPRESA_ID = mp.EMPRESA_ID AND i.MOVIMENTO_PRODUTO_ID = mp.MOVIMENTO_PRODUTO_ID) " +
                "LEFT JOIN MOVIMENTO_SERVICO ms ON (v.EMPRESA_ID = ms.EMPRESA_ID AND i.MOVIMENTO_SERVICO_ID = ms.MOVIMENTO_SERVICO_ID) " +
                String.Format("WHERE v.CFWIN_ID = {0} AND v.EMPRESA_ID = {1} AND v.PDV_ID = {2} AND v.DATA_VENDA_CPU = '{3:yyyy-MM-dd}'",
                venda.Id, Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.DataHoraInicioOperacaoCPU);

            // The sale is matched by its terminal-side id, company, terminal number and the date
            // part of DataHoraInicioOperacaoCPU. The query returns one row per ITEM_VENDA_CFWIN
            // link. The LEFT JOINs bring each movement's current quantity, so a cancellation can
            // tell whether the movement would drop to zero.
            dados = Replicador.ComunicacaoRetaguarda.ObterDados(sqlConsultaIdsRetag);

            // The NFC-e record is looked up by the document id, and Take(1) with SingleOrDefault
            // yields at most one row or null. When no NFC-e row is found, the sale's own situation
            // decides instead.
            if (venda.DocumentoFiscal != null)
            {
                Data.NFCe nfce = Sistema.Sessao.QueryOver<Data.NFCe>()
                    .Where(n => n.Id == venda.DocumentoFiscal.Id)
                    .Take(1).SingleOrDefault();
                if (nfce != null)
                {
                    //  Considera a nota resolvida quando o cancelamento foi enviado e autorizado, ou quando a geração da nota foi rejeitada
                    seNotasFiscaisUtilizadas = ((nfce.SituacaoAutorizacaoCancelamento == Enum.SituacoesAutorizacaoCancelamentoNFCe.Autorizado) &&
                        (nfce.SituacaoEnvioCancelamento == Enum.SituacoesEnvioCancelamentoNFCe.Enviada)) || (nfce.SituacaoAutorizacaoGeracao == Enum.SituacoesAutorizacaoGeracaoNFCe.Rejeitada);
                }
                else
                {
                    // Without an NFC-e record, any cancelled situation counts as resolved. A
                    // cancelled sale with another document type is therefore not held back waiting
                    // for an authorization.
                    seNotasFiscaisUtilizadas = (venda.Situacao == Enum.SituacoesVenda.Cancelada) ||
                        (venda.Situacao == Enum.SituacoesVenda.CanceladaAposEncerramento);
                }
            }

            // Rows exist only when the sale was replicated before. V_ID and V_CANC repeat on every
            // row, so the first row is enough.
            if ((!Util.IsEmpty(dados)) && (!Util.IsEmpty(dados.Tables[0])))
            {
                idVendaInseridaPFW = Replicador.Field<int>(dados.Tables[0].Rows[0], "V_ID");
                isVendaJaReplicada = (idVendaInseridaPFW > 0);
            }

            if (isVendaJaReplicada)
            {
                ///  A venda já replicada só é reprocessada se ainda não estiver marcada como cancelada e estiver cancelada no PDV
                isVendaCancelada = (Replicador.Field<short>(dados.Tables[0].Rows[0], "V_CANC") != 1) &&
                    ((venda.Situacao == Enum.SituacoesVenda.Cancelada) || (venda.Situacao == Enum.SituacoesVenda.CanceladaAposEncerramento));
                // When the back office already flags the sale cancelled, or the sale is still
                // active on the terminal, there is nothing new to write. The call returns, which
                // makes replicating the same sale twice write nothing.
                if (!isVendaCancelada)
                {
                    String mensagem = String.Format("Abortando replicação redundante desta venda (Id = {0}) - venda já existe no banco de dados do PFWin",
                        venda.Id);
                    Util.GerarLog(TiposLog.Captura, mensagem);
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, mensagem);
                    return;
                }

                //  Aguarda a nota eletrônica ter o cancelamento autorizado antes de cancelar a venda
                if ((venda.DocumentoFiscal != null) && (!seNotasFiscaisUtilizadas))
                {
                    // Returning here writes nothing. A later call with a resolved document still
                    // finds the sale unflagged and takes the cancellation path.
                    Util.GerarLog(TiposLog.Captura, "Cancelamento ainda não foi autorizado");
                    return;
                }

                //  Guarda os IDs dos abastecimentos na automação associados a esta venda na Retaguarda
                idsAbastecimentosAutomacao = new List<Int32>();
                // AA_ID is null on links that are not fuellings and is read as 0, so those rows
                // are skipped. The ids collected here feed only the fuelling delete queued on
                // cancellation.
                foreach (DataRow linha in dados.Tables[0].Rows)
                {
                    Int32 idAbaAutomacao = Replicador.Field<Int32?>(linha, "AA_ID").GetValueOrDefault();
                    if (idAbaAutomacao <= 0)
                        continue;
                    idsAbastecimentosAutomacao.Add(idAbaAutomacao);
                }
            }
            else ///  Venda não foi replicada ainda, verifica se é na verdade um registro de Cancelamento de Venda
            {
                // A sale that reaches the back office for the first time already cancelled, with
                // its document resolved, gets no VENDA_CFWIN or movement rows at all. If its
                // document is still pending, or it has no fiscal document, the flag stays false
                // and the sale is inserted like an active one.
                if ((venda.Situacao == Enum.SituacoesVenda.Cancelada || venda.Situacao == Enum.SituacoesVenda.CanceladaAposEncerramento) &&
                    seNotasFiscaisUtilizadas)
                {
                    abastecimentoNaoExclusivo = true;
                }
            }

            ///  Os movimentos e a venda só são gravados quando não se trata de um cancelamento de venda ainda não replicada
            if (!abastecimentoNaoExclusivo)
            {
                // These two dictionaries hold every movement summary the sale touches, keyed by
                // MOVIMENTO_PRODUTO_ID or MOVIMENTO_SERVICO_ID. The same dictionaries drive
                // subtraction on cancellation and the update-or-insert on replication.
                Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda> dicProdutosCancelar =
                    new Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda>();
                Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda> dicServicosCancelar =
                    new Dictionary<int, ItemReplicacaoSumarizadaMovimentoItemVenda>();
                // This path rebuilds the summaries from the links already stored, so exactly the
                // movements that received the sale are decremented. A cancelled sale without a
                // fiscal document leaves seNotasFiscaisUtilizadas false and is summarized by the
                // matching in the else branch instead.
                if (isVendaCancelada && seNotasFiscaisUtilizadas)
                {
                    if (!Util.IsNullOrTrimEmpty(idsProdutos))
                    {
                        foreach (DataRow linha in dados.Tables[0].Rows)
                        {
                            // Rows without a product movement, such as service or fuelling links,
                            // have a null MP_ID, which reads as 0, and are skipped here.
                            int idMovProd = Replicador.Field<int?>(linha, "MP_ID").GetValueOrDefault();
                            if (idMovProd <= 0)
                                continue;

                            // I_ID is the terminal item id stored on the link. A row whose item is
                            // no longer in itensProduto, because that item is now inactive, is
                            // skipped, so its quantity is not subtracted.
                            int idVenda = Replicador.Field<int>(linha, "I_ID");
                            ItemVenda iv = null;
                            foreach (ItemVenda item in itensProduto)
                            {
                                if (item.Id == idVenda)
                                {
                                    iv = item;
                                    break;
                                }
                            }
                            if (iv == null)
                                continue;

                            if (!dicProdutosCancelar.ContainsKey(idMovProd))
                            {
                                /// Primeiramente monta o sumarizador dos itens produto, inclusive pegando o valor original da coluna 
                                /// quantidade para verificar se todos os itens foram cancelados e dar um DELETE na sequência.
                                var itemCancelar = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                itemCancelar.IDMovProd = idMovProd;
                                // MP_QTD is the movement's current QTD_VENDA, and only the first
                                // row for a movement stores it. Cancelled quantities are then
                                // summed per movement. For example, a movement at 5 with cancelled
                                // items of 2 and 3 gets QtdSumarizada 5, and since 5 <= 5 the
                                // DELETE is queued.
                                itemCancelar.QtdVendaAtualTabela = (double)Replicador.Field<decimal>(linha, "MP_QTD");
                                dicProdutosCancelar.Add(idMovProd, itemCancelar);
                            }

                            dicProdutosCancelar[idMovProd].QtdSumarizada +=
                                iv.Quantidade;
                            dicProdutosCancelar[idMovProd].ValorTotalSumarizado +=
                                iv.ValorTotal;
                        }
                    }
                    // The service pass repeats the product pass against MS_ID and MS_QTD. It walks
                    // the same result rows and keeps only those with a positive service movement
                    // id.
                    if (!Util.IsNullOrTrimEmpty(idsServicos))
                    {
                        foreach (DataRow linha in dados.Tables[0].Rows)
                        {
                            int idMovServ = Replicador.Field<int?>(linha, "MS_ID").GetValueOrDefault();
                            if (idMovServ <= 0)
                                continue;

                            int idVenda = Replicador.Field<int>(linha, "I_ID");
                            ItemVenda iv = null;
                            foreach (ItemVenda item in itensProduto)
                            {
                                if (item.Id == idVenda)
                                {
                                    iv = item;
                                    break;
                                }
                            }
                            if (iv == null)
                                continue;

                            if (!dicServicosCancelar.ContainsKey(idMovServ))
                            {
                                /// Primeiramente monta o sumarizador dos itens serviço, inclusive pegando o valor original da coluna 
                                /// quantidade para verificar se todos os itens foram cancelados e dar um DELETE na sequência.
                                var itemCancelar = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                itemCancelar.IDMovServ = idMovServ;
                                // The service quantity is stored from the QTDE column, and the
                                // later service DELETE uses the same less-than-0.001 guard as
                                // products.
                                itemCancelar.QtdVendaAtualTabela = (double)Replicador.Field<decimal>(linha, "MS_QTD");
                                dicServicosCancelar.Add(idMovServ, itemCancelar);
                            }

                            dicServicosCancelar[idMovServ].QtdSumarizada +=
                                iv.Quantidade;
                            dicServicosCancelar[idMovServ].ValorTotalSumarizado +=
                                iv.ValorTotal;
                        }
                    }
                }
                else
                {
                    ///  Itens que não encontrarem movimento já existente na Retaguarda geram novos movimentos
                    List<ItemVenda> itensSemMovimento = new List<ItemVenda>(itensProduto);
                    if (seOperadorDeCupomFoiUsado)
                    {
                        if (seTabelaMovimentoProdutoTemLocalEstoque)
                        {
                            // Each product item adds one OR clause for product, attendant and
                            // stock location, with IS NULL when the item has none. For example,
                            // product 7 sold by attendant 3 without a location gives (PRODUTO_ID=7
                            // AND PESSOA_ID=3 AND EMPRESA_LOCAL_ESTOQUE_ID IS NULL AND
                            // LOCAL_ESTOQUE_ID IS NULL).
                            List<string> filtrosMovimento = new List<string>();
                            foreach (ItemVenda item in itensProduto)
                            {
                                if ((item.Produto == null) || (item.Produto.Id <= 0))
                                    continue;
                                filtrosMovimento.Add(String.Format("(PRODUTO_ID={0} AND PESSOA_ID{1} AND EMPRESA_LOCAL_ESTOQUE_ID{2} AND LOCAL_ESTOQUE_ID{3})",
                                    item.Produto.Id,
                                    ((item.Atendente != null) && (item.Atendente.Id > 0)) ? "=" + item.Atendente.Id.ToString() : " IS NULL",
                                    (item.IdLocalEstoque > 0) ? "=" + Replicador.RegistroConexaoAtual.IdEmpresa.ToString() : " IS NULL",
                                    (item.IdLocalEstoque > 0) ? "=" + item.IdLocalEstoque.ToString() : " IS NULL"));
                            }
                            // Only movements of the same day, shift and terminal as the sale's
                            // cash session are candidates. Sales within one session therefore pile
                            // up in one row per product, attendant and location.
                            String sqlMovimentos = String.Format("SELECT MOVIMENTO_PRODUTO_ID, PRODUTO_ID, PESSOA_ID, LOCAL_ESTOQUE_ID FROM MOVIMENTO_PRODUTO " +
                                "WHERE EMPRESA_ID={0} AND DAT_MOVIMENTO='{1:yyyy-MM-dd}' AND TURNO_ID={2} AND PDV_ID={3} AND \n(\n{4}\n)",
                                Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.DataMovimento, venda.Caixa.Turno, venda.Caixa.NumeroPDV,
                                String.Join(" OR\r\n", filtrosMovimento));
                            dados = Replicador.ComunicacaoRetaguarda.ObterDados(sqlMovimentos);
                        }
                        else
                        {
                            // Without the location column the lookup uses IN lists of product ids
                            // and attendant ids. These do not pair a product with its attendant in
                            // SQL, so the loop below picks the right row for each item.
                            dados = Replicador.ComunicacaoRetaguarda.ObterDados(String.Format("SELECT MOVIMENTO_PRODUTO_ID, PRODUTO_ID, PESSOA_ID FROM MOVIMENTO_PRODUTO " +
                                "WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{2}' AND TURNO_ID = {3} AND PRODUTO_ID IN ({4}) AND PDV_ID = {1}{5}",
                                Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Caixa.DataMovimento.ToString("yyyy-MM-dd"), venda.Caixa.Turno,
                                idsProdutos, (idsAtendentes.Length > 0) ? " AND PESSOA_ID IN (" + idsAtendentes + ")" : String.Empty));
                        }

                        // Only the first row's id is tested here. Every returned row is then
                        // compared in memory for each product item.
                        bool seMovimentosProdutoEncontrados = (!Util.IsEmpty(dados)) && (!Util.IsEmpty(dados.Tables[0])) &&
                            (dados.Tables[0].Rows[0].Field<int>(0) > 0);
                        if (seMovimentosProdutoEncontrados)
                        {
                            foreach (ItemVenda item in itensProduto)
                            {
                                if ((item.Produto == null) || (item.Produto.Id <= 0))
                                    continue;

                                int idAtendente = ((item.Atendente != null) && (item.Atendente.Id > 0)) ? item.Atendente.Id : 0;
                                foreach (DataRow linha in dados.Tables[0].Rows)
                                {
                                    // A null PESSOA_ID is read as 0. An item without an attendant
                                    // thus matches only a movement without one, and an item with
                                    // an attendant matches only that same attendant.
                                    int idPessoaMovimento = (linha.Field<object>(2) != null) ? linha.Field<int>(2) : 0;
                                    bool isMesmoMovimento = (linha.Field<object>(1) != null) && (item.Produto.Id == linha.Field<int>(1)) &&
                                        (((idAtendente <= 0) && (idPessoaMovimento <= 0)) || ((idAtendente > 0) && (idAtendente == idPessoaMovimento)));
                                    // When the location column exists, the match is narrowed the
                                    // same way: both without a location, or both with the same
                                    // LOCAL_ESTOQUE_ID.
                                    if ((isMesmoMovimento) && (seTabelaMovimentoProdutoTemLocalEstoque))
                                    {
                                        int idLocalMovimento = (linha.Field<object>(3) != null) ? linha.Field<int>(3) : 0;
                                        isMesmoMovimento = ((item.IdLocalEstoque <= 0) && (idLocalMovimento <= 0)) ||
                                            ((item.IdLocalEstoque > 0) && (item.IdLocalEstoque == idLocalMovimento));
                                    }
                                    if (!isMesmoMovimento)
                                        continue;

                                    // A matched movement is marked Inclusao = false, so it is
                                    // later updated by adding quantity and total. The break lets
                                    // each item match at most one row. Removing the item from
                                    // itensSemMovimento keeps it from also creating a new
                                    // movement.
                                    int idMovProd = linha.Field<int>(0);
                                    if (!dicProdutosCancelar.ContainsKey(idMovProd))
                                    {
                                        var movimento = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                        movimento.IDMovProd = idMovProd;
                                        movimento.Inclusao = false;
                                        dicProdutosCancelar.Add(idMovProd, movimento);
                                    }
                                    dicProdutosCancelar[idMovProd].QtdSumarizada += item.Quantidade;
                                    dicProdutosCancelar[idMovProd].ValorTotalSumarizado += item.ValorTotal;
                                    // UltimoPrecoVenda keeps the unit price of the last item
                                    // summed into this movement, and that price is later written
                                    // to PRC_VENDA.
                                    dicProdutosCancelar[idMovProd].UltimoPrecoVenda = item.PrecoUnitario;
                                    dicProdutosCancelar[idMovProd].IDsItensVendaAssociados.Add(item.Id);
                                    itensSemMovimento.Remove(item);
                                    break;
                                }
                            }
                        }
                    }
                    // Service movements are looked up whenever the sale has service items. The
                    // lookup uses the same day, shift, terminal and attendant filters and the same
                    // in-memory matching, without the location test.
                    if (!Util.IsNullOrTrimEmpty(idsServicos))
                    {
                        dados = Replicador.ComunicacaoRetaguarda.ObterDados(String.Format("SELECT MOVIMENTO_SERVICO_ID, SERVICO_ID, PESSOA_ID FROM MOVIMENTO_SERVICO " +
                            "WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{2}' AND TURNO_ID = {3} AND SERVICO_ID IN ({4}) AND PDV_ID = {1}{5}",
                            Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Caixa.DataMovimento.ToString("yyyy-MM-dd"), venda.Caixa.Turno,
                            idsServicos, (idsAtendentes.Length > 0) ? " AND PESSOA_ID IN (" + idsAtendentes + ")" : String.Empty));
                        bool seMovimentosServicoEncontrados = (!Util.IsEmpty(dados)) && (!Util.IsEmpty(dados.Tables[0])) &&
                            (dados.Tables[0].Rows[0].Field<int>(0) > 0);
                        if (seMovimentosServicoEncontrados)
                        {
                            foreach (ItemVenda item in itensProduto)
                            {
                                if ((item.Servico == null) || (item.Servico.Id <= 0))
                                    continue;

                                int idAtendente = ((item.Atendente != null) && (item.Atendente.Id > 0)) ? item.Atendente.Id : 0;
                                foreach (DataRow linha in dados.Tables[0].Rows)
                                {
                                    int idPessoaMovimento = (linha.Field<object>(2) != null) ? linha.Field<int>(2) : 0;
                                    bool isMesmoMovimento = (linha.Field<object>(1) != null) && (item.Servico.Id == linha.Field<int>(1)) &&
                                        (((idAtendente <= 0) && (idPessoaMovimento <= 0)) || ((idAtendente > 0) && (idAtendente == idPessoaMovimento)));
                                    if (!isMesmoMovimento)
                                        continue;

                                    int idMovServ = linha.Field<int>(0);
                                    if (!dicServicosCancelar.ContainsKey(idMovServ))
                                    {
                                        var movimento = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                        movimento.IDMovServ = idMovServ;
                                        movimento.Inclusao = false;
                                        dicServicosCancelar.Add(idMovServ, movimento);
                                    }
                                    dicServicosCancelar[idMovServ].QtdSumarizada += item.Quantidade;
                                    dicServicosCancelar[idMovServ].ValorTotalSumarizado += item.ValorTotal;
                                    dicServicosCancelar[idMovServ].UltimoPrecoVenda = item.PrecoUnitario;
                                    dicServicosCancelar[idMovServ].IDsItensVendaAssociados.Add(item.Id);
                                    itensSemMovimento.Remove(item);
                                    break;
                                }
                            }
                        }
                    }
                    // Items left here found no movement in the back office. They are grouped so
                    // that each product, attendant and, when supported, location combination gets
                    // exactly one new movement row.
                    if (itensSemMovimento.Count > 0)
                    {
                        ///  Sumariza os produtos sem movimento por produto, atendente e local de estoque
                        List<ItemReplicacaoSumarizadaMovimentoItemVenda> novosMovimentosProduto = new List<ItemReplicacaoSumarizadaMovimentoItemVenda>();
                        foreach (ItemVenda item in itensSemMovimento)
                        {
                            if ((item.Produto == null) || (item.Produto.Id <= 0))
                                continue;

                            int idAtendente = ((item.Atendente != null) && (item.Atendente.Id > 0)) ? item.Atendente.Id : 0;
                            bool isAgrupado = false;
                            foreach (ItemReplicacaoSumarizadaMovimentoItemVenda movimento in novosMovimentosProduto)
                            {
                                // A vendor of 0 and no attendant are treated as equal. For
                                // example, two units of product 7 without an attendant and one
                                // unit of product 7 with attendant 3 give two new movements, with
                                // quantities 2 and 1.
                                bool isMesmoMovimento = (movimento.IDProduto == item.Produto.Id) &&
                                    (((movimento.IDVendedor <= 0) && (idAtendente <= 0)) || ((idAtendente > 0) && (movimento.IDVendedor == idAtendente)));
                                if (seTabelaMovimentoProdutoTemLocalEstoque)
                                    isMesmoMovimento = isMesmoMovimento && (movimento.IDLocalEstoque == item.IdLocalEstoque);
                                if (isMesmoMovimento)
                                {
                                    movimento.QtdSumarizada += item.Quantidade;
                                    movimento.ValorTotalSumarizado += item.ValorTotal;
                                    movimento.UltimoPrecoVenda = item.PrecoUnitario;
                                    movimento.IDsItensVendaAssociados.Add(item.Id);
                                    isAgrupado = true;
                                    break;
                                }
                            }
                            if (!isAgrupado)
                            {
                                var novoMovimento = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                // The -1 id is replaced once the id block is reserved below.
                                // Inclusao = true makes the later step write an INSERT instead of
                                // an UPDATE.
                                novoMovimento.IDMovProd = -1;
                                novoMovimento.IDProduto = item.Produto.Id;
                                novoMovimento.Inclusao = true;
                                novoMovimento.QtdSumarizada = item.Quantidade;
                                novoMovimento.ValorTotalSumarizado = item.ValorTotal;
                                novoMovimento.UltimoPrecoVenda = item.PrecoUnitario;
                                novoMovimento.IDsItensVendaAssociados.Add(item.Id);
                                if (idAtendente > 0)
                                    novoMovimento.IDVendedor = idAtendente;
                                if (seTabelaMovimentoProdutoTemLocalEstoque)
                                    novoMovimento.IDLocalEstoque = item.IdLocalEstoque;
                                novosMovimentosProduto.Add(novoMovimento);
                            }
                        }
                        if (!Util.IsNullOrEmpty(novosMovimentosProduto))
                        {
                            // One reservation covers all new movements, and the code treats the
                            // returned value as the last id of that block. For example, three
                            // movements and a return of 105 give 105 - 2 = 103, so the ids are
                            // 103, 104 and 105.
                            int idNextMovimento = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("MOVIMENTO_PRODUTO", novosMovimentosProduto.Count);
                            idNextMovimento -= (novosMovimentosProduto.Count - 1);
                            foreach (ItemReplicacaoSumarizadaMovimentoItemVenda movimento in novosMovimentosProduto)
                            {
                                movimento.IDMovProd = idNextMovimento++;
                                // New movements join the same dictionary as matched ones, so a
                                // single loop below writes both kinds together with their item
                                // links.
                                dicProdutosCancelar.Add(movimento.IDMovProd, movimento);
                            }
                        }

                        ///  Sumariza os serviços sem movimento por serviço e atendente
                        List<ItemReplicacaoSumarizadaMovimentoItemVenda> novosMovimentosServico = new List<ItemReplicacaoSumarizadaMovimentoItemVenda>();
                        // Services are grouped by service and attendant only. No stock location is
                        // considered for MOVIMENTO_SERVICO.
                        foreach (ItemVenda item in itensSemMovimento)
                        {
                            if ((item.Servico == null) || (item.Servico.Id <= 0))
                                continue;

                            int idAtendente = ((item.Atendente != null) && (item.Atendente.Id > 0)) ? item.Atendente.Id : 0;
                            bool isAgrupado = false;
                            foreach (ItemReplicacaoSumarizadaMovimentoItemVenda movimento in novosMovimentosServico)
                            {
                                if ((movimento.IDServico == item.Servico.Id) &&
                                    (((movimento.IDVendedor <= 0) && (idAtendente <= 0)) || ((idAtendente > 0) && (movimento.IDVendedor == idAtendente))))
                                {
                                    movimento.QtdSumarizada += item.Quantidade;
                                    movimento.ValorTotalSumarizado += item.ValorTotal;
                                    movimento.UltimoPrecoVenda = item.PrecoUnitario;
                                    movimento.IDsItensVendaAssociados.Add(item.Id);
                                    isAgrupado = true;
                                    break;
                                }
                            }
                            if (!isAgrupado)
                            {
                                var novoMovimento = new ItemReplicacaoSumarizadaMovimentoItemVenda();
                                novoMovimento.IDMovServ = -1;
                                novoMovimento.IDServico = item.Servico.Id;
                                novoMovimento.Inclusao = true;
                                novoMovimento.QtdSumarizada = item.Quantidade;
                                novoMovimento.ValorTotalSumarizado = item.ValorTotal;
                                novoMovimento.UltimoPrecoVenda = item.PrecoUnitario;
                                novoMovimento.IDsItensVendaAssociados.Add(item.Id);
                                if (idAtendente > 0)
                                    novoMovimento.IDVendedor = idAtendente;
                                novosMovimentosServico.Add(novoMovimento);
                            }
                        }
                        if (!Util.IsNullOrEmpty(novosMovimentosServico))
                        {
                            // This is the same block reservation as for products. For example, two
                            // services and a return of 88 give the ids 87 and 88.
                            int idNextMovimento = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("MOVIMENTO_SERVICO", novosMovimentosServico.Count);
                            idNextMovimento -= (novosMovimentosServico.Count - 1);
                            foreach (ItemReplicacaoSumarizadaMovimentoItemVenda movimento in novosMovimentosServico)
                            {
                                movimento.IDMovServ = idNextMovimento++;
                                dicServicosCancelar.Add(movimento.IDMovServ, movimento);
                            }
                        }
                    }
                }

                // Cancellation reverses what replication added: quantities and totals are
                // subtracted from each movement, and the sale's fuellings are deleted. The
                // VENDA_CFWIN header is only flagged, not removed, so later calls stop at the
                // redundant-replication check.
                if (isVendaCancelada)
                {
                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda item in dicProdutosCancelar.Values)
                    {
                        // Numbers are formatted with the current culture and any comma is turned
                        // into a dot. For example, 2,5 becomes 2.5, which keeps the literal valid
                        // SQL under a comma-decimal culture.
                        comandosSQL.Add(String.Format("UPDATE MOVIMENTO_PRODUTO SET QTD_VENDA = QTD_VENDA - {0}, VAL_TOTAL = VAL_TOTAL - {1} WHERE EMPRESA_ID = {2} AND MOVIMENTO_PRODUTO_ID = {3}",
                            item.QtdSumarizada.ToString().Replace(",", "."), item.ValorTotalSumarizado.ToString().Replace(",", "."),
                            Replicador.RegistroConexaoAtual.IdEmpresa, item.IDMovProd));
                        /// Faz o DELETE somente caso a quantidade originalmente na tabela seja menor ou igual à quantidade cancelada
                        if (item.QtdVendaAtualTabela <= item.QtdSumarizada)
                        {
                            // The QTD_VENDA < 0.001 guard lets the DELETE remove the row only when
                            // the UPDATE just before it, in the same transaction, left the
                            // quantity at zero.
                            comandosSQL.Add(String.Format("DELETE FROM MOVIMENTO_PRODUTO WHERE EMPRESA_ID = {0} AND MOVIMENTO_PRODUTO_ID = {1} AND QTD_VENDA < 0.001",
                               Replicador.RegistroConexaoAtual.IdEmpresa, item.IDMovProd));
                        }
                    }
                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda item in dicServicosCancelar.Values)
                    {
                        comandosSQL.Add(String.Format("UPDATE MOVIMENTO_SERVICO SET QTDE = QTDE - {0}, VAL_TOTAL = VAL_TOTAL - {1} WHERE EMPRESA_ID = {2} AND MOVIMENTO_SERVICO_ID = {3}",
                            item.QtdSumarizada.ToString().Replace(",", "."), item.ValorTotalSumarizado.ToString().Replace(",", "."),
                            Replicador.RegistroConexaoAtual.IdEmpresa, item.IDMovServ));
                        /// Faz o DELETE somente caso a quantidade originalmente na tabela seja menor ou igual à quantidade cancelada
                        if (item.QtdVendaAtualTabela <= item.QtdSumarizada)
                        {
                            comandosSQL.Add(String.Format("DELETE FROM MOVIMENTO_SERVICO WHERE EMPRESA_ID = {0} AND MOVIMENTO_SERVICO_ID = {1} AND QTDE < 0.001",
                               Replicador.RegistroConexaoAtual.IdEmpresa, item.IDMovServ));
                        }
                    }

                    ///  Remove os abastecimentos associados à venda cancelada
                    if (!Util.IsNullOrEmpty(idsAbastecimentosAutomacao))
                    {
                        String idsAbasSQL = String.Join(",", idsAbastecimentosAutomacao);
                        // The fuelling ids come only from this sale's links, so pump records that
                        // belong to other sales are not touched.
                        comandosSQL.Add(String.Format("DELETE FROM ABASTECIMENTO_AUTOMACAO WHERE EMPRESA_ID = {0} AND ABASTECIMENTO_AUTOMACAO_ID IN ({1})",
                            Replicador.RegistroConexaoAtual.IdEmpresa, idsAbasSQL));
                    }

                    // This flag is what the initial lookup reads back as V_CANC. Once it is 1, any
                    // further call for this sale stops early.
                    comandosSQL.Add(String.Format("UPDATE VENDA_CFWIN SET SN_CANCELADA = 1 WHERE VENDA_CFWIN_ID = {0}", idVendaInseridaPFW));
                }
                else 
                {
                    // On the insert path the header is written first, with a reserved id and
                    // SN_CANCELADA 0. Every link row queued below refers to that id.
                    tabela = "VENDA_CFWIN";
                    idVendaInseridaPFW = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela);
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", idVendaInseridaPFW));
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("CFWIN_ID", venda.Id));
                    campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
                    campos.Add(new CampoInstrucaoSQL("DATA_VENDA_CPU", venda.DataHoraInicioOperacaoCPU));
                    campos.Add(new CampoInstrucaoSQL("SN_CANCELADA", 0));
                    comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, Enum.TiposComandoSQL.INSERT, String.Empty));

                    //  Processa os movimentos dos produtos
                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda item in dicProdutosCancelar.Values)
                    {
                        // A new movement gets a full row with the cash session's day, shift and
                        // terminal. The attendant and the location are added only when they are
                        // positive; otherwise those columns are left out of the INSERT.
                        if (item.Inclusao)
                        {
                            campos.Clear();
                            tabela = "MOVIMENTO_PRODUTO";
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_PRODUTO_ID", item.IDMovProd));
                            campos.Add(new CampoInstrucaoSQL("PRC_VENDA", item.UltimoPrecoVenda));
                            campos.Add(new CampoInstrucaoSQL("PRODUTO_ID", item.IDProduto));
                            campos.Add(new CampoInstrucaoSQL("TIPO_VENDA_ID", 1));
                            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", venda.Caixa.DataMovimento, true, false));
                            campos.Add(new CampoInstrucaoSQL("TURNO_ID", venda.Caixa.Turno));
                            campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
                            if ((seTabelaMovimentoProdutoTemLocalEstoque) && (item.IDLocalEstoque > 0))
                            {
                                campos.Add(new CampoInstrucaoSQL("EMPRESA_LOCAL_ESTOQUE_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                                campos.Add(new CampoInstrucaoSQL("LOCAL_ESTOQUE_ID", item.IDLocalEstoque));
                            }
                            if (item.IDVendedor > 0)
                                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", item.IDVendedor));

                            // QTD_VENDA and VAL_TOTAL receive the sums over all items grouped into
                            // this movement, not the values of a single item.
                            campos.Add(new CampoInstrucaoSQL("QTD_VENDA", item.QtdSumarizada));
                            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", item.ValorTotalSumarizado));
                            comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, Enum.TiposComandoSQL.INSERT, String.Empty));
                        }
                        else
                        {
                            // An existing movement grows by the summed quantity and total, and
                            // PRC_VENDA is overwritten with the sale's last unit price. For
                            // example, a movement at 4 units that receives items of 1 and 2 ends
                            // at 7.
                            comandosSQL.Add(String.Format("UPDATE MOVIMENTO_PRODUTO SET QTD_VENDA = QTD_VENDA + {0}, VAL_TOTAL = VAL_TOTAL + {1}, PRC_VENDA = {2} WHERE EMPRESA_ID = {3} AND MOVIMENTO_PRODUTO_ID = {4}",
                                item.QtdSumarizada.ToString().Replace(",", "."), item.ValorTotalSumarizado.ToString().Replace(",", "."),
                                item.UltimoPrecoVenda.ToString().Replace(",", "."), Replicador.RegistroConexaoAtual.IdEmpresa, item.IDMovProd));
                        }

                        tabela = "ITEM_VENDA_CFWIN";
                        // A movement that summarized three items gets three link rows. These rows
                        // are what a later cancellation reads to find which movement to decrement.
                        foreach (int idItemVenda in item.IDsItensVendaAssociados)
                        {
                            ///  Cada item de venda recebe seu próprio registro, associado ao movimento sumarizado
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", idVendaInseridaPFW));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", idItemVenda));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_PRODUTO_ID", item.IDMovProd));
                            comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, Enum.TiposComandoSQL.INSERT, String.Empty));
                        }
                    }
                    ///  Faz a mesma coisa para os serviços
                    foreach (ItemReplicacaoSumarizadaMovimentoItemVenda item in dicServicosCancelar.Values)
                    {
                        if (item.Inclusao)
                        {
                            campos.Clear();
                            tabela = "MOVIMENTO_SERVICO";
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_SERVICO_ID", item.IDMovServ));
                            campos.Add(new CampoInstrucaoSQL("PRC_VENDA", item.UltimoPrecoVenda));
                            campos.Add(new CampoInstrucaoSQL("SERVICO_ID", item.IDServico));
                            campos.Add(new CampoInstrucaoSQL("TIPO_VENDA_ID", 1));
                            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", venda.Caixa.DataMovimento, true, false));
                            campos.Add(new CampoInstrucaoSQL("TURNO_ID", venda.Caixa.Turno));
                            campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
                            if (item.IDVendedor > 0)
                                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", item.IDVendedor));
                            campos.Add(new CampoInstrucaoSQL("QTDE", item.QtdSumarizada));
                            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", item.ValorTotalSumarizado));
                            comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, Enum.TiposComandoSQL.UPDATE_OR_INSERT, String.Empty));
                        }
                        else
                        {
                            comandosSQL.Add(String.Format("UPDATE MOVIMENTO_SERVICO SET QTDE = QTDE + {0}, VAL_TOTAL = VAL_TOTAL + {1}, PRC_VENDA = {2} WHERE EMPRESA_ID = {3} AND MOVIMENTO_SERVICO_ID = {4}",
                                item.QtdSumarizada.ToString().Replace(",", "."), item.ValorTotalSumarizado.ToString().Replace(",", "."),
                                item.UltimoPrecoVenda.ToString().Replace(",", "."), Replicador.RegistroConexaoAtual.IdEmpresa, item.IDMovServ));
                        }

                        tabela = "ITEM_VENDA_CFWIN";
                        foreach (int idItemVenda in item.IDsItensVendaAssociados)
                        {
                            ///  Cada item de venda recebe seu próprio registro, associado ao movimento sumarizado
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", idVendaInseridaPFW));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", idItemVenda));
                            campos.Add(new CampoInstrucaoSQL("MOVIMENTO_SERVICO_ID", item.IDMovServ));
                            comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, Enum.TiposComandoSQL.INSERT, String.Empty));
                        }
                    }
                    ///  Para o caso do abastecimento na automação, insere os registros no PFW para cada um dos itens de venda.
                    if (itensAbastecimentoAutomacao.Count > 0)
                    {
                        tabela = "ABASTECIMENTO_AUTOMACAO";
                        //  Insere o registro na tabela de ABASTECIMENTO_AUTOMACAO associada ao item de venda
                        Int32 idNextAutomacao = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela, itensAbastecimentoAutomacao.Count);
                        idNextAutomacao -= (itensAbastecimentoAutomacao.Count - 1);
                        foreach (ItemVenda itemVenda in itensAbastecimentoAutomacao)
                        {
                            // The fuelling is reloaded from the local session by id.
                            // obterCamposAbastecimentoAutomacao builds its columns from the
                            // reserved id, the cash session and the sale's CPU start time.
                            AbastecimentoAutomacao aut = Sistema.Sessao.QueryOver<AbastecimentoAutomacao>().Where(x => x.Id == itemVenda.AbastecimentoAutomacao.Id).SingleOrDefault();
                            campos.Clear();
                            if (aut != null)
                            {
                                campos.AddRange(obterCamposAbastecimentoAutomacao(idNextAutomacao, aut, venda.Caixa, venda.DataHoraInicioOperacaoCPU));
                                comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, Enum.TiposComandoSQL.INSERT, String.Empty));
                            }

                            //  Agora conclui a manipulação dos registros na tabela ITEM_VENDA                            
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", idVendaInseridaPFW));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", itemVenda.Id));
                            campos.Add(new CampoInstrucaoSQL("ABASTECIMENTO_AUTOMACAO_ID", idNextAutomacao));

                            comandosSQL.Add(SQLUtil.ObterComandoSQL("ITEM_VENDA_CFWIN", campos, Enum.TiposComandoSQL.INSERT, String.Empty));
                            idNextAutomacao += 1;
                        }
                    }
                    ///  Faz o registro do item de venda contendo apenas o ID da venda e o ID do item para os itens que representam combustível, mas não estão
                    ///  associados a um abastecimento na automação.
                    if (itensCombustivel.Count > 0)
                    {
                        // Fuel items outside automation get a link with only the sale and the
                        // item, carrying no movement or fuelling id. They therefore add no
                        // quantity to any movement here.
                        foreach (ItemVenda itemVenda in itensCombustivel)
                        {
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("VENDA_CFWIN_ID", idVendaInseridaPFW));
                            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", itemVenda.Id));
                            comandosSQL.Add(SQLUtil.ObterComandoSQL("ITEM_VENDA_CFWIN", campos, Enum.TiposComandoSQL.INSERT, String.Empty));
                        }
                    }
                }

                // This helper is called on both the insert path and the cancellation path, and
                // isVendaCancelada tells it which one applies. It appends to the same list, so its
                // statements run in the final transaction.
                tratarReplicacaoMovimentoLocalEstoque(venda, itensProduto, isVendaCancelada, ref comandosSQL);
            }

            //  Verifica se o documento fiscal da venda deve ser registrado na tabela ECF_CONSUMIDOR
            bool alterarCupomFiscal;
            // Whether the receipt goes to ECF_CONSUMIDOR depends on the schema. With the
            // CHAVE_ACESSO column, any electronic document type counts; without it, only ECF sales
            // or manual launches do.
            if (isCliche_ECF_CHAVE_ACESSO)
            {
                if (vendaLancamentoManual != null)
                {
                    // A manual launch always writes a receipt, whatever fiscal document the sale
                    // itself has.
                    alterarCupomFiscal = true;
                }
                else
                {
                    alterarCupomFiscal = (venda.TipoDocumentoFiscal != Enum.TiposDocumentoFiscal.Nenhum);
                    if ((alterarCupomFiscal) && (venda.Situacao == Enum.SituacoesVenda.Cancelada))
                    {
                        if ((venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.NFCe) && ((venda.DocumentoFiscal as Data.NFCe).SituacaoAutorizacaoGeracao ==
                            Enum.SituacoesAutorizacaoGeracaoNFCe.Rejeitada))
                            alterarCupomFiscal = false;
                        if ((venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.NFSe) && ((venda.DocumentoFiscal as Data.NFSe).SituacaoProcessamentoRPS ==
                            Enum.SituacoesProcessamentoRPS.Cancelada))
                            alterarCupomFiscal = false;
                    }
                }

                ///  Sem documento fiscal, mas emitida em ECF: monta um cupom fiscal com os dados da venda
                if ((!alterarCupomFiscal) && (venda.ECF != null) && (venda.ECF.Id > 0) &&
                    (venda.NumeroCOO > 0) && (venda.NumeroCCF > 0))
                {
                    // When no document qualifies but the sale was printed on an ECF with positive
                    // COO and CCF, a CupomFiscal is built in memory from the sale's counters and
                    // dates. It is attached to venda.DocumentoFiscal so the helpers read it like
                    // any receipt. The entity is changed in place and is not saved here.
                    CupomFiscal cf = new CupomFiscal();
                    cf.Id = Int32.MaxValue;
                    cf.ContadorCuponsFiscais = venda.NumeroCCF;
                    cf.ContadorOrdemOperacao = venda.NumeroCOO;
                    cf.DataHoraAberturaECF = venda.DataHoraInicioOperacaoECF;
                    cf.DataHoraCPUEncerramento = venda.DataHoraInicioOperacaoCPU;
                    cf.ECF = venda.ECF;
                    cf.NumeroIdentificacaoDocumento = venda.NumeroCOO;
                    venda.DocumentoFiscal = cf;

                    alterarCupomFiscal = true;
                }
            }
            else
            {
                // Without the CHAVE_ACESSO column, the receipt is written for any sale type other
                // than SemDocumentoFiscal that has an ECF, or for a manual launch.
                alterarCupomFiscal = ((venda.TipoVenda != Enum.TiposVenda.SemDocumentoFiscal) && (venda.ECF != null) && (venda.ECF.Id > 0)) ||
                    (vendaLancamentoManual != null);
            }

            if (alterarCupomFiscal)
            {
                Boolean informacaoCFEVinculado = false;
                // tabela may be switched to ECF_CONSUMIDOR_CANC below, and replicarDocumentoFiscal
                // writes into whichever table it receives. idAcobertado stays 0 unless the lookup
                // with the key column finds a covered id.
                tabela = "ECF_CONSUMIDOR";
                int idAcobertado = 0;
                ///  Procura o registro do cupom já existente na tabela ECF_CONSUMIDOR
                if (!abastecimentoNaoExclusivo)
                {
                    // The lookup is skipped for a first-time cancelled sale. That leaves
                    // informacaoCFEVinculado false and leads to the cancellation-table branch
                    // further down.
                    if (isCliche_ECF_CHAVE_ACESSO)
                    {
                        // Rows of the same sale are ordered by ECF_CONSUMIDOR_ID_ACOBERTADO
                        // descending, so the row with the highest value comes first. That value is
                        // kept so both receipt ids are moved together on cancellation.
                        dados = Replicador.ComunicacaoRetaguarda.ObterDados(String.Format("SELECT FIRST 1 ECF_CONSUMIDOR_ID, ECF_CONSUMIDOR_ID_ACOBERTADO FROM ECF_CONSUMIDOR " +
                            "WHERE EMPRESA_ID={0} AND PDV_ID={1} AND CFWIN_ID={2} AND DAT_MOVIMENTO='{3:yyyy-MM-dd}' ORDER BY ECF_CONSUMIDOR_ID_ACOBERTADO DESC",
                            Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id, venda.Caixa.DataMovimento));
                        // Both ids come from the single row returned. A null
                        // ECF_CONSUMIDOR_ID_ACOBERTADO reads as 0, which leaves the filter on one
                        // receipt.
                        if ((!Util.IsEmpty(dados)) && (!Util.IsEmpty(dados.Tables[0])))
                        {
                            DataRow linha = dados.Tables[0].Rows[0];
                            idCupomFiscalPFW = linha.Field<int>(0);
                            informacaoCFEVinculado = (idCupomFiscalPFW > 0);
                            if (linha.ItemArray.Length > 1)
                                idAcobertado = linha.Field<int?>(1).GetValueOrDefault();
                        }
                    }
                    else
                    {
                        // Without the key column only the receipt id is read. idAcobertado stays
                        // 0, so a cancellation moves a single receipt.
                        dados = Replicador.ComunicacaoRetaguarda.ObterDados(String.Format("SELECT FIRST 1 ECF_CONSUMIDOR_ID FROM ECF_CONSUMIDOR " +
                            "WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                            Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id, venda.Caixa.DataMovimento));
                        if ((!Util.IsEmpty(dados)) && (!Util.IsEmpty(dados.Tables[0])))
                        {
                            idCupomFiscalPFW = dados.Tables[0].Rows[0].Field<int>(0);
                            informacaoCFEVinculado = (idCupomFiscalPFW > 0);
                        }
                    }
                }

                // Cancelling a receipt moves it. Each table is copied to its _CANC counterpart
                // with INSERT ... SELECT and then cleared, with payments and items handled before
                // the receipt itself.
                if (isVendaCancelada)
                {
                    if (informacaoCFEVinculado)
                    {
                        ///  Move o cupom, seus itens e pagamentos para as tabelas de cancelamento
                        String filtroCupom = (idAcobertado > 0) ? String.Format("ECF_CONSUMIDOR_ID IN ({0},{1})", idAcobertado, idCupomFiscalPFW) :
                            String.Format("ECF_CONSUMIDOR_ID={0}", idCupomFiscalPFW);

                        String camposCupom = "EMPRESA_ID,ECF_CONSUMIDOR_ID,DAT_MOVIMENTO,TURNO_ID,PDV_ID,DAT_EMISSAO,DAT_REDUCAO,ECF_ID,NUM_SERIE,NUM_ECF,NUM_NF,NUM_COO," +
                            "FUNCIONARIO_ID,EMPRESA_PESSOA_ID,PESSOA_ID,NUM_CPF_CNPJ,CONVENIADO_ID,NF_MODELO1_ID,PLACA_ID,MARCA,KM,MOTORISTA,VAL_TOTAL,VENDA_ID,CFWIN_ID";
                        // Optional columns are appended only when they exist in both the live and
                        // the _CANC table. The same list names the target columns and the selected
                        // source columns.
                        if (isCliche_ECF_CHAVE_ACESSO)
                            camposCupom += ",MODELO,SERIE,NUM_CCF,NUM_SERIE_SAT,CHAVE_ACESSO,ECF_CONSUMIDOR_ID_ACOBERTADO";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "NUM_DOCUMENTO_CONVERTIDO") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "NUM_DOCUMENTO_CONVERTIDO"))
                            camposCupom += ",NUM_DOCUMENTO_CONVERTIDO";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "DELIVERY_ID") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "DELIVERY_ID"))
                            camposCupom += ",DELIVERY_ID,DELIVERY_NUMERO_PEDIDO";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "IND_INTERMEDIADOR") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "IND_INTERMEDIADOR"))
                            camposCupom += ",IND_INTERMEDIADOR,IND_PRES,CNPJ_INTERMEDIADOR,DESCRICAO_INTERMEDIADOR";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "SN_SUB_ICMS_PIS_COFINS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "SN_SUB_ICMS_PIS_COFINS"))
                            camposCupom += ",SN_SUB_ICMS_PIS_COFINS";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "VAL_BASE_CBS_IBS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "VAL_BASE_CBS_IBS"))
                        {
                            camposCupom += ",VAL_BASE_CBS_IBS,VAL_DIF_IBS_UF,VAL_IBS_UF_DEV,VAL_IBS_UF,VAL_DIF_IBS_MUN,VAL_IBS_MUN_DEV,VAL_IBS_MUN,VAL_DIF_CBS,VAL_CBS_DEV,VAL_CBS," +
                                "VAL_IBS_MONO,VAL_CBS_MONO,VAL_IBS_MONO_RETEN,VAL_CBS_MONO_RETEN,VAL_IBS_MONO_RET,VAL_CBS_MONO_RET,VAL_IBS_MONO_DIF,VAL_CBS_MONO_DIF,VAL_TOT_NF";
                        }
                        // STATUS is written only for NFC-e and NFS-e, and its value is not copied
                        // from the source row. The converted situation is placed as a literal in
                        // the SELECT list. For example, columns A,B with value v become INSERT
                        // INTO ECF_CONSUMIDOR_CANC (A,B,STATUS) SELECT A,B,v.
                        bool seGravaStatus = SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR", "STATUS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ECF_CONSUMIDOR_CANC", "STATUS") &&
                            ((venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.NFCe) || (venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.NFSe));
                        String camposCupomCancelado = camposCupom + (seGravaStatus ? ",STATUS" : String.Empty);
                        String valoresCupomCancelado = camposCupom + (seGravaStatus ? String.Format(",{0}", (short)converterSituacaoDocumentoFiscalParaPFWin(venda)) : String.Empty);
                        comandosSQL.Add(String.Format("INSERT INTO ECF_CONSUMIDOR_CANC ({0}) SELECT {1} FROM ECF_CONSUMIDOR WHERE EMPRESA_ID={2} AND {3}",
                            camposCupomCancelado, valoresCupomCancelado, Replicador.RegistroConexaoAtual.IdEmpresa, filtroCupom));

                        String camposItem = "EMPRESA_ID,ECF_CONSUMIDOR_ID,ITEM_ECF_CONSUMIDOR_ID,PRODUTO_ID,SERVICO_ID,COMBUSTIVEL_ID,CT,CTO,SN_LUBRIFICANTE,PER_ICMS,PER_RED_ICMS," +
                            "QTDE,PRC_UNITARIO,PRC_ESPECIAL,VAL_ITEM,VAL_COMISSAO,PER_COMISSAO,CFWIN_ID,FUNCIONARIO_ID";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CFOP"))
                            camposItem += ",CFOP";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "PER_ISSQN"))
                            camposItem += ",PER_ISSQN";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "VAL_ISS_RETIDO") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "VAL_ISS_RETIDO"))
                            camposItem += ",VAL_ISS_RETIDO";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CONTA_CONTABIL") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "CONTA_CONTABIL"))
                            camposItem += ",CONTA_CONTABIL";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CODIGO_BARRAS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "CODIGO_BARRAS"))
                            camposItem += ",CODIGO_BARRAS,CODIGO_NCM,CODIGO_ANP,CODIGO_CEST";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CSOSN") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "CSOSN"))
                            camposItem += ",CSOSN,CST,CST_PIS,CST_COFINS";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "VAL_ICMS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "VAL_ICMS"))
                        {
                            camposItem += ",PER_ALIQUOTA_EFETIVA,PER_RED_BASE_EFETIVA,VAL_BASE_ICMS,VAL_BASE_ICMS_ST,VAL_BC_ICMS_ST_RET,VAL_BASE_EFETIVA,VAL_ICMS,VAL_ICMS_ST," +
                                "VAL_ICMS_ST_RET,VAL_ICMS_SUBSTITUTO,VAL_ICMS_EFETIVO";
                        }
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "ICMS_DESONERADO_PROPRIO") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "ICMS_DESONERADO_PROPRIO"))
                        {
                            camposItem += ",ICMS_DESONERADO_PROPRIO,ICMS_DESONERADO_ST,VAL_ICMS_DESONERADO,MOTIVO_DESONERACAO_ICMS,PER_DIFERIMENTO,VAL_ICMS_DIFERIMENTO";
                        }
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CODIGO_BENEFICIO") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "CODIGO_BENEFICIO"))
                            camposItem += ",CODIGO_BENEFICIO";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "BC_FCP") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "BC_FCP"))
                            camposItem += ",BC_FCP,PER_FCP,VAL_FCP";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "BC_FCP_ST") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "BC_FCP_ST"))
                            camposItem += ",BC_FCP_ST,PER_FCP_ST,VAL_FCP_ST";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "BC_FCP_ST_RET") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "BC_FCP_ST_RET"))
                            camposItem += ",BC_FCP_ST_RET,PER_FCP_ST_RET,VAL_FCP_ST_RET";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "NUMERO_ITEM") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "NUMERO_ITEM"))
                            camposItem += ",NUMERO_ITEM,SITUACAO,CD_MIX";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "TIPO_VENDA_ID") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "TIPO_VENDA_ID"))
                            camposItem += ",TIPO_VENDA_ID";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "AD_REM_ICMS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "AD_REM_ICMS"))
                            camposItem += ",AD_REM_ICMS";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "VAL_ICMS_MONO_RET") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "VAL_ICMS_MONO_RET"))
                            camposItem += ",VAL_ICMS_MONO_RET";
                        if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR", "CST_CBSIBS") && SQLUtil.VerificarExistenciaCampoTabelaPFWin("ITEM_ECF_CONSUMIDOR_CANC", "CST_CBSIBS"))
                        {
                            camposItem += ",CST_CBSIBS,CLASS_TRIB,VAL_BASE_IBS_CBS,VAL_IBS,PER_IBS_UF,PER_IBS_UF_DIF,VAL_IBS_UF_DIF,VAL_IBS_UF_DEV,PER_IBS_UF_RED,PER_IBS_UF_EFET,VAL_IBS_UF," +
                                "PER_IBS_MUN,PER_IBS_MUN_DIF,VAL_IBS_MUN_DIF,VAL_IBS_MUN_DEV,PER_IBS_MUN_RED,PER_IBS_MUN_EFET,VAL_IBS_MUN," +
                                "PER_CBS,PER_CBS_DIF,VAL_CBS_DIF,VAL_CBS_DEV,PER_CBS_RED,PER_CBS_EFET,VAL_CBS," +
                                "Q_BC_MONO_PADRAO_CBS_IBS,AD_REM_IBS_MONO_PADRAO,AD_REM_CBS_MONO_PADRAO,VAL_IBS_MONO_PADRAO,VAL_CBS_MONO_PADRAO," +
                                "Q_BC_MONO_RETEN_CBS_IBS,AD_REM_IBS_MONO_RETEN,VAL_IBS_MONO_RETEN,AD_REM_CBS_RETEN,VAL_CBS_MONO_RETEN," +
                                "Q_BC_MONO_RET_CBS_IBS,AD_REM_IBS_MONO_RET,VAL_IBS_MONO_RET,AD_REM_CBS_MONO_RET,VAL_CBS_MONO_RET," +
                                "PER_MONO_DIF_IBS,VAL_IBS_MONO_DIF,PER_MONO_DIF_CBS,VAL_CBS_MONO_DIF,VAL_TOT_IBS_MONO_ITEM,VAL_TOT_CBS_MONO_ITEM,VAL_TOT_ITEM";
                        }
                        // Items use one column list for both target and source, so every column
                        // added above must exist in both item tables.
                        comandosSQL.Add(String.Format("INSERT INTO ITEM_ECF_CONSUMIDOR_CANC ({0}) SELECT {0} FROM ITEM_ECF_CONSUMIDOR WHERE EMPRESA_ID={1} AND {2}",
                            camposItem, Replicador.RegistroConexaoAtual.IdEmpresa, filtroCupom));

                        // Payments are moved only when the payment table exists, and their DELETE
                        // is queued right after their copy.
                        if (SQLUtil.VerificarExistenciaTabelaPFWin("PAGAMENTO_ECF_CONSUMIDOR"))
                        {
                            String camposPagamento = "EMPRESA_ID,ECF_CONSUMIDOR_ID,PGTO_ECF_CONSUMIDOR_ID,CFWIN_ID,FORMA_PAGAMENTO_VENDA_ID,VALOR,VALOR_TROCO";
                            comandosSQL.Add(String.Format("INSERT INTO PAGAMENTO_ECF_CONSUMIDOR_CANC ({0}) SELECT {0} FROM PAGAMENTO_ECF_CONSUMIDOR WHERE EMPRESA_ID={1} AND {2}",
                                camposPagamento, Replicador.RegistroConexaoAtual.IdEmpresa, filtroCupom));
                            comandosSQL.Add(String.Format("DELETE FROM PAGAMENTO_ECF_CONSUMIDOR WHERE EMPRESA_ID={0} AND {1}",
                                Replicador.RegistroConexaoAtual.IdEmpresa, filtroCupom));
                        }
                        comandosSQL.Add(String.Format("DELETE FROM ITEM_ECF_CONSUMIDOR WHERE EMPRESA_ID={0} AND {1}",
                            Replicador.RegistroConexaoAtual.IdEmpresa, filtroCupom));
                        // The promotion rows are found through a subquery on ECF_CONSUMIDOR, so
                        // this DELETE must run before the receipt row is removed. It matches by
                        // terminal, sale id and movement day rather than by filtroCupom, and only
                        // sales with NumCpfCnpjPromocao set queue it.
                        if ((!Util.IsNullOrEmpty(venda.NumCpfCnpjPromocao)) &&
                            ((venda.Situacao == Enum.SituacoesVenda.CanceladaAposEncerramento) || (venda.Situacao == Enum.SituacoesVenda.Cancelada)))
                        {
                            comandosSQL.Add(String.Format("DELETE FROM ECF_CONSUMIDOR_PROMOCAO WHERE EMPRESA_ID={0} AND ECF_CONSUMIDOR_ID = " +
                                "(SELECT ECF_CONSUMIDOR_ID FROM ECF_CONSUMIDOR WHERE EMPRESA_ID={1} AND PDV_ID={2} AND CFWIN_ID={3} AND DAT_MOVIMENTO='{4}')",
                                Replicador.RegistroConexaoAtual.IdEmpresa, Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id,
                                venda.Caixa.DataMovimento.ToString("yyyy-MM-dd")));
                        }
                        // The receipt rows go last, after every child table has been copied and
                        // cleared.
                        comandosSQL.Add(String.Format("DELETE FROM ECF_CONSUMIDOR WHERE EMPRESA_ID={0} AND {1}",
                            Replicador.RegistroConexaoAtual.IdEmpresa, filtroCupom));
                    }
                    else
                    {
                        // When no receipt is found, the method returns without executing anything.
                        // The movement subtractions, fuelling deletes and SN_CANCELADA update
                        // queued earlier are discarded along with it.
                        Sistema.RegistrarEvento(TipoRegistroEvento.Erro,
                            "Tentando excluir registro inexistente na tabela ECF_CONSUMIDOR. Id da venda no CFWin: " + venda.Id.ToString());
                        return;
                    }
                }
                else if (!informacaoCFEVinculado)
                {
                    // For a first-time cancelled sale, the receipt goes straight into
                    // ECF_CONSUMIDOR_CANC. If a row for this sale is already there, the method
                    // returns and nothing queued is executed, so no second copy is written.
                    if (abastecimentoNaoExclusivo)
                    {
                        ///  Verifica se há registro de cancelamento deste cupom; se houver, abandona o processamento desta venda
                        tabela = "ECF_CONSUMIDOR_CANC";
                        dados = Replicador.ComunicacaoRetaguarda.ObterDados(String.Format("SELECT FIRST 1 ECF_CONSUMIDOR_ID FROM ECF_CONSUMIDOR_CANC " +
                            "WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                            Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id, venda.Caixa.DataMovimento));
                        if ((!Util.IsEmpty(dados)) && (!Util.IsEmpty(dados.Tables[0])) &&
                            (dados.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0))
                        {
                            return;
                        }
                    }
                    else
                    {
                        tabela = "ECF_CONSUMIDOR";
                    }

                    // A manual launch passes the number and series taken from
                    // vendaLancamentoManual. The helper's return value becomes idCupomFiscalPFW,
                    // which the payment and OBSFISC steps use.
                    if (vendaLancamentoManual != null)
                    {
                        idCupomFiscalPFW = replicarDocumentoFiscal(venda, itensProduto, vendaLancamentoManual.Numero, vendaLancamentoManual.Serie,
                            ref comandosSQL, abastecimentoNaoExclusivo, tabela, 0, isCliche_ECF_CHAVE_ACESSO, reprocessandoTarefaComFalha);
                    }
                    else
                    {
                        //  Verifica se a venda estava vinculada a uma nota fiscal manual
                        Int32 idCupomVinculado = 0;
                        if ((!Util.IsNullOrTrimEmpty(venda.DadosNFManualVinculada)) && (isCliche_ECF_CHAVE_ACESSO))
                        {
                            // DadosNFManualVinculada is read as number|series, and it is used only
                            // when it splits into exactly two parts with a positive number. For
                            // example, "1523|1" gives number 1523 and series "1". That linked
                            // receipt is written first, and its returned id is passed to the main
                            // call below.
                            String[] splitter = venda.DadosNFManualVinculada.Split(new Char[] { '|' });
                            if ((splitter.Length == 2) && (Util.ToInt64(splitter[0]) > 0))
                                idCupomVinculado = replicarDocumentoFiscal(venda, itensProduto, Util.ToInt64(splitter[0]), splitter[1], ref comandosSQL, abastecimentoNaoExclusivo, tabela, 0,
                                    isCliche_ECF_CHAVE_ACESSO, reprocessandoTarefaComFalha);
                        }

                        // The sale's own receipt is written with the tabela chosen above. The
                        // linked id passed along is 0 when there is no linked manual note.
                        idCupomFiscalPFW = replicarDocumentoFiscal(venda, itensProduto, 0, null, ref comandosSQL, abastecimentoNaoExclusivo, tabela, idCupomVinculado,
                            isCliche_ECF_CHAVE_ACESSO, reprocessandoTarefaComFalha);

                        // For a processed NFS-e the helper runs a second time, with the receipt
                        // just produced passed as its linked id. The return value of this second
                        // call is not kept.
                        if ((venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.NFSe) && ((venda.DocumentoFiscal as Data.NFSe).SituacaoProcessamentoRPS == Enum.SituacoesProcessamentoRPS.Processado))
                        {
                            replicarDocumentoFiscal(venda, itensProduto, 0, null, ref comandosSQL, abastecimentoNaoExclusivo, tabela, idCupomFiscalPFW,
                                isCliche_ECF_CHAVE_ACESSO, reprocessandoTarefaComFalha);
                        }
                    }
                }
            }

            //  Faz o registro dos itens de troco da venda
            Dictionary<int, int> dicIdsChequesEmitidosRetorno = null;
            // Change items run on every path that got this far and receive both flags to tell
            // apart insert, reversal and first-time cancellation. The out dictionary collects id
            // associations that are applied only after the transaction.
            processarItensTroco(abastecimentoNaoExclusivo, isVendaCancelada, venda, null, null, null, null, ref comandosSQL, out dicIdsChequesEmitidosRetorno);

            //  Processa as formas de pagamento da venda
            Dictionary<int, int> dicChequeIds = null, dicNotasPrazoIds = null, dicCartaFreteIds = null;
            // Payments receive idCupomFiscalPFW, which is 0 when no receipt was found or written.
            // Their three out dictionaries are merged into the replicator's memory only after
            // execution.
            processarPagamentos(abastecimentoNaoExclusivo, isVendaCancelada, idCupomFiscalPFW, venda, itensProduto, null, null, null,
                ref comandosSQL, out dicNotasPrazoIds, out dicChequeIds, out dicCartaFreteIds, false);

            ///  Marca o fechamento de caixa do turno como não sendo apenas de transferência
            if ((venda.NumeroPDVOrigem <= 0) || (venda.NumeroPDVOrigem == venda.Caixa.NumeroPDV))
            {
                // This applies when the sale has no origin terminal or came from this same
                // terminal. The WHERE clause only flips rows still marked 'S' for the session's
                // day, shift and terminal, so repeating it changes nothing.
                campos.Clear();
                campos.Add(new CampoInstrucaoSQL("APENAS_TRANSF", "N", true));
                String comando = SQLUtil.ObterComandoSQL("FECHAMENTO_CAIXA", campos, Enum.TiposComandoSQL.UPDATE,
                    String.Format("WHERE APENAS_TRANSF = 'S' AND EMPRESA_ID = {0} AND PDV_ID = {1} AND TURNO_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                    Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Caixa.Turno, venda.Caixa.DataMovimento));
                comandosSQL.Add(comando);
            }

            //  Processa a venda OBSFISCI para as vendas finalizadas
            if ((venda.Situacao == Enum.SituacoesVenda.Finalizada) || (venda.Situacao == Enum.SituacoesVenda.CanceladaAposEncerramento))
            {
                // OBSFISC records are deleted rather than written when the sale is a cancellation
                // of a replicated sale or a first-time cancelled one. A null command means there
                // is nothing to add.
                bool deletarVenda = isVendaCancelada || abastecimentoNaoExclusivo;
                String comandoObsFisc = montarQueryVendaObsFisc(venda.Id, idCupomFiscalPFW, deletarVenda);
                if (comandoObsFisc != null)
                    comandosSQL.Add(comandoObsFisc);
            }

            ///  Registra o desconto de aplicativo (99) da venda finalizada
            if (venda.Situacao == Enum.SituacoesVenda.Finalizada)
            {
                String comandoObsFiscApp;
                Int32 idRegistoObsFiscDescApp99;
                // montarQueryDescontoApp99 returns the header statement and, through the out
                // value, the id that the item statement must reference. The two are therefore
                // built in this order.
                comandoObsFiscApp = montarQueryDescontoApp99(venda.Id, idCupomFiscalPFW, out idRegistoObsFiscDescApp99);
                if (comandoObsFiscApp != null)
                    comandosSQL.Add(comandoObsFiscApp);

                // The item-level discount statements use the header id from the previous call
                // together with the sale's items. A null return adds nothing.
                List<String> comandosObsFiscAppItens = montarQueryItemDescontoApp99(venda, idCupomFiscalPFW, idRegistoObsFiscDescApp99);
                if (comandosObsFiscAppItens != null)
                    comandosSQL.AddRange(comandosObsFiscAppItens);
            }

            ///  Executa todos os comandos
            if (comandosSQL.Count > 0)
            {
                // All gathered statements run in one transaction, in the order they were queued.
                // That order carries the copy-before-delete and parent-before-child rules built
                // above.
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosSQL);

                ///  Faz a inclusão dos IDs de registros de cheques replicados na retaguarda na memória do replicador
                if (!Util.IsNullOrEmpty(dicChequeIds))
                {
                    // The in-memory associations are updated only after the transaction call
                    // returns. If that call throws, they stay as they were.
                    foreach (KeyValuePair<int, int> item in dicChequeIds)
                    {
                        Replicador.AssociacaoIdsChequesReplicados.Add(item.Key, item.Value);
                    }
                }

                ///  Faz a inclusão dos IDs de registros de notas fiscais a prazo replicadas na retaguarda na memória do replicador
                if (!Util.IsNullOrEmpty(dicNotasPrazoIds))
                {
                    foreach (KeyValuePair<int, int> item in dicNotasPrazoIds)
                    {
                        Replicador.AssociacaoIdsNotasPrazoReplicadas.Add(item.Key, item.Value);
                    }
                }

                ///  Faz a inclusão dos IDs de registros de cartas frete replicadas na retaguarda na memória do replicador
                if (!Util.IsNullOrEmpty(dicCartaFreteIds))
                {
                    foreach (KeyValuePair<int, int> item in dicCartaFreteIds)
                    {
                        Replicador.AssociacaoIdsCartasFreteReplicados.Add(item.Key, item.Value);
                    }
                }

                ///  Faz a inclusão dos IDs de registros de cheques emitidos replicados na retaguarda na memória do replicador
                if (!Util.IsNullOrEmpty(dicIdsChequesEmitidosRetorno))
                {
                    // Cheque associations from the change items go into their own map, kept apart
                    // from the payment cheques merged above.
                    foreach (KeyValuePair<int, int> item in dicIdsChequesEmitidosRetorno)
                    {
                        Replicador.AssociacaoIdsChequesEmitidosReplicados.Add(item.Key, item.Value);
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
