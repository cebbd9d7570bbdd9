/*
 * Applies one replicated back-office row at a time to the local database through the NHibernate
 * session Sessao. Each method takes the row (dadosPF), the record key as a string and the
 * operation type. Each follows the same path: find the local record by the key, return early when
 * asked to delete a record that is absent, otherwise copy the row's columns onto the found or a
 * new entity, choose Save or Update by whether it was found, and flush before returning. Most
 * referenced records are attached as id-only stubs, but stock locations and coverages are queried.
 * When one is absent, replicarItemAvulsoDeRetaguardaParaCaixa is called with the table name and
 * id, and the query is retried. Tank purchases and physical measurements also append to the shared
 * Replicador.RecalculosEstoqueTanquePendentes list unless Replicador.ProcessandoReplicacaoInicial
 * is set.
 */
using Melnorel.RenlaZa.Business;
namespace Melnorel.RenlaZa.Replicador.Business
{
    using System;
    using System.Data;
    using System.Collections.Generic;
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using NHibernate;
    using NHibernate.Criterion;
    using Sistema = Melnorel.RenlaZa.Business.Sistema;

    public partial class CaixaRetaguarda
    {
        #region Local de Estoque de Produto

        /// <summary>
        /// Keeps one stock-by-location record per product. The key is '|'-separated and its second
        /// field is the product id, so a key of "x|15" looks up product 15. The location is not
        /// part of the lookup, and SetMaxResults(1) means only the first match for the product is
        /// ever touched. A deletion with no local record does nothing; otherwise the row's
        /// quantities, display order and location are written.
        /// </summary>
        private void processarLocalEstoqueProduto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<EstoqueProdutoLocal>();
            string[] campos = id.Split(new char[] { '|' });
            criteria.Add(Restrictions.Eq("Produto.Id", Util.ToInt32(campos[1])));
            criteria.SetMaxResults(1);

            EstoqueProdutoLocal objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<EstoqueProdutoLocal>(Sessao, criteria, 2);
            bool existenteRetaguarda = objetoRetaguarda != null;

            // Deletion removes the matched record and then falls through to the flush at the end.
            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                // Null quantity columns become 0 through GetValueOrDefault, so a missing value is
                // stored as zero, not as null.
                double quantidade = (double)dadosPF.Field<decimal?>("QTDE").GetValueOrDefault();
                double qtdeReposicao = (double)dadosPF.Field<decimal?>("QTDE_REPOSICAO").GetValueOrDefault();
                short ordemExposicao = dadosPF.Field<short?>("ORDEM_EXPOSICAO").GetValueOrDefault();
                int idLocalEstoque = dadosPF.Field<int?>("LOCAL_ESTOQUE_ID").GetValueOrDefault();

                // Returns without writing or flushing when nothing changed. The location part
                // passes when neither side has a location (no local location with Id > 0 and an
                // incoming id <= 0) or both hold the same id. For example, local 3 and incoming 3
                // skips; none and 0 skips; local 3 and incoming 0 goes on and clears the location.
                if (existenteRetaguarda && objetoRetaguarda.Quantidade == quantidade && objetoRetaguarda.QuantidadeReposicao == qtdeReposicao && objetoRetaguarda.OrdemExposicao == ordemExposicao && (
                    !(objetoRetaguarda.LocalEstoque != null && objetoRetaguarda.LocalEstoque.Id > 0 || idLocalEstoque > 0) || (objetoRetaguarda.LocalEstoque != null && objetoRetaguarda.LocalEstoque.Id == idLocalEstoque)))
                    return;

                if (!existenteRetaguarda)
                {
                    objetoRetaguarda = new EstoqueProdutoLocal();
                    // A new record gets a product stub carrying only PRODUTO_ID; no product is
                    // loaded here. Field<int> throws if that column is null.
                    objetoRetaguarda.Produto = new Produto() { Id = dadosPF.Field<int>("PRODUTO_ID") };
                }
           
