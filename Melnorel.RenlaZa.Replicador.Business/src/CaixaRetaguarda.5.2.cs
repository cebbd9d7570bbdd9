/*
 * These methods apply one replicated back-office row, from the PFWin system, to the local database
 * through the NHibernate session `Sessao`. Each handles one kind of record and follows the same
 * pattern. It finds the local entity from the key string `id`, and whether that entity exists
 * decides between Save and Update. An `Excluir` operation deletes only a record that exists. Any
 * other operation copies the row's columns onto the entity. A referenced entity missing locally is
 * fetched individually with `replicarItemAvulsoDeRetaguardaParaCaixa` and queried again, and the
 * method throws if it is still absent. Tank deliveries and tank readings also queue stock
 * recalculations on `Replicador.RecalculosEstoqueTanquePendentes`, except during initial
 * replication.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using System.Data;
using NHibernate;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using NHibernate.Cfg;
using NHibernate.Cfg.MappingSchema;
using Melnorel.RenlaZa.Business;
using FirebirdSql.Data.FirebirdClient;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Synchronizes a product's stock-by-location record. The record is looked up by product
        /// alone, and only the first match is taken, so one local record per product is what gets
        /// inserted, updated or deleted.
        /// </summary>
        private void processarLocalEstoqueProduto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<EstoqueProdutoLocal>();

            // The key is pipe-separated, and element 1 holds the product id; for example "a|15"
            // targets the product with id 15.
            string[] idSeparado = id.Split('|');
            criteria.Add(Restrictions.Eq("Produto.Id", Util.ToInt32(idSeparado[1])));

            criteria.SetMaxResults(1);

            EstoqueProdutoLocal local = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<EstoqueProdutoLocal>(Sessao, criteria, 2);

            // The record's existence, not `tipo`, later decides between Save and Update, so an
            // `Atualizar` for a missing record still inserts.
            bool update = local != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                // Deleting a record that does not exist is a no-op and returns without flushing.
                if (!update) return;
                Sessao.Delete(local);
            }
            else
            {
                // Null columns become 0 through `GetValueOrDefault`, so a null QTDE compares and
                // stores as 0.
                double quantidade = (double)Replicador.Field<decimal?>(dadosPF, "QTDE").GetValueOrDefault();
                double quantidadeReposicao = (double)Replicador.Field<decimal?>(dadosPF, "QTDE_REPOSICAO").GetValueOrDefault();
                short ordemExposicao = Replicador.Field<short?>(dadosPF, "ORDEM_EXPOSICAO").GetValueOrDefault();
                int localEstoqueId = Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID").GetValueOrDefault();

                //Algumas vezes o evento onRecorded executa pretendendo atualizar o registro e sem perceber que nada mudou!
                if (update && local.Quantidade == quantidade && local.QuantidadeReposicao == quantidadeReposicao && local.OrdemExposicao == ordemExposicao)
                {
                    // The row counts as unchanged when neither side has a location (local null or
                    // id ≤ 0, row id ≤ 0), or when both name the same id. For example, a local
                    // location 3 with LOCAL_ESTOQUE_ID 3 and equal quantities returns without any
                    // write.
                    if (((local.LocalEstoque == null || local.LocalEstoque.Id <= 0) && localEstoqueId <= 0) ||
                        (local.LocalEstoque != null && local.LocalEstoque.Id == localEstoqueId)
                        )
                    {
                        return;
                    }
                }

                if (!update)
                {
                    // A new record takes its product from the PRODUTO_ID column as a reference
                    // carrying only the id, not from the key string.
                    local = new EstoqueProdutoLocal();
                    local.Produto = new Produto() { Id = Replicador.Field<int>(dadosPF, "PRODUTO_ID") };
                }

                // A missing or non-positive location id clears the association instead of looking
                // anything up.
                if (localEstoqueId <= 0)
                {
                    local.LocalEstoque = null;
                }
                else
                {
                    criteria = Sessao.CreateCriteria<LocalEstoque>();
                    criteria.Add(Restrictions.IdEq(localEstoqueId));

                    LocalEstoque localEstoque = criteria.UniqueResult<LocalEstoque>();

                    if (localEstoque == null)
                    {
                        // The location is not present locally, so it is pulled individually from
                        // the back office by table name and id, and the same criteria are run
                        // again. A second miss raises an exception, which aborts this row before
                        // anything is saved.
                        this.replicarItemAvulsoDeRetaguardaParaCaixa("LOCAL_ESTOQUE", localEstoqueId.ToString());
                        localEstoque = criteria.UniqueResult<LocalEstoque>();

                        if (localEstoque == null)
                        {
                            throw new Exception("Não foi encontrado no PFWin o Local de Estoque com ID=" + localEstoqueId.ToString());
                        }
                    }

                    local.LocalEstoque = localEstoque;
                }

                // Values are written for both new and existing records, after the location has
                // been resolved.
                local.Quantidade = quantidade;
                local.QuantidadeReposicao = quantidadeReposicao;
                local.OrdemExposicao = ordemExposicao;

                if (!update)
                {
                    Sessao.Save(local);
                }
                else
                {
                    Sessao.Update(local);
                }
            }

            // Pushes the pending Save, Update or Delete to the database before the next row is
            // processed.
            Sessao.Flush();
        }

        /// <summary>
        /// Synchronizes a stock location whose key string is its numeric id. The location's
        /// coverage is resolved with the same fetch-and-retry pattern used for locations above.
        /// </summary>
        private void processarLocalEstoque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<LocalEstoque>();

            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            LocalEstoque local = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<LocalEstoque>(Sessao, criteria, 1);

            bool update = local != null;

            // An update for a record that does not exist locally becomes an insert, so an update
            // arriving first still creates the location.
            if (!update && tipo == TiposOperacaoReplicacao.Atualizar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!update) return;
                Sessao.Delete(local);
            }
            else
            {
                local = local ?? new LocalEstoque();
                // The entity id comes from the LOCAL_ESTOQUE_ID column rather than from the key
                // string, and a null column yields 0.
                local.Id = Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID").GetValueOrDefault();
                // The description goes through `Util.SubstringEx` with a limit of 25.
                local.Descricao = Util.SubstringEx(Replicador.Field<string>(dadosPF, "DESCRICAO"), 25);
                int coberturaId = Replicador.Field<int>(dadosPF, "COBERTURA_ID");
                // A coverage id of 0 or less clears the coverage.
                if (coberturaId <= 0)
                {
                    local.Cobertura = null;
                }
                else
                {
                    criteria = Sessao.CreateCriteria<Cobertura>();
                    criteria.Add(Restrictions.IdEq(coberturaId));

                    Cobertura cobertura = criteria.UniqueResult<Cobertura>();

                    if (cobertura == null)
                    {
                        // A coverage missing locally is replicated on demand and queried again. If
                        // it is still missing, the method throws before the location is saved.
                        this.replicarItemAvulsoDeRetaguardaParaCaixa("COBERTURA", coberturaId.ToString());
                        cobertura = criteria.UniqueResult<Cobertura>();

                        if (cobertura == null)
                        {
                            throw new Exception("Não foi encontrada no PFWin a Cobertura com ID = " + coberturaId.ToString());
                        }
                    }

                    local.Cobertura = cobertura;
                }

                if (!update)
                {
                    Sessao.Save(local);
                }
                else
                {
                    Sessao.Update(local);
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Synchronizes a term subtype. This is the simplest form of the pattern: an id lookup,
        /// `Atualizar` turned into `Incluir` when the record is missing, a delete when the record
        /// exists, and otherwise a copy of the id and the description.
        /// </summary>
        private void processarSubtipoPrazo(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<SubtipoPrazo>();

            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            SubtipoPrazo subtipoPrazo = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<SubtipoPrazo>(Sessao, criteria, 1);

            bool update = subtipoPrazo != null;

            if (!update && tipo == TiposOperacaoReplicacao.Atualizar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!update) return;
                Sessao.Delete(subtipoPrazo);
            }
            else
            {
                subtipoPrazo = subtipoPrazo ?? new SubtipoPrazo();
                // As with locations, the id comes from the row column, and a null column becomes
                // 0.
                subtipoPrazo.Id = Replicador.Field<int?>(dadosPF, "SUB_TIPO_PRAZO_ID").GetValueOrDefault();
                subtipoPrazo.Descricao = Util.SubstringEx(Replicador.Field<string>(dadosPF, "DESCRICAO"), 25);

                if (!update)
                {
                    Sessao.Save(subtipoPrazo);
                }
                else
                {
                    Sessao.Update(subtipoPrazo);
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Synchronizes a fuel purchase distributed to a tank, then queues a stock recalculation
        /// for the affected date, turn and tank.
        /// </summary>
        private void processarDistribuicaoTanque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<DistribuicaoCompraTanqueCombustivel>();

            // `int.Parse` throws on a non-numeric key string instead of returning a default.
            criteria.Add(Restrictions.Eq("Id", int.Parse(id)));

            DistribuicaoCompraTanqueCombustivel distribuicao = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<DistribuicaoCompraTanqueCombustivel>(Sessao, criteria, 2);

            bool update = distribuicao != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!update) return;
                Sessao.Delete(distribuicao);
            }
            else
            {
                distribuicao = distribuicao ?? new DistribuicaoCompraTanqueCombustivel();

                // The tank and fuel are references built from the short id columns, not loaded
                // entities. The tank's fuel is set to that same fuel object, so both point to one
                // instance.
                distribuicao.Tanque = new Tanque() { Id = (int)Replicador.Field<short>(dadosPF, "TANQUE_ID") };

                distribuicao.Id = Replicador.Field<int>(dadosPF, "DISTRIBUICAO_TANQUE_ID");
                distribuicao.Combustivel = new Combustivel() { Id = (int)Replicador.Field<short>(dadosPF, "COMBUSTIVEL_ID") };
                distribuicao.Tanque.Combustivel = distribuicao.Combustivel;
                distribuicao.Quantidade = (double)Replicador.Field<decimal?>(dadosPF, "QTDE").GetValueOrDefault();
                // DAT_MOVIMENTO is read as a non-nullable date and becomes the purchase date used
                // for the recalculation below.
                distribuicao.DataCompra = Replicador.Field<DateTime>(dadosPF, "DAT_MOVIMENTO");
                distribuicao.Turno = Replicador.Field<short?>(dadosPF, "TURNO_ID").GetValueOrDefault();


                if (!update)
                {
                    Sessao.Save(distribuicao);
                }
                else
                {
                    Sessao.Update(distribuicao);
                }
            }

            // During initial replication no recalculation is queued. Otherwise the pending list is
            // created on first use and receives one entry per processed delivery.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                if (Replicador.RecalculosEstoqueTanquePendentes == null)
                {
                    Replicador.RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>();
                }

                // For a delete, the deleted record's own date, turn and tank are queued, so stock
                // is recalculated for the movement that was removed.
                if (distribuicao != null)
                {
                    Replicador.RecalculosEstoqueTanquePendentes.Add(new ParametrosRecalculoEstoqueTanque() { DataMovimento = distribuicao.DataCompra, Motivo = TiposMotivoRecalculoEstoqueTanque.ReceberCombustivel, Turno = distribuicao.Turno, Tanque = distribuicao.Tanque });
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Synchronizes a physical tank reading. It also keeps a matching line in the turn-opening
        /// reading consultation for the same date and turn, and queues a stock recalculation.
        /// </summary>
        private void processarMedicaoFisica(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<MedicaoFisica>();

            // Existing readings are matched by `PFWinId`, the back-office id, rather than by the
            // local primary key.
            criteria.Add(Restrictions.Eq("PFWinId", int.Parse(id)));

            MedicaoFisica medicao = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<MedicaoFisica>(Sessao, criteria, 2);

            bool update = medicao != null;
            int tanqueId = 0;
            int combustivelId = 0;


            // The row may be null, in which case fuel and tank stay 0 and the column checks are
            // skipped.
            if (dadosPF != null)
            {
                //Esse campo mudou de tipo, ao longo do tempo, de short para integer.
                object valor = Replicador.Field<object>(dadosPF, "COMBUSTIVEL_ID");

                // The column's runtime type is tested first, so that it is read as a nullable
                // short or a nullable int to match. For example, a boxed short 4 gives
                // `combustivelId` = 4.
                if (valor != null)
                {
                    if (valor is short)
                    {
                        combustivelId = Replicador.Field<short?>(dadosPF, "COMBUSTIVEL_ID").GetValueOrDefault();
                    }
                    else
                    {
                        combustivelId = Replicador.Field<int?>(dadosPF, "COMBUSTIVEL_ID").GetValueOrDefault();
                    }
                }

                // A reading without a positive fuel id is rejected, and the key string goes into
                // the message.
                if (combustivelId <= 0)
                {
                    throw new Exception("Medição Física sem combustível identificado. PFWin_ID = " + id);
                }

                valor = Replicador.Field<object>(dadosPF, "TANQUE_ID");

                if (valor != null)
                {
                    //Esse campo mudou de tipo, ao longo do tempo, de short para integer.
                    if (valor is short)
                    {
                        tanqueId = Replicador.Field<short?>(dadosPF, "TANQUE_ID").GetValueOrDefault();
                    }
                    else
                    {
                        tanqueId = Replicador.Field<int?>(dadosPF, "TANQUE_ID").GetValueOrDefault();
                    }
                }

                // Likewise, a reading must name a positive tank id.
                if (tanqueId <= 0)
                {
                    throw new Exception("Medição Física sem tanque identificado. PFWin_ID = " + id);
                }
            }

            // When no record has this `PFWinId`, a record with the same date, turn, fuel and tank
            // is adopted instead. Its `PFWinId` is then overwritten below, so the same reading is
            // not inserted twice.
            if (!update && dadosPF != null)
            {
                criteria = Sessao.CreateCriteria<MedicaoFisica>();

                criteria.Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault()));
                criteria.Add(Restrictions.Eq("IdTurno", (int)Replicador.Field<short?>(dadosPF, "TURNO_ID").GetValueOrDefault()));
                criteria.Add(Restrictions.Eq("Combustivel.Id", combustivelId));
                criteria.Add(Restrictions.Eq("Tanque.Id", tanqueId));
                medicao = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<MedicaoFisica>(Sessao, criteria, 2);
                update = medicao != null;
            }

            ConsultaMedicaoFisica consulta = null;

            // Finds the first consultation flagged as a turn-opening reading for this date and
            // turn. The save branch marks the consultations it creates the same way, so later rows
            // for that turn find them.
            if (dadosPF != null)
            {
                consulta = Sistema.Sessao.CreateCriteria<ConsultaMedicaoFisica>().
                        Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime>(dadosPF, "DAT_MOVIMENTO"))).
                        Add(Restrictions.Eq("Turno", (int)Replicador.Field<short>(dadosPF, "TURNO_ID"))).
                        Add(Restrictions.Eq("MedicaoAberturaTurno", true)).
                        SetMaxResults(1).
                        UniqueResult<ConsultaMedicaoFisica>();
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!update) return;
                Sessao.Delete(medicao);

                //Ao apagar a medição física situação do tanque, deleta também o item de consulta de medição física que corresponda a esse tanque e essa medição, se houver.
                if (consulta != null && !Util.IsNullOrEmpty(consulta.Itens))
                {
                    ItemConsultaMedicaoFisica item = null;

                    foreach (ItemConsultaMedicaoFisica i in consulta.Itens)
                    {
                        if (i.Tanque.Id == medicao.Tanque.Id && i.Combustivel.Id == medicao.Combustivel.Id)
                        {
                            item = i;
                            break;
                        }
                    }

                    if (item != null)
                    {
                        Sessao.Delete(item);

                        // The consultation's item count is checked after the line has been passed
                        // to Delete. When it reads 1, the whole consultation is deleted along with
                        // it.
                        if (consulta.Itens.Count == 1)
                        {
                            Sessao.Delete(consulta);
                        }
                    }
                }
            }
            else
            {
                // The turn is stored as an int, and it is cast back to short when the
                // recalculation is queued.
                medicao = medicao ?? new MedicaoFisica();
                medicao.PFWinId = Replicador.Field<int>(dadosPF, "MEDICAO_FISICA_ID");
                medicao.DataMovimento = Replicador.Field<DateTime>(dadosPF, "DAT_MOVIMENTO");
                medicao.IdTurno = (int)Replicador.Field<short>(dadosPF, "TURNO_ID");

                if (tanqueId <= 0)
                {
                    medicao.Tanque = null;
                }
                else
                {
                    // The tank is loaded through `Sistema.Sessao` with no on-demand replication,
                    // so an unknown tank id leaves `Tanque` null.
                    Tanque tanque = Sistema.Sessao.CreateCriteria<Tanque>().
                              Add(Restrictions.IdEq(tanqueId)).
                              UniqueResult<Tanque>();

                    medicao.Tanque = tanque;
                }

                if (combustivelId <= 0)
                {
                    medicao.Combustivel = null;
                }
                else
                {
                    Combustivel combustivel = Sistema.Sessao.CreateCriteria<Combustivel>().
                              Add(Restrictions.IdEq(combustivelId)).
                              UniqueResult<Combustivel>();

                    // A fuel missing locally is replicated on demand and loaded again, and the
                    // method throws if it is still absent.
                    if (combustivel == null)
                    {
                        this.replicarItemAvulsoDeRetaguardaParaCaixa("COMBUSTIVEL", combustivelId.ToString());
                        combustivel = Sistema.Sessao.CreateCriteria<Combustivel>().
                                  Add(Restrictions.IdEq(combustivelId)).
                                  UniqueResult<Combustivel>();

                        if (combustivel == null)
                        {
                            throw new Exception("Não foi encontrado no PFWin o Combustível com ID = " + combustivelId.ToString());
                        }
                    }

                    medicao.Combustivel = combustivel;

                    //Se for GNV não tem nada.
                    if (combustivel.Tipo.Id == (int)TiposCombustivel.GNV)
                    {
                        return;
                    }
                }

                medicao.Quantidade = (double)Replicador.Field<decimal?>(dadosPF, "QTDE").GetValueOrDefault();
                medicao.Densidade = (double)Replicador.Field<decimal?>(dadosPF, "DENSIDADE").GetValueOrDefault();
                medicao.LeituraCM = (double)Replicador.Field<decimal?>(dadosPF, "LEITURA_CM").GetValueOrDefault();
                medicao.DataInclusao = Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUSAO").GetValueOrDefault();
                // Null quantity, density and level columns become 0. The record is flagged
                // `NaoNecessitaReplicar`.
                medicao.SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.NaoNecessitaReplicar;

                if (!update)
                {
                    Sessao.Save(medicao);
                }
                else
                {
                    Sessao.Update(medicao);
                }

                // The consultation found earlier is reused, or a new one is created. Its start and
                // end reading times both equal the reading's inclusion time, and it is typed as
                // automation and marked as turn opening.
                bool updateConsulta = consulta != null;
                consulta = consulta ?? new ConsultaMedicaoFisica();
                consulta.DataHoraConsulta = medicao.DataInclusao.GetValueOrDefault();
                consulta.DataHoraTerminoLeitura = consulta.DataHoraConsulta;
                consulta.DataMovimento = medicao.DataMovimento;
                consulta.Turno = medicao.IdTurno;
                consulta.TipoMedicao = TiposMedicaoTanque.Automacao;
                consulta.MedicaoAberturaTurno = true;

                if (!updateConsulta)
                {
                    Sessao.Save(consulta);
                }
                else
                {
                    Sessao.Update(consulta);
                }

                //Verifica se deve criar ou atualizar o item da consulta referente a medição física situação do tanque.
                ItemConsultaMedicaoFisica itemConsultaMedicao = null;
                bool updateItem = false;

                if (!Util.IsNullOrEmpty(consulta.Itens))
                {
                    // The line to update is the first one with the same tank and fuel as the
                    // reading.
                    foreach (ItemConsultaMedicaoFisica i in consulta.Itens)
                    {
                        if (i.Tanque.Id == medicao.Tanque.Id && i.Combustivel.Id == medicao.Combustivel.Id)
                        {
                            itemConsultaMedicao = i;
                            updateItem = true;
                            break;
                        }
                    }
                }

                updateItem = itemConsultaMedicao != null;
                itemConsultaMedicao = itemConsultaMedicao ?? new ItemConsultaMedicaoFisica();
                // A new line gets the next sequence number after the current count; with 2
                // existing lines, the new one is numbered 3.
                if (!updateItem)
                {
                    itemConsultaMedicao.SequenciaItem = consulta.Itens.Count + 1;
                }
                itemConsultaMedicao.CodigoAutomacao = medicao.Tanque.CodigoAutomacao;
                itemConsultaMedicao.DataHoraLeitura = medicao.DataInclusao.GetValueOrDefault();
                itemConsultaMedicao.Tanque = medicao.Tanque;
                itemConsultaMedicao.Combustivel = medicao.Combustivel;
                itemConsultaMedicao.Volume = medicao.Quantidade.GetValueOrDefault();
                itemConsultaMedicao.VolumeComplementar = medicao.VolumeComplementar;
                // The line is linked to the consultation, and a new line is added to
                // `consulta.Itens`, before the line is saved.
                itemConsultaMedicao.ConsultaMedicaoFisica = consulta;

                if (!updateItem)
                {
                    consulta.Itens.Add(itemConsultaMedicao);
                }

                if (!updateItem)
                {
                    Sessao.Save(itemConsultaMedicao);
                }
                else
                {
                    Sessao.Update(itemConsultaMedicao);
                }
            }

            // Queues an electronic-reading recalculation for the reading's date, turn and tank.
            // This is skipped during initial replication, and the list is created on first use.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                if (Replicador.RecalculosEstoqueTanquePendentes == null)
                {
                    Replicador.RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>();
                }

                if (medicao != null)
                {
                    Replicador.RecalculosEstoqueTanquePendentes.Add(new ParametrosRecalculoEstoqueTanque() { DataMovimento = medicao.DataMovimento, Motivo = TiposMotivoRecalculoEstoqueTanque.LeituraEletronica, Turno = (short)medicao.IdTurno, Tanque = medicao.Tanque });
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Sets or clears a person's price group. The person must already exist locally, otherwise
        /// an exception is thrown. Only the person is updated; the group itself is not created.
        /// </summary>
        private void processarGrupoPrecoPessoa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The key is pipe-separated, and element 3 holds the person id.
            string[] idSeparado = id.Split('|');
            int pessoaId = Util.ToInt32(idSeparado[3]);

            ICriteria criteria = Sessao.CreateCriteria<Pessoa>().
                                Add(Restrictions.IdEq(pessoaId));

            Pessoa pessoa = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Pessoa>(Sessao, criteria, 2);

            if (pessoa == null)
            {
                throw new Exception("Não foi encontrada no CFWin a pessoa com ID = " + pessoaId.ToString());
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                // Clearing a group that is already empty, or setting the group the person already
                // has, returns without updating or flushing.
                if (pessoa.GrupoPreco == null) return;
                pessoa.GrupoPreco = null;
            }
            else
            {
                int grupoPrecoId = Replicador.Field<int>(dadosPF, "GRUPO_PRECO_ID");

                if (pessoa.GrupoPreco != null && pessoa.GrupoPreco.Id == grupoPrecoId) return;

                // The group is assigned as a reference carrying only its id, taken from
                // GRUPO_PRECO_ID.
                pessoa.GrupoPreco = new GrupoPreco() { Id = grupoPrecoId };
            }

            Sessao.Update(pessoa);
            Sessao.Flush();
        }

        /// <summary>
        /// Synchronizes a fuel pump. When `apenasAlterarCamposNaoControladosPeloPAFECF` is true,
        /// only the descriptive columns of pumps that already exist locally are changed.
        /// </summary>
        private void processarBomba(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo, bool apenasAlterarCamposNaoControladosPeloPAFECF)
        {
            //Na Retaguarda as bombas são cadastradas. No caixa, são geradas automaticamente a partir das encontradas no arquivo setup.xml.
            //Somente então posteriormente os dados enviados pelo PFWin é que são replicados.
            //Acontece que apenas algumas colunas são efetivamente controladas pelo caixa, pois ele controla também quais bombas, bicos e decimais
            //estarão efetivamente visíveis e acessíveis na PAF-ECF.
            if (apenasAlterarCamposNaoControladosPeloPAFECF && tipo == TiposOperacaoReplicacao.Excluir) return;

            ICriteria criteria = Sessao.CreateCriteria<Bomba>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            Bomba bomba = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Bomba>(Sessao, criteria, 1);

            bool update = bomba != null;

            // In restricted mode, a pump missing locally is never created.
            if (apenasAlterarCamposNaoControladosPeloPAFECF && !update) return;

            if (!update && tipo == TiposOperacaoReplicacao.Atualizar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!update) return;
                Sessao.Delete(bomba);
            }
            else
            {
                bomba = bomba ?? new Bomba();

                // In restricted mode the id and the active flag stay as they are locally.
                // Otherwise SN_ATIVO counts as active only when it equals "S" after trimming and
                // upper-casing, so " s " is active and null or "N" is not.
                if (!apenasAlterarCamposNaoControladosPeloPAFECF)
                {
                    bomba.Id = (int)Replicador.Field<short>(dadosPF, "BOMBA_ID");
                    string ss = Replicador.Field<string>(dadosPF, "SN_ATIVO");
                    bomba.Ativa = ss != null && ss.ToUpper().Trim() == "S";
                }

                // Serial number, maker and model go through `Util.SubstringEx` with limits of 50,
                // 60 and 30.
                bomba.NumeroSerie = Util.SubstringEx(Replicador.Field<string>(dadosPF, "NUM_SERIE"), 50);
                bomba.NomeFabricante = Util.SubstringEx(Replicador.Field<string>(dadosPF, "NOME_FABRICANTE"), 60);
                bomba.Modelo = Util.SubstringEx(Replicador.Field<string>(dadosPF, "MODELO"), 30);

                int tipoMedicao = Replicador.Field<int?>(dadosPF, "TIPO_MEDICAO").GetValueOrDefault();

                // Only a TIPO_MEDICAO equal to the `Continua` value maps to `Continua`. Any other
                // value, including a null column read as 0, maps to `PulseAFIP`, unless 0 is
                // itself that value.
                bomba.TipoMedicao = tipoMedicao == (int)TiposMedicaoBomba.Continua ? TiposMedicaoBomba.Continua : TiposMedicaoBomba.PulseAFIP;

                if (!update)
                {
                    Sessao.Save(bomba);
                }
                else
                {
                    Sessao.Update(bomba);
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Synchronizes the link between a level-1 product and a coverage, keyed by both ids.
        /// </summary>
        private void processarProdutoNivel1Cobertura(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ProdutoNivel1Cobertura>();

            // The key is pipe-separated: element 1 is the level-1 product id and element 2 is the
            // coverage id, and both must match.
            string[] idSeparado = id.Split('|');
            criteria.Add(Restrictions.Eq("ProdutoNivel1.Id", Util.ToInt32(idSeparado[1])));
            criteria.Add(Restrictions.Eq("Cobertura.Id", Util.ToInt32(idSeparado[2])));

            ProdutoNivel1Cobertura produtoCobertura = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<ProdutoNivel1Cobertura>(Sessao, criteria, 2);

            bool update = produtoCobertura != null;

            if (!update && tipo == TiposOperacaoReplicacao.Atualizar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!update) return;
                Sessao.Delete(produtoCobertura);
            }
            else
            {
                produtoCobertura = produtoCobertura ?? new ProdutoNivel1Cobertura();

                int produtoNivel1Id = Replicador.Field<int?>(dadosPF, "PRODUTO_NIVEL1_ID").GetValueOrDefault();

                // Non-positive ids clear the reference. A new id-only reference is built only when
                // the id differs, so an unchanged reference is kept as loaded.
                if (produtoNivel1Id <= 0)
                {
                    produtoCobertura.ProdutoNivel1 = null;
                }
                else if (produtoCobertura.ProdutoNivel1 == null || produtoCobertura.ProdutoNivel1.Id != produtoNivel1Id)
                {
                    produtoCobertura.ProdutoNivel1 = new ProdutoNivel1() { Id = produtoNivel1Id };
                }

                // COBERTURA_ID is read here as a nullable short and widened to int.
                int coberturaId = Replicador.Field<short?>(dadosPF, "COBERTURA_ID").GetValueOrDefault();
                if (coberturaId <= 0)
                {
                    produtoCobertura.Cobertura = null;
                }
                else if (produtoCobertura.Cobertura == null || produtoCobertura.Cobertura.Id != coberturaId)
                {
                    produtoCobertura.Cobertura = new Cobertura() { Id = coberturaId };
                }

                if (!update)
                {
                    Sessao.Save(produtoCobertura);
                }
                else
                {
                    Sessao.Update(produtoCobertura);
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Synchronizes a card brand by its numeric id, turning an update of a missing brand into
        /// an insert.
        /// </summary>
        private void processarBandeiraCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<BandeiraCartao>();
            criteria.Add(Restrictions.IdEq(Util.ToInt32(id)));

            BandeiraCartao bandeira = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<BandeiraCartao>(Sessao, criteria, 1);

            bool update = bandeira != null;

            if (!update && tipo == TiposOperacaoReplicacao.Atualizar)
            {
                tipo = TiposOperacaoReplicacao.Incluir;
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!update) return;
                Sessao.Delete(bandeira);
            }
            else
            {
                bandeira = bandeira ?? new BandeiraCartao();
                // BANDEIRA_CARTAO_ID may hold a short or an int, so it is read as an object and
                // unboxed according to its runtime type. A boxed short 7 becomes 7 through the
                // short cast.
                object bandeiraId = Replicador.Field<object>(dadosPF, "BANDEIRA_CARTAO_ID");
                //Esse campo mudou de tipo, ao longo do tempo, de short para integer.
                if (bandeiraId is short)
                {
                    bandeira.Id = (int)(short)bandeiraId;
                }
                else
                {
                    bandeira.Id = (int)bandeiraId;
                }

                // The description is copied as it is, with no length limit applied.
                bandeira.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

                if (!update)
                {
                    Sessao.Save(bandeira);
                }
                else
                {
                    Sessao.Update(bandeira);
                }
            }

            Sessao.Flush();
        }

    }
}
