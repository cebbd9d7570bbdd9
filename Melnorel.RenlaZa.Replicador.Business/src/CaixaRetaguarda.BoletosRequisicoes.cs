/*
 * Applies one replicated back-office row to the local cash database through the shared NHibernate
 * Sessao, with one handler per record kind. Each handler takes the source DataRow, a key string
 * and the operation type, looks up the local entity by that key, and turns an Update of a missing
 * entity into an Insert. For bills, credits/advances and requisitions a Delete becomes a soft
 * cancel, PDVs and PDAs are deactivated, and components are actually removed. Each handler then
 * copies the fields, saves or updates and flushes. The first three also queue old and new customer
 * ids in Replicador.ListaIdsClientesRecalcularPosicaoCredito unless initial replication is
 * running.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region Processar informações replicadas

        /// <summary>
        /// Key format is "empresa|PFWinId", for example "2|150", which matches EmpresaId 2 and
        /// PFWinId 150; a key without a '|' makes identificador[1] throw before any lookup.
        /// </summary>
        private void processarBoleto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Boleto>();
            string[] identificador = id.Split('|');
            c.Add(Restrictions.Eq("EmpresaId", Util.ToInt32(identificador[0])));
            c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(identificador[1])));

            // Returns null when no local bill has this key, which drives the insert/update choice
            // below.
            Boleto f = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Boleto>(Sessao, c, 3);

            bool jaExiste = (f != null);
            // The previous customer id is taken before the row overwrites f.Cliente, so a bill
            // moved to another customer can mark both customers for recalculation.
            var clienteAntigo = f != null && f.Cliente != null ? f.Cliente.Id : 0;

            // An Update for a bill that was never replicated is treated as an Insert, so the
            // record is created instead of being lost.
            if (!jaExiste && tipo == TiposOperacaoReplicacao.Update) tipo = TiposOperacaoReplicacao.Insert;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                // Deleting an unknown bill does nothing and returns before the flush and before
                // any customer is marked.
                if (!jaExiste) return;

                // A delete is kept as a soft cancel: the row stays in the database with the
                // cancelled situation.
                f.Situacao = SituacoesNotaPrazo.Cancelado_Abatido;
                Sessao.Update(f);
            }
            else
            {
                f = f ?? new Boleto();

                // A null or non-positive PESSOA_ID clears the customer. Otherwise the reference is
                // replaced only when the id differs, with a Cliente that carries just the Id, so
                // the entity already loaded is kept when the customer is unchanged.
                if (Replicador.Field<int?>(dadosPF, "PESSOA_ID").GetValueOrDefault() <= 0)
                    f.Cliente = null;
                else
                    if (f.Cliente == null || f.Cliente.Id != Replicador.Field<int?>(dadosPF, "PESSOA_ID").GetValueOrDefault()) f.Cliente = new Cliente() { Id = Replicador.Field<int?>(dadosPF, "PESSOA_ID").GetValueOrDefault() };

                // A null due date becomes DateTime.MinValue through GetValueOrDefault.
                f.DataVencimento = Replicador.Field<DateTime?>(dadosPF, "DAT_VENCIMENTO").GetValueOrDefault();
                f.PFWinId = Replicador.Field<int>(dadosPF, "BOLETO_ID");
                f.EmpresaId = Replicador.Field<int>(dadosPF, "EMPRESA_ID"); 
                // Paid state comes only from the receipt link: RECIBO_PAGAMENTO_ID null or 0 gives
                // EmAberto, and 37 gives Quitado.
                f.Situacao = (Replicador.Field<int?>(dadosPF, "RECIBO_PAGAMENTO_ID").GetValueOrDefault() <= 0) ? SituacoesNotaPrazo.EmAberto : SituacoesNotaPrazo.Quitado;
                // The decimal total is converted to double, and a null total becomes 0.
                f.Valor = (double)Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL").GetValueOrDefault();

                string s = Replicador.Field<string>(dadosPF, "SN_AVULSO");
                // A null SN_AVULSO counts as avulso. Otherwise the value is trimmed and
                // upper-cased, so " s" gives true and "N" gives false.
                f.Avulso = s == null || s.Trim().ToUpper() == "S";

                if (!jaExiste)
                    Sessao.Save(f);
                else
                    Sessao.Update(f);
            }

            // The flush runs before the customer list is touched, so a failing write throws before
            // any customer is queued.
            Sessao.Flush();

            // Customer marking is skipped during initial replication.
            if (!Replicador.ProcessandoReplicacaoInicial) {
                var clienteNovo = f.Cliente != null ? f.Cliente.Id : 0;
                if (clienteNovo > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteNovo)) Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteNovo);
                // Example: a bill moved from customer 10 to 12 queues 12 and then 10. A delete
                // leaves f.Cliente as it was, so the same customer is queued, and the Contains
                // checks keep the list free of duplicates.
                if (clienteAntigo > 0 && clienteAntigo != clienteNovo) {
                    if (!Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAntigo)) Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAntigo);
                }
            }
        }


        /// <summary>
        /// Same flow as processarBoleto, with a second way to find a record the cash itself created
        /// and with on-demand loading of the linked Extrato.
        /// </summary>
        private void processarHaverAdiantamento(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<HaverAdiantamento>();
            string[] identificador = id.Split('|');
            c.Add(Restrictions.Eq("EmpresaId", Util.ToInt32(identificador[0])));
            c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(identificador[1])));

            HaverAdiantamento h = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<HaverAdiantamento>(Sessao, c, 3);

            bool jaExiste = (h != null);

            // When the back-office key finds nothing and a row is present, the code tries to match
            // a record created locally. CFWIN_ID is taken as the local primary key and confirmed
            // by the PDV, the movement date and the company, so a record that came from this cash
            // is updated rather than duplicated. All three ids must be positive.
            if (!jaExiste && dadosPF != null)
            {
                if (Replicador.Field<int?>(dadosPF, "CFWIN_ID").GetValueOrDefault() > 0 && Replicador.Field<short?>(dadosPF, "PDV_ID").GetValueOrDefault() > 0 && Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault() > 0)
                {
                    c = Sessao.CreateCriteria<HaverAdiantamento>();
                    // The inner join to Caixa lets the PDV id and the movement date be checked
                    // against the cash session that owns the record.
                    c.CreateCriteria("this.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
                    c.Add(Restrictions.IdEq(Replicador.Field<int?>(dadosPF, "CFWIN_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("Caixa.PDV.Id", (int)Replicador.Field<short?>(dadosPF, "PDV_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("Caixa.DataMovimento", Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("EmpresaId", Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault()));
                    h = c.UniqueResult<HaverAdiantamento>();
                    jaExiste = (h != null);
                }
            }

            // The previous customer is taken after both lookups, so a record found by either path
            // counts.
            var clienteAntigo = (h != null && h.Cliente != null) ? h.Cliente.Id : 0;

            if (!jaExiste && tipo == TiposOperacaoReplicacao.Update) tipo = TiposOperacaoReplicacao.Insert;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!jaExiste) return;

                h.Situacao = SituacoesNotaPrazo.Cancelado_Abatido;
                Sessao.Update(h);
            }
            else
            {
                bool boolTemAlteracoes = false;
                h = h ?? new HaverAdiantamento();

                // Customer and conveniado follow the same rule: a non-positive id clears the link,
                // and a different id replaces it with a stub that carries only the Id.
                int idClienteNovo = Replicador.Field<int?>(dadosPF, "PESSOA_ID").GetValueOrDefault();
                if (idClienteNovo <= 0) {
                    if (h.Cliente != null) {
                        h.Cliente = null;
                        boolTemAlteracoes = true;
                    }
                }
                else {
                    if (h.Cliente == null || h.Cliente.Id != idClienteNovo) {
                        h.Cliente = new Cliente() { Id = idClienteNovo };
                        boolTemAlteracoes = true;
                    }
                }

                int idConveniadoNovo = Replicador.Field<int?>(dadosPF, "CONVENIADO_PESSOA_ID").GetValueOrDefault();
                if (idConveniadoNovo <= 0) {
                    if (h.Conveniado != null) {
                        h.Conveniado = null;
                        boolTemAlteracoes = true;
                    }
                }
                else {
                    if (h.Conveniado == null || h.Conveniado.Id != idConveniadoNovo) {
                        h.Conveniado = new Conveniado() { Id = idConveniadoNovo };
                        boolTemAlteracoes = true;
                    }
                }

                // The statement is compared by its back-office PFWinId and by EMPRESA_EXTRATO_ID,
                // which can differ from the record's own EMPRESA_ID. The reference is rebuilt only
                // when either one differs.
                int idExtratoNovo = Replicador.Field<int?>(dadosPF, "EXTRATO_ID").GetValueOrDefault();
                if (idExtratoNovo <= 0) {
                    if (h.Extrato != null) {
                        h.Extrato = null;
                        boolTemAlteracoes = true;
                    }
                }
                else if (h.Extrato == null || h.Extrato.PFWinId != idExtratoNovo || h.Extrato.EmpresaId != Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault()) {
                    // The statement is resolved to its local Id. If it is not there,
                    // replicarItemAvulsoDeRetaguardaParaCaixa is called for "empresa|id" and the
                    // same criteria run again. If it is still missing, an exception aborts this
                    // record before anything is saved.
                    c = Sessao.CreateCriteria<Extrato>();
                    c.Add(Restrictions.Eq("EmpresaId", Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("PFWinId", idExtratoNovo));
                    var extrato = c.UniqueResult<Extrato>();
                    if (extrato == null) {
                        replicarItemAvulsoDeRetaguardaParaCaixa("EXTRATO", string.Format("{0}|{1}", Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault(), idExtratoNovo));
                        extrato = c.UniqueResult<Extrato>();
                        if (extrato == null) throw new Exception("Não foi encontrado no PFWin o Extrato com ID = " + idExtratoNovo + " (EMPRESA " + Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault() + ")");
                    }

                    // Only the local Id is set, so the link points to the existing statement
                    // without copying its fields.
                    h.Extrato = new Extrato() { Id = extrato.Id };
                    boolTemAlteracoes = true;
                }

                var numeroDocumentoNovo = Replicador.Field<string>(dadosPF, "NUM_DOCUMENTO");
                // A non-blank document number is trimmed, and a blank or null value is stored as
                // received.
                if (!Util.IsNullOrTrimEmpty(numeroDocumentoNovo)) numeroDocumentoNovo = numeroDocumentoNovo.Trim();
                h.NumeroDocumento = numeroDocumentoNovo;
                h.EmpresaId = Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault();
                h.PFWinId = Replicador.Field<int?>(dadosPF, "HAVER_ADIANTAMENTO_ID").GetValueOrDefault(); 
                h.Valor = (double)Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL").GetValueOrDefault();
                h.Situacao = (Replicador.Field<int?>(dadosPF, "RECIBO_PAGAMENTO_ID").GetValueOrDefault() <= 0) ? SituacoesNotaPrazo.EmAberto : SituacoesNotaPrazo.Quitado;
                var tipoH_A = Replicador.Field<string>(dadosPF, "TIPO_MODALIDADE");
                // TIPO_MODALIDADE must be H or A in either case. Any other value throws before
                // Save or Update, so the record is not written.
                if (Util.IsNullOrTrimEmpty(tipoH_A) || (tipoH_A.ToUpper() != "H" && tipoH_A.ToUpper() != "A")) throw new Exception("Haver/Adiantamento com tipo (modalidade) desconhecido");
                h.Tipo = (tipoH_A.ToUpper() == "H") ? TiposHaverAdiantamento.Haver : TiposHaverAdiantamento.Adiantamento;
                h.DataFechamento = Replicador.Field<DateTime?>(dadosPF, "DAT_FECHAMENTO").GetValueOrDefault();
                h.Placa = Replicador.Field<string>(dadosPF, "PLACA_ID");
                // The flag is set to false on every row this handler writes; the bill and
                // requisition handlers do not set it.
                h.ColocarNaFilaReplicacao = false;
                
                if (!jaExiste)
                    Sessao.Save(h);
                else
                    Sessao.Update(h);
            }

            Sessao.Flush();

            if (!Replicador.ProcessandoReplicacaoInicial) {
                var clienteNovo = h.Cliente != null ? h.Cliente.Id : 0;
                if (clienteNovo > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteNovo)) Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteNovo);
                if (clienteAntigo > 0 && clienteAntigo != clienteNovo) {
                    if (!Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAntigo)) Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAntigo);
                }
            }
        }

        /// <summary>
        /// Same flow as processarHaverAdiantamento, and it also resolves the linked Model 1
        /// invoice.
        /// </summary>
        private void processarRequisicao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Requisicao>();
            string[] identificador = id.Split('|');
            c.Add(Restrictions.Eq("EmpresaId", Util.ToInt32(identificador[0])));
            c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(identificador[1])));

            // The unproxy depth passed here is 1, where the other two note handlers pass 3.
            Requisicao r = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Requisicao>(Sessao, c, 1);

            bool jaExiste = (r != null);

            if (!jaExiste && dadosPF != null)
            {
                // The fallback match for a locally created requisition reads the PDV number and
                // movement date from the requisition itself, with no join to a cash session.
                if (Replicador.Field<int?>(dadosPF, "CFWIN_ID").GetValueOrDefault() > 0 && Replicador.Field<short?>(dadosPF, "PDV_ID").GetValueOrDefault() > 0 && Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault() > 0)
                {
                    c = Sessao.CreateCriteria<Requisicao>();
                    c.Add(Restrictions.IdEq(Replicador.Field<int?>(dadosPF, "CFWIN_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("NumeroPDV", Replicador.Field<short?>(dadosPF, "PDV_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("EmpresaId", Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault()));
                    r = c.UniqueResult<Requisicao>();
                    jaExiste = (r != null);
                }
            }

            var clienteAntigo = (r != null && r.Cliente != null) ? r.Cliente.Id : 0;

            if (!jaExiste && tipo == TiposOperacaoReplicacao.Update) tipo = TiposOperacaoReplicacao.Insert;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!jaExiste) return;

                r.Situacao = SituacoesNotaPrazo.Cancelado_Abatido;
                Sessao.Update(r);
            }
            else
            {
                bool boolTemAlteracoes = false;
                r = r ?? new Requisicao();

                // Customer and conveniado links use the same clear-or-replace rule as in
                // processarHaverAdiantamento.
                int idClienteNovo = Replicador.Field<int?>(dadosPF, "PESSOA_ID").GetValueOrDefault();
                if (idClienteNovo <= 0) {
                    if (r.Cliente != null) {
                        r.Cliente = null;
                        boolTemAlteracoes = true;
                    }
                }
                else {
                    if (r.Cliente == null || r.Cliente.Id != idClienteNovo) {
                        r.Cliente = new Cliente() { Id = idClienteNovo };
                        boolTemAlteracoes = true;
                    }
                }

                int idConveniadoNovo = Replicador.Field<int?>(dadosPF, "CONVENIADO_PESSOA_ID").GetValueOrDefault();
                if (idConveniadoNovo <= 0) {
                    if (r.Conveniado != null) {
                        r.Conveniado = null;
                        boolTemAlteracoes = true;
                    }
                }
                else {
                    if (r.Conveniado == null || r.Conveniado.Id != idConveniadoNovo) {
                        r.Conveniado = new Conveniado() { Id = idConveniadoNovo };
                        boolTemAlteracoes = true;
                    }
                }

                // The statement link is resolved exactly as for credits/advances, including the
                // on-demand replication and the exception when the statement is still missing.
                int idExtratoNovo = Replicador.Field<int?>(dadosPF, "EXTRATO_ID").GetValueOrDefault();
                if (idExtratoNovo <= 0) {
                    if (r.Extrato != null) {
                        r.Extrato = null;
                        boolTemAlteracoes = true;
                    }
                }
                else if (r.Extrato == null || r.Extrato.PFWinId != idExtratoNovo || r.Extrato.EmpresaId != Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault()) {
                    c = Sessao.CreateCriteria<Extrato>();
                    c.Add(Restrictions.Eq("EmpresaId", Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("PFWinId", idExtratoNovo));
                    var extrato = c.UniqueResult<Extrato>();
                    if (extrato == null) {
                        replicarItemAvulsoDeRetaguardaParaCaixa("EXTRATO", string.Format("{0}|{1}", Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault(), idExtratoNovo));
                        extrato = c.UniqueResult<Extrato>();
                        if (extrato == null) throw new Exception("Não foi encontrado no PFWin o Extrato com ID = " + idExtratoNovo + " (EMPRESA " + Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault() + ")");
                    }
                    r.Extrato = new Extrato() { Id = extrato.Id };
                    boolTemAlteracoes = true;
                }

                // The invoice is matched with the requisition's own EMPRESA_ID, not a separate
                // company column.
                int idNFNova = Replicador.Field<int?>(dadosPF, "NF_MODELO1_ID").GetValueOrDefault();
                if (idNFNova <= 0) {
                    if (r.NotaFiscal != null) {
                        r.NotaFiscal = null;
                        boolTemAlteracoes = true;
                    }
                }
                else if (r.NotaFiscal == null || r.NotaFiscal.PFWinId != idNFNova || r.NotaFiscal.EmpresaId != Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault()) {
                    c = Sessao.CreateCriteria<NFModelo1>();
                    c.Add(Restrictions.Eq("EmpresaId", Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("PFWinId", idNFNova));
                    // Ordering by Id descending with a limit of 1 means that when several local
                    // invoices share the key, the newest is taken and UniqueResult does not throw.
                    c.AddOrder(Order.Desc("Id"));
                    c.SetMaxResults(1);
                    var NF = c.UniqueResult<NFModelo1>();
                    if (NF == null) {
                        replicarItemAvulsoDeRetaguardaParaCaixa("NF_MODELO1", string.Format("{0}|{1}", Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault(), idNFNova));
                        // The limited criteria are run again after the on-demand replication. A
                        // still-missing invoice raises an error that names the invoice and the
                        // requisition's back-office id.
                        NF = c.UniqueResult<NFModelo1>();
                        if (NF == null) throw new Exception("Não foi encontrada no PFWin a NF Modelo 1 com ID=" + idNFNova + " (EMPRESA " + Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault() + "), necessária para a Requisição com ID no PFWin = " + Replicador.Field<int?>(dadosPF, "REQUISICAO_ID").GetValueOrDefault());
                    }
                    r.NotaFiscal = new NFModelo1() { Id = NF.Id };
                    boolTemAlteracoes = true;
                }

                // Scalar fields are copied on every insert or update. Null dates become
                // DateTime.MinValue and a null PDV becomes 0.
                r.DataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault();
                r.DataFechamento = Replicador.Field<DateTime?>(dadosPF, "DAT_FECHAMENTO").GetValueOrDefault();
                r.NumeroPDV = Replicador.Field<short?>(dadosPF, "PDV_ID").GetValueOrDefault();
                r.EmpresaId = Replicador.Field<int?>(dadosPF, "EMPRESA_ID").GetValueOrDefault();
                r.PFWinId = Replicador.Field<int?>(dadosPF, "REQUISICAO_ID").GetValueOrDefault();
                r.Placa = Replicador.Field<string>(dadosPF, "PLACA_ID");
                r.Valor = (double)Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL").GetValueOrDefault();
                r.Situacao = (Replicador.Field<int?>(dadosPF, "RECIBO_PAGAMENTO_ID").GetValueOrDefault() <= 0) ? SituacoesNotaPrazo.EmAberto : SituacoesNotaPrazo.Quitado;

                if (!jaExiste)
                    Sessao.Save(r);
                else
                    Sessao.Update(r);
            }

            Sessao.Flush();

            if (!Replicador.ProcessandoReplicacaoInicial) {
                var clienteNovo = r.Cliente != null ? r.Cliente.Id : 0;
                if (clienteNovo > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteNovo)) Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteNovo);
                if (clienteAntigo > 0 && clienteAntigo != clienteNovo) {
                    if (!Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteAntigo)) Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteAntigo);
                }
            }
        }

        /// <summary>
        /// Components are real rows: an insert or delete also keeps the parent's
        /// QuantidadeComponentes counter in step.
        /// </summary>
        private void processarComponente(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<Componente>();
            // The key is "component|parent", the reverse of the other handlers' order. For
            // example, "7|3" means product 7 is a component of product 3.
            string[] identificador = id.Split('|');
            c.Add(Restrictions.Eq("ProdutoPai", new Produto() { Id = Util.ToInt32(identificador[1]) }));
            c.Add(Restrictions.Eq("ProdutoComponente", new Produto() { Id = Util.ToInt32(identificador[0]) }));
            
            Componente comp = c.UniqueResult<Componente>();

            bool jaExiste = (comp != null);

            c = Sessao.CreateCriteria<Produto>();
            c.Add(Restrictions.IdEq(Util.ToInt32(identificador[1])));

            // The parent product must exist locally, because both the delete and the insert
            // branches change its counter through this reference.
            Produto ProdutoPai = c.UniqueResult<Produto>();

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (jaExiste)
                {
                    // ProdutoPai was loaded by this session, so the decrement is persisted by the
                    // flush below without an explicit Update.
                    ProdutoPai.QuantidadeComponentes--;
                    // Unlike the note handlers, this is a hard delete. Deleting a component that
                    // is not there changes nothing.
                    Sessao.Delete(comp);
                }
            }
            else
            {
                comp = comp ?? new Componente();
                comp.ProdutoPai = ProdutoPai;
                // The component product is taken from the row's PRODUTO_ID, not from the key.
                comp.ProdutoComponente = new Produto() { Id = Replicador.Field<int>(dadosPF, "PRODUTO_ID") };
                comp.Quantidade = (double)Replicador.Field<decimal?>(dadosPF, "QTD_COMPONENTE").GetValueOrDefault();

                if (!jaExiste)
                {
                    Sessao.Save(comp);
                    // The counter is raised only on insert, so updating an existing component
                    // never counts it twice.
                    ProdutoPai.QuantidadeComponentes++;
                    Sessao.Update(ProdutoPai);
                }
                else
                    Sessao.Update(comp);
            }

            Sessao.Flush();
        }

        private void processarPDV(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<PDV>();
            // PDVs are looked up directly by the key string as their primary key.
            c.Add(Restrictions.IdEq(id));

            PDV pdv = c.UniqueResult<PDV>();

            bool jaExiste = (pdv != null);

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (jaExiste)
                {
                    // Deleting a PDV only deactivates it, and an unknown PDV is ignored.
                    pdv.Ativo = false;
                    Sessao.Update(pdv);
                }
            }
            else
            {
                pdv = pdv ?? new PDV();
                // The id comes from the row as a short and is widened to int.
                pdv.Id = (int)Replicador.Field<short>(dadosPF, "PDV_ID");
                // A null COBERTURA_ID leaves the PDV without coverage, and a value becomes a
                // Cobertura stub carrying only the Id.
                pdv.Cobertura = (Replicador.Field<short?>(dadosPF, "COBERTURA_ID").HasValue) ? new Cobertura { Id = Convert.ToInt32(Replicador.Field<short>(dadosPF, "COBERTURA_ID")) } : null;
                // Any insert or update makes the PDV active again, including one deactivated
                // earlier.
                pdv.Ativo = true;
                pdv.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

                string s = Replicador.Field<string>(dadosPF, "RESPONSAVEL_FECHAMENTO");
                // Only "S" after trimming, in either case, sets the flag. Null, blank or any other
                // value clears it.
                if (!Util.IsNullOrTrimEmpty(s) && s.ToUpper().Trim() == "S")
                    pdv.ResponsavelFechamentoEncerrantes = true;
                else
                    pdv.ResponsavelFechamentoEncerrantes = false;

                if (!jaExiste)
                    Sessao.Save(pdv);
                else
                    Sessao.Update(pdv);
            }

            Sessao.Flush();
        }

        private void processarPDA(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var c = Sessao.CreateCriteria<PDA>();
            // PDAs are looked up by the key string as their primary key, and a delete deactivates
            // them the same way as PDVs.
            c.Add(Restrictions.IdEq(id));

            PDA pda = c.UniqueResult<PDA>();

            bool jaExiste = (pda != null);

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (jaExiste)
                {
                    pda.Ativo = false;
                    Sessao.Update(pda);
                }
            }
            else
            {
                pda = pda ?? new PDA();
                pda.Id = Replicador.Field<int>(dadosPF, "PDA_ID");
                pda.Ativo = true;
                // Unlike the PDV handler, COBERTURA_ID is read here as an int.
                pda.Cobertura = (Replicador.Field<int?>(dadosPF, "COBERTURA_ID").HasValue) ? new Cobertura { Id = Replicador.Field<int>(dadosPF, "COBERTURA_ID") } : null;
                pda.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // A null TRANSFERIR_PARA_PDV becomes 0.
                pda.NumeroPDVTransferenciaVendas = Replicador.Field<int?>(dadosPF, "TRANSFERIR_PARA_PDV").GetValueOrDefault();

                if (!jaExiste)
                    Sessao.Save(pda);
                else
                    Sessao.Update(pda);
            }

            Sessao.Flush();
        }

        #endregion Processar informações replicadas
    }
}