                // An incoming location id of 0 or below detaches the location instead of looking
                // one up.
                if (idLocalEstoque <= 0)
                    objetoRetaguarda.LocalEstoque = null;
                else
                {
                    // The criteria variable is reused for the location query, so the retry below
                    // runs exactly the same query.
                    criteria = Sessao.CreateCriteria<LocalEstoque>();
                    criteria.Add(Restrictions.IdEq(idLocalEstoque));
                    LocalEstoque localEstoque = criteria.UniqueResult<LocalEstoque>();

                    if (localEstoque == null)
                    {
                        // When the location is not here yet, it is replicated on its own first so
                        // the reference can be set. If the second query still finds nothing, the
                        // whole item fails with an exception rather than being saved without its
                        // location.
                        replicarItemAvulsoDeRetaguardaParaCaixa("LOCAL_ESTOQUE", idLocalEstoque.ToString());
                        localEstoque = criteria.UniqueResult<LocalEstoque>();

                        if (localEstoque == null)
                            throw new Exception("Não foi encontrado no PFWin o Local de Estoque com ID=" + idLocalEstoque.ToString());
                    }

                    objetoRetaguarda.LocalEstoque = localEstoque;
                }

                objetoRetaguarda.Quantidade = quantidade;
                objetoRetaguarda.QuantidadeReposicao = qtdeReposicao;
                objetoRetaguarda.OrdemExposicao = ordemExposicao;

                // Whether the product record existed decides Save versus Update; the operation
                // type is not consulted here.
                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            // Reached by every path that did not return early, so deletes, saves and updates hit
            // the database before the next item is processed.
            Sessao.Flush();
        }

        #endregion

        #region Local de Estoque

        /// <summary>
        /// Replicates a stock location looked up by the numeric key. The row's LOCAL_ESTOQUE_ID,
        /// not the key, becomes the entity Id. Its coverage is resolved the same way as the
        /// location in processarLocalEstoqueProduto.
        /// </summary>
        private void processarLocalEstoque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<LocalEstoque>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            LocalEstoque objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<LocalEstoque>(Sessao, criteria, 1);
            bool existenteRetaguarda = objetoRetaguarda != null;

            // An update for a location that is not here is treated as an insert; Save versus
            // Update below still follows existenteRetaguarda.
            if (!existenteRetaguarda && tipo == TiposOperacaoReplicacao.Atualizacao)
                tipo = TiposOperacaoReplicacao.Insercao;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new LocalEstoque();
                objetoRetaguarda.Id = dadosPF.Field<int?>("LOCAL_ESTOQUE_ID").GetValueOrDefault();
                objetoRetaguarda.Descricao = Util.SubstringEx(dadosPF.Field<string>("DESCRICAO"), 25);
                // Read as a non-nullable int, so a null COBERTURA_ID makes Field throw instead of
                // falling into the "no coverage" branch below.
                int idCoberturatributaria = dadosPF.Field<int>("COBERTURA_ID");

