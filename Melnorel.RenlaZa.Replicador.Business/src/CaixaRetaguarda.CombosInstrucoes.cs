/*
 * Applies incoming replicated rows (tax-relief reasons, combo mixes, combo groups and group items)
 * to the local database, and builds and runs the per-table queries that gather records to send.
 * Outgoing data takes two steps. ObterInstrucoes groups pending tasks by table and asks
 * ObterInstrucao for a criteria restricted to their keys. ObterDados then runs each criteria and
 * returns the results grouped by table name. Every method works through the shared Sessao.
 * ObterDados clears it before each table, and each processar method flushes it before returning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Business;
using System.Collections;
using Caixa = Melnorel.RenlaZa.Data.Caixa;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Looks the reason up by the id argument. On Excluir it deletes the reason if present;
        /// otherwise it creates or refreshes the reason from the row's columns and saves or updates
        /// it.
        /// </summary>
        private void processarMotivoDesoneracaoICMS(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<MotivoDesoneracaoICMS>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var motivoDesoneracaoICMS = c.UniqueResult<MotivoDesoneracaoICMS>();
            // Captured before a new object may replace the null, so it still reports whether a
            // persistent row existed and decides between Save and Update below.
            var existeMotivoDesoneracaoICMS = motivoDesoneracaoICMS != null;
            // An Excluir for a reason that does not exist locally changes nothing, and only the
            // flush below runs.
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (existeMotivoDesoneracaoICMS)
                    Sessao.Delete(motivoDesoneracaoICMS);
            }
            else
            {
                if (motivoDesoneracaoICMS == null)
                    motivoDesoneracaoICMS = new MotivoDesoneracaoICMS();

                // The stored Id comes from the row's own key column, not from the id argument used
                // for the lookup above.
                motivoDesoneracaoICMS.Id = dadosPF.Field<int>("MOTIVO_DESONERACAO_ICMS_ID");
                motivoDesoneracaoICMS.Descricao = dadosPF.Field<string>("DESCRICAO");

                if (!existeMotivoDesoneracaoICMS)
                    Sessao.Save(motivoDesoneracaoICMS);
                else
                    Sessao.Update(motivoDesoneracaoICMS);
            }
            // Runs on every path, including a delete that found nothing, so pending changes are
            // written before the next replicated row is processed.
            Sessao.Flush();
        }

        /// <summary>
        /// Same lookup, delete or upsert, then flush pattern as the tax-relief reason, here
        /// matching the Id property of ComboMix with Restrictions.Eq.
        /// </summary>
        private void processarComboMix(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<ComboMix>();
            c.Add(Restrictions.Eq("Id", Util.ToInt32(id)));
            var combomix = c.UniqueResult<ComboMix>();
            var existePreco = combomix != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (existePreco)
                    Sessao.Delete(combomix);
            }
            else
            {
                if (combomix == null)
                    combomix = new ComboMix();

                combomix.Id = dadosPF.Field<int>("ID_COMBO_MIX");
                combomix.Descricao = dadosPF.Field<string>("DESC_COMBO_MIX");
                combomix.DataInicioPromocao = dadosPF.Field<DateTime?>("DTINICIO_PROMO");
                combomix.DataFinalPromocao = dadosPF.Field<DateTime?>("DTFIM_PROMO");
                combomix.ValorTotalComboCustomizado = Convert.ToDouble(!dadosPF.Field<decimal?>("VL_TOTAL_COMBO_CUSTOMIZADO").HasValue ? 0 : dadosPF.Field<decimal>("VL_TOTAL_COMBO_CUSTOMIZADO"));

                combomix.CodigoMix = dadosPF.Field<string>("CD_MIX");
                combomix.DescricaoMix = dadosPF.Field<string>("DESC_MIX");
                combomix.TransacaoMix = dadosPF.Field<string>("TRS_MIX");
                // Only the first character of STATUS is kept, so a value "AB" is stored as 'A'.
                // The column must hold at least one character.
                combomix.Status = dadosPF.Field<string>("STATUS")[0];
                // Read as a non-nullable DateTime, so the row must carry a value here;
                // Field<DateTime> throws on DBNull.
                combomix.DataAlteracao = dadosPF.Field<DateTime>("DT_ALTERACAO");

                if (!existePreco)
                    Sessao.Save(combomix);
                else
                    Sessao.Update(combomix);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Upserts or deletes a combo group keyed by Id, linking it to its parent combo mix taken
        /// from the same row.
        /// </summary>
        private void processarComboGrupo(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<ComboGrupo>();
            c.Add(Restrictions.Eq("Id", Util.ToInt32(id)));
            var combogrupo = c.UniqueResult<ComboGrupo>();
            var existePreco = combogrupo != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (existePreco)
                    Sessao.Delete(combogrupo);
            }
            else
            {
                if (combogrupo == null)
                    combogrupo = new ComboGrupo();

                combogrupo.Id = dadosPF.Field<int>("ID_GRUPO_MIX");
                // The parent is resolved through Sistema.Sessao, not this.Sessao. UniqueResult
                // yields null when no combo mix has that id, so the group is saved without a
                // parent unless the combo mix was replicated first.
                combogrupo.ComboMix = Melnorel.RenlaZa.Business.Sistema.Sessao.CreateCriteria<ComboMix>().Add(Restrictions.IdEq(dadosPF.Field<int>("ID_COMBO_MIX"))).UniqueResult<ComboMix>();
                combogrupo.Descricao = dadosPF.Field<string>("DESC_GRUPO_MIX");
                // A null group value is stored as 0, the same as the combo's custom total.
                combogrupo.Valor = Convert.ToDouble(!dadosPF.Field<decimal?>("VL_COMBO_GRUPO").HasValue ? 0 : dadosPF.Field<decimal>("VL_COMBO_GRUPO"));
                combogrupo.Quantidade = dadosPF.Field<int>("QTDE_ITENS");
                // Only the value 1 means a variable group; 0, 2 or any other integer gives false.
                combogrupo.GrupoVariavel = dadosPF.Field<int>("GRUPO_VARIAVEL") == 1 ? true : false;

                if (!existePreco)
                    Sessao.Save(combogrupo);
                else
                    Sessao.Update(combogrupo);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Unlike the other upserts, the lookup key is ProdutoId, not Id. If several items share
        /// that product, UniqueResult throws instead of returning one.
        /// </summary>
        private void processarComboGrupoItem(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<ComboGrupoItem>();
            c.Add(Restrictions.Eq("ProdutoId", Util.ToInt32(id)));
            var combogrupoitem = c.UniqueResult<ComboGrupoItem>();
            var existePreco = combogrupoitem != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (existePreco)
                    Sessao.Delete(combogrupoitem);
            }
            else
            {
                if (combogrupoitem == null)
                    combogrupoitem = new ComboGrupoItem();

                // The stored ProdutoId comes from ID_PRODUTO, while the linked Produto below is
                // found through a separate product-id column.
                combogrupoitem.ProdutoId = dadosPF.Field<int>("ID_PRODUTO");
                combogrupoitem.DescricaoProduto = dadosPF.Field<string>("DESC_PRODUTO");
                combogrupoitem.CodBarras = dadosPF.Field<string>("COD_BARRA");
                // Each of these three references is looked up by id through Sistema.Sessao and
                // becomes null when the target row is absent locally. Combo mixes and groups
                // therefore need to arrive before their items.
                combogrupoitem.Produto = Melnorel.RenlaZa.Business.Sistema.Sessao.CreateCriteria<Produto>().Add(Restrictions.IdEq(dadosPF.Field<int>("ID_PRODUTO_BELTARO"))).UniqueResult<Produto>();
                combogrupoitem.ComboMix = Melnorel.RenlaZa.Business.Sistema.Sessao.CreateCriteria<ComboMix>().Add(Restrictions.IdEq(dadosPF.Field<int>("ID_COMBO_MIX"))).UniqueResult<ComboMix>();
                combogrupoitem.ComboGrupo = Melnorel.RenlaZa.Business.Sistema.Sessao.CreateCriteria<ComboGrupo>().Add(Restrictions.IdEq(dadosPF.Field<int>("ID_GRUPO_MIX"))).UniqueResult<ComboGrupo>();

                if (!existePreco)
                    Sessao.Save(combogrupoitem);
                else
                    Sessao.Update(combogrupoitem);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Passes its arguments straight to Replicador.RegistrarAviso and returns its inconsistency
        /// type unchanged.
        /// </summary>
        private TipoInconsistenciaReplicacao registrarAviso(string campo, bool existe, TiposOperacaoReplicacao tipo, string id)
        {
            return Replicador.RegistrarAviso(campo, existe, tipo, id);
        }

        /// <summary>
        /// Runs each table's criteria and collects the loaded objects with the table name. Entries
        /// that are null or have no criteria are skipped, so tables that ObterInstrucao did not
        /// recognise produce no group.
        /// </summary>
        public List<AgrupamentoReplicacoes> ObterDados(List<CriteriaTabelaReplicacao> criterias)
        {
            List<AgrupamentoReplicacoes> arList = new List<AgrupamentoReplicacoes>();
            foreach (CriteriaTabelaReplicacao cTabs in criterias)
            {
                if (cTabs == null || cTabs.Criteria == null)
                    continue;

                // Clearing detaches objects loaded for the previous table, so each batch is read
                // from the database rather than returned from the session's cache.
                this.Sessao.Clear();

                IList result = null;
                try
                {
                    // Names are compared lowercased and trimmed. These four tables all load Venda
                    // objects because ObterInstrucao builds the same Venda criteria for each of
                    // them.
                    if (cTabs.NomeTabela.ToLower().Trim() == "venda" || cTabs.NomeTabela.ToLower().Trim() == "troca_cliente_venda" || cTabs.NomeTabela.ToLower().Trim() == "atualizacao_doc_fiscal" || cTabs.NomeTabela.ToLower().Trim() == "vinculo_venda_nf")
                    {
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Venda>(Sessao, cTabs.Criteria, 5);
                        // Only writes the SAT serial or the NFS-e number to the console. Sales
                        // with any other fiscal document type print nothing.
                        foreach (Venda item in result)
                        {
                            // The type check and the "as" cast together guard against a
                            // DocumentoFiscal that is null or of another class.
                            if (item.TipoDocumentoFiscal == TiposDocumentoFiscal.CFe)
                            {
                                CFeSAT cfeSAT = item.DocumentoFiscal as CFeSAT;
                                if (cfeSAT != null && cfeSAT.DadosSAT != null)
                                    Console.WriteLine("Numero série SAT: " + (item.DocumentoFiscal as CFeSAT).DadosSAT.NumeroSerie);
                            }
                            else if (item.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                            {
                                NFSe nfe = item.DocumentoFiscal as NFSe;
                                if (nfe != null)
                                    Console.WriteLine("Numero NFS-e: " + (item.DocumentoFiscal as NFSe).NumeroNFSe);
                            }
                        }
                    }
                    else if (cTabs.NomeTabela.ToLower().Trim() == "venda_lancamento_manual")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<VendaLancamentoManual>(Sessao, cTabs.Criteria, 5);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "movimento_caixa")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sessao, cTabs.Criteria, 4);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "caixa")
                    {
                        // Loads the sessions and then, for each session that has shift closing
                        // readings, attaches the nozzle maintenance records of the same movement
                        // date and shift.
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Caixa>(Sessao, cTabs.Criteria, 5);

                        if (result != null)
                        {
                            foreach (Caixa item in result)
                            {
                                if (Util.IsNullOrEmpty(item.EncerrantesTurno))
                                    continue;

                                // Sessions whose date and shift have no maintenance records are
                                // left as loaded.
                                List<ManutencaoBico> manutencoes = RenlaZa.Business.Bico.RecuperarManutencoesBicoTurno(Sessao, item.DataMovimento, item.Turno);
                                if (Util.IsNullOrEmpty(manutencoes))
                                    continue;

                                foreach (ManutencaoBico manut in manutencoes)
                                {
                                    foreach (EncerranteTurno enc in item.EncerrantesTurno)
                                    {
                                        // Each maintenance record goes to the first reading whose
                                        // Bico Id matches, then the inner loop stops. For example,
                                        // with maintenances on nozzles 3 and 7 and readings only
                                        // for nozzle 3, only the nozzle-3 record is attached and
                                        // the other is dropped.
                                        if (enc.Bico.Id == manut.Bico.Id)
                                        {
                                            enc.ManutencoesBico.Add(manut);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (cTabs.NomeTabela.ToLower().Trim() == "afericao")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Afericao>(Sessao, cTabs.Criteria, 4);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "haver_adiantamento")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<HaverAdiantamento>(Sessao, cTabs.Criteria, 4);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "quitacao")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Quitacao>(Sessao, cTabs.Criteria, 5);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "detalhe_pgto_cartao")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<DetalhePagamentoCartao>(Sessao, cTabs.Criteria, 5);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "troca_formas_pgto")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sessao, cTabs.Criteria, 5);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "pedido_leitura_tanques")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PedidoLeituraTanques>(Sessao, cTabs.Criteria, 3);
                    else if (cTabs.NomeTabela.ToLower().Trim() == "telefone")
                        result = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Telefone>(Sessao, cTabs.Criteria, 3);
                    else
                        result = cTabs.Criteria.List();

                    // A group is added even when the query returns no rows, so the caller gets one
                    // entry per executed criteria.
                    arList.Add(new AgrupamentoReplicacoes { Objetos = result, NomeTabela = cTabs.NomeTabela });
                }
                catch (Exception q)
                {
                    throw q;
                }
            }
            return arList;
        }

        /// <summary>
        /// Turns pending tasks into one criteria per table. Table names are taken after ordering by
        /// task Id, and each table gets the distinct primary keys of its tasks whose operation is
        /// not "D" in any letter case.
        /// </summary>
        public List<CriteriaTabelaReplicacao> ObterInstrucoes(List<TarefaReplicacao> dadosReplicacao)
        {
            List<CriteriaTabelaReplicacao> instrucoes = new List<CriteriaTabelaReplicacao>();

            // Ordering before Distinct makes tables follow their first task's Id. For tasks (1,
            // VENDA), (2, CAIXA), (3, VENDA), the order is VENDA, CAIXA.
            string[] items = dadosReplicacao.OrderBy(r => r.Id).Select(r => r.Tabela).Distinct().ToArray();

            foreach (string tabela in items)
            {
                // Deferred query, evaluated again by Count and by ToArray below.
                var idsItens = from r in dadosReplicacao.AsEnumerable()
                               where r.Tabela == tabela && r.Operacao.ToUpper() != "D"
                               select r.ChavePrimaria;

                // A table whose tasks are all deletions gets no criteria. For example, tasks
                // (VENDA, I, 10), (CAIXA, D, 5) and (VENDA, U, 10) yield only VENDA with keys
                // ["10"].
                if (idsItens.Distinct().Count() > 0)
                    instrucoes.Add(new CriteriaTabelaReplicacao
                    {
                        NomeTabela = tabela,
                        Criteria = ObterInstrucao(tabela, idsItens.Distinct().ToArray())
                    });
            }

            return instrucoes;
        }

        /// <summary>
        /// Maps an uppercased table name to a criteria builder. VENDA, TROCA_CLIENTE_VENDA,
        /// ATUALIZACAO_DOC_FISCAL and VINCULO_VENDA_NF all share the Venda query, and any other
        /// name gives null.
        /// </summary>
        public ICriteria ObterInstrucao(string tabela, string[] ids)
        {
            switch (tabela.ToUpper())
            {
                case "ECF":                             return obterInstrucaoECF(ids);
                case "VENDA":                           return obterInstrucaoVenda(ids);
                case "CAIXA":                           return obterInstrucaoCaixa(ids);
                case "CAIXA_RESPONSAVEL":               return obterInstrucaoCaixaResponsavel(ids);
                case "REDUCAOZ":                        return obterInstrucaoReducaoZ(ids);
                case "MOVIMENTO_CAIXA":                 return obterInstrucaoMovimentoCaixa(ids);
                case "AFERICAO":                        return obterInstrucaoAfericao(ids);
                case "HAVER_ADIANTAMENTO":              return obterInstrucaoHaverAdiantamento(ids);
                case "QUITACAO":                        return obterInstrucaoQuitacao(ids);
                case "VENDA_LANCAMENTO_MANUAL":         return obterInstrucaoVendaLancamentoManual(ids);
                case "TROCA_CLIENTE_VENDA":             return obterInstrucaoVenda(ids);
                case "DETALHE_PGTO_CARTAO":             return obterInstrucaoDetalhePgtoCartao(ids);
                case "MEDICAO_FISICA":                  return obterInstrucaoMedicaoFisica(ids);
                case "TRANSFERENCIA_ESTOQUE":           return obterInstrucaoTransferenciaEstoque(ids);
                case "LOCAL_ESTOQUE_PRODUTO":           return obterInstrucaoLocalEstoqueProduto(ids);
                case "TROCA_FORMAS_PGTO":               return obterInstrucaoTrocaFormasPgto(ids);
                case "ATUALIZACAO_DOC_FISCAL":          return obterInstrucaoVenda(ids);
                case "SITUACAO_NUMERO_PULADO_NFCE":     return obterInstrucaoSituacaoNumeroPuladoNFCe(ids);
                case "VALE_GERADO":                     return obterInstrucaoValeGerado(ids);
                case "PRECO_COMBUSTIVEL":               return obterInstrucaoPrecoCombustivel(ids);
                case "VINCULO_VENDA_NF":                return obterInstrucaoVenda(ids);
                case "ESTOQUE_PROD_INI_DIA":            return obterInstrucaoEstoqueProdutoInicialDia(ids);
                case "ESTOQUE_COMB_INI_DIA":            return obterInstrucaoEstoqueCombustivelInicialDia(ids);
                case "PRIMEIRO_DOC_ECF_DIA":            return obterInstrucaoPrimeiroDocumentoECFDia(ids);
                case "PEDIDO_LEITURA_TANQUES":          return obterInstrucaoPedidoLeituraTanques(ids);
                case "CONTR_ENCERRANTES_PAF":           return obterInstrucaoControleEncerrantesPAF(ids);
                case "SAT":                             return obterInstrucaoControleSAT(ids);
                case "TELEFONE":                        return obterInstrucaoControleTelefone(ids);
                default:                                return null;
            }
        }

        /// <summary>
        /// Each builder below creates a criteria on its mapped type with an Id IN restriction over
        /// the string keys exactly as the tasks supplied them.
        /// </summary>
        private ICriteria obterInstrucaoControleSAT(string[] ids)
        {
            return Sessao.CreateCriteria<SAT>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoControleTelefone(string[] ids)
        {
            return Sessao.CreateCriteria<Telefone>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoControleEncerrantesPAF(string[] ids)
        {
            return Sessao.CreateCriteria<ControleEncerrantesPAF>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoPedidoLeituraTanques(string[] ids)
        {
            return Sessao.CreateCriteria<PedidoLeituraTanques>().Add(Restrictions.In("Id", ids));
        }
        /// <summary>
        /// PRIMEIRO_DOC_ECF_DIA tasks are read from InformacoesSistema records.
        /// </summary>
        private ICriteria obterInstrucaoPrimeiroDocumentoECFDia(string[] ids)
        {
            return Sessao.CreateCriteria<InformacoesSistema>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoEstoqueCombustivelInicialDia(string[] ids)
        {
            return Sessao.CreateCriteria<EstoqueCombustivelInicioDia>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoEstoqueProdutoInicialDia(string[] ids)
        {
            return Sessao.CreateCriteria<EstoqueProdutoInicioDia>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoPrecoCombustivel(string[] ids)
        {
            return Sessao.CreateCriteria<PrecoCombustivel>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoValeGerado(string[] ids)
        {
            return Sessao.CreateCriteria<ValeGerado>().Add(Restrictions.In("Id", ids));
        }

        /// <summary>
        /// SITUACAO_NUMERO_PULADO_NFCE tasks are read as NFCe records.
        /// </summary>
        private ICriteria obterInstrucaoSituacaoNumeroPuladoNFCe(string[] ids)
        {
            return Sessao.CreateCriteria<NFCe>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoLocalEstoqueProduto(string[] ids)
        {
            return Sessao.CreateCriteria<EstoqueProdutoLocal>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoTransferenciaEstoque(string[] ids)
        {
            return Sessao.CreateCriteria<TransferenciaLocalEstoque>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoDetalhePgtoCartao(string[] ids)
        {
            return Sessao.CreateCriteria<DetalhePagamentoCartao>().Add(Restrictions.In("Id", ids));
        }
        private ICriteria obterInstrucaoMedicaoFisica(string[] ids)
        {
            return Sessao.CreateCriteria<MedicaoFisica>().Add(Restrictions.In("Id", ids));
        }

        private ICriteria obterInstrucaoQuitacao(string[] ids)
        {
            return Sessao.CreateCriteria<Quitacao>().Add(Restrictions.In("Id", ids));
        }

        private ICriteria obterInstrucaoTrocaFormasPgto(string[] ids)
        {
            return Sessao.CreateCriteria<TrocaFormasPagamento>().Add(Restrictions.In("Id", ids));
        }

        private ICriteria obterInstrucaoHaverAdiantamento(string[] ids)
        {
            return Sessao.CreateCriteria<HaverAdiantamento>().Add(Restrictions.In("Id", ids));
        }

        private ICriteria obterInstrucaoVendaLancamentoManual(string[] ids)
        {
            return Sessao.CreateCriteria<VendaLancamentoManual>().Add(Restrictions.In("Id", ids));
        }

        private ICriteria obterInstrucaoECF(string[] ids)
        {
            var c = Sessao.CreateCriteria<ECF>();
            c.Add(Restrictions.In("Id", ids));
            return c;
        }


        private ICriteria obterInstrucaoCaixa(string[] ids)
        {
            return Sessao.CreateCriteria<Caixa>().Add(Restrictions.In("Id", ids));
        }

        /// <summary>
        /// Projects only the listed paths: the responsible's Id and employee Id, plus the session's
        /// Id, PDV Id, movement date and shift. The inner join on the Caixa alias excludes
        /// responsibles without a session, and FullAliasToBeanResultTransformer builds
        /// CaixaResponsavel instances from those columns.
        /// </summary>
        private ICriteria obterInstrucaoCaixaResponsavel(string[] ids)
        {
            return Sessao.CreateCriteria<CaixaResponsavel>().SetProjection(new IProjection[]{
                Extensions.SetAlias("this.Id"),
                Extensions.SetAlias("this.Funcionario.Id"),
                Extensions.SetAlias("Caixa.Id"),
                Extensions.SetAlias("Caixa.PDV.Id"),
                Extensions.SetAlias("Caixa.DataMovimento"), 
                Extensions.SetAlias("Caixa.Turno")
            }).Add(Restrictions.In("Id", ids))
            .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(CaixaResponsavel)))
            .CreateAlias("this.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
        }

        private ICriteria obterInstrucaoMovimentoCaixa(string[] ids)
        {
            return Sessao.CreateCriteria<MovimentoCaixa>().Add(Restrictions.In("Id", ids));
        }
    }
}
