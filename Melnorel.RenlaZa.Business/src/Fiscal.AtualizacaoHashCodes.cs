/*
 * Recomputes the tamper-detection hash codes that the fiscal rules require over the tracked
 * tables. It works in one of two ways: row by row in batches (GradualNormal), or as one total per
 * group over whole tables. AtualizarHashCodesPAFECF picks the tables to handle from the cached
 * table info and clears the database session before each table. It then either hands row hashing
 * to calcularHashCodesLinhasTabela, or loads the table's records, groups them by movement day (and
 * by fiscal printer where the record has one) and writes one ControleAlteracaoDados row per group,
 * holding an encrypted "count|sum" text. Parent lists for sales, Z reductions, manual sales and
 * pre-bills live across loop iterations so that the item, partial-total and payment cases can
 * reuse them. In gradual mode the ref parameters carry the cursor (table id and last row id) from
 * one call to the next.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.MID;
using Melnorel.RenlaZa.Reports;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.TEFDedicado;
using Melnorel.RenlaZa.TEFDiscado;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe com métodos e funções relacionadas com aspectos fiscais / requisitos do PAF-ECF (para controle e atendimento à Legislação, conforme os Atos Cotepe nº 17/2004 e 06/2008) 
    /// </summary>
    public partial class Fiscal
    {
        /// <summary>
        /// Runs one step of the hash code recalculation. idTabela is the table to handle, and 0
        /// means every tracked table. In GradualNormal mode, idTabela and ultimoIDProcessado act as
        /// a cursor that the caller passes back unchanged on the next call, and
        /// qtdLinhasProcessadasLote caps how many rows one call hashes. In any other mode, group
        /// totals are rebuilt for the selected tables. encerrouAtualizacao becomes true only when
        /// the gradual cursor moves past the highest tracked table id.
        /// </summary>
        public static void AtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes tipoAtualizacao, bool mostrarMsgStatusProcessamento, ref int idTabela, int qtdLinhasProcessadasLote, ref int ultimoIDProcessado, out bool encerrouAtualizacao)
        {
            // The out parameter must be assigned before the early return below, so it starts as
            // false and is only set to true in the cursor-advance block at the end.
            encerrouAtualizacao = false;
            // Nothing is done when the state does not adopt these controls or when the handheld
            // application is running. The cursor is left untouched and encerrouAtualizacao stays
            // false, so a gradual caller makes no progress in that case.
            if ((!CacheDados.UFAdotaPAFECF) || CacheDados.ExecutandoAplicativoPDA) return;

            // The table info dictionary is a shared static cache loaded on first use. Every later
            // call, and the final Max over table ids, reads this same dictionary.
            if (informacoesControleAlteracaoDadosTabela == null) carregarInformacoesControleAlteracaoDadosTabela();

            // Existing control rows are only needed by the total-per-group path. In GradualNormal
            // mode this stays null and is never read.
            List<ControleAlteracaoDados> lstControleAlteracaoDadosEmBD = null;

            // A copy of the dictionary values, so the filtering below narrows only this local list
            // and never the shared cache.
            List<InfoControleAlteracaoDadosTabela> infosTabelas = informacoesControleAlteracaoDadosTabela.Values.ToList();

            // Marks that the current table is finished or is not tracked at all. In gradual mode
            // this flag is what moves the cursor to the next table id at the end of the method.
            bool avancarNoLote = false;

            // Both branches narrow the work to one table when idTabela is positive. Only the full
            // branch also loads the existing control rows that the group totals are matched
            // against.
            if (tipoAtualizacao == TiposAtualizacaoHashCodes.GradualNormal)
            {
                // Filtar linhas do próximo lote de processamento;
                if (idTabela > 0)
                {
                    // A ref parameter cannot be captured inside a lambda in C#, so the value is
                    // copied to a local first.
                    int idTabelaAux = idTabela;
                    // An id with no entry in the cache yields an empty list, and the run only
                    // advances. Because the gradual cursor steps by one, gaps between tracked ids
                    // cost one empty call each.
                    infosTabelas = infosTabelas.Where(x => x.IdTabela == idTabelaAux).ToList();

                    // verificar se a tabela não é controlada. Neste caso, não faz nada;  Apenas avança o lote;
                    if (Util.IsNullOrEmpty(infosTabelas))
                        avancarNoLote = true;
                } 
            }
            else // Apenas quando for reprocessar todos;
            {
                // Filtar linhas do próximo lote de processamento;
                if (idTabela > 0)
                {
                    // Same local copy as above, needed for the lambda in Where and for the
                    // QueryOver filter that follows.
                    int idTabelaAux = idTabela;
                    infosTabelas = infosTabelas.Where(x => x.IdTabela == idTabelaAux).ToList();

                    // verificar se a tabela não é controlada. Neste caso, não faz nada;  Apenas avança o lote;
                    if (!Util.IsNullOrEmpty(infosTabelas))
                        lstControleAlteracaoDadosEmBD = Sistema.Sessao.QueryOver<ControleAlteracaoDados>()
                                                         .Where(x => x.TabelaId == idTabelaAux).List().ToList();
                    else
                        avancarNoLote = true;
                }
                else
                    lstControleAlteracaoDadosEmBD = DAO.RecuperarLista<ControleAlteracaoDados>();
            }

            // Skipped when the selected id is not tracked. The method then goes straight to the
            // cursor logic, which only matters in gradual mode.
            if (!avancarNoLote)
            {
                // These four parent lists live outside the table loop on purpose. A parent case
                // (Venda, ReducaoZ, VendaLancamentoManual, PreConta) fills them, and a later child
                // case in this same call reads them. When a child table runs alone, its list
                // starts null, is replaced by an empty list, and no group is written.
                List<Data.Venda> lstVendasTabela = null;
                List<Data.ReducaoZ> lstReducoesZTabela = null;
                List<VendaLancamentoManual> lstVendasLancManualTabela = null;
                List<Data.PreConta> lstPreContasTabela = null;

                // In gradual mode with idTabela > 0 this loop runs at most once. With idTabela 0
                // it walks every tracked table in the cache's order, and ultimoIDProcessado is
                // shared across all of them.
                foreach (InfoControleAlteracaoDadosTabela infoTabela in infosTabelas)
                {
                    // Pending upserts for the current table. They are flushed every 50 commands
                    // and once more after the switch, so no table's commands spill into the next
                    // table.
                    List<ComandoBD> comandosBD = new List<ComandoBD>();

                    // Count and sum of the current group. They are passed by ref to
                    // calcularHashCodeTotaisLinhasTabela, and the trailing save after the switch
                    // reads them again.
                    long qtdRegistrosGrupo = 0;
                    long somaOposicaoColunaGrupo = 0;

                    // a cada atualização de hashcodes de uma tabela, não preserva o cache de nenhuma sessão existente;
                    DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

                    // The status text names the table in plural form. It is hidden again at the
                    // very end of the method on every path that gets past the first return.
                    if (mostrarMsgStatusProcessamento) CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando controle de alterações dos dados (" + infoTabela.NomeObjetoPlural + ")");

                    // Gradual mode hashes individual rows and never builds group totals. Full mode
                    // does the opposite.
                    if (tipoAtualizacao == TiposAtualizacaoHashCodes.GradualNormal)
                    {
                        // The helper reads and advances ultimoIDProcessado, reports how many rows
                        // it hashed in this batch, may set avancarNoLote itself, and appends its
                        // upserts to comandosBD.
                        calcularHashCodesLinhasTabela(infoTabela, qtdLinhasProcessadasLote, ref ultimoIDProcessado, out int qtdLinhasProcessadas, ref avancarNoLote, ref comandosBD);
                        // A short batch means the table has no more rows after the cursor. For
                        // example, with a batch size of 500 and only 320 rows returned, the table
                        // is treated as done and the cursor moves to the next table id.
                        if (qtdLinhasProcessadas < qtdLinhasProcessadasLote) avancarNoLote = true;
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Sistema, "Iniciando cálculo do hash code dos totais da tabela " + infoTabela.NomeTabela);

                        // Each explicit case below saves its own groups and then resets this to
                        // null. Only the shared helper path for the listed numeric ids can leave
                        // it set, and that value feeds the trailing save after the switch.
                        ControleAlteracaoDados controleAlteracaoDados = null;
                        // Tables whose id matches neither the numeric list nor any NomeEntidades
                        // case below reach no branch, so only the empty command list is checked
                        // and nothing is written.
                        switch (infoTabela.IdTabela)
                        {
                            // These table ids share one generic routine that computes the totals
                            // inside calcularHashCodeTotaisLinhasTabela instead of building them
                            // here.
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                            case 5:
                            case 8:
                            case 9:
                            case 10:
                            case 11:
                            case 18:
                            case 19:
                            case 20:
                            case 28:
                            case 34:
                                // The helper returns through the ref parameters the control row
                                // and the count and sum of the last group it built. The block
                                // after the switch then hashes and saves that row.
                                calcularHashCodeTotaisLinhasTabela(infoTabela, lstControleAlteracaoDadosEmBD, ref controleAlteracaoDados, ref qtdRegistrosGrupo, ref somaOposicaoColunaGrupo);
                                break;

                            // Sales. The list loaded here is kept in lstVendasTabela for the
                            // ItemVenda and Pagamento cases, and the Pagamento case is the one
                            // that finally releases it.
                            case (int)NomeEntidades.Venda:
                                // A null result is turned into an empty list just below, so
                                // grouping and the later child cases never see null.
                                lstVendasTabela = recuperarVendasParaCalculoHashCodeTotaisTabelas();
                                if (lstVendasTabela == null) lstVendasTabela = new List<Data.Venda>();

                                // One group per movement date and fiscal printer id. For example,
                                // printer 1 on day A and printer 2 on day A form two groups with
                                // two control rows. Every sale here needs a non-null ECF because
                                // ECF.Id is read.
                                List<List<Data.Venda>> lstGruposVendasDataMovimentoECF = lstVendasTabela.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                // The sales are already materialised in memory at this point. The
                                // session is cleared before the upserts start, so the saves run on
                                // an emptied session.
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Data.Venda> lstVendas in lstGruposVendasDataMovimentoECF)
                                {
                                    // The hashed pair is the number of sales in the group and the
                                    // sum of their ValorTotalLiquido.
                                    qtdRegistrosGrupo = lstVendas.Count;
                                    somaOposicaoColunaGrupo = (long)lstVendas.Sum(x => x.ValorTotalLiquido);

                                    // An existing row for the same type, date and printer is
                                    // reused, so INCLUIR_OU_ATUALIZAR updates it and no duplicate
                                    // row is created for that group.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Data.Venda), lstVendas.First().DataMovimentoECF, lstVendas.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        // A new control row takes its table id, date and printer
                                        // from the first record of the group. All records in the
                                        // group share these values because they are the grouping
                                        // key.
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstVendas.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstVendas.First().ECF;
                                    }

                                    // The hashed text is "count|sum". For example, 3 sales summing
                                    // 1500 give "3|1500", which is then encrypted and confirmed
                                    // with the data key.
                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    // Upserts are queued and written in transactional chunks once
                                    // 50 are pending. The remainder is flushed after the switch.
                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        // The list is cleared so that the next chunk and the final
                                        // flush do not send these commands again.
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;

                                break;

                            // Sale items come from the sales that the Venda case loaded earlier in
                            // this same call. This case must also run before Pagamento, which
                            // clears that list.
                            case (int)NomeEntidades.ItemVenda:
                                if (lstVendasTabela == null) lstVendasTabela = new List<Data.Venda>();
                                // The items are flattened from every loaded sale, so the count
                                // covers every item of every sale, across all days and printers.
                                List<ItemVenda> lstItensVenda = lstVendasTabela.SelectMany(x => x.Itens).ToList();
                                if (lstItensVenda == null) lstItensVenda = new List<ItemVenda>();

                                // Items are grouped by their own DataMovimentoECF and printer id,
                                // not by those of their parent sale.
                                List<List<ItemVenda>> lstGruposItensVendaPorData = lstItensVenda.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<ItemVenda> lstItensVendaData in lstGruposItensVendaPorData)
                                {
                                    qtdRegistrosGrupo = lstItensVendaData.Count;
                                    // The item group hash uses the item count and the sum of
                                    // ValorTotal.
                                    somaOposicaoColunaGrupo = (long)lstItensVendaData.Sum(x => x.ValorTotal);

                                    // The lookup key is the ItemVenda type, so item rows never
                                    // collide with the sale rows that share the same date and
                                    // printer.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(ItemVenda), lstItensVendaData.First().DataMovimentoECF, lstItensVendaData.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstItensVendaData.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstItensVendaData.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;
                                // Only the flattened item list is released here. lstVendasTabela
                                // is still needed by the Pagamento case.
                                lstItensVenda.Clear();
                                lstItensVenda = null;

                                break;

                            // Z reductions. This list also feeds the TotalizadorParcialReducaoZ
                            // case, which releases it.
                            case (int)NomeEntidades.ReducaoZ:
                                lstReducoesZTabela = recuperarReducoesZParaCalculoHashCodeTotaisTabelas();
                                if (lstReducoesZTabela == null) lstReducoesZTabela = new List<Data.ReducaoZ>();

                                // Reductions are grouped by DataMovimento and printer id, because
                                // this type carries DataMovimento rather than DataMovimentoECF.
                                List<List<Data.ReducaoZ>> lstGruposReducoesZDataMovimentoECF = lstReducoesZTabela.GroupBy(v => new { v.DataMovimento, v.ECF.Id }).Select(v => v.ToList()).ToList();

                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Data.ReducaoZ> lstReducoesZ in lstGruposReducoesZDataMovimentoECF)
                                {
                                    qtdRegistrosGrupo = lstReducoesZ.Count;
                                    // The reduction group hash uses the reduction count and the
                                    // sum of TotalVendaBruta.
                                    somaOposicaoColunaGrupo = (long)lstReducoesZ.Sum(x => x.TotalVendaBruta);

                                    // The match is made on the ReducaoZ type together with the
                                    // reduction's own movement date and printer.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Data.ReducaoZ), lstReducoesZ.First().DataMovimento, lstReducoesZ.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstReducoesZ.First().DataMovimento;
                                        controleAlteracaoDados.ECF = lstReducoesZ.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;

                                break;

                            // Partial totals are flattened from the reductions that the ReducaoZ
                            // case loaded earlier in this call. When run alone, the list is empty
                            // and nothing is written.
                            case (int)NomeEntidades.TotalizadorParcialReducaoZ:
                                if (lstReducoesZTabela == null) lstReducoesZTabela = new List<Data.ReducaoZ>();
                                List<TotalizadorParcialReducaoZ> lstTotalizadoresParciais = lstReducoesZTabela.SelectMany(v => v.TotalizadoresParciais).ToList();
                                if (lstTotalizadoresParciais == null) lstTotalizadoresParciais = new List<TotalizadorParcialReducaoZ>();

                                // Partial totals are grouped by their own movement date and
                                // printer id.
                                List<List<TotalizadorParcialReducaoZ>> lstGruposTotalizadoresParciaisReducoesZDataMovimentoECF = lstTotalizadoresParciais.GroupBy(v => new { v.DataMovimento, v.ECF.Id }).Select(v => v.ToList()).ToList();

                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<TotalizadorParcialReducaoZ> lstTotalizadoresParciaisReduçõesZ in lstGruposTotalizadoresParciaisReducoesZDataMovimentoECF)
                                {
                                    qtdRegistrosGrupo = lstTotalizadoresParciaisReduçõesZ.Count;
                                    // The partial-total group hash uses the count of partial
                                    // totals and the sum of their Valor.
                                    somaOposicaoColunaGrupo = (long)lstTotalizadoresParciaisReduçõesZ.Sum(x => x.ValorTotalizador);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(TotalizadorParcialReducaoZ), lstTotalizadoresParciaisReduçõesZ.First().DataMovimento, lstTotalizadoresParciaisReduçõesZ.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstTotalizadoresParciaisReduçõesZ.First().DataMovimento;
                                        controleAlteracaoDados.ECF = lstTotalizadoresParciaisReduçõesZ.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;
                                // Both the reduction list and the flattened partial totals are
                                // released here, because no later case in this method reads them.
                                lstReducoesZTabela.Clear();
                                lstReducoesZTabela = null;
                                lstTotalizadoresParciais.Clear();
                                lstTotalizadoresParciais = null;

                                break;

                            // Manual-entry sales. They have no fiscal printer, so they are grouped
                            // by calendar day only. This list is kept for the
                            // ItemVendaLancamentoManual and Pagamento cases.
                            case (int)NomeEntidades.VendaLancamentoManual:
                                lstVendasLancManualTabela = recuperarVendasLancamentoManualParaCalculoHashCodeTotaisTabelas();
                                if (lstVendasLancManualTabela == null) lstVendasLancManualTabela = new List<VendaLancamentoManual>();

                                // .Date drops the time of day. For example, emissions at 10:15 and
                                // at 18:40 on the same day fall into one group.
                                List<List<VendaLancamentoManual>> lstGruposVendasLancamentoManualDataEmissao = lstVendasLancManualTabela.GroupBy(v => new { v.DataEmissao.Date }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<VendaLancamentoManual> lstVendasLM in lstGruposVendasLancamentoManualDataEmissao)
                                {
                                    qtdRegistrosGrupo = lstVendasLM.Count;
                                    // The manual sale group hash uses the count of manual sales
                                    // and the sum of ValorTotal.
                                    somaOposicaoColunaGrupo = (long)lstVendasLM.Sum(x => x.ValorTotal);

                                    // The lookup overload without a printer is used, and new rows
                                    // get a null ECF, because these records are keyed by date
                                    // alone.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(VendaLancamentoManual), lstVendasLM.First().DataEmissao.Date);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstVendasLM.First().DataEmissao.Date;
                                        controleAlteracaoDados.ECF = null;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;

                                break;

                            // Manual-sale items are flattened from lstVendasLancManualTabela,
                            // which the VendaLancamentoManual case filled. This case must run
                            // before Pagamento, which clears that list.
                            case (int)NomeEntidades.ItemVendaLancamentoManual:
                                if (lstVendasLancManualTabela == null) lstVendasLancManualTabela = new List<VendaLancamentoManual>();
                                List<ItemVendaLancamentoManual> lstItensLM = lstVendasLancManualTabela.SelectMany(x => x.Itens).ToList();
                                if (lstItensLM == null) lstItensLM = new List<ItemVendaLancamentoManual>();

                                // Items are grouped by the calendar day of their own DataEmissao.
                                List<List<ItemVendaLancamentoManual>> lstGruposItensVendaLancamentoManualPorData = lstItensLM.GroupBy(v => new { v.DataEmissao.Date }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<ItemVendaLancamentoManual> lstItensVendaLancManualData in lstGruposItensVendaLancamentoManualPorData)
                                {
                                    qtdRegistrosGrupo = lstItensVendaLancManualData.Count;
                                    // The manual item group hash uses the item count and the sum
                                    // of ValorTotal.
                                    somaOposicaoColunaGrupo = (long)lstItensVendaLancManualData.Sum(x => x.ValorTotal);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(ItemVendaLancamentoManual), lstItensVendaLancManualData.First().DataEmissao.Date);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstItensVendaLancManualData.First().DataEmissao.Date;
                                        controleAlteracaoDados.ECF = null;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;
                                // Only the flattened items are released here. The manual sales
                                // list is still needed by Pagamento.
                                lstItensLM.Clear();
                                lstItensLM = null;

                                break;

                            // Fiscal-printer documents are loaded directly, ordered by Id, and do
                            // not depend on any earlier case.
                            case (int)NomeEntidades.DocumentoECF:
                                List<DocumentoECF> lstDocumentosECF = DAO.RecuperarLista<DocumentoECF>("Id", null);
                                if (lstDocumentosECF == null) lstDocumentosECF = new List<DocumentoECF>();

                                // Documents are grouped by movement date and printer id, so each
                                // document needs a non-null ECF.
                                List<List<DocumentoECF>> lstGruposDocumentosECF = lstDocumentosECF.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<DocumentoECF> lstDocsECF in lstGruposDocumentosECF)
                                {
                                    qtdRegistrosGrupo = lstDocsECF.Count;
                                    // The second value is the sum of ContadorOrdemOperacao over the group.
                                    // For example, three documents with COO numbers 12, 12
                                    // and 13 give 3 and 37, so the hashed text is "3|37".
                                    somaOposicaoColunaGrupo = lstDocsECF.Sum(x => x.ContadorOrdemOperacao);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(DocumentoECF), lstDocsECF.First().DataMovimentoECF, lstDocsECF.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstDocsECF.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstDocsECF.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                lstDocumentosECF.Clear();
                                lstDocumentosECF = null;

                                break;

                            // Payments. Before grouping, each payment's sale reference is swapped
                            // for the sale already loaded by the Venda or VendaLancamentoManual
                            // case. This needs both of those cases to have run earlier in the same
                            // call.
                            case (int)NomeEntidades.Pagamento:
                                List<Data.Pagamento> lstPagamentosECF = DAO.RecuperarLista<Data.Pagamento>("Id", null);
                                if (lstPagamentosECF == null) lstPagamentosECF = new List<Data.Pagamento>();

                                // When Payment runs without the sale cases, both lists become
                                // empty. The dictionaries below are then empty and no reference is
                                // swapped.
                                if (lstVendasTabela == null) lstVendasTabela = new List<Data.Venda>();
                                if (lstVendasLancManualTabela == null) lstVendasLancManualTabela = new List<VendaLancamentoManual>();

                                // Both dictionaries are indexed by sale id. Dictionary.Add throws
                                // if two loaded sales share an id.
                                Dictionary<int, Data.Venda> dicVendas = new Dictionary<int, Data.Venda>();
                                lstVendasTabela.ForEach(v => dicVendas.Add(v.Id, v));

                                Dictionary<int, VendaLancamentoManual> dicVendasLM = new Dictionary<int, VendaLancamentoManual>();
                                lstVendasLancManualTabela.ForEach(v => dicVendasLM.Add(v.Id, v));

                                // Ordering puts the payments of the same sale next to each other.
                                // The dictionary-removal check inside the loop compares only a
                                // payment with the next one, so it relies on this order.
                                lstPagamentosECF = lstPagamentosECF.OrderBy(v => v.Venda?.Id).ThenBy(v => v.VendaLancamentoManual?.Id).ToList();

                                // Each payment is paired with its already-loaded sale, and the
                                // dictionary entry is dropped once no following payment needs it.
                                for(int i = 0; i <= lstPagamentosECF.Count - 1; i++)
                                {
                                    Data.Pagamento pagamento = lstPagamentosECF[i];

                                    // The ContainsKey check skips payments whose sale is not in
                                    // the loaded list, or whose sale was already removed after its
                                    // last payment.
                                    if (pagamento.Venda != null && pagamento.Venda.Id > 0 && dicVendas.ContainsKey(pagamento.Venda.Id))
                                    {
                                        // The loaded sale instance replaces the payment's own
                                        // reference to it.
                                        pagamento.Venda = dicVendas[pagamento.Venda.Id];

                                        // Se o próximo pagamento for da mesma venda, não remove a venda do dicionario, qual será usada também no próximo pagamento;
                                        if (!(i != lstPagamentosECF.Count - 1 && lstPagamentosECF[i + 1].Venda != null && lstPagamentosECF[i + 1].Venda.Id != 0 && lstPagamentosECF[i].Venda.Id == lstPagamentosECF[i + 1].Venda.Id))
                                            dicVendas.Remove(pagamento.Venda.Id);
                                    }
                                    else if (pagamento.VendaLancamentoManual != null && pagamento.VendaLancamentoManual.Id > 0 && dicVendasLM.ContainsKey(pagamento.VendaLancamentoManual.Id))
                                    {
                                        // The same swap is done for payments that belong to a
                                        // manual-entry sale, using the manual sales dictionary.
                                        pagamento.VendaLancamentoManual = dicVendasLM[pagamento.VendaLancamentoManual.Id];
                                        
                                        // Se o próximo pagamento for da mesma venda, não remove a venda do dicionario, qual será usada também no próximo pagamento;
                                        if (!(i != lstPagamentosECF.Count - 1 && lstPagamentosECF[i + 1].VendaLancamentoManual != null && lstPagamentosECF[i + 1].VendaLancamentoManual.Id != 0 && lstPagamentosECF[i].VendaLancamentoManual.Id == lstPagamentosECF[i + 1].VendaLancamentoManual.Id))
                                            dicVendasLM.Remove(pagamento.VendaLancamentoManual.Id);
                                    }

                                    lstPagamentosECF[i] = pagamento;
                                }

                                // After the swap, payments are grouped by their own movement date
                                // and printer id.
                                List<List<Data.Pagamento>> lstGruposPagamentos = lstPagamentosECF.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Data.Pagamento> lstPag in lstGruposPagamentos)
                                {
                                    qtdRegistrosGrupo = lstPag.Count;
                                    // The payment group hash uses the payment count and the sum of
                                    // Valor.
                                    somaOposicaoColunaGrupo = (long)lstPag.Sum(x => x.Valor);

                                    // The lookup key is the Pagamento type together with the
                                    // payment's date and printer.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Data.Pagamento), lstPag.First().DataMovimentoECF, lstPag.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstPag.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstPag.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;
                                // Both sale lists are released after Pagamento. Any ItemVenda or
                                // ItemVendaLancamentoManual case reached after this point in the
                                // same call would start from an empty list.
                                lstVendasTabela.Clear();
                                lstVendasTabela = null;
                                lstVendasLancManualTabela.Clear();
                                lstVendasLancManualTabela = null;
                                break;

                            // Receipts are loaded directly by Id and grouped by movement date and
                            // printer. The hash uses the receipt count and the sum of Valor.
                            case (int)NomeEntidades.Receita:
                                List<Receita> lstReceitas = DAO.RecuperarLista<Receita>("Id", null);
                                if (lstReceitas == null) lstReceitas = new List<Receita>();

                                // A receipt with a null ECF cannot be grouped here, because ECF.Id
                                // is read for every receipt.
                                List<List<Receita>> lstGruposReceitas = lstReceitas.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Receita> lstRec in lstGruposReceitas)
                                {
                                    qtdRegistrosGrupo = lstRec.Count;
                                    somaOposicaoColunaGrupo = (long)lstRec.Sum(x => x.Valor);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Receita), lstRec.First().DataMovimentoECF, lstRec.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstRec.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstRec.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Settlements follow the same pattern: they are loaded by Id, grouped
                            // by movement date and printer, and hashed from their count and the
                            // sum of Valor.
                            case (int)NomeEntidades.Quitacao:
                                List<Data.Quitacao> lstQuitacoes = DAO.RecuperarLista<Data.Quitacao>("Id", null);
                                if (lstQuitacoes == null) lstQuitacoes = new List<Data.Quitacao>();

                                // Grouping by printer id means every settlement record needs an
                                // ECF.
                                List<List<Data.Quitacao>> lstGruposQuitacoes = lstQuitacoes.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Data.Quitacao> lstQuits in lstGruposQuitacoes)
                                {
                                    qtdRegistrosGrupo = lstQuits.Count;
                                    somaOposicaoColunaGrupo = (long)lstQuits.Sum(x => x.ValorTotal);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Data.Quitacao), lstQuits.First().DataMovimentoECF, lstQuits.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstQuits.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstQuits.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Automation fuel records have no printer, so they are grouped by the
                            // calendar day of DataHoraAutomacao and hashed from their count and
                            // total Quantidade.
                            case (int)NomeEntidades.AbastecimentoAutomacao:
                                List<AbastecimentoAutomacao> lstAbastecimentos = DAO.RecuperarLista<AbastecimentoAutomacao>("Id", null);
                                if (lstAbastecimentos == null) lstAbastecimentos = new List<AbastecimentoAutomacao>();

                                // For example, records at 07:00 and at 22:30 on one day form a
                                // single group.
                                List<List<AbastecimentoAutomacao>> lstGruposAbastecimentos = lstAbastecimentos.GroupBy(v => new { v.DataHoraAutomacao.Date }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<AbastecimentoAutomacao> lstAbast in lstGruposAbastecimentos)
                                {
                                    qtdRegistrosGrupo = lstAbast.Count;
                                    somaOposicaoColunaGrupo = (long)lstAbast.Sum(x => x.Quantidade);

                                    // The lookup is made by type and day only, and new rows get a
                                    // null ECF.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(AbastecimentoAutomacao), lstAbast.First().DataHoraAutomacao.Date);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstAbast.First().DataHoraAutomacao.Date;
                                        controleAlteracaoDados.ECF = null;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Pending fuel records use the same day-only grouping and Quantidade sum
                            // as the automation records, but under their own type, so the two
                            // never share a control row.
                            case (int)NomeEntidades.AbastecimentoPendente:
                                List<AbastecimentoPendente> lstAbastecimentosPendentes = DAO.RecuperarLista<AbastecimentoPendente>("Id", null);
                                if (lstAbastecimentosPendentes == null) lstAbastecimentosPendentes = new List<AbastecimentoPendente>();

                                List<List<AbastecimentoPendente>> lstGruposAbastecimentosPendentes = lstAbastecimentosPendentes.GroupBy(v => new { v.DataHoraAutomacao.Date }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<AbastecimentoPendente> lstAbast in lstGruposAbastecimentosPendentes)
                                {
                                    qtdRegistrosGrupo = lstAbast.Count;
                                    somaOposicaoColunaGrupo = (long)lstAbast.Sum(x => x.Quantidade);

                                    // The lookup without a printer matches the day-only grouping
                                    // above.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(AbastecimentoPendente), lstAbast.First().DataHoraAutomacao.Date);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstAbast.First().DataHoraAutomacao.Date;
                                        controleAlteracaoDados.ECF = null;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Cash withdrawals are grouped by movement date and printer and hashed
                            // from their count and the sum of Valor.
                            case (int)NomeEntidades.Sangria:
                                List<Sangria> lstSangrias = DAO.RecuperarLista<Sangria>("Id", null);
                                if (lstSangrias == null) lstSangrias = new List<Sangria>();

                                // Every withdrawal needs a non-null ECF because the grouping reads
                                // ECF.Id.
                                List<List<Sangria>> lstGruposSangrias = lstSangrias.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Sangria> lstSang in lstGruposSangrias)
                                {
                                    qtdRegistrosGrupo = lstSang.Count;
                                    somaOposicaoColunaGrupo = (long)lstSang.Sum(x => x.Valor);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Sangria), lstSang.First().DataMovimentoECF, lstSang.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstSang.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstSang.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Cash additions are grouped by movement date and printer and hashed
                            // from their count and the sum of Valor.
                            case (int)NomeEntidades.Suprimento:
                                List<Suprimento> lstSuprimentos = DAO.RecuperarLista<Suprimento>("Id", null);
                                if (lstSuprimentos == null) lstSuprimentos = new List<Suprimento>();

                                // Every cash addition needs a non-null ECF because the grouping
                                // reads ECF.Id.
                                List<List<Suprimento>> lstGruposSuprimentos = lstSuprimentos.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Suprimento> lstSuprim in lstGruposSuprimentos)
                                {
                                    qtdRegistrosGrupo = lstSuprim.Count;
                                    somaOposicaoColunaGrupo = (long)lstSuprim.Sum(x => x.Valor);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Suprimento), lstSuprim.First().DataMovimentoECF, lstSuprim.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstSuprim.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstSuprim.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Expenses are grouped by movement date and printer and hashed from
                            // their count and the sum of Valor.
                            case (int)NomeEntidades.Despesa:
                                List<Despesa> lstDespesas = DAO.RecuperarLista<Despesa>("Id", null);
                                if (lstDespesas == null) lstDespesas = new List<Despesa>();

                                // Every expense needs a non-null ECF because the grouping reads
                                // ECF.Id.
                                List<List<Despesa>> lstGruposDespesas = lstDespesas.GroupBy(v => new { v.DataMovimentoECF, v.ECF.Id }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Despesa> lstDespesa in lstGruposDespesas)
                                {
                                    qtdRegistrosGrupo = lstDespesa.Count;
                                    somaOposicaoColunaGrupo = (long)lstDespesa.Sum(x => x.Valor);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Despesa), lstDespesa.First().DataMovimentoECF, lstDespesa.First().ECF);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstDespesa.First().DataMovimentoECF;
                                        controleAlteracaoDados.ECF = lstDespesa.First().ECF;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Nozzle maintenance records have no printer, so they are grouped by
                            // the calendar day of DataMovimento and hashed from their count and
                            // the sum of EncerrantePosterior.
                            case (int)NomeEntidades.ManutencaoBico:
                                List<Data.ManutencaoBico> lstManutBicos = DAO.RecuperarLista<Data.ManutencaoBico>("Id", null);
                                if (lstManutBicos == null) lstManutBicos = new List<Data.ManutencaoBico>();

                                List<List<Data.ManutencaoBico>> lstGruposManutBicos = lstManutBicos.GroupBy(v => new { v.DataMovimento.Date }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Data.ManutencaoBico> lstManutBico in lstGruposManutBicos)
                                {
                                    qtdRegistrosGrupo = lstManutBico.Count;
                                    somaOposicaoColunaGrupo = (long)lstManutBico.Sum(x => x.EncerrantePosterior);

                                    // The lookup is made by type and day only, and new rows get a
                                    // null ECF.
                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Data.ManutencaoBico), lstManutBico.First().DataMovimento.Date);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstManutBico.First().DataMovimento.Date;
                                        controleAlteracaoDados.ECF = null;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;
                                break;

                            // Pre-bills. The list is kept in lstPreContasTabela for the
                            // ItemPreConta case, and that case is the only reader after this one.
                            case (int)NomeEntidades.PreConta:
                                lstPreContasTabela = recuperarPreContasParaCalculoHashCodeTotaisTabelas();
                                if (lstPreContasTabela == null) lstPreContasTabela = new List<Data.PreConta>();

                                // Pre-bills are grouped by the calendar day on which the operation
                                // started, with no printer in the key.
                                List<List<Data.PreConta>> lstGruposPreContasDataHoraInicioOperacaoCPU = lstPreContasTabela.GroupBy(v => new { v.DataHoraInicioOperacaoCPU.Date }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<Data.PreConta> lstPreContas in lstGruposPreContasDataHoraInicioOperacaoCPU)
                                {
                                    qtdRegistrosGrupo = lstPreContas.Count;
                                    // The pre-bill group hash uses the pre-bill count and the sum
                                    // of ValorTotalLiquido.
                                    somaOposicaoColunaGrupo = (long)lstPreContas.Sum(x => x.ValorTotalLiquido);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(Data.PreConta), lstPreContas.First().DataHoraInicioOperacaoCPU);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstPreContas.First().DataHoraInicioOperacaoCPU;
                                        controleAlteracaoDados.ECF = null;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;;
                                controleAlteracaoDados = null;

                                break;

                            // Pre-bill items come from the pre-bills that the PreConta case loaded
                            // earlier in this call. When run alone, the list is empty and nothing
                            // is written.
                            case (int)NomeEntidades.ItemPreConta:
                                if (lstPreContasTabela == null) lstPreContasTabela = new List<Data.PreConta>();
                                List<ItemPreConta> lstItensPreConta = lstPreContasTabela.SelectMany(x => x.Itens).ToList();
                                if (lstItensPreConta == null) lstItensPreConta = new List<ItemPreConta>();

                                // Items are grouped by the calendar day on which their pre-bill
                                // was opened.
                                List<List<ItemPreConta>> lstGruposItensPreContaPorData = lstItensPreConta.GroupBy(v => new { v.DataHoraAberturaPreConta.Date }).Select(v => v.ToList()).ToList();
                                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                                foreach (List<ItemPreConta> lstItensPreContaData in lstGruposItensPreContaPorData)
                                {
                                    qtdRegistrosGrupo = lstItensPreContaData.Count;
                                    // The pre-bill item group hash uses the item count and the sum
                                    // of ValorTotal.
                                    somaOposicaoColunaGrupo = (long)lstItensPreContaData.Sum(x => x.ValorTotal);

                                    controleAlteracaoDados = encontrarControleAlteracaoDadosEmLista(lstControleAlteracaoDadosEmBD, typeof(ItemPreConta), lstItensPreContaData.First().DataHoraAberturaPreConta);
                                    if (controleAlteracaoDados == null)
                                    {
                                        controleAlteracaoDados = new ControleAlteracaoDados();
                                        controleAlteracaoDados.TabelaId = infoTabela.IdTabela;
                                        controleAlteracaoDados.Data = lstItensPreContaData.First().DataHoraAberturaPreConta;
                                        controleAlteracaoDados.ECF = null;
                                    }

                                    controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                                    comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                                    if (comandosBD.Count >= 50) //Processa de 50 em 50
                                    {
                                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                                        comandosBD.Clear();
                                    }
                                }

                                // limpar referencias;
                                controleAlteracaoDados = null;
                                // Only the flattened items are released here. The pre-bill list
                                // itself stays referenced until the method returns.
                                lstItensPreConta.Clear();
                                lstItensPreConta = null;

                                break;
                        }

                        // por último salva a linha de controle do resto do grupo existente na tabela;
                        if (controleAlteracaoDados != null)
                        {
                            // Only the generic helper path can reach this point with a row still
                            // set, because every explicit case resets it to null. The row is
                            // hashed from the count and sum that the helper left in the ref
                            // parameters.
                            controleAlteracaoDados.HashCodeConteudoTabela = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, string.Format("{0}|{1}", qtdRegistrosGrupo, somaOposicaoColunaGrupo));

                            comandosBD.Add(new ComandoBD() { Objeto = controleAlteracaoDados, TipoComando = TipoComandoBD.INCLUIR_OU_ATUALIZAR });
                        }
                    }

                    // Sends whatever stayed below the chunk size of 50, so each table is fully
                    // written before the next table's session clear.
                    if (comandosBD.Count > 0)
                        DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
                }
            }

            // Se foi configurado para atualizar os registros da tabela de forma gradual; Avançar a próxima parte;
            if ((tipoAtualizacao == TiposAtualizacaoHashCodes.GradualNormal) && avancarNoLote)
            {
                // Avança a próxima tabela no processamento em loop;  Se idTabela for maior que o maior id de tabela controlada, encerra a atualização;
                idTabela++;
                // The cursor moves past the last table once it exceeds the highest tracked id. For
                // example, if the highest tracked id were 40, then 40 advances to 41, which is
                // higher, so the run ends.
                if (idTabela > informacoesControleAlteracaoDadosTabela.Max(v => v.Value.IdTabela))
                {
                    Util.GerarLog(TiposLog.Sistema, "Atualização gradual de hash codes individuais concluída!");
                    
                    // The id is stepped back so that the caller keeps a valid table id even after
                    // the run has ended.
                    idTabela--;
                    encerrouAtualizacao = true;
                }
                else
                {
                    Util.GerarLog(TiposLog.Sistema, "Atualização gradual de hash codes individuais: Avançando para a tabela " + idTabela);

                    // A new table starts from its first row, so the row cursor is reset whenever
                    // the table id moves on.
                    ultimoIDProcessado = 0;
                } 
            }

            // Reached on every path except the first early return. It is called even when no
            // status was shown for this call.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }
    }
}