                // A coverage id of 0 or below clears the coverage.
                if (idCoberturatributaria <= 0)
                    objetoRetaguarda.Cobertura = null;
                else
                {
                    criteria = Sessao.CreateCriteria<Cobertura>();
                    criteria.Add(Restrictions.IdEq(idCoberturatributaria));
                    Cobertura cobertura = criteria.UniqueResult<Cobertura>();

                    if (cobertura == null)
                    {
                        // A missing coverage is replicated on its own and queried again. If it is
                        // still absent, the location is not saved and an exception is raised.
                        replicarItemAvulsoDeRetaguardaParaCaixa("COBERTURA", idCoberturatributaria.ToString());
                        cobertura = criteria.UniqueResult<Cobertura>();

                        if (cobertura == null)
                            throw new Exception("Não foi encontrada no PFWin a Cobertura com ID = " + idCoberturatributaria.ToString());
                    }

                    objetoRetaguarda.Cobertura = cobertura;
                }

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            Sessao.Flush();
        }

        #endregion

        #region Sub Tipo Prazo

        /// <summary>
        /// Replicates a payment sub-type by numeric key, copying only its id and description. It
        /// follows the same find, delete-or-upsert and flush path as the other simple tables.
        /// </summary>
        private void processarSubtipoPrazo(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<SubtipoPrazo>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            SubtipoPrazo objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<SubtipoPrazo>(Sessao, criteria, 1);
            bool existenteRetaguarda = objetoRetaguarda != null;

            if (!existenteRetaguarda && tipo == TiposOperacaoReplicacao.Atualizacao)
                tipo = TiposOperacaoReplicacao.Insercao;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new SubtipoPrazo();
                // The entity Id comes from SUB_TIPO_PRAZO_ID; a null there yields 0.
                objetoRetaguarda.Id = dadosPF.Field<int?>("SUB_TIPO_PRAZO_ID").GetValueOrDefault();
                objetoRetaguarda.Descricao = Util.SubstringEx(dadosPF.Field<string>("DESCRICAO"), 25);

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            Sessao.Flush();
        }

        #endregion

        #region Distribuição de Tanque

        /// <summary>
        /// Replicates a fuel purchase assigned to a tank and queues a stock recalculation for that
        /// tank. int.Parse throws on a key that is not a plain integer. Unlike the other tables,
        /// the update type is not rewritten; Save versus Update depends only on whether the
        /// purchase was found.
        /// </summary>
        private void processarDistribuicaoTanque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<DistribuicaoCompraTanqueCombustivel>();
            criteria.Add(Restrictions.Eq("Id", int.Parse(id)));

            DistribuicaoCompraTanqueCombustivel objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<DistribuicaoCompraTanqueCombustivel>(Sessao, criteria, 2);
            bool existenteRetaguarda = objetoRetaguarda != null;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new DistribuicaoCompraTanqueCombustivel();
                // Tank and fuel are id-only stubs built from the row. The tank stub is given the
                // same fuel stub, so both references point to one Combustivel instance.
                objetoRetaguarda.Tanque = new Tanque() { Id = dadosPF.Field<short>("TANQUE_ID") };
                objetoRetaguarda.Id = dadosPF.Field<int>("DISTRIBUICAO_TANQUE_ID");
                objetoRetaguarda.Combustivel = new Combustivel() { Id = dadosPF.Field<short>("COMBUSTIVEL_ID") };
                objetoRetaguarda.Tanque.Combustivel = objetoRetaguarda.Combustivel;
                // Null QTDE becomes 0; DAT_MOVIMENTO is read as non-nullable and throws on null,
                // while a null TURNO_ID becomes turn 0.
                objetoRetaguarda.Quantidade = (double)dadosPF.Field<decimal?>("QTDE").GetValueOrDefault();
                objetoRetaguarda.DataCompra = dadosPF.Field<DateTime>("DAT_MOVIMENTO");
                objetoRetaguarda.Turno = dadosPF.Field<short?>("TURNO_ID").GetValueOrDefault();

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            // Recalculations are only queued outside the initial replication. The shared list is
            // created on first use. A deletion also queues one, using the date, turn and tank of
            // the purchase that was just deleted.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                if (Replicador.RecalculosEstoqueTanquePendentes == null)
                    Replicador.RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>();

                if (objetoRetaguarda != null)
                    Replicador.RecalculosEstoqueTanquePendentes.Add(new ParametrosRecalculoEstoqueTanque()
                    {
                        DataMovimento = objetoRetaguarda.DataCompra,
                        Motivo = TiposMotivoRecalculoEstoqueTanque.CompraCombustivel,
                        Turno = objetoRetaguarda.Turno,
                        Tanque = objetoRetaguarda.Tanque
                    });
            }


            // Flushes after queuing, so an item only reaches this point once the entry has been
            // added.
            Sessao.Flush();
        }

        #endregion

        #region Medição Física

        /// <summary>
        /// Replicates a physical tank measurement and mirrors it into a measurement snapshot
        /// (ConsultaMedicaoFisica) marked as the turn opening, with one item per tank and fuel.
        /// dadosPF may be null, in which case only the key lookup and deletion are possible. The
        /// update branch reads dadosPF without a check.
        /// </summary>
        private void processarMedicaoFisica(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<MedicaoFisica>();
            criteria.Add(Restrictions.Eq("PFWinId", int.Parse(id)));

            MedicaoFisica objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<MedicaoFisica>(Sessao, criteria, 2);
            bool existenteRetaguarda = objetoRetaguarda != null;

            int idTanque = 0;
            int idCombustivel = 0;

            // Fuel and tank ids may arrive boxed as short or as int, so the boxed type is checked
            // before reading. A DBNull column comes back as null from Field<object>, leaves the id
            // at 0 and makes the method throw. Any row given here must therefore carry a positive
            // fuel and tank.
            if (dadosPF != null)
            {
                object value = dadosPF.Field<object>("COMBUSTIVEL_ID");

                if (value != null)
                {
                    if (value is short)
                        idCombustivel = dadosPF.Field<short?>("COMBUSTIVEL_ID").GetValueOrDefault();
                    else
                        idCombustivel = dadosPF.Field<int?>("COMBUSTIVEL_ID").GetValueOrDefault();
                }


                if (idCombustivel <= 0)
                    throw new Exception("Medição Física sem combustível identificado. PFWin_ID = " + id);

                value = dadosPF.Field<object>("TANQUE_ID");

                if (value != null)
                {
                    if (value is short)
                        idTanque = dadosPF.Field<short?>("TANQUE_ID").GetValueOrDefault();
                    else
                        idTanque = dadosPF.Field<int?>("TANQUE_ID").GetValueOrDefault();
                }

                if (idTanque <= 0)
                    throw new Exception("Medição Física sem tanque identificado. PFWin_ID = " + id);
            }

            // When the key finds nothing, the measurement is matched by date, turn, fuel and tank
            // instead. An existing measurement for that combination is then updated instead of a
            // second one being saved. A null DAT_MOVIMENTO is matched as DateTime.MinValue here.
            if (!existenteRetaguarda && dadosPF != null)
            {
                criteria = Sessao.CreateCriteria<MedicaoFisica>();
                criteria.Add(Restrictions.Eq("DataMovimento", dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault()));
                criteria.Add(Restrictions.Eq("IdTurno", (int)dadosPF.Field<short?>("TURNO_ID").GetValueOrDefault()));
                criteria.Add(Restrictions.Eq("Combustivel.Id", idCombustivel));
                criteria.Add(Restrictions.Eq("Tanque.Id", idTanque));
                
                objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<MedicaoFisica>(Sessao, criteria, 2);
                existenteRetaguarda = objetoRetaguarda != null;
            }

            ConsultaMedicaoFisica consultaMedicaoFisica = null;

            // The snapshot lookup goes through Sistema.Sessao, not Sessao. It finds the first
            // turn-opening snapshot for the row's date and turn. Field<DateTime> and Field<short>
            // throw here on null columns, unlike the nullable reads above.
            if (dadosPF != null)
            {
                var sessao = Sistema.Sessao;

                ICriteria crt = sessao.CreateCriteria<ConsultaMedicaoFisica>().Add
                    (Restrictions.Eq("DataMovimento", dadosPF.Field<DateTime>("DAT_MOVIMENTO")))
                    .Add(Restrictions.Eq("Turno", (int)dadosPF.Field<short>("TURNO_ID")))
                    .Add(Restrictions.Eq("MedicaoAberturaTurno", true))
                    .SetMaxResults(1);

                consultaMedicaoFisica = crt.UniqueResult<ConsultaMedicaoFisica>();
            }

            // A deletion only proceeds when a local measurement was found, whether by key or by
            // the fallback match. With no row, the snapshot stays null and only the measurement is
            // deleted.
            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);

                if (consultaMedicaoFisica != null && !consultaMedicaoFisica.Itens.IsNullOrEmpty())
                {
                    ItemConsultaMedicaoFisica itemConsulta = null;

                    // Only the first snapshot item with the deleted measurement's tank and fuel
                    // ids is removed.
                    foreach (var item in consultaMedicaoFisica.Itens)
                    {
                        if (item.Tanque.Id == objetoRetaguarda.Tanque.Id && item.Combustivel.Id == objetoRetaguarda.Combustivel.Id)
                        {
                            itemConsulta = item;
                            break;
                        }
                    }

                    if (itemConsulta != null)
                    {
                        Sessao.Delete(itemConsulta);

                        // The item was deleted through the session but not removed from Itens, so
                        // a count of 1 means it was the only item and the empty snapshot goes too.
                        // With two items, only the matching one is deleted and the snapshot is
                        // kept.
                        if (consultaMedicaoFisica.Itens.Count == 1)
                            Sessao.Delete(consultaMedicaoFisica);
                    }
                }
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new MedicaoFisica();
                // The measurement's key and turn are read as non-nullable columns and throw on
                // null; the turn is widened from short to int.
                objetoRetaguarda.PFWinId = dadosPF.Field<int>("MEDICAO_FISICA_ID");
                objetoRetaguarda.DataMovimento = dadosPF.Field<DateTime>("DAT_MOVIMENTO");
                objetoRetaguarda.IdTurno = (int)dadosPF.Field<short>("TURNO_ID");

                if (idTanque <= 0)
                    objetoRetaguarda.Tanque = null;
                else
                {
                    // Tank and fuel are loaded as full entities through Sistema.Sessao, because
                    // the snapshot item below reads the tank's CodigoAutomacao.
                    Tanque tanque = Sistema.Sessao.CreateCriteria<Tanque>().Add(Restrictions.IdEq(idTanque)).UniqueResult<Tanque>();

                    if (tanque == null)
                        throw new Exception("Não foi encontrado no PFWin o Tanque com ID=" + idTanque.ToString());

                    objetoRetaguarda.Tanque = tanque;
                }

                if (idCombustivel <= 0)
                    objetoRetaguarda.Combustivel = null;
                else
                {
                    Combustivel combustivel = Sistema.Sessao.CreateCriteria<Combustivel>().Add(Restrictions.IdEq(idCombustivel)).UniqueResult<Combustivel>();

                    if (combustivel == null)
                        throw new Exception("Não foi encontrado no PFWin o Combustível com ID=" + idCombustivel.ToString());

                    objetoRetaguarda.Combustivel = combustivel;

                    // A fuel whose Tipo.Id is 4 ends the method here. The measurement is not
                    // saved, no snapshot is written, no recalculation is queued and the session is
                    // not flushed.
                    if (combustivel.Tipo.Id == 4)
                        return;
                }

                // Null quantity, density and reading become 0, and a null DAT_INCLUSAO becomes
                // DateTime.MinValue.
                objetoRetaguarda.Quantidade = (double)dadosPF.Field<decimal?>("QTDE").GetValueOrDefault();
                objetoRetaguarda.Densidade = (double)dadosPF.Field<decimal?>("DENSIDADE").GetValueOrDefault();
                objetoRetaguarda.LeituraCM = (double)dadosPF.Field<decimal?>("LEITURA_CM").GetValueOrDefault();
                objetoRetaguarda.DataInclusao = dadosPF.Field<DateTime?>("DAT_INCLUSAO").GetValueOrDefault();
                // Every measurement written by this method is marked Concluida, whether inserted
                // or updated.
                objetoRetaguarda.SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.Concluida;

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);

                bool existenteConsultaMedicaoFisica = consultaMedicaoFisica != null;

                // The snapshot's query time and reading end time both take the measurement's
                // DataInclusao. The snapshot is always flagged as the turn opening, which is what
                // lets the lookup above find it for later measurements of the same date and turn.
                consultaMedicaoFisica = consultaMedicaoFisica ?? new ConsultaMedicaoFisica();
                consultaMedicaoFisica.DataHoraConsulta = objetoRetaguarda.DataInclusao.GetValueOrDefault();
                consultaMedicaoFisica.DataHoraTerminoLeitura = consultaMedicaoFisica.DataHoraConsulta;
                consultaMedicaoFisica.DataMovimento = objetoRetaguarda.DataMovimento;
                consultaMedicaoFisica.Turno = objetoRetaguarda.IdTurno;
                consultaMedicaoFisica.TipoMedicao = TiposMedicaoTanque.Automatica;
                consultaMedicaoFisica.MedicaoAberturaTurno = true;

                if (!existenteConsultaMedicaoFisica)
                    Sessao.Save(consultaMedicaoFisica);
                else
                    Sessao.Update(consultaMedicaoFisica);

                ItemConsultaMedicaoFisica itemConsultaMedicaoFisica = null;
                bool itemJaAdicionadoEmSessao = false;

                // Looks for an existing item with the same tank and fuel ids, so each tank and
                // fuel appears once per snapshot.
                if (!consultaMedicaoFisica.Itens.IsNullOrEmpty())
                {
                    foreach (var itemConsulta in consultaMedicaoFisica.Itens)
                    {
                        if (itemConsulta.Tanque.Id == objetoRetaguarda.Tanque.Id && itemConsulta.Combustivel.Id == objetoRetaguarda.Combustivel.Id)
                        {
                            itemConsultaMedicaoFisica = itemConsulta;
                            itemJaAdicionadoEmSessao = true;
                            break;
                        }
                    }
                }

                bool existenteItemConsultaMedicaoFisica = itemConsultaMedicaoFisica != null;


                itemConsultaMedicaoFisica = itemConsultaMedicaoFisica ?? new ItemConsultaMedicaoFisica();
                // A new item's sequence is the current item count plus one; a snapshot with two
                // items gives a new tank item sequence 3. An existing item keeps its sequence.
                if (!existenteItemConsultaMedicaoFisica)
                    itemConsultaMedicaoFisica.SequenciaItem = consultaMedicaoFisica.Itens.Count + 1;
                itemConsultaMedicaoFisica.CodigoAutomacao = objetoRetaguarda.Tanque.CodigoAutomacao;
                itemConsultaMedicaoFisica.DataHoraLeitura = objetoRetaguarda.DataInclusao.GetValueOrDefault();
                itemConsultaMedicaoFisica.Tanque = objetoRetaguarda.Tanque;
                itemConsultaMedicaoFisica.Combustivel = objetoRetaguarda.Combustivel;
                // Quantidade is nullable on the measurement; a null volume becomes 0 on the item.
                itemConsultaMedicaoFisica.Volume = objetoRetaguarda.Quantidade.GetValueOrDefault();
                itemConsultaMedicaoFisica.VolumeComplementar = objetoRetaguarda.VolumeComplementar;
                itemConsultaMedicaoFisica.ConsultaMedicaoFisica = consultaMedicaoFisica;


                // Only a newly created item is added to Itens, so an item that is already in the
                // collection is not listed twice.
                if (!itemJaAdicionadoEmSessao)
                    consultaMedicaoFisica.Itens.Add(itemConsultaMedicaoFisica);
                
                if (!existenteItemConsultaMedicaoFisica)
                    Sessao.Save(itemConsultaMedicaoFisica);
                else
                    Sessao.Update(itemConsultaMedicaoFisica);

            }

            // Same queuing rule as for tank purchases, with the measurement's turn narrowed to
            // short. A deletion queues a recalculation for the deleted measurement.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                if (Replicador.RecalculosEstoqueTanquePendentes == null)
                    Replicador.RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>();

                if (objetoRetaguarda != null)
                    Replicador.RecalculosEstoqueTanquePendentes.Add(new ParametrosRecalculoEstoqueTanque()
                    {
                        DataMovimento = objetoRetaguarda.DataMovimento,
                        Motivo = TiposMotivoRecalculoEstoqueTanque.MedicaoFisica,
                        Turno = (short)objetoRetaguarda.IdTurno,
                        Tanque = objetoRetaguarda.Tanque
                    });
            }

            Sessao.Flush();
        }

        #endregion

        #region Grupo Preco Pessoa

        /// <summary>
        /// Sets or clears a person's price group. The key is '|'-separated and its fourth field is
        /// the person id. A person missing locally makes the item fail with an exception instead of
        /// being skipped.
        /// </summary>
        private void processarGrupoPrecoPessoa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            string[] campos = id.Split(new char[] { '|' });
            int idPessoa = Util.ToInt32(campos[3]);

            ICriteria criteria = Sessao.CreateCriteria<Pessoa>().Add(Restrictions.IdEq(idPessoa));
            Pessoa pessoa = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Pessoa>(Sessao, criteria, 2);
            bool existenteRetaguarda = pessoa != null;

            if (!existenteRetaguarda)
                throw new Exception("Não foi encontrada no CFWin a pessoa com ID = " + idPessoa.ToString());

            // Deletion clears the price group. When the person has none, it returns without Update
            // or Flush.
            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (pessoa.GrupoPreco == null)
                    return;

                pessoa.GrupoPreco = null;
            }
            else
            {

                // Read as non-nullable, so a null GRUPO_PRECO_ID throws. An unchanged group
                // returns early; a different one is replaced by an id-only stub.
                int idGrupoPreco = dadosPF.Field<int>("GRUPO_PRECO_ID");

                if (pessoa.GrupoPreco != null && pessoa.GrupoPreco.Id == idGrupoPreco)
                    return;

                pessoa.GrupoPreco = new GrupoPreco() { Id = idGrupoPreco };
            }

            // Both branches that reach here changed the person, so Update is always needed.
            Sessao.Update(pessoa);

            Sessao.Flush();
        }

        #endregion

        #region Bomba

        /// <summary>
        /// Replicates a pump by numeric key. BOMBA_ID is read as a short and widened to int, so the
        /// column must arrive as a short or Field throws.
        /// </summary>
        private void processarBomba(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<Bomba>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            Bomba objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Bomba>(Sessao, criteria, 1);
            bool existenteRetaguarda = objetoRetaguarda != null;

            if (!existenteRetaguarda && tipo == TiposOperacaoReplicacao.Atualizacao)
                tipo = TiposOperacaoReplicacao.Insercao;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new Bomba();
                objetoRetaguarda.Id = (int)dadosPF.Field<short>("BOMBA_ID");

                string siatiaVoz = dadosPF.Field<string>("SN_ATIVO");
                // Only "S", in any case and with surrounding spaces, marks the pump active: " s "
                // gives true, while null, "N" or anything else gives false.
                objetoRetaguarda.Ativa = siatiaVoz != null && siatiaVoz.ToUpper().Trim() == "S" ? true : false;
                objetoRetaguarda.NumeroSerie = Util.SubstringEx(dadosPF.Field<string>("NUM_SERIE"), 50);
                objetoRetaguarda.NomeFabricante = Util.SubstringEx(dadosPF.Field<string>("NOME_FABRICANTE"), 60);
                objetoRetaguarda.Modelo = Util.SubstringEx(dadosPF.Field<string>("MODELO"), 30);
                int tipoMedicao = dadosPF.Field<int?>("TIPO_MEDICAO").GetValueOrDefault();
                // TIPO_MEDICAO 1 means electronic; any other value, including a null read as 0,
                // means mechanical.
                objetoRetaguarda.TipoMedicao = tipoMedicao == 1 ? TiposMedicaoBomba.Eletronica : TiposMedicaoBomba.Mecanica;
               

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            Sessao.Flush();
        }

        #endregion

        #region Produto Nivel1 Cobertura

        /// <summary>
        /// Links a product group to a coverage. The key's second and third '|'-separated fields are
        /// the group id and the coverage id, and both are matched.
        /// </summary>
        private void processarProdutoNivel1Cobertura(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ProdutoNivel1Cobertura>();
            string[] campos = id.Split(new char[] { '|' });
            criteria.Add(Restrictions.Eq("ProdutoNivel1.Id", Util.ToInt32(campos[1])));
            criteria.Add(Restrictions.Eq("Cobertura.Id", Util.ToInt32(campos[2])));

            ProdutoNivel1Cobertura objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<ProdutoNivel1Cobertura>(Sessao, criteria, 2);
            bool existenteRetaguarda = objetoRetaguarda != null;

            if (!existenteRetaguarda && tipo == TiposOperacaoReplicacao.Atualizacao)
                tipo = TiposOperacaoReplicacao.Insercao;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new ProdutoNivel1Cobertura();

                int idGrupoProduto = dadosPF.Field<int?>("PRODUTO_NIVEL1_ID").GetValueOrDefault();

                // An id of 0 or below clears the group. A new id-only stub replaces the reference
                // only when the id differs, so an unchanged group keeps the instance already
                // loaded.
                if (idGrupoProduto <= 0)
                    objetoRetaguarda.ProdutoNivel1 = null;
                else
                {
                    if (objetoRetaguarda.ProdutoNivel1 == null || objetoRetaguarda.ProdutoNivel1.Id != idGrupoProduto)
                        objetoRetaguarda.ProdutoNivel1 = new ProdutoNivel1() { Id = idGrupoProduto };
                }

                // COBERTURA_ID is read as a short here and widened to int; the same
                // clear-or-replace rule applies to the coverage.
                int idCobertura = dadosPF.Field<short?>("COBERTURA_ID").GetValueOrDefault();

                if (idCobertura <= 0)
                    objetoRetaguarda.Cobertura = null;
                else
                {
                    if (objetoRetaguarda.Cobertura == null || objetoRetaguarda.Cobertura.Id != idCobertura)
                        objetoRetaguarda.Cobertura = new Cobertura() { Id = idCobertura };
                }

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            Sessao.Flush();
        }

        #endregion

        #region Bandeira Cartão

        /// <summary>
        /// Replicates a card brand by numeric key; its description is stored untruncated.
        /// </summary>
        private void processarBandeiraCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<BandeiraCartao>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            BandeiraCartao objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<BandeiraCartao>(Sessao, criteria, 1);
            bool existenteRetaguarda = objetoRetaguarda != null;

            if (!existenteRetaguarda && tipo == TiposOperacaoReplicacao.Atualizacao)
                tipo = TiposOperacaoReplicacao.Insercao;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new BandeiraCartao();
                object idRegistro = dadosPF.Field<object>("BANDEIRA_CARTAO_ID");

                // A boxed short cannot be unboxed straight to int, so the id column's runtime type
                // is checked first. Any type other than short or int throws.
                if (idRegistro is short)
                    objetoRetaguarda.Id = (int)((short)idRegistro);
                else
                    objetoRetaguarda.Id = (int)idRegistro;

                objetoRetaguarda.Descricao = dadosPF.Field<string>("DESCRICAO");
                // Read as non-nullable, so a null COD_BANDEIRA_SEFAZ throws and the brand is not
                // saved.
                objetoRetaguarda.Cod_Bandeira_Sefaz = dadosPF.Field<int>("COD_BANDEIRA_SEFAZ");

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            Sessao.Flush();
        }

        #endregion

        #region Rede administradora

        /// <summary>
        /// Replicates a card network by numeric key, copying its id and untruncated description.
        /// </summary>
        private void processarRedeAdministradoraCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<RedeAdministradoraCartao>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            RedeAdministradoraCartao objetoRetaguarda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<RedeAdministradoraCartao>(Sessao, criteria, 1);
            bool existenteRetaguarda = objetoRetaguarda != null;

            if (!existenteRetaguarda && tipo == TiposOperacaoReplicacao.Atualizacao)
                tipo = TiposOperacaoReplicacao.Insercao;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!existenteRetaguarda)
                    return;

                Sessao.Delete(objetoRetaguarda);
            }
            else
            {
                objetoRetaguarda = objetoRetaguarda ?? new RedeAdministradoraCartao();

                // As with card brands, the id may arrive boxed as short or int and is unboxed by
                // its actual type.
                object idRegistro = dadosPF.Field<object>("REDE_ADMINISTRADORA_CARTAO_ID");

                if (idRegistro is short)
                    objetoRetaguarda.Id = (int)((short)idRegistro);
                else
                    objetoRetaguarda.Id = (int)idRegistro;

                objetoRetaguarda.Descricao = dadosPF.Field<string>("DESCRICAO");

                if (!existenteRetaguarda)
                    Sessao.Save(objetoRetaguarda);
                else
                    Sessao.Update(objetoRetaguarda);
            }

            Sessao.Flush();
        }

        #endregion

        #region Tabelas que recebem replicações vindas do PFWin

        #region RESTRICAO DE PESSOA

        /// <summary>
        /// Maps a back-office restriction on a person onto the local person's Restricao flag. The
        /// key is the person id. A person not present locally is silently skipped, unlike
        /// processarGrupoPrecoPessoa, which throws.
        /// </summary>
        private void processarRestricaoPessoa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<Pessoa>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            Pessoa pessoa = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Pessoa>(Sessao, criteria, 4);
            bool existenteRetaguarda = pessoa != null;

            if (!existenteRetaguarda)
                return;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
                pessoa.Restricao = false;//se exclui a pessoa na retaguarda a coluna é RESTRICAO é nula por isso seta FALSE,
            else
                pessoa.Restricao = true;

            // Update and Flush run even when the flag already held the same value.
            Sessao.Update(pessoa);
            Sessao.Flush();

        }

        #endregion

        #endregion
    }
}
