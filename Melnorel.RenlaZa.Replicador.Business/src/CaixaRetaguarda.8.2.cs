/*
 * Applies one replicated source row (a DataRow) to the matching NHibernate-mapped entity in
 * this.Sessao, for boletos, haveres/adiantamentos, requisições, product components, PDVs and PDAs.
 * Each method finds the local entity from the key string in id and branches on the operation type.
 * On Delete it cancels, deactivates or removes the entity; otherwise it copies the row's columns
 * and calls Save or Update depending on whether the lookup found something. It then flushes the
 * session. The three receivable methods also queue affected customer ids on Replicador for credit
 * recalculation, and may call replicarItemAvulsoDeRetaguardaParaCaixa to bring over a missing
 * Extrato or NF before retrying the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Data.SqlClient; // Framework 3.5 -> Add Reference to System.Data.dll and System.Data.DataSetExtensions.dll
using System.Web.Services;

using FirebirdSql.Data.FirebirdClient;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// The id key has the form "EmpresaId|PFWinId"; for example "3|1200" searches EmpresaId 3
        /// and PFWinId 1200. The boleto found is then cancelled, inserted or updated from dadosPF,
        /// and the affected customers are queued for credit recalculation.
        /// </summary>
        private void processarBoleto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            NHibernate.ICriteria criteria;
            Melnorel.RenlaZa.Data.Boleto boleto;
            bool localEncontrado;
            // Holds the customer as it was loaded, before the row overwrites Cliente. It stays 0
            // when there was no boleto or no customer, and the closing block compares it with the
            // new customer.
            int idClienteAnterior = 0;

            // Obter chave(EmpresaId + PFWinId) do Boleto a partir do id passado como parâmetro
            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.Boleto));
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId", Util.ToInt32(id.Split('|')[0])));
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("PFWinId", Util.ToInt32(id.Split('|')[1])));
            boleto = Melnorel.RenlaZa.Business.DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.Boleto>(this.Sessao, criteria, 3);
            // A null result from the DAO helper is treated as "not present locally", and that flag
            // decides below between cancel-or-skip, Save and Update.
            localEncontrado = boleto != null;
            if (boleto != null && (boleto.Cliente != null))
                idClienteAnterior = boleto.Cliente.Id;

            // An Update for an unknown boleto is relabelled Insert. Both labels reach the same
            // else branch, and the choice between Save and Update there rests on localEncontrado,
            // not on tipo.
            if (!localEncontrado && tipo == TiposOperacaoReplicacao.Update)
                tipo = TiposOperacaoReplicacao.Insert;

            // A delete never removes the row. The boleto stays and only its Situacao becomes
            // Cancelada. A delete for an unknown key returns before Flush and before any customer
            // is queued.
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!localEncontrado)
                    return;

                boleto.Situacao = Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo.Cancelada;
                this.Sessao.Update(boleto);
            }
            else
            {
                #region Criar/Atualizar Boleto

                // On insert this is a new transient object. On update it is the loaded instance,
                // so any property not assigned below keeps its stored value.
                boleto = boleto ?? new Melnorel.RenlaZa.Data.Boleto();

                // Three cases: a null or non-positive PESSOA_ID clears Cliente. A different id
                // replaces it with a Cliente carrying only Id. The same id keeps the loaded object
                // untouched.
                if (Replicador.Field<int?>(dadosPF, "PESSOA_ID") == null || Replicador.Field<int?>(dadosPF, "PESSOA_ID") <= 0)
                    boleto.Cliente = null;
                else if (boleto.Cliente == null || (boleto.Cliente.Id != Replicador.Field<int?>(dadosPF, "PESSOA_ID")))
                    boleto.Cliente = new Melnorel.RenlaZa.Data.Cliente()
                    {
                        Id = (int)Replicador.Field<int?>(dadosPF, "PESSOA_ID")
                    };

                // A null DAT_VENCIMENTO is stored as default(DateTime) instead of raising an
                // error.
                boleto.DataVencimento = Replicador.Field<DateTime?>(dadosPF, "DAT_VENCIMENTO").GetValueOrDefault();
                // These two values form the key that the lookup at the top of the method searches
                // by, so an inserted boleto is found again by the next row with the same id.
                boleto.PFWinId = Replicador.Field<int>(dadosPF, "BOLETO_ID");
                boleto.EmpresaId = Replicador.Field<int>(dadosPF, "EMPRESA_ID");
                // RECIBO_PAGAMENTO_ID 88 gives RECEBIDA, while null, 0 or a negative value give
                // EmAberto. This also overwrites a Cancelada situation when an update arrives for
                // a cancelled boleto.
                boleto.Situacao = (Replicador.Field<int?>(dadosPF, "RECIBO_PAGAMENTO_ID") ?? 0) > 0
                    ? Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo.RECEBIDA
                    : Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo.EmAberto;
                // VAL_TOTAL arrives as a nullable decimal. Null is stored as 0, and the value is
                // narrowed to double to fit Valor.
                boleto.Valor = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL") ?? 0);
                string avulso = Replicador.Field<string>(dadosPF, "SN_AVULSO");
                // A missing SN_AVULSO counts as avulso, as does "S" in any case with surrounding
                // spaces ("s " is true). Any other value, such as "N", is false.
                boleto.Avulso = avulso == null || avulso.Trim().ToUpper() == "S";

                if (!localEncontrado)
                    this.Sessao.Save(boleto); // Insert
                else
                    this.Sessao.Update(boleto); // Update
                #endregion
            }

            // Flush sends the pending Save or Update to the database now. A database error
            // therefore surfaces inside this method, before any customer id is queued.
            this.Sessao.Flush();

            // Outside the initial replication, the record's customer goes on the credit-position
            // recalculation list. If the customer changed, the previous one goes on it too. The
            // Contains checks keep each id on the list once. A record without a customer adds
            // only the previous customer, if there was one.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                if (boleto.Cliente != null && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(boleto.Cliente.Id))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(boleto.Cliente.Id);
                // Verificar se houve alteração de Cliente. Calcular PosiçãoCrédito do Cliente anterior caso tenha mudado.
                if (idClienteAnterior > 0 && (boleto.Cliente == null || idClienteAnterior != boleto.Cliente.Id) && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idClienteAnterior))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idClienteAnterior);
            }
        }

        /// <summary>
        /// Same flow as processarBoleto with the same "EmpresaId|PFWinId" key. It adds a second
        /// lookup through the cash register, the Conveniado and Extrato references, and a strict
        /// check on the modality code.
        /// </summary>
        private void processarHaverAdiantamento(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            NHibernate.ICriteria criteria;
            NHibernate.ICriteria criteriaCaixa;
            HaverAdiantamento haver;
            bool localEncontrado;
            int idClienteAnterior = 0;


            // Obter chave(EmpresaId + PFWinId) do Haver a partir do id passado como parâmetro
            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.HaverAdiantamento));
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId", Util.ToInt32(id.Split('|')[0])));
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("PFWinId", Util.ToInt32(id.Split('|')[1])));
            haver = Melnorel.RenlaZa.Business.DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.HaverAdiantamento>(this.Sessao, criteria, 3);
            localEncontrado = haver != null;

            // This second search runs only after the key lookup misses, only when dadosPF is
            // present, and only when CFWIN_ID, PDV_ID and EMPRESA_ID are all positive. A match
            // found here is then updated rather than inserted.
            if (!localEncontrado && dadosPF != null)
            {
                if ((Replicador.Field<int?>(dadosPF, "CFWIN_ID") ?? 0) > 0)
                {
                    if ((Replicador.Field<short?>(dadosPF, "PDV_ID") ?? 0) > 0)
                    {
                        if ((Replicador.Field<int?>(dadosPF, "EMPRESA_ID") ?? 0) > 0)
                        {
                            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.HaverAdiantamento));
                            // The inner join under the alias "Caixa" is what lets the restrictions
                            // below filter on "Caixa.PDV.Id" and "Caixa.DataMovimento".
                            criteriaCaixa = criteria.CreateCriteria("this.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);
                            // CFWIN_ID is compared with the local entity Id itself, not with
                            // PFWinId.
                            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(
                                Replicador.Field<int?>(dadosPF, "CFWIN_ID")));
                            criteria.Add(NHibernate.Criterion.Restrictions.Eq("Caixa.PDV.Id",
                                (int)Replicador.Field<short?>(dadosPF, "PDV_ID")));
                            criteria.Add(NHibernate.Criterion.Restrictions.Eq("Caixa.DataMovimento",
                                Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault()));
                            criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId",
                                Replicador.Field<int?>(dadosPF, "EMPRESA_ID")));
                            // NHibernate's UniqueResult throws if more than one haver meets all
                            // four conditions.
                            haver = criteria.UniqueResult<Melnorel.RenlaZa.Data.HaverAdiantamento>();
                            localEncontrado = haver != null;
                        }
                    }
                }
            }

            // Read after both lookups, so a customer found by either search counts as the previous
            // one.
            if (haver != null && (haver.Cliente != null))
                idClienteAnterior = haver.Cliente.Id;

            // Returning here for an unknown key guarantees that haver is non-null when the Delete
            // branch sets Situacao.
            if (!localEncontrado && tipo == TiposOperacaoReplicacao.Delete)
                return;

            if (!localEncontrado && tipo == TiposOperacaoReplicacao.Update)
                tipo = TiposOperacaoReplicacao.Insert;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                // As with boletos, deletion only sets Situacao to Cancelada and the record is
                // kept.
                haver.Situacao = Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo.Cancelada;
                this.Sessao.Update(haver);
            }
            else
            {
                #region Criar/Atualizar Haver/Adiantamento

                haver = haver ?? new Melnorel.RenlaZa.Data.HaverAdiantamento();

                // Cliente
                int idCliente = Replicador.Field<int?>(dadosPF, "PESSOA_ID") ?? 0;
                // A non-positive or missing PESSOA_ID clears Cliente. A different id replaces it
                // with an Id-only stub. An equal id leaves it alone.
                if (idCliente <= 0)
                {
                    // Não possui no PFWin.
                    if (haver.Cliente != null)
                        haver.Cliente = null;
                }
                else if ((haver.Cliente == null) || haver.Cliente.Id != idCliente)
                {
                    // É diferente do valor atual na retaguarda Caixa Fácil.
                    haver.Cliente = new Melnorel.RenlaZa.Data.Cliente() { Id = idCliente };
                }

                // Conveniado
                int idConveniado = Replicador.Field<int?>(dadosPF, "CONVENIADO_PESSOA_ID") ?? 0;
                // Conveniado follows the same three cases, driven by CONVENIADO_PESSOA_ID.
                if (idConveniado <= 0)
                {
                    // Não possui no PFWin.
                    if (haver.Conveniado != null)
                        haver.Conveniado = null;
                }
                else if ((haver.Conveniado == null) || haver.Conveniado.Id != idConveniado)
                {
                    // É diferente do valor atual na retaguarda Caixa Fácil.
                    haver.Conveniado = new Melnorel.RenlaZa.Data.Conveniado() { Id = idConveniado };
                }

                // Extrato
                int idExtrato = Replicador.Field<int?>(dadosPF, "EXTRATO_ID") ?? 0;
                // A missing or non-positive EXTRATO_ID detaches any Extrato.
                if (idExtrato <= 0)
                {
                    // Não possui no PFWin
                    haver.Extrato = null;
                }
                else
                {
                    int idEmpresaExtrato = Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID") ?? 0;
                    // The current Extrato is compared by its source ids (PFWinId and EmpresaId),
                    // because the row carries those rather than the local Id. The database is
                    // queried only when they differ.
                    if ((haver.Extrato == null) || haver.Extrato.PFWinId != idExtrato || haver.Extrato.EmpresaId != idEmpresaExtrato)
                    {
                        // Diferente do valor atribuído na retaguarda Caixa Fácil.
                        criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.Extrato));
                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId", idEmpresaExtrato));
                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("PFWinId", idExtrato));
                        Melnorel.RenlaZa.Data.Extrato extratoBD = criteria.UniqueResult<Melnorel.RenlaZa.Data.Extrato>();
                        if (extratoBD == null)
                        {
                            // Não encontrado no CaixaFácil -> Tentar replicar 'sob demanda' o Extrato que falta -> Tentar novamente a busca pelo item na Retaguarda
                            this.replicarItemAvulsoDeRetaguardaParaCaixa("EXTRATO", string.Format("{0}|{1}", idEmpresaExtrato, idExtrato));
                            extratoBD = criteria.UniqueResult<Melnorel.RenlaZa.Data.Extrato>();
                            if (extratoBD == null)
                                // Ainda assim, não encontrado -> Lançar exceção para reprocessamento via fila geral.
                                throw new Exception("Não foi encontrado no PFWin o Extrato com ID = " + idExtrato + " (EMPRESA " + idEmpresaExtrato + ")");
                        }
                        // The reference uses the local Id of the found Extrato, not the source
                        // EXTRATO_ID.
                        haver.Extrato = new Melnorel.RenlaZa.Data.Extrato()
                        {
                            Id = extratoBD.Id
                        };
                    }
                }

                // NumeroDocumento
                string numeroDocumento = Replicador.Field<string>(dadosPF, "NUM_DOCUMENTO");
                // Only a value that Util.IsNullOrTrimEmpty does not flag is trimmed. A flagged
                // value is stored exactly as read.
                if (!Util.IsNullOrTrimEmpty(numeroDocumento)) numeroDocumento = numeroDocumento.Trim();
                haver.NumeroDocumento = numeroDocumento;

                // Restante
                haver.EmpresaId = Replicador.Field<int?>(dadosPF, "EMPRESA_ID") ?? 0;
                // The source key comes from HAVER_ADIANTAMENTO_ID, and null becomes 0.
                haver.PFWinId = Replicador.Field<int?>(dadosPF, "HAVER_ADIANTAMENTO_ID") ?? 0;
                haver.Valor = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL") ?? 0);
                haver.Situacao = (Replicador.Field<int?>(dadosPF, "RECIBO_PAGAMENTO_ID") ?? 0) > 0
					? SituacoesNotaPrazo.RECEBIDA
					: SituacoesNotaPrazo.EmAberto;
                string tipoModalidade = Replicador.Field<string>(dadosPF, "TIPO_MODALIDADE");
                // Only "H" or "A" in any case is accepted. There is no trim, so " H", a blank or a
                // missing value throws before anything is saved.
                if (Util.IsNullOrTrimEmpty(tipoModalidade) || (tipoModalidade.ToUpper() != "H" && tipoModalidade.ToUpper() != "A"))
                    throw new Exception("Haver/Adiantamento com tipo (modalidade) desconhecido");
                // "h" maps to Haver and "a" maps to Adiantamento. The check above rules out any
                // other value reaching this line.
                haver.Tipo = (tipoModalidade.ToUpper() == "H") ? TiposHaverAdiantamento.Haver : TiposHaverAdiantamento.Adiantamento;
                // A null DAT_FECHAMENTO is stored as new DateTime(), which equals
                // DateTime.MinValue.
                haver.DataFechamento = Replicador.Field<DateTime?>(dadosPF, "DAT_FECHAMENTO") ?? new DateTime();
                haver.Placa = Replicador.Field<string>(dadosPF, "PLACA_ID");
                // Set to false on every insert and update path of this method.
                haver.ColocarNaFilaReplicacao = false;

                if (!localEncontrado)
                    this.Sessao.Save(haver); // Insert
                else
                    this.Sessao.Update(haver); // Update
                #endregion
            }
            // Writes the pending change before the customers are queued, so a database failure
            // leaves the recalculation list untouched.
            this.Sessao.Flush();

            // Same credit-recalculation rule as for boletos, including records without a
            // customer.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                if (haver.Cliente != null && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(haver.Cliente.Id))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(haver.Cliente.Id);
                // Verificar se houve alteração de Cliente. Calcular PosiçãoCrédito do Cliente anterior caso tenha mudado.
                if (idClienteAnterior > 0 && (haver.Cliente == null || idClienteAnterior != haver.Cliente.Id) && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idClienteAnterior))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idClienteAnterior);
            }
        }

        /// <summary>
        /// Same pattern as processarHaverAdiantamento, keyed by "EmpresaId|PFWinId", with an extra
        /// NotaFiscal reference resolved through its own source ids.
        /// </summary>
        private void processarRequisicao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            #region onlinerecord
            /*
                CFWIN_ID               VARCHAR(25), -- ID DO CAIXA EM QUE A REQUISIÇÃO FOI GERADA
                PDV_ID                 SMALLINT,    -- ID DO PDV EM QUE A REQUISIÇÃO FOI GERADA
                DAT_MOVIMENTO          TIMESTAMP,   -- DATA DE MOVIMENTO DO CAIXA EM QUE A REQUISIÇÃO FOI REGISTRADA
             -- WEB - Campo não existia na integração para requisição.
                NF_MODELO1_ID          INTEGER,     -- CODIGO DA NOTA FISCAL MODELO 1, LIGAÇÃO COM NF_MODELO1
                PESSOA_ID              INTEGER,     -- CODIGO DO FORNECEDOR/CLIENTE, LIGAÇÃO COM PESSOA
                EXTRATO_ID             INTEGER,     -- EXTRATO A QUAL A REQUISIÇÃO SE REFERE
                DAT_FECHAMENTO         TIMESTAMP,   -- DATA DE FECHAMENTO
                REG_VEICULO_ID         INTEGER      -- CODIGO DA PLACA DO VEÍCULO, LIGAÇÃO COM REG_VEICULO (SOMENTE SE CLIENTE)
             * */
            #endregion
            NHibernate.ICriteria criteria;
            NHibernate.ICriteria criteriaCaixa;
            Melnorel.RenlaZa.Data.Requisicao requisicao;
            bool localEncontrado;
            int idClienteAnterior = 0;

            // Obter requisição a partir do id passado como parâmetro
            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.Requisicao));
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId", Util.ToInt32(id.Split('|')[0])));
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("PFWinId", Util.ToInt32(id.Split('|')[1])));
            requisicao = Melnorel.RenlaZa.Business.DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.Requisicao>(this.Sessao, criteria, 1);
            localEncontrado = requisicao != null;
            // A fallback search as for haveres, but without a join: NumeroPDV and DataMovimento
            // are properties of the requisição itself, and CFWIN_ID is matched against the entity
            // Id.
            if (!localEncontrado && dadosPF != null)
            {
                if ((Replicador.Field<int?>(dadosPF, "CFWIN_ID") ?? 0) > 0)
                {
                    if ((Replicador.Field<short?>(dadosPF, "PDV_ID") ?? 0) > 0)
                    {
                        if ((Replicador.Field<int?>(dadosPF, "EMPRESA_ID") ?? 0) > 0)
                        {
                            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.Requisicao));
                            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(Replicador.Field<int?>(dadosPF, "CFWIN_ID")));
                            criteria.Add(NHibernate.Criterion.Restrictions.Eq("NumeroPDV",
                                Replicador.Field<short?>(dadosPF, "PDV_ID")));
                            criteria.Add(NHibernate.Criterion.Restrictions.Eq("DataMovimento",
                                Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault()));
                            criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId",
                                Replicador.Field<int?>(dadosPF, "EMPRESA_ID")));
                            requisicao = criteria.UniqueResult<Melnorel.RenlaZa.Data.Requisicao>();
                            localEncontrado = requisicao != null;
                        }
                    }
                }
            }

            // Captured before the row is applied, so a customer change can still queue the old
            // customer at the end.
            if (requisicao != null && (requisicao.Cliente != null))
                idClienteAnterior = requisicao.Cliente.Id;

            // Update becomes Insert for an unknown key. As elsewhere, the Save or Update call is
            // chosen from localEncontrado.
            if (!localEncontrado && tipo == TiposOperacaoReplicacao.Update)
                tipo = TiposOperacaoReplicacao.Insert;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                // An unknown key on Delete returns here, so nothing is flushed or queued.
                if (!localEncontrado)
                    return;

                // Deletion only marks the requisição Cancelada and keeps it.
                requisicao.Situacao = Melnorel.RenlaZa.Data.Enum.SituacoesNotaPrazo.Cancelada;
                this.Sessao.Update(requisicao);
            }
            else
            {
                #region Criar requisição

                requisicao = requisicao ?? new Melnorel.RenlaZa.Data.Requisicao();

                // Cliente
                int idCliente = Replicador.Field<int?>(dadosPF, "PESSOA_ID") ?? 0;
                // Cliente and Conveniado use the same clear, replace-with-stub or keep rules as in
                // processarHaverAdiantamento.
                if (idCliente <= 0)
                {
                    // Não possui no PFWin.
                    if (requisicao.Cliente != null)
                        requisicao.Cliente = null;
                }
                else if ((requisicao.Cliente == null) || requisicao.Cliente.Id != idCliente)
                {
                    // É diferente do valor atual na retaguarda Caixa Fácil.
                    requisicao.Cliente = new Melnorel.RenlaZa.Data.Cliente() { Id = idCliente };
                }

                // Conveniado
                int idConveniado = Replicador.Field<int?>(dadosPF, "CONVENIADO_PESSOA_ID") ?? 0;
                if (idConveniado <= 0)
                {
                    // Não possui no PFWin.
                    if (requisicao.Conveniado != null)
                        requisicao.Conveniado = null;
                }
                else if ((requisicao.Conveniado == null) || requisicao.Conveniado.Id != idConveniado)
                {
                    // É diferente do valor atual na retaguarda Caixa Fácil.
                    requisicao.Conveniado = new Melnorel.RenlaZa.Data.Conveniado() { Id = idConveniado };
                }

                // Extrato
                int idExtrato = Replicador.Field<int?>(dadosPF, "EXTRATO_ID") ?? 0;
                // The Extrato is resolved exactly as for haveres, with the same on-demand
                // replication, retry and throw.
                if (idExtrato <= 0)
                {
                    // Não possui no PFWin
                    requisicao.Extrato = null;
                }
                else
                {
                    int idEmpresaExtrato = Replicador.Field<int?>(dadosPF, "EMPRESA_EXTRATO_ID") ?? 0;
                    if ((requisicao.Extrato == null) || requisicao.Extrato.PFWinId != idExtrato || requisicao.Extrato.EmpresaId != idEmpresaExtrato)
                    {
                        // Diferente do valor atribuído na retaguarda Caixa Fácil.
                        criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.Extrato));
                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId", idEmpresaExtrato));
                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("PFWinId", idExtrato));
                        Melnorel.RenlaZa.Data.Extrato extratoBD = criteria.UniqueResult<Melnorel.RenlaZa.Data.Extrato>();
                        if (extratoBD == null)
                        {
                            // Não encontrado no CaixaFácil -> Tentar replicar 'sob demanda' o Extrato que falta -> Tentar novamente a busca pelo item na Retaguarda
                            this.replicarItemAvulsoDeRetaguardaParaCaixa("EXTRATO", string.Format("{0}|{1}", idEmpresaExtrato, idExtrato));
                            extratoBD = criteria.UniqueResult<Melnorel.RenlaZa.Data.Extrato>();
                            if (extratoBD == null)
                                // Ainda assim, não encontrado -> Lançar exceção para reprocessamento via fila geral.
                                throw new Exception("Não foi encontrado no PFWin o Extrato com ID = " + idExtrato + " (EMPRESA " + idEmpresaExtrato + ")");
                        }
                        requisicao.Extrato = new Melnorel.RenlaZa.Data.Extrato()
                        {
                            Id = extratoBD.Id
                        };
                    }
                }

                // NF
                int idNF = Replicador.Field<int?>(dadosPF, "NF_MODELO1_ID") ?? 0;
                // A missing or non-positive NF_MODELO1_ID detaches any NotaFiscal.
                if (idNF <= 0)
                {
                    // Não possui no PFWin.
                    if (requisicao.NotaFiscal != null)
                        requisicao.NotaFiscal = null;
                }
                else
                {
                    // The NF's company is taken from the requisição's own EMPRESA_ID. There is no
                    // separate company column for the NF.
                    int idEmpresaNF = Replicador.Field<int?>(dadosPF, "EMPRESA_ID") ?? 0;
                    if ((requisicao.NotaFiscal == null) || requisicao.NotaFiscal.PFWinId != idNF || requisicao.NotaFiscal.EmpresaId != idEmpresaNF)
                    {
                        // É diferente do valor atual na retaguarda Caixa Fácil.
                        criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.NFModelo1));
                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("EmpresaId", idEmpresaNF));
                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("PFWinId", idNF));
                        // Sorting by Id descending and keeping one result lets UniqueResult
                        // succeed even when several local NFs share EmpresaId and PFWinId. In that
                        // case it picks the one with the highest local Id.
                        criteria.AddOrder(new NHibernate.Criterion.Order("Id", false));
                        criteria.SetMaxResults(1);
                        Melnorel.RenlaZa.Data.NFModelo1 nf = criteria.UniqueResult<Melnorel.RenlaZa.Data.NFModelo1>();
                        if (nf == null)
                        {
                            // Não encontrado no CaixaFácil -> Tentar replicar 'sob demanda' a NF que falta -> Tentar novamente a busca pela NF na Retaguarda
                            this.replicarItemAvulsoDeRetaguardaParaCaixa("NF_MODELO1", string.Format("{0}|{1}", idEmpresaNF, idNF));
                            nf = criteria.UniqueResult<Melnorel.RenlaZa.Data.NFModelo1>();
                            if (nf == null)
                                // Ainda assim, não encontrado -> Lançar exceção para reprocessamento via fila geral.
                                throw new Exception("Não foi encontrada no PFWin a NF Modelo 1 com ID=" + idNF + " (EMPRESA " + idEmpresaNF + "), necessária para a Requisição com ID no PFWin = " + Replicador.Field<int?>(dadosPF, "REQUISICAO_ID").GetValueOrDefault());
                        }
                        requisicao.NotaFiscal = new Melnorel.RenlaZa.Data.NFModelo1()
                        {
                            Id = nf.Id
                        };
                    }
                }

                // Restante
                requisicao.DataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO") ?? DateTime.MinValue;
                requisicao.DataFechamento = Replicador.Field<DateTime?>(dadosPF, "DAT_FECHAMENTO") ?? DateTime.MinValue;
                requisicao.NumeroPDV = Replicador.Field<short?>(dadosPF, "PDV_ID") ?? 0;
                requisicao.EmpresaId = Replicador.Field<int?>(dadosPF, "EMPRESA_ID") ?? 0;
                requisicao.PFWinId = Replicador.Field<int?>(dadosPF, "REQUISICAO_ID") ?? 0;
                requisicao.Placa = Replicador.Field<string>(dadosPF, "PLACA_ID");
                requisicao.Valor = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL") ?? 0);
                // RECIBO_PAGAMENTO_ID > 0 gives RECEBIDA and anything else gives EmAberto, as for
                // boletos and haveres.
                requisicao.Situacao = (Replicador.Field<int?>(dadosPF, "RECIBO_PAGAMENTO_ID") ?? 0) > 0
					? SituacoesNotaPrazo.RECEBIDA
					: SituacoesNotaPrazo.EmAberto;

                if (!localEncontrado)
                    this.Sessao.Save(requisicao); // Insert
                else
                    this.Sessao.Update(requisicao); // Update

                #endregion
            }

            // Flushes before queuing customers, as in the other two receivable methods.
            this.Sessao.Flush();
            // Same credit-recalculation rule as above, including records without a customer.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                if (requisicao.Cliente != null && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(requisicao.Cliente.Id))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(requisicao.Cliente.Id);
                // Verificar se houve alteração de Cliente. Calcular PosiçãoCrédito do Cliente anterior caso tenha mudado.
                if (idClienteAnterior > 0 && (requisicao.Cliente == null || idClienteAnterior != requisicao.Cliente.Id) && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idClienteAnterior))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idClienteAnterior);
            }
        }

        /// <summary>
        /// The key here is "componentId|parentId". For example, "15|7" means product 15 is a
        /// component of parent product 7. Inserts and deletes also adjust the parent's
        /// QuantidadeComponentes.
        /// </summary>
        private void processarComponente(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            NHibernate.ICriteria criteria;
            Melnorel.RenlaZa.Data.Componente comp;
            Melnorel.RenlaZa.Data.Produto produto;
            bool localEncontrado;

            // Obter chave(ProdutoComponente + ProdutoPai) do componente a partir do id passado como parâmetro
            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.Componente));
            // Both restrictions compare association properties with Id-only Produto stubs, so only
            // their Id matters to the query.
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("ProdutoPai", new Melnorel.RenlaZa.Data.Produto()
            {
                Id = Util.ToInt32(id.Split('|')[1])
            }));
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("ProdutoComponente", new Melnorel.RenlaZa.Data.Produto()
            {
                Id = Util.ToInt32(id.Split('|')[0])
            }));
            comp = criteria.UniqueResult<Melnorel.RenlaZa.Data.Componente>();
            localEncontrado = comp != null;

            // Atualizar quantidade de componentes no pai - do produto referenciado.
            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.Produto));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(Util.ToInt32(id.Split('|')[1])));
            produto = criteria.UniqueResult<Melnorel.RenlaZa.Data.Produto>();

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (localEncontrado)
                {
                    // The counter drops by one and the link is deleted. The produto is a loaded
                    // entity, so Flush writes the new count. An unknown link on Delete changes
                    // nothing.
                    produto.QuantidadeComponentes--;
                    this.Sessao.Delete(comp);
                }
            }
            else
            {
                #region Criar/Atualizar Componente

                comp = comp ?? new Melnorel.RenlaZa.Data.Componente();

                // Chaves do componente a ser criado
                comp.ProdutoPai = produto;
                comp.ProdutoComponente = new Melnorel.RenlaZa.Data.Produto()
                {
                    Id = Replicador.Field<int>(dadosPF, "PRODUTO_ID"),
                };

                // A null QTD_COMPONENTE is stored as 0.
                comp.Quantidade = (double)(Replicador.Field<decimal?>(dadosPF, "QTD_COMPONENTE") ?? 0);

                // Only a new link raises the counter: a parent with 2 components goes to 3.
                // Updating an existing link's Quantidade leaves the counter unchanged.
                if (!localEncontrado)
                {
                    this.Sessao.Save(comp); // Insert
                    produto.QuantidadeComponentes++; // Incrementar quantidade de componentes do produto pai
                    this.Sessao.Update(produto);
                }
                else
                    this.Sessao.Update(comp); // Update
                #endregion
            }

            this.Sessao.Flush();
        }

        /// <summary>
        /// The key is the PDV id itself. Delete only deactivates the PDV, and insert or update
        /// rewrites its fields from the row.
        /// </summary>
        private void processarPDV(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            NHibernate.ICriteria criteria;
            Melnorel.RenlaZa.Data.PDV pdv;
            bool localEncontrado;

            // Obter chave(pdv_id) do PDV a partir do id passado como parâmetro
            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.PDV));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));
            pdv = criteria.UniqueResult<Melnorel.RenlaZa.Data.PDV>();
            localEncontrado = pdv != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (localEncontrado)
                {
                    pdv.Ativo = false;
                    this.Sessao.Update(pdv);
                }
            }
            else
            {
                #region Criar/Atualizar PDV

                pdv = pdv ?? new Melnorel.RenlaZa.Data.PDV();

                // PDV_ID arrives as a short and is widened to int for the entity Id.
                pdv.Id = (int)Replicador.Field<short>(dadosPF, "PDV_ID");
                // A null COBERTURA_ID leaves the PDV without a Cobertura. Otherwise it gets an
                // Id-only Cobertura stub.
                pdv.Cobertura = (Replicador.Field<short?>(dadosPF, "COBERTURA_ID") != null) ? new Cobertura()
                {
                    Id = Convert.ToInt32(Replicador.Field<short>(dadosPF, "COBERTURA_ID"))
                } : null;

                // Every insert or update sets Ativo, so a later update reactivates a PDV that an
                // earlier Delete had switched off.
                pdv.Ativo = true;

                pdv.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                string responsavelFechamento = Replicador.Field<string>(dadosPF, "RESPONSAVEL_FECHAMENTO");
                // Only "S" after upper-casing and trimming sets the flag, so " s" is true. Null,
                // blank, "N" or any other value gives false.
                if (!Util.IsNullOrTrimEmpty(responsavelFechamento) && (responsavelFechamento.ToUpper().Trim() == "S"))
                    pdv.ResponsavelFechamentoEncerrantes = true;
                else
                    pdv.ResponsavelFechamentoEncerrantes = false;

                if (!localEncontrado)
                    this.Sessao.Save(pdv); // Insert
                else
                    this.Sessao.Update(pdv); // Update
                #endregion
            }

            this.Sessao.Flush();
        }

        /// <summary>
        /// Same flow as processarPDV, keyed by the PDA id. Delete deactivates the PDA, and insert
        /// or update copies the row's columns.
        /// </summary>
        private void processarPDA(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            NHibernate.ICriteria criteria;
            Melnorel.RenlaZa.Data.PDA pda;
            bool localEncontrado;

            // Obter chave(pda_id) do PDA a partir do id passado como parâmetro
            criteria = this.Sessao.CreateCriteria(typeof(Melnorel.RenlaZa.Data.PDA));
            criteria.Add(NHibernate.Criterion.Restrictions.IdEq(id));
            pda = criteria.UniqueResult<Melnorel.RenlaZa.Data.PDA>();
            localEncontrado = pda != null;

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (localEncontrado)
                {
                    pda.Ativo = false;
                    this.Sessao.Update(pda);
                }
            }
            else
            {
                #region Criar/Atualizar PDA

                pda = pda ?? new Melnorel.RenlaZa.Data.PDA();

                pda.Id = Replicador.Field<int>(dadosPF, "PDA_ID");
                // As with PDVs, a replicated insert or update always reactivates the PDA.
                pda.Ativo = true;
                // A null COBERTURA_ID gives no Cobertura. Otherwise an Id-only Cobertura stub is
                // attached.
                pda.Cobertura = (Replicador.Field<int?>(dadosPF, "COBERTURA_ID") != null) ? new Cobertura()
                {
                    Id = Replicador.Field<int>(dadosPF, "COBERTURA_ID"),
                } : null;
                pda.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

                // A null TRANSFERIR_PARA_PDV is stored as 0.
                pda.NumeroPDVTransferenciaVendas = Replicador.Field<int?>(dadosPF, "TRANSFERIR_PARA_PDV") ?? 0;

                if (!localEncontrado)
                    this.Sessao.Save(pda); // Insert
                else
                    this.Sessao.Update(pda); // Update
                #endregion
            }

            // Flush writes the pending PDA change to the database before the method returns.
            this.Sessao.Flush();
        }
    }
}
