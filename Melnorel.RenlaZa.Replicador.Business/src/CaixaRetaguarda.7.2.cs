/*
 * Applies one incoming data row (dadosPF) and its operation type to local NHibernate entities:
 * credit installments, NF-e status, model 1 invoices and statements. Each method splits the
 * pipe-separated id and looks up the existing entity. A missing entity turns Alterar into Incluir,
 * and Excluir only changes Situacao and never deletes. Boleto or Requisicao links that are not yet
 * local are fetched on demand through replicarItemAvulsoDeRetaguardaParaCaixa and queried again.
 * After the flush, unless initial replication is running, the current and previous client ids go
 * into the shared ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito for credit
 * recalculation.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using NHibernate;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Data;
using System.Data.Common;
using Melnorel.RenlaZa.Business;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Business.Contratos;
using System.ServiceProcess;
using Melnorel.RenlaZa.Business.DTO;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region Métodos específicos para cada objeto

        private void processarParcelaCrediario(
            DataRow dadosPF,
            String id,
            TiposOperacaoReplicacao tipo)
        {
            #region Recuperar ParcelaCrediario

            ICriteria criteria = Sessao.CreateCriteria(typeof(ParcelaCrediario));
            // The id is expected as "empresa|requisicao|parcela", for example "4|1500|2" gives
            // EmpresaId 4, RequisicaoPFWinId 1500 and NumeroParcela 2; fewer than three parts
            // makes the indexing below throw.
            String[] idSeparado = id.Split(new[] { '|' });
            criteria.Add(Restrictions.Eq("EmpresaId", idSeparado[0].ToInt32()));
            criteria.Add(Restrictions.Eq("RequisicaoPFWinId", idSeparado[1].ToInt32()));
            criteria.Add(Restrictions.Eq("NumeroParcela", idSeparado[2].ToInt32()));
            ParcelaCrediario parcelaCrediario = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<ParcelaCrediario>(Sessao, criteria, 3);

            bool parcelaJaExiste = parcelaCrediario != null;

            // The fallback is used only when the direct key found nothing and a row is present; it
            // matches the installment number plus the owning Requisicao by id, PDV number,
            // movement date and company taken from the row.
            if (!parcelaJaExiste && dadosPF != null)
            {
                // The fallback runs only when CFWIN_ID, PDV_ID and EMPRESA_ID are all positive, so
                // a row with any of them null or zero keeps the installment as not found.
                if ((dadosPF.Field<Int32?>("CFWIN_ID") ?? 0) > 0 &&
                    (dadosPF.Field<Int16?>("PDV_ID") ?? 0) > 0 &&
                    (dadosPF.Field<Int32?>("EMPRESA_ID") ?? 0) > 0)
                {
                    criteria = Sessao.CreateCriteria(typeof(ParcelaCrediario));
                    criteria.Add(Restrictions.Eq("NumeroParcela", idSeparado[2].ToInt32()));
                    criteria.CreateAlias("this.Requisicao", "Requisicao");
                    criteria.Add(Restrictions.Eq("Requisicao.Id", dadosPF.Field<Int32?>("CFWIN_ID") ?? 0));
                    criteria.Add(Restrictions.Eq("Requisicao.NumeroPDV", dadosPF.Field<Int16?>("PDV_ID") ?? 0));
                    // A null DAT_MOVIMENTO is compared as DateTime.MinValue, which only matches a
                    // Requisicao stored with that same value.
                    criteria.Add(Restrictions.Eq("Requisicao.DataMovimento", dadosPF.Field<DateTime?>("DAT_MOVIMENTO") ?? DateTime.MinValue));
                    criteria.Add(Restrictions.Eq("Requisicao.EmpresaId", dadosPF.Field<Int32?>("EMPRESA_ID") ?? 0));
                    parcelaCrediario = criteria.UniqueResult<ParcelaCrediario>();
                    parcelaJaExiste = parcelaCrediario != null;
                }
            }

            // The client ids are captured before any change so that, if the installment moves to
            // another Requisicao or Boleto, the previous client can still be queued for credit
            // recalculation at the end.
            int requisicaoPessoaIdAntesAlteracao = (parcelaCrediario != null && parcelaCrediario.Requisicao != null && parcelaCrediario.Requisicao.Cliente != null ? parcelaCrediario.Requisicao.Cliente.Id : 0);
            int boletoPessoaIdAntesAlteracao = (parcelaCrediario != null && parcelaCrediario.Boleto != null && parcelaCrediario.Boleto.Cliente != null ? parcelaCrediario.Boleto.Cliente.Id : 0);

            #endregion

            #region Inserir, alterar ou excluir banco

            // An update for a record that is not stored locally is treated as an insert, so the
            // full row is applied and saved as new.
            if (!parcelaJaExiste && tipo == TiposOperacaoReplicacao.Alterar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            // Exclusion is logical: an existing installment is marked Cancelada and updated, and
            // one that does not exist locally is ignored without error.
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!parcelaJaExiste)
                {
                    return;
                }

                parcelaCrediario.Situacao = SituacoesNotaPrazo.Cancelada;

                Sessao.Update(parcelaCrediario);
            }
            else
            {
                if (parcelaCrediario == null)
                {
                    parcelaCrediario = new ParcelaCrediario();
                }

                Int32 idAux;

                #region Boleto

                // A null or non-positive BOLETO_ID clears any current link; otherwise the Boleto
                // is resolved again only when the linked one differs in PFWinId or EmpresaId from
                // the row.
                idAux = dadosPF.Field<Int32?>("BOLETO_ID") ?? 0;
                if (idAux <= 0)
                {
                    if (parcelaCrediario.Boleto != null)
                    {
                        parcelaCrediario.Boleto = null;
                    }
                }
                else
                {
                    int empresaBoletoId = dadosPF.Field<Int32?>("EMPRESA_BOLETO_ID") ?? 0;

                    if ((parcelaCrediario.Boleto == null || parcelaCrediario.Boleto.PFWinId != idAux || parcelaCrediario.Boleto.EmpresaId != empresaBoletoId))
                    {
                        criteria = Sessao.CreateCriteria(typeof(Boleto));
                        criteria.Add(Restrictions.Eq("EmpresaId", empresaBoletoId));
                        criteria.Add(Restrictions.Eq("PFWinId", idAux));
                        // The Boleto is looked up by its source key, company plus PFWinId; when it
                        // is absent, that single Boleto is replicated with the key "empresa|id"
                        // and the same criteria is run again. If it is still missing, an exception
                        // stops the processing of this row.
                        Boleto boletoExistente = criteria.UniqueResult<Boleto>();
                        if (boletoExistente == null)
                        {
                            replicarItemAvulsoDeRetaguardaParaCaixa("BOLETO", String.Format("{0}|{1}", empresaBoletoId, idAux));
                            boletoExistente = criteria.UniqueResult<Boleto>();
                            if (boletoExistente == null)
                            {
                                throw new Exception("Não foi encontrado no PFWin o Boleto com ID = " + idAux + " (EMPRESA " + empresaBoletoId + ")");
                            }
                        }
                        // Only the local Id is carried over, and the link is made through a new
                        // instance that holds just that key.
                        parcelaCrediario.Boleto = new Boleto()
                        {
                            Id = boletoExistente.Id
                        };
                    }
                }

                #endregion

                #region Requisicao

                // The Requisicao link follows the same rules as the Boleto: clear it on a null or
                // zero REQUISICAO_ID, otherwise resolve it by EMPRESA_ID and PFWinId, replicating
                // it on demand when it is not yet local.
                idAux = dadosPF.Field<Int32?>("REQUISICAO_ID") ?? 0;
                if (idAux <= 0)
                {
                    if (parcelaCrediario.Requisicao != null)
                    {
                        parcelaCrediario.Requisicao = null;
                    }
                }
                else
                {
                    int empresaId = dadosPF.Field<Int32?>("EMPRESA_ID") ?? 0;
                    if ((parcelaCrediario.Requisicao == null || parcelaCrediario.Requisicao.PFWinId != idAux
                        || parcelaCrediario.Requisicao.EmpresaId != empresaId))
                    {
                        criteria = Sessao.CreateCriteria(typeof(Requisicao));
                        criteria.Add(Restrictions.Eq("EmpresaId", empresaId));
                        criteria.Add(Restrictions.Eq("PFWinId", idAux));
                        Requisicao requisicaoExistente = criteria.UniqueResult<Requisicao>();
                        if (requisicaoExistente == null)
                        {
                            replicarItemAvulsoDeRetaguardaParaCaixa("REQUISICAO", String.Format("{0}|{1}", empresaId, idAux));
                            requisicaoExistente = criteria.UniqueResult<Requisicao>();
                            if (requisicaoExistente == null)
                            {
                                throw new Exception("Não foi encontrada no PFWin a Requisição com ID = " + idAux + " (EMPRESA " + empresaId + ")");
                            }
                        }
                        parcelaCrediario.Requisicao = new Requisicao()
                        {
                            Id = requisicaoExistente.Id
                        };
                    }
                }

                #endregion

                // The non-nullable Field<Int32> reads below throw when EMPRESA_ID, REQUISICAO_ID
                // or PARCELA_CREDIARIO_ID is DBNull, whereas the nullable reads fall back to
                // MinValue, 0 or null.
                parcelaCrediario.DataVencimento = (dadosPF.Field<DateTime?>("DAT_VENCIMENTO") ?? DateTime.MinValue);
                parcelaCrediario.EmpresaId = dadosPF.Field<Int32>("EMPRESA_ID");
                parcelaCrediario.RequisicaoPFWinId = dadosPF.Field<Int32>("REQUISICAO_ID");
                parcelaCrediario.NumeroParcela = dadosPF.Field<Int32>("PARCELA_CREDIARIO_ID");
                // Any positive RECIBO_PAGAMENTO_ID marks the installment as Paga, and a null or
                // zero receipt marks it EmAberto; this path never sets Cancelada.
                parcelaCrediario.Situacao = ((dadosPF.Field<Int32?>("RECIBO_PAGAMENTO_ID") ?? 0) > 0 ? SituacoesNotaPrazo.Paga : SituacoesNotaPrazo.EmAberto);
                // VAL_TOTAL arrives as decimal and is stored as double, with a null value becoming
                // 0.
                parcelaCrediario.Valor = (Double)(dadosPF.Field<Decimal?>("VAL_TOTAL") ?? 0M);
                parcelaCrediario.NumeroDocumento = dadosPF.Field<string>("NUM_DOCUMENTO");

                // The existence flag taken before the changes decides between Save and Update,
                // because an installment created above has no persistent identity yet.
                if (!parcelaJaExiste)
                {
                    Sessao.Save(parcelaCrediario);
                }
                else
                {
                    Sessao.Update(parcelaCrediario);
                }
            }

            // A single flush covers both the cancellation and the insert or update paths, so the
            // writes reach the database before the client queue is updated.
            Sessao.Flush();

            #endregion

            // During initial replication no clients are queued for recalculation.
            if (!ReplicacaoRunner.ProcessandoReplicacaoInicial)
            {
                #region Incluir Pessoa que deve ter o limite do crédito recalculado

                // The current Requisicao client is queued only if it has a positive id and is not
                // already in the shared list, so the list stays free of duplicates.
                if (parcelaCrediario.Requisicao != null && parcelaCrediario.Requisicao.Cliente != null && parcelaCrediario.Requisicao.Cliente.Id > 0 && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(parcelaCrediario.Requisicao.Cliente.Id))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(parcelaCrediario.Requisicao.Cliente.Id);
                }
                // The previous Requisicao client is queued when the link was removed or now points
                // to a different client; for example, a move from client 10 to client 12 queues
                // both 10 and 12.
                if (requisicaoPessoaIdAntesAlteracao > 0 && (parcelaCrediario.Requisicao == null || parcelaCrediario.Requisicao.Cliente == null || parcelaCrediario.Requisicao.Cliente.Id == 0 || requisicaoPessoaIdAntesAlteracao != parcelaCrediario.Requisicao.Cliente.Id) && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(requisicaoPessoaIdAntesAlteracao))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(requisicaoPessoaIdAntesAlteracao);
                }

                // The Boleto clients are handled the same way as the Requisicao clients, queuing
                // the new owner and, when it changed, the former one.
                if (parcelaCrediario.Boleto != null && parcelaCrediario.Boleto.Cliente != null && parcelaCrediario.Boleto.Cliente.Id > 0 && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(parcelaCrediario.Boleto.Cliente.Id))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(parcelaCrediario.Boleto.Cliente.Id);
                }
                if (boletoPessoaIdAntesAlteracao > 0 && (parcelaCrediario.Boleto == null || parcelaCrediario.Boleto.Cliente == null || parcelaCrediario.Boleto.Cliente.Id == 0 || boletoPessoaIdAntesAlteracao != parcelaCrediario.Boleto.Cliente.Id) && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(boletoPessoaIdAntesAlteracao))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(boletoPessoaIdAntesAlteracao);
                }

                #endregion
            }
        }

        private void processarNFEletronica(
            DataRow dadosPF,
            String id,
            TiposOperacaoReplicacao tipo)
        {
            // Only updates are processed for NF-e rows; inserts and exclusions return without
            // touching anything.
            if (tipo != TiposOperacaoReplicacao.Alterar)
            {
                return;
            }

            #region Buscar NF correspondente

            // An empty or whitespace-only DADOS_XML is treated as an error, while a parsed XML
            // without a usable nNF is silently skipped below.
            String dadosXml = dadosPF.Field<String>("DADOS_XML");
            if (dadosXml.IsNullOrTrimEmpty())
            {
                throw new Exception("O XML da NF-e não foi encontrado");
            }

            XmlDocument xml = new XmlDocument();
            xml.LoadXml(dadosXml);
            if (xml == null || xml.ChildNodes.IsNullOrEmpty())
            {
                throw new Exception("O XML da NF-e não contém os dados necessários: " + dadosXml);
            }

            // The invoice number is taken from the first nNF element that Util.FindNode returns,
            // and a number that is missing, blank or not greater than zero ends processing without
            // error.
            XmlNode nNF = Util.FindNode(xml.ChildNodes, "nNF");
            if (nNF == null || nNF.InnerText.IsNullOrTrimEmpty() || nNF.InnerText.ToInt32() <= 0)
            {
                return;
            }
            String numeroNF = nNF.InnerText;

            // Only the company part of the id is used here; the invoice itself is matched by
            // number.
            String[] idSeparado = id.Split(new[] { '|' });

            ICriteria criteria = Sessao.CreateCriteria(typeof(NFModelo1));
            criteria.Add(Restrictions.Eq("EmpresaId", idSeparado[0].ToInt32()));
            // Stored invoice numbers are compared as nine-digit zero-padded text, so nNF "123" is
            // matched against "000000123".
            criteria.Add(Restrictions.Eq("NumeroNf", numeroNF.PadLeft(9, '0')));
            List<NFModelo1> listaNFModelo1 = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<NFModelo1>(Sessao, criteria, 3);
            if (listaNFModelo1.IsNullOrEmpty())
            {
                return;
            }

            #endregion

            #region Inserir, alterar ou excluir banco

            bool atualizou = false;
            // STATUS is read as a non-nullable short, so a DBNull value throws; the value is cast
            // directly to StatusNfPfWin.
            StatusNfPfWin status = (StatusNfPfWin)dadosPF.Field<short>("STATUS");
            // Every invoice with that company and number receives the same status; items without a
            // positive Id are skipped, and the flush happens only if at least one item was
            // updated.
            foreach (NFModelo1 nfModelo1 in listaNFModelo1)
            {
                if (nfModelo1.Id > 0)
                {
                    nfModelo1.StatusPFWin = status;
                    Sessao.Update(nfModelo1);
                    atualizou = true;
                }
            }
            if (atualizou)
            {
                Sessao.Flush();
            }

            #endregion
        }

        private void processarNFModelo1(
            DataRow dadosPF,
            String id,
            TiposOperacaoReplicacao tipo)
        {
            #region Recuperar NFModelo1

            // The id is expected as "empresa|nfModelo1Id", and the second part is matched against
            // PFWinId.
            String[] idSeparado = id.Split(new[] { '|' });
            int empresaId = idSeparado[0].ToInt32();
            int nfModelo1Id = idSeparado[1].ToInt32();
            NFModelo1 nfModelo1 = null;
            List<NFModelo1> listaNFModelo1 = null;

            bool precisaTentarNovamente = false;
            Int32 numeroTentativa = 0;
            // At most two attempts are made. The second attempt runs only when the first finds
            // nothing, initial replication is off and the last recorded processing time is less
            // than 10 seconds behind the Firebird server clock.
            do
            {
                precisaTentarNovamente = false;
                numeroTentativa++;

                // Before the second attempt, the wait is logged and the thread sleeps 5 seconds,
                // which blocks this replication thread for that time.
                if (numeroTentativa > 1)
                {
                    Util.GerarLog(TiposLog.MensagemFluxoReplicacao, String.Format("Não encontrou NF com chave {0} no CFWin, vai aguardar 5 segundos e tentar novamente", id));
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }

                ICriteria criteria = Sessao.CreateCriteria(typeof(NFModelo1));
                criteria.Add(Restrictions.Eq("EmpresaId", empresaId));
                criteria.Add(Restrictions.Eq("PFWinId", nfModelo1Id));
                // The order is ascending by local Id, and the duplicate handling below depends on
                // this: the last element is the most recently created record.
                criteria.AddOrder(new Order("Id", true));
                listaNFModelo1 = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<NFModelo1>(Sessao, criteria, 3);

                if (listaNFModelo1.IsNullOrEmpty() && numeroTentativa < 2 && !ReplicacaoRunner.ProcessandoReplicacaoInicial)
                {
                    string dataProcessamento = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataUltimoProcessamentoOperacao);
                    DateTime dataUltimoProcessamentoCFWin;
                    // The stored processing time must match "dd/MM/yyyy HH:mm:ss" exactly. If it
                    // is blank or does not parse, no retry happens; for example, processing at
                    // 12:00:00 with the server at 12:00:04 gives 4 seconds and triggers a retry,
                    // while 12:00:15 does not.
                    if (!dataProcessamento.IsNullOrTrimEmpty() && DateTime.TryParseExact(dataProcessamento, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataUltimoProcessamentoCFWin))
                    {
                        DateTime dataHoraAtualFirebird = Sistema.ObterDataHoraAtualServidorFirebird();
                        if ((dataHoraAtualFirebird.Subtract(dataUltimoProcessamentoCFWin).TotalSeconds) < 10)
                        {
                            precisaTentarNovamente = true;
                        }
                    }
                }
            }
            while (precisaTentarNovamente);

            if (!listaNFModelo1.IsNullOrEmpty())
            {
                Util.GerarLog(TiposLog.MensagemFluxoReplicacao, String.Format("Encontrou {0} NF(s) com chave {1} no CFWin, na tentativa {2}", listaNFModelo1.Count, id, numeroTentativa));

                // Several local invoices for one source key are reduced to one. The first one, in
                // Id order, that some Venda references as NotaFiscal is kept, and every other one
                // is marked Excluida.
                if (listaNFModelo1.Count > 1)
                {
                    foreach (NFModelo1 nfModelo1Existente in listaNFModelo1)
                    {
                        ICriteria criteria2 = Sessao.CreateCriteria(typeof(Venda));
                        criteria2.Add(Restrictions.Eq("NotaFiscal", nfModelo1Existente));
                        // The query is capped at one result because only the existence of a
                        // referencing sale matters, and this also keeps UniqueResult from failing
                        // when several sales point to the same invoice.
                        criteria2.SetMaxResults(1);
                        Venda vendaPFWIn = criteria2.UniqueResult<Venda>();

                        if (vendaPFWIn != null)
                        {
                            nfModelo1 = nfModelo1Existente;
                            break;
                        }
                    }

                    if (nfModelo1 != null)
                    {
                        foreach (NFModelo1 nfModelo1Existente in listaNFModelo1)
                        {
                            if (nfModelo1Existente.Id != nfModelo1.Id && nfModelo1Existente.Situacao != SituacoesNotaFiscal.Excluida)
                            {
                                nfModelo1Existente.Situacao = SituacoesNotaFiscal.Excluida;
                                Sessao.Update(nfModelo1Existente);
                            }
                        }
                    }
                    else
                    {
                        // When no sale references any duplicate, all but the last one are marked
                        // Excluida and the last one, which has the highest Id, is kept; for
                        // example, Ids 5, 8 and 9 leave 9 active.
                        for (int i = 0; i <= listaNFModelo1.Count - 2; i++)
                        {
                            NFModelo1 nfModelo1Existente = listaNFModelo1[i];

                            if (nfModelo1Existente.Situacao != SituacoesNotaFiscal.Excluida)
                            {
                                nfModelo1Existente.Situacao = SituacoesNotaFiscal.Excluida;
                                Sessao.Update(nfModelo1Existente);
                            }
                        }
                        nfModelo1 = listaNFModelo1[listaNFModelo1.Count - 1];
                    }
                }
                else
                {
                    nfModelo1 = listaNFModelo1[listaNFModelo1.Count - 1];
                }
            }

            // The existence flag and the previous client are taken after duplicate resolution, so
            // they refer to the invoice that survived.
            bool nfModelo1JaExiste = nfModelo1 != null;
            int pessoaNFModelo1IdAntesAlteracao = (nfModelo1 != null && nfModelo1.Cliente != null ? nfModelo1.Cliente.Id : 0);

            #endregion

            #region Inserir, alterar ou excluir banco

            if (!nfModelo1JaExiste && tipo == TiposOperacaoReplicacao.Alterar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            // Exclusion marks the invoice Excluida instead of deleting it, and an exclusion for an
            // invoice unknown locally is ignored.
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!nfModelo1JaExiste)
                {
                    return;
                }

                nfModelo1.Situacao = SituacoesNotaFiscal.Excluida;

                Sessao.Update(nfModelo1);
            }
            else
            {
                if (nfModelo1 == null)
                {
                    nfModelo1 = new NFModelo1();
                }

                Int32 idAux;

                #region Cliente

                // PESSOA_ID is used directly as the local Cliente key without a lookup, unlike the
                // Boleto link, which is resolved through its source key.
                idAux = dadosPF.Field<Int32?>("PESSOA_ID") ?? 0;
                if (idAux <= 0)
                {
                    if (nfModelo1.Cliente != null)
                    {
                        nfModelo1.Cliente = null;
                    }
                }
                else if (nfModelo1.Cliente == null || nfModelo1.Cliente.Id != idAux)
                {
                    nfModelo1.Cliente = new Cliente()
                    {
                        Id = idAux
                    };
                }

                #endregion

                #region Boleto

                int pfWinIdAux = dadosPF.Field<Int32?>("BOLETO_ID") ?? 0;
                int empresaBoletoId = dadosPF.Field<Int32?>("EMPRESA_BOLETO_ID") ?? 0;
                // For invoices, the Boleto link is cleared unless both BOLETO_ID and
                // EMPRESA_BOLETO_ID are positive, which is stricter than the installment and
                // statement methods, which check only BOLETO_ID.
                if (pfWinIdAux <= 0 || empresaBoletoId <= 0)
                {
                    if (nfModelo1.Boleto != null)
                    {
                        nfModelo1.Boleto = null;
                    }
                }
                else
                {
                    if ((nfModelo1.Boleto == null || nfModelo1.Boleto.PFWinId != pfWinIdAux || nfModelo1.Boleto.EmpresaId != empresaBoletoId))
                    {
                        ICriteria criteria = Sessao.CreateCriteria(typeof(Boleto));
                        criteria.Add(Restrictions.Eq("EmpresaId", empresaBoletoId));
                        criteria.Add(Restrictions.Eq("PFWinId", pfWinIdAux));
                        // A missing Boleto is replicated individually and the query is repeated;
                        // an exception is thrown if it still cannot be found.
                        Boleto boletoExistente = criteria.UniqueResult<Boleto>();
                        if (boletoExistente == null)
                        {
                            replicarItemAvulsoDeRetaguardaParaCaixa("BOLETO", String.Format("{0}|{1}", empresaBoletoId, pfWinIdAux));
                            boletoExistente = criteria.UniqueResult<Boleto>();
                            if (boletoExistente == null)
                            {
                                throw new Exception("Não foi encontrado no PFWin o Boleto com ID = " + pfWinIdAux + " (EMPRESA " + empresaBoletoId + ")");
                            }
                        }
                        nfModelo1.Boleto = new Boleto()
                        {
                            Id = boletoExistente.Id
                        };
                    }
                }

                #endregion

                nfModelo1.DataVencimento = dadosPF.Field<DateTime?>("DAT_VENCIMENTO") ?? DateTime.MinValue;

                // EMPRESA_ID and NF_MODELO1_ID are read as non-nullable, so DBNull in either one
                // throws before anything is saved.
                nfModelo1.EmpresaId = dadosPF.Field<Int32>("EMPRESA_ID");

                nfModelo1.PFWinId = dadosPF.Field<Int32>("NF_MODELO1_ID");

                nfModelo1.Modelo = dadosPF.Field<String>("MODELO");

                nfModelo1.NumeroNf = dadosPF.Field<String>("NUM_NF");

                nfModelo1.NumeroSerie = dadosPF.Field<String>("NUM_SERIE");

                nfModelo1.CPF_CNPJ_Destinatario = dadosPF.Field<String>("NUM_CPF_CNPJ");

                // The avulsa flag is true only for "S" after trimming and ignoring case, so " s "
                // counts and null or any other value means false.
                if (dadosPF.Field<String>("SN_NF_AVULSO") != null && dadosPF.Field<String>("SN_NF_AVULSO").ToUpper().Trim() == "S")
                {
                    nfModelo1.NotaAvulsa = true;
                }
                else
                {
                    nfModelo1.NotaAvulsa = false;
                }

                // The status has a fixed precedence: a payment receipt gives Paga even if
                // SN_CANCELADA is "S", then a cancellation gives Cancelada, and anything else is
                // EmAberto.
                if ((dadosPF.Field<Int32?>("RECIBO_PAGAMENTO_ID") ?? 0) > 0)
                {
                    nfModelo1.Situacao = SituacoesNotaFiscal.Paga;
                }
                else if (dadosPF.Field<String>("SN_CANCELADA") != null && dadosPF.Field<String>("SN_CANCELADA").ToUpper().Trim() == "S")
                {
                    nfModelo1.Situacao = SituacoesNotaFiscal.Cancelada;
                }
                else
                {
                    nfModelo1.Situacao = SituacoesNotaFiscal.EmAberto;
                }

                nfModelo1.Valor = (Double)(dadosPF.Field<Decimal?>("VAL_TOTAL") ?? 0M);

                // The insert or update choice uses the flag captured before the fields were
                // copied, so a newly built invoice is saved rather than updated.
                if (!nfModelo1JaExiste)
                {
                    Sessao.Save(nfModelo1);
                }
                else
                {
                    Sessao.Update(nfModelo1);
                }
            }

            Sessao.Flush();

            #endregion

            if (!ReplicacaoRunner.ProcessandoReplicacaoInicial)
            {
                #region Incluir Pessoa que deve ter o limite do crédito recalculado

                // The current client is queued whenever one is linked, because the links set above
                // always carry a positive id.
                if (nfModelo1.Cliente != null && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(nfModelo1.Cliente.Id))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(nfModelo1.Cliente.Id);
                }

                // A client removed from the invoice, or replaced by another one, is also queued so
                // that their credit position is recalculated without this invoice.
                if (pessoaNFModelo1IdAntesAlteracao > 0 && (nfModelo1.Cliente == null || pessoaNFModelo1IdAntesAlteracao != nfModelo1.Cliente.Id) && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(pessoaNFModelo1IdAntesAlteracao))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(pessoaNFModelo1IdAntesAlteracao);
                }

                #endregion
            }
        }

        private void processarExtrato(
            DataRow dadosPF,
            String id,
            TiposOperacaoReplicacao tipo)
        {
            #region Recuperar Extrato

            // The id is expected as "empresa|extratoId" and is matched on EmpresaId and PFWinId.
            ICriteria criteria = Sessao.CreateCriteria(typeof(Extrato));
            String[] idSeparado = id.Split(new[] { '|' });
            criteria.Add(Restrictions.Eq("EmpresaId", idSeparado[0].ToInt32()));
            criteria.Add(Restrictions.Eq("PFWinId", idSeparado[1].ToInt32()));
            Extrato extrato = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Extrato>(Sessao, criteria, 3);
            
            bool extratoJaExiste = extrato != null;
            // The previous client is kept so that a statement moving to another client, or losing
            // its client, still queues the former client for recalculation.
            int pessoaIdAntesAlteracao = (extrato != null && extrato.Cliente != null? extrato.Cliente.Id : 0);

            #endregion

            #region Inserir, alterar ou excluir banco

            // As in the other methods, an update for an unknown statement becomes an insert.
            if (!extratoJaExiste && tipo == TiposOperacaoReplicacao.Alterar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            // Exclusion marks an existing statement Cancelada and ignores one that is not stored
            // locally.
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!extratoJaExiste)
                {
                    return;
                }

                extrato.Situacao = SituacoesNotaPrazo.Cancelada;

                Sessao.Update(extrato);
            }
            else
            {
                if (extrato == null)
                {
                    extrato = new Extrato();
                }

                Int32 idAux;

                #region Cliente

                // A null or zero PESSOA_ID clears the client, and a positive one becomes the local
                // Cliente key directly.
                idAux = dadosPF.Field<Int32?>("PESSOA_ID") ?? 0;
                if (idAux <= 0)
                {
                    if (extrato.Cliente != null)
                    {
                        extrato.Cliente = null;
                    }
                }
                else if (extrato.Cliente == null || extrato.Cliente.Id != idAux)
                {
                    extrato.Cliente = new Cliente()
                    {
                        Id = idAux
                    };
                }

                #endregion

                #region Boleto

                // Only a positive BOLETO_ID brings a Boleto link; EMPRESA_BOLETO_ID defaults to 0
                // when null and is still used in the lookup.
                idAux = dadosPF.Field<Int32?>("BOLETO_ID") ?? 0;
                if (idAux <= 0)
                {
                    if (extrato.Boleto != null)
                    {
                        extrato.Boleto = null;
                    }
                }
                else
                {
                    int empresaBoletoId = dadosPF.Field<Int32?>("EMPRESA_BOLETO_ID") ?? 0;

                    if ((extrato.Boleto == null || extrato.Boleto.PFWinId != idAux || extrato.Boleto.EmpresaId != empresaBoletoId))
                    {
                        criteria = Sessao.CreateCriteria(typeof(Boleto));
                        criteria.Add(Restrictions.Eq("EmpresaId", empresaBoletoId));
                        criteria.Add(Restrictions.Eq("PFWinId", idAux));
                        Boleto boletoExistente = criteria.UniqueResult<Boleto>();
                        if (boletoExistente == null)
                        {
                            // The missing Boleto is pulled in individually with the key
                            // "empresa|id", and the same criteria is executed again before giving
                            // up with an exception.
                            replicarItemAvulsoDeRetaguardaParaCaixa("BOLETO", String.Format("{0}|{1}", empresaBoletoId, idAux));
                            boletoExistente = criteria.UniqueResult<Boleto>();
                            if (boletoExistente == null)
                            {
                                throw new Exception("Não foi encontrado no PFWin o Boleto com ID = " + idAux + " (EMPRESA " + empresaBoletoId + ")");
                            }
                        }
                        extrato.Boleto = new Boleto()
                        {
                            Id = boletoExistente.Id
                        };
                    }
                }

                #endregion

                extrato.DataVencimento = dadosPF.Field<DateTime?>("DAT_VENCIMENTO") ?? DateTime.MinValue;

                // EMPRESA_ID and EXTRATO_ID are non-nullable reads and throw on DBNull; the due
                // date, status and value fall back to MinValue, EmAberto and 0.
                extrato.EmpresaId = dadosPF.Field<Int32>("EMPRESA_ID");

                extrato.PFWinId = dadosPF.Field<Int32>("EXTRATO_ID");

                // A positive payment receipt means Paga, and otherwise the statement is EmAberto.
                extrato.Situacao = ((dadosPF.Field<Int32?>("RECIBO_PAGAMENTO_ID") ?? 0) > 0 ? SituacoesNotaPrazo.Paga : SituacoesNotaPrazo.EmAberto);

                extrato.Valor = (Double)(dadosPF.Field<Decimal?>("VAL_TOTAL") ?? 0M);

                if (!extratoJaExiste)
                {
                    Sessao.Save(extrato);
                }
                else
                {
                    Sessao.Update(extrato);
                }
            }

            // The flush runs for every path that reaches it, including the logical exclusion,
            // before the client queue is updated.
            Sessao.Flush();

            #endregion

            // Outside the initial replication, the current client and, when it changed, the former
            // client are each added once to the shared recalculation list.
            if (!ReplicacaoRunner.ProcessandoReplicacaoInicial)
            {
                #region Incluir Pessoa que deve ter o limite do crédito recalculado

                if (extrato.Cliente != null && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(extrato.Cliente.Id))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(extrato.Cliente.Id);
                }

                if (pessoaIdAntesAlteracao > 0 && (extrato.Cliente == null || pessoaIdAntesAlteracao != extrato.Cliente.Id) && !ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Contains(pessoaIdAntesAlteracao))
                {
                    ReplicacaoRunner.ListaIdsClientesRecalcularPosicaoCredito.Add(pessoaIdAntesAlteracao);
                }

                #endregion
            }
        }
        #endregion
    }
}
