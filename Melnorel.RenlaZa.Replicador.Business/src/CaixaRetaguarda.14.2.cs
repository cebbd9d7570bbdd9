/*
 * Applies one replicated row to the local NHibernate session for five kinds of record: cheques,
 * returned cheques, return reasons (Alineas), bank accounts and TEF managers. Each method takes
 * the source row, a key string and an operation type, then loads the matching entity, or builds a
 * new one, and deletes, updates or saves it. Each flushes the session before it finishes, except
 * where it returns early. The two cheque methods then, unless the initial replication is running,
 * add the ids of the affected clients to Replicador.ListaIdsClientesRecalcularPosicaoCredito,
 * without duplicates, using both the current and the earlier CPF/CNPJ values.
 */
using System;
using System.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Syncs one cheque. It finds the stored cheque by company and PFWinId, or by an older
        /// composite key as a fallback. It then picks one of five outcomes: ignore, mark as
        /// Baixado, delete, update or insert. Afterwards it queues the clients whose credit
        /// position may have changed.
        /// </summary>
        private void processarCheque(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
        {
            // primeiro sempre procura pelo IdEmpresa e PFWinId (ID)
            ICriteria c = Sessao.CreateCriteria<Cheque>();
            // id must have the form "empresa|PFWinId", for example "3|150" gives IdEmpresa 3 and
            // PFWinId 150; an id without a '|' throws when listaIds[1] is read.
            String[] listaIds = id.Split(new Char[] { '|' });
            c.Add(Restrictions.Eq("IdEmpresa", Util.ToInt32(listaIds[0])));
            c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(listaIds[1])));
            Cheque objetoExcluir = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cheque>(Sessao, c, 3);
            // This flag drives every later branch: whether a delete is ignored, whether an update
            // becomes an insert, and whether the final write is Update or Save.
            Boolean objetoJaFoiLocalizadoPorEmpresaECfwinId = (objetoExcluir != null);

            // The fallback lookup is tried only when the first lookup failed and a row is present,
            // which is not required for every operation type.
            if (!objetoJaFoiLocalizadoPorEmpresaECfwinId && dadosPF != null)
            {
                // a partir da versao 6.2.1 isso nao e mais necessario porque o PFWinId passou a ser usado com a Empresa
                if (dadosPF.Field<Int32?>("CFWIN_ID").GetValueOrDefault() > 0)
                {
                    // (versoes anteriores de 6.2)
                    if (dadosPF.Field<Int16?>("PDV_ID").GetValueOrDefault() > 0)
                    {
                        // All three of CFWIN_ID, PDV_ID and EMPRESA_ID must be positive; a null or
                        // zero in any of them skips the fallback, so the cheque counts as not
                        // found.
                        if (dadosPF.Field<Int32?>("EMPRESA_ID").GetValueOrDefault() > 0)
                        {
                            c = Sessao.CreateCriteria<Cheque>();
                            // Here CFWIN_ID is matched against the entity's primary key, and the
                            // PDV, company and movement date must match too; a null DAT_MOVIMENTO
                            // becomes DateTime.MinValue.
                            c.Add(Restrictions.IdEq(dadosPF.Field<Int32?>("CFWIN_ID").GetValueOrDefault()));
                            c.Add(Restrictions.Eq("NumeroPDV", dadosPF.Field<Int16?>("PDV_ID").GetValueOrDefault()));
                            c.Add(Restrictions.Eq("IdEmpresa", dadosPF.Field<Int32?>("EMPRESA_ID").GetValueOrDefault()));
                            c.Add(Restrictions.Eq("DataMovimento", dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault()));
                            objetoExcluir = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cheque>(Sessao, c, 3);
                            objetoJaFoiLocalizadoPorEmpresaECfwinId = (objetoExcluir != null);
                        }
                    }
                }

            }

            // The CPF/CNPJ values are captured before the row overwrites them, so that the clients
            // linked to the old values can still be queued for recalculation further down. Both
            // are null when no cheque was found.
            String cpfResponsavel = objetoExcluir?.CPF_CNPJ_Responsavel;
            String cpfTitular = objetoExcluir?.CPF_CNPJ_Titular;

            // A delete for a cheque that is not stored has nothing to remove, so it returns before
            // the flush and before any client is queued.
            if (!objetoJaFoiLocalizadoPorEmpresaECfwinId && tipo == TiposOperacaoReplicacao.Excluir)
            {
                return;
            }

            // An update for a cheque that is not stored is handled as an insert, so the entity is
            // built from the row and then passed to Save.
            if (!objetoJaFoiLocalizadoPorEmpresaECfwinId && tipo == TiposOperacaoReplicacao.Atualizar)
            {
                tipo = TiposOperacaoReplicacao.Inserir;
            }

            // A positive RECIBO_PAG_CHEQUE_ID marks the row as a cheque receipt; with a null row
            // this is false, so a delete does not need dadosPF.
            Boolean processandoRecebimentoCheque = dadosPF != null && dadosPF.Field<int?>("RECIBO_PAG_CHEQUE_ID").GetValueOrDefault() > 0;
            // True only for a stored cheque whose DetalhePagamentoCheque has a positive Id. On a
            // delete it chooses between marking the cheque as Baixado and deleting it; on a
            // receipt row it chooses between deleting and updating.
            Boolean processandoRecebimentoChequeJaExistenteNaRetaguarda = objetoJaFoiLocalizadoPorEmpresaECfwinId && objetoExcluir.DetalhePagamentoCheque != null && objetoExcluir.DetalhePagamentoCheque.Id > 0;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (processandoRecebimentoChequeJaExistenteNaRetaguarda)
                {
                    //não cancelar - somente dar baixa
                    objetoExcluir.Situacao = SituacoesCheque.Baixado;
                    // A cheque tied to a payment detail is kept, with the state Baixado, so the
                    // payment record still points at it.
                    Sessao.Update(objetoExcluir);
                }
                else
                {
                    Sessao.Delete(objetoExcluir);
                }
            }
            else
            {
                // A receipt row for a cheque that is not stored is ignored. Nothing is written and
                // no client is queued.
                if (processandoRecebimentoCheque && !objetoJaFoiLocalizadoPorEmpresaECfwinId)
                {
                    return;
                }

                if (processandoRecebimentoCheque && !processandoRecebimentoChequeJaExistenteNaRetaguarda)
                {
                    // The cheque is stored but has no payment detail, so a receipt row removes it.
                    Sessao.Delete(objetoExcluir);
                }
                else
                {
                    if (objetoExcluir == null)
                    {
                        objetoExcluir = new Cheque();
                    }
                    // From here the same assignments serve both a new and a found cheque,
                    // overwriting every mapped field with the row's values.
                    objetoExcluir.Agencia = dadosPF.Field<String>("NUM_AGENCIA");
                    objetoExcluir.ContaCorrente = dadosPF.Field<String>("NUM_CONTA_CORRENTE");
                    objetoExcluir.NumeroCheque = dadosPF.Field<String>("NUM_CHEQUE");
                    objetoExcluir.CPF_CNPJ_Titular = dadosPF.Field<String>("NUM_CPF_CNPJ");
                    objetoExcluir.NomeTitular = dadosPF.Field<String>("NOM_TITULAR");
                    objetoExcluir.Observacao = dadosPF.Field<String>("OBS");
                    objetoExcluir.CMC7 = dadosPF.Field<String>("CMC7");
                    // Field<decimal>, Field<Int32> and Field<Int16> read non-nullable types, so
                    // VAL_CHEQUE, EMPRESA_ID, TURNO_ID and CHEQUE_PRE_AVISTA_ID must not be DBNull
                    // on an insert or update.
                    objetoExcluir.Valor = (Double)dadosPF.Field<decimal>("VAL_CHEQUE");
                    objetoExcluir.IdEmpresa = dadosPF.Field<Int32>("EMPRESA_ID");
                    objetoExcluir.Turno = dadosPF.Field<Int16>("TURNO_ID");
                    objetoExcluir.SiglaEmpresa = dadosPF.Field<String>("SIGLA");
                    objetoExcluir.PFWinId = dadosPF.Field<Int32>("CHEQUE_PRE_AVISTA_ID");

                    //vDev8: "escolhe" o responsavel quando o cheque nao esta direto na conta do responsavel mas vinculado a ele
                    if (objetoExcluir.CPF_CNPJ_Titular != dadosPF.Field<String>("NUM_CPF_CNPJ_RESPONSAVEL"))
                    {
                        // The responsible person's document is stored only when it differs from
                        // the holder's. For example, holder 111 and responsible 222 stores 222,
                        // while holder 111 and responsible 111 stores null.
                        objetoExcluir.CPF_CNPJ_Responsavel = dadosPF.Field<String>("NUM_CPF_CNPJ_RESPONSAVEL");
                    }
                    else
                    {
                        //nao precisa mas fica mais simples de ler o codigo
                        objetoExcluir.CPF_CNPJ_Responsavel = null;
                    }
                    // A null DAT_DEPOSITO is stored as DateTime.MinValue, not as null.
                    objetoExcluir.DataDeposito = dadosPF.Field<DateTime?>("DAT_DEPOSITO").GetValueOrDefault();

                    Boolean jaExistiaBancoNaRetaguarda = false;
                    // A bank is linked only when BANCO_ID is positive and a Banco with that id
                    // exists locally; otherwise the link is cleared.
                    if (dadosPF.Field<Int32?>("BANCO_ID").GetValueOrDefault() > 0)
                    {
                        ICriteria cBanco = Sessao.CreateCriteria<Banco>();
                        cBanco.Add(Restrictions.IdEq(dadosPF.Field<Int32?>("BANCO_ID")));
                        jaExistiaBancoNaRetaguarda = cBanco.UniqueResult<Banco>() != null;
                    }
                    if (jaExistiaBancoNaRetaguarda)
                    {
                        // The Banco reference is replaced only when the id changed, so an
                        // already-loaded Banco stays attached when the id is the same.
                        if (objetoExcluir.Banco == null || objetoExcluir.Banco.Id != (dadosPF.Field<Int32?>("BANCO_ID").GetValueOrDefault()))
                            objetoExcluir.Banco = new Banco { Id = dadosPF.Field<Int32?>("BANCO_ID").GetValueOrDefault() };
                    }
                    else
                    {
                        objetoExcluir.Banco = null;
                    }

                    objetoExcluir.DataMovimento = dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault();
                    // The state comes only from the row type. A receipt row that reaches this
                    // point gives Recebido, and any other row gives Caixa.
                    objetoExcluir.Situacao = (processandoRecebimentoCheque ? SituacoesCheque.Recebido : SituacoesCheque.Caixa);

                    Int16 numeroPdvAnteriordaMigracao = dadosPF.Field<Int16?>("PDV_ID").GetValueOrDefault();
                    // A null or zero PDV_ID leaves the stored NumeroPDV as it was; a new cheque
                    // keeps the entity's default.
                    if (numeroPdvAnteriordaMigracao > 0)
                    {
                        objetoExcluir.NumeroPDV = numeroPdvAnteriordaMigracao;
                    }

                    // The flag still holds the lookup result, so a cheque found by either lookup
                    // is updated and any other cheque is saved as new.
                    if (objetoJaFoiLocalizadoPorEmpresaECfwinId)
                    {
                        Sessao.Update(objetoExcluir);
                    }
                    else
                    {
                        Sessao.Save(objetoExcluir);
                    }
                }
            }
            // The flush writes the pending delete, update or insert to the database before the
            // client bookkeeping; every path that reaches this point has a non-null objetoExcluir.
            Sessao.Flush();

            // During the initial replication no client is queued for credit recalculation.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                RenlaZa.Data.Cliente clienteCheque = null;
                // The responsible person's client is preferred. The holder's client is looked up
                // only when there is no responsible document or no client matches it, so at most
                // one current client is queued.
                if (!objetoExcluir.CPF_CNPJ_Responsavel.IsNullOrTrimEmpty())
                {
                    clienteCheque = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(objetoExcluir.CPF_CNPJ_Responsavel, true);
                }
                if (clienteCheque == null && !objetoExcluir.CPF_CNPJ_Titular.IsNullOrTrimEmpty())
                {
                    clienteCheque = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(objetoExcluir.CPF_CNPJ_Titular, true);
                }

                if (clienteCheque != null && clienteCheque.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteCheque.Id))
                {
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteCheque.Id);
                }

                RenlaZa.Data.Cliente clienteChequeAntigo = null;

                // The earlier responsible person's client is queued only when the document was
                // cleared or changed. On a delete or a Baixado update the values are unchanged, so
                // nothing extra is queued.
                if (!cpfResponsavel.IsNullOrTrimEmpty())
                {
                    if (objetoExcluir.CPF_CNPJ_Responsavel.IsNullOrTrimEmpty() || cpfResponsavel != objetoExcluir.CPF_CNPJ_Responsavel)
                    {
                        clienteChequeAntigo = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(cpfResponsavel, true);
                    }
                }
                // The earlier holder is used only when the earlier responsible person gave no
                // client. For example, an old holder of 111 replaced by 333 queues the client for
                // 111, unless an old responsible client was already found.
                if (clienteChequeAntigo == null && !cpfTitular.IsNullOrTrimEmpty())
                {
                    if (objetoExcluir.CPF_CNPJ_Titular.IsNullOrTrimEmpty() || cpfTitular != objetoExcluir.CPF_CNPJ_Titular)
                    {
                        clienteChequeAntigo = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(cpfTitular, true);
                    }
                }

                if (clienteChequeAntigo != null && clienteChequeAntigo.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteChequeAntigo.Id))
                {
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteChequeAntigo.Id);
                }
            }
        }

        /// <summary>
        /// Syncs one returned cheque. It looks it up only by company and PFWinId, then ignores,
        /// deletes, updates or inserts it. Afterwards it queues every client tied to its current or
        /// earlier documents.
        /// </summary>
        private void processarChequeDevolvido(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria<ChequeDevolvido>();
            String[] listaIds = id.Split(new Char[] { '|' });
            c.Add(Restrictions.Eq("IdEmpresa", Util.ToInt32(listaIds[0])));
            c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(listaIds[1])));
            // Unlike processarCheque, no fallback lookup by an older key is tried, so a record
            // that is not matched here counts as new.
            ChequeDevolvido objetoExcluir = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<ChequeDevolvido>(Sessao, c, 3);


            Boolean objetoJaFoiLocalizadoPorEmpresaECfwinId = (objetoExcluir != null);

            String cpfResponsavel = objetoExcluir?.NumeroCPFCNPJResponsavel;
            String cpfTitular = objetoExcluir?.NumeroCPFCNPJTitular;

            // An update for a record that is not stored becomes an insert, as in processarCheque.
            if (!objetoJaFoiLocalizadoPorEmpresaECfwinId && tipo == TiposOperacaoReplicacao.Atualizar)
            {
                tipo = TiposOperacaoReplicacao.Inserir;
            }


            // The short-circuit means dadosPF is not read for a delete, so a delete may pass a
            // null row.
            Boolean processandoRecebimentoCheque = tipo != TiposOperacaoReplicacao.Excluir && dadosPF.Field<int?>("RECIBO_PAG_CHEQUE_ID").GetValueOrDefault() > 0;

            // A delete, or a receipt row, for a returned cheque that is not stored returns before
            // the flush, leaving nothing written and no client queued.
            if (!objetoJaFoiLocalizadoPorEmpresaECfwinId && (tipo == TiposOperacaoReplicacao.Excluir || processandoRecebimentoCheque))
            {
                return;
            }

            // When the record is stored, both a delete and a receipt row remove it, so a receipt
            // clears the returned-cheque entry.
            if (objetoJaFoiLocalizadoPorEmpresaECfwinId && (tipo == TiposOperacaoReplicacao.Excluir || processandoRecebimentoCheque))
            {
                Sessao.Delete(objetoExcluir);
                objetoJaFoiLocalizadoPorEmpresaECfwinId = false;
            }
            else
            {
                if (objetoExcluir == null)
                {
                    objetoExcluir = new ChequeDevolvido();
                }
                objetoExcluir.Agencia = dadosPF.Field<String>("NUM_AGENCIA");
                objetoExcluir.ContaCorrente = dadosPF.Field<String>("NUM_CONTA_CORRENTE");
                objetoExcluir.NumeroCheque = dadosPF.Field<String>("NUM_CHEQUE");
                objetoExcluir.NumeroCPFCNPJTitular = dadosPF.Field<String>("NUM_CPF_CNPJ");
                objetoExcluir.NomeTitular = dadosPF.Field<String>("NOM_TITULAR");
                objetoExcluir.Observacao = dadosPF.Field<String>("OBSERVACOES");
                objetoExcluir.Valor = (Double)dadosPF.Field<decimal>("VAL_CHEQUE");
                objetoExcluir.MensagemOperador = dadosPF.Field<String>("MSG_OPERADOR") == null ? null : dadosPF.Field<String>("MSG_OPERADOR");
                // The row's DAT_DEBITO is stored as the deposit date, and null becomes
                // DateTime.MinValue.
                objetoExcluir.DataDeposito = dadosPF.Field<DateTime?>("DAT_DEBITO").GetValueOrDefault();

                Boolean jaExistiaBancoNaRetaguarda = false;
                if (dadosPF.Field<int?>("BANCO_ID").GetValueOrDefault() > 0)
                {
                    ICriteria cBanco = Sessao.CreateCriteria<Banco>();
                    cBanco.Add(Restrictions.IdEq(dadosPF.Field<Int32>("BANCO_ID")));
                    jaExistiaBancoNaRetaguarda = cBanco.UniqueResult<Banco>() != null;
                }
                if (jaExistiaBancoNaRetaguarda)
                {
                    // Unlike processarCheque, a new Banco reference is always assigned here, even
                    // when the id is unchanged.
                    objetoExcluir.Banco = new Banco { Id = dadosPF.Field<Int32>("BANCO_ID") };
                }
                else
                {
                    objetoExcluir.Banco = null;
                }

                // A null ALINEAS_ID clears the reason; any non-null value, even zero, becomes a
                // reference with that id.
                objetoExcluir.Alineas = (dadosPF.Field<int?>("ALINEAS_ID")) == null ? null : new Alineas { Id = dadosPF.Field<Int32>("ALINEAS_ID") };
                objetoExcluir.SiglaEmpresa = dadosPF.Field<String>("SIGLA") == null ? null : dadosPF.Field<String>("SIGLA");
                objetoExcluir.IdEmpresa = dadosPF.Field<Int32>("EMPRESA_ID");
                // TURNO_ID keeps null as null and widens any other Int16 value to Int32.
                objetoExcluir.Turno = dadosPF.Field<Int16?>("TURNO_ID") == null ? (Int32?)null : dadosPF.Field<Int16?>("TURNO_ID");
                objetoExcluir.PFWinId = dadosPF.Field<Int32>("CHEQUE_SEMFUNDO_ID");

                // As with the cheque, the responsible number is kept only when it differs from the
                // holder's, and the responsible name (NOME) follows the same rule.
                if (objetoExcluir.NumeroCPFCNPJTitular != dadosPF.Field<String>("NUM_CPF_CNPJ_RESPONSAVEL"))
                {
                    objetoExcluir.NumeroCPFCNPJResponsavel = dadosPF.Field<String>("NUM_CPF_CNPJ_RESPONSAVEL") == null ? null : dadosPF.Field<String>("NUM_CPF_CNPJ_RESPONSAVEL");
                    objetoExcluir.NomeResponsavel = dadosPF.Field<String>("NOME") == null ? null : dadosPF.Field<String>("NOME");
                }
                else
                {
                    //nao precisa mas fica mais simples de ler o codigo
                    objetoExcluir.NumeroCPFCNPJResponsavel = null;
                    objetoExcluir.NomeResponsavel = null;
                }


                if (objetoJaFoiLocalizadoPorEmpresaECfwinId)
                {
                    Sessao.Update(objetoExcluir);
                }
                else
                {
                    Sessao.Save(objetoExcluir);
                }
            }
            Sessao.Flush();

            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                RenlaZa.Data.Cliente clienteCheque = null;

                // Both the current responsible client and the current holder client are queued,
                // each on its own, unlike processarCheque, which queues only one of them.
                if (!objetoExcluir.NumeroCPFCNPJResponsavel.IsNullOrTrimEmpty())
                {
                    clienteCheque = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(objetoExcluir.NumeroCPFCNPJResponsavel, true);

                    if (clienteCheque != null && clienteCheque.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteCheque.Id))
                    {
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteCheque.Id);
                    }
                }

                if (!objetoExcluir.NumeroCPFCNPJTitular.IsNullOrTrimEmpty())
                {
                    clienteCheque = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(objetoExcluir.NumeroCPFCNPJTitular, true);

                    if (clienteCheque != null && clienteCheque.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteCheque.Id))
                    {
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteCheque.Id);
                    }
                }

                RenlaZa.Data.Cliente clienteChequeAntigo = null;

                // Each earlier document is checked on its own. An earlier responsible or holder
                // whose value was cleared or changed has its client queued too, so both old and
                // new clients get their credit position recalculated.
                if (!cpfResponsavel.IsNullOrTrimEmpty())
                {
                    if (objetoExcluir.NumeroCPFCNPJResponsavel.IsNullOrTrimEmpty() || objetoExcluir.NumeroCPFCNPJResponsavel != cpfResponsavel)
                    {
                        clienteChequeAntigo = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(cpfResponsavel, true);

                        if (clienteChequeAntigo != null && clienteChequeAntigo.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteChequeAntigo.Id))
                        {
                            Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteChequeAntigo.Id);
                        }
                    }
                }
                if (!cpfTitular.IsNullOrTrimEmpty())
                {
                    if (objetoExcluir.NumeroCPFCNPJTitular.IsNullOrTrimEmpty() || objetoExcluir.NumeroCPFCNPJTitular != cpfTitular)
                    {
                        clienteChequeAntigo = RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(cpfTitular, true);

                        if (clienteChequeAntigo != null && clienteChequeAntigo.Id > 0 && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(clienteChequeAntigo.Id))
                        {
                            Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(clienteChequeAntigo.Id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Syncs one return reason by primary key. It deletes the reason if it is stored, or else
        /// writes the row's ALINEAS_ID and DESCRICAO onto a found or new entity.
        /// </summary>
        private void processarAlineas(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria<Alineas>();
            c.Add(Restrictions.IdEq(id));
            Alineas objetoExcluir = c.UniqueResult<Alineas>();
            Boolean objetoJaFoiLocalizadoPorIdOrigemFirebird = (objetoExcluir != null);

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                // A delete for a reason that is not found does nothing and does not read
                // dadosPF.
                if (objetoJaFoiLocalizadoPorIdOrigemFirebird)
                    Sessao.Delete(objetoExcluir);
            }
            else
            {
                if (objetoExcluir == null)
                {
                    objetoExcluir = new Alineas();
                }
                // The Id comes from the row's ALINEAS_ID, not from the id argument used in the
                // lookup.
                objetoExcluir.Id = dadosPF.Field<Int32>("ALINEAS_ID");
                objetoExcluir.Descricao = dadosPF.Field<String>("DESCRICAO");

                // Update is used only when the reason was found and the operation is Atualizar.
                // Every other case, including an Inserir for a stored reason, goes to Save.
                if (objetoJaFoiLocalizadoPorIdOrigemFirebird && tipo == TiposOperacaoReplicacao.Atualizar)
                {
                    Sessao.Update(objetoExcluir);
                }
                else
                {
                    Sessao.Save(objetoExcluir);
                }
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Syncs one bank account by primary key. It deletes the account on Excluir, or else copies
        /// the row onto a found or new entity and then updates or saves it.
        /// </summary>
        private void processarContaCorrente(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria<ContaCorrente>();
            c.Add(Restrictions.IdEq(id));
            ContaCorrente objetoExcluir = c.UniqueResult<ContaCorrente>();
            Boolean objetoJaFoiLocalizadoPorIdOrigemFirebird = (objetoExcluir != null);

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (objetoJaFoiLocalizadoPorIdOrigemFirebird)
                {
                    Sessao.Delete(objetoExcluir);
                }
            }
            else
            {
                if (objetoExcluir == null)
                {
                    objetoExcluir = new ContaCorrente();
                }
                objetoExcluir.Id = dadosPF.Field<Int32>("CONTA_CORRENTE_ID");
                objetoExcluir.Tipo = dadosPF.Field<Int16>("TIPO");
                objetoExcluir.Descricao = dadosPF.Field<String>("DESCRICAO");
                // Only a null BANCO_ID clears the bank; zero still creates a reference with Id 0.
                objetoExcluir.Banco = dadosPF.Field<Int32?>("BANCO_ID") == null ? null : new Banco { Id = dadosPF.Field<Int32>("BANCO_ID") };
                // Unlike the bank, a coverage is linked only for a positive COBERTURA_ID, so null
                // and zero both give null.
                objetoExcluir.Cobertura = dadosPF.Field<Int16?>("COBERTURA_ID").GetValueOrDefault() > 0 ? new Cobertura { Id = dadosPF.Field<Int16>("COBERTURA_ID") } : null;
                objetoExcluir.NumeroAgencia = dadosPF.Field<String>("NUM_AGENCIA") == null ? null : dadosPF.Field<String>("NUM_AGENCIA");
                objetoExcluir.NomeAgencia = dadosPF.Field<String>("NOM_AGENCIA") == null ? null : dadosPF.Field<String>("NOM_AGENCIA");
                objetoExcluir.NumeroContaCorrente = dadosPF.Field<String>("NUM_CONTA_CORRENTE") == null ? null : dadosPF.Field<String>("NUM_CONTA_CORRENTE");
                // Only the value 1 means active, so both null and 0 give false.
                objetoExcluir.Ativo = dadosPF.Field<Int16?>("SN_ATIVO") == 1;

                // The tariffs keep null as null instead of turning it into zero.
                objetoExcluir.ValorTarifaBoleto = dadosPF.Field<decimal?>("VAL_TAR_BOL") == null ? (Double?)null : (Double)dadosPF.Field<decimal?>("VAL_TAR_BOL");
                objetoExcluir.ValorTarifaCliente = dadosPF.Field<decimal?>("VAL_TAR_CLIENTE") == null ? (Double?)null : (Double)dadosPF.Field<decimal?>("VAL_TAR_CLIENTE");

                // A null CHEQUE_MODELO_IMPRESSAO_ID is stored as 0.
                objetoExcluir.IdLayoutImpressaoCheques = dadosPF.Field<Int32?>("CHEQUE_MODELO_IMPRESSAO_ID").GetValueOrDefault();

                if (!objetoJaFoiLocalizadoPorIdOrigemFirebird)
                {
                    Sessao.Save(objetoExcluir);
                }
                else
                {
                    Sessao.Update(objetoExcluir);
                }
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Syncs one TEF manager by primary key. It deletes the manager on Excluir, or else copies
        /// the row onto a found or new entity, keeping its communication type within
        /// TiposComunicacaoTEF.
        /// </summary>
        private void processarGerenciadorTEF(DataRow dadosPF, String id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria<GerenciadorTEF>();
            c.Add(Restrictions.IdEq(id));
            GerenciadorTEF objetoExcluir = c.UniqueResult<GerenciadorTEF>();
            Boolean objetoJaFoiLocalizadoPorIdOrigemFirebird = (objetoExcluir != null);
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (objetoJaFoiLocalizadoPorIdOrigemFirebird)
                {
                    Sessao.Delete(objetoExcluir);
                }
                else
                {
                    // A delete for a manager that is not stored returns without flushing the
                    // session.
                    return;
                }
            }
            else
            {
                if (objetoExcluir == null)
                {
                    objetoExcluir = new GerenciadorTEF();
                }
                objetoExcluir.Id = dadosPF.Field<Int32>("GERENCIADOR_TEF_ID");
                objetoExcluir.Descricao = dadosPF.Field<String>("DESCRICAO");
                objetoExcluir.Bandeira = dadosPF.Field<String>("BANDEIRA");
                objetoExcluir.PastaRequisicao = dadosPF.Field<String>("PASTA_REQ");
                objetoExcluir.PastaResposta = dadosPF.Field<String>("PASTA_RESP");
                objetoExcluir.Executavel = dadosPF.Field<String>("EXECUTAVEL");
                objetoExcluir.NomeApresentacao = dadosPF.Field<String>("NOME_APRESENTACAO");
                // A null GERENCIADOR_UTILIZADO_ID is stored as 0.
                objetoExcluir.IdGerenciadorUtilizado = dadosPF.Field<Int32?>("GERENCIADOR_UTILIZADO_ID").GetValueOrDefault();

                Int32 tipoComunicacaoTEFNaOrigem = dadosPF.Field<Int16?>("TIPO_COMUNICACAO").GetValueOrDefault();
                // Enum.IsDefined compares an Int32 here and throws if the enum's underlying type
                // is not Int32. A null TIPO_COMUNICACAO becomes 0, and 0 is kept only if the enum
                // defines it.
                if (Enum.IsDefined(typeof(TiposComunicacaoTEF), tipoComunicacaoTEFNaOrigem))
                {
                    objetoExcluir.TipoComunicacaoTEF = (TiposComunicacaoTEF)tipoComunicacaoTEFNaOrigem;
                }
                else
                {
                    // Any code outside the enum falls back to Integrada, so an unknown source
                    // value never reaches the entity.
                    objetoExcluir.TipoComunicacaoTEF = TiposComunicacaoTEF.Integrada;
                }

                if (!objetoJaFoiLocalizadoPorIdOrigemFirebird)
                {
                    Sessao.Save(objetoExcluir);
                }
                else
                {
                    Sessao.Update(objetoExcluir);
                }
            }
            Sessao.Flush();
        }
    }
}
