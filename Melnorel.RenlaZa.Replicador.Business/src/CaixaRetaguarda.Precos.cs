/*
 * Replicates one back-office row into the checkout database for each of three kinds of record:
 * fuel prices, per-nozzle fuel prices and special prices. Each method gets a row (or only an id
 * for deletes) and an operation type. It looks up the matching local record with an NHibernate
 * criteria and then deletes it, inserts a new one or updates it in place. Every path that changes
 * data ends with a session Flush. Nozzle prices find their parent fuel price by its PFWinId.
 * Special prices may first pull a missing person or price group from the back office before they
 * are saved.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using NHibernate.Criterion;
using System.Data;
using System;
using NHibernate;
using System.Data.OleDb;
using System.ServiceProcess;
using System.Timers;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        private void processarPrecoCombustivel(DataRow dadosPF, string id, Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao tipo)
        {
            // A delete needs only the id, so a null row is rejected only for inserts and updates.
            if (dadosPF == null && tipo != Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Apagar)
            {
                Util.GerarLog(TiposLog.Erro, "Abortando replicação de PRECO_COMBUSTIVEL. Dados PFWin = NULL");
                return;
            }

            ICriteria c;

            // Deletes match on the back-office key parsed from id. Inserts and updates match on
            // fuel, movement date and turn instead, so a local record whose PFWinId differs is
            // still found and relinked.
            if (tipo == Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Apagar)
                c = Sessao.CreateCriteria<PrecoCombustivel>().Add(Restrictions.Eq("PFWinId", Util.ToInt32(id)));
            else
            {
                // A null DAT_MOVIMENTO becomes DateTime.MinValue through GetValueOrDefault, and
                // the lookup then matches records stored with that value.
                var dataMovimento = dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault();
                // Field<short> throws InvalidCastException if the column is DBNull, so
                // COMBUSTIVEL_ID and TURNO_ID must be filled.
                var combustivel = dadosPF.Field<short>("COMBUSTIVEL_ID");
                var turno = dadosPF.Field<short>("TURNO_ID");

                c = Sessao.CreateCriteria<PrecoCombustivel>().Add(Restrictions.Eq("Combustivel.Id", (int)combustivel)).Add(Restrictions.Eq("DataMovimento", dataMovimento)).Add(Restrictions.Eq("Turno", turno));
            }

            // UniqueResult returns null when nothing matches and throws when more than one record
            // matches the criteria.
            var precoCombustivel = c.UniqueResult<PrecoCombustivel>();

            var existePreco = precoCombustivel != null;

            if (tipo == Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Apagar)
            {
                if (existePreco)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.Excluir));
            }
            else
            {
                // A record flagged CadastradoPDV is only patched where it differs. A new record,
                // or an existing one without the flag, is fully overwritten in the else branch.
                if (existePreco && precoCombustivel.CadastradoPDV)
                {
                    // The decimal? columns are converted to double? with null kept, so the
                    // comparison below can tell a null price from 0.
                    var precoCusto = dadosPF.Field<decimal?>("PRC_CUSTO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_CUSTO").GetValueOrDefault();
                    var precoVendaVista = dadosPF.Field<decimal?>("PRC_VEN_VISTA") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_VEN_VISTA").GetValueOrDefault();
                    var precoVendaPrazo = dadosPF.Field<decimal?>("PRC_VEN_PRAZO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_VEN_PRAZO").GetValueOrDefault();
                    var precoVendaPromocao = dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO").GetValueOrDefault();
                    var valorComissao = dadosPF.Field<decimal?>("VAL_COMISSAO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("VAL_COMISSAO").GetValueOrDefault();
                    var percentualComissao = dadosPF.Field<decimal?>("PER_COMISSAO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PER_COMISSAO").GetValueOrDefault();
                    var percentualICMS = dadosPF.Field<decimal?>("PER_ICMS") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PER_ICMS").GetValueOrDefault();

                    var precoCombId = (int)dadosPF.Field<int>("PRECO_COMB_ID");

                    var precisaSalvar = false;

                    // A changed PFWinId alone is saved with ImpedirReplicacao = true. If prices
                    // also differ and the counter allows it, the block below sets it back to
                    // false.
                    if (precoCombustivel.PFWinId != precoCombId)
                    {
                        precisaSalvar = true;

                        precoCombustivel.PFWinId = precoCombId;
                        precoCombustivel.ImpedirReplicacao = true;
                    }


                    // Lifted != on double?: null vs null counts as equal and null vs a value
                    // counts as different. Any one differing field is enough.
                    if (precoCombustivel.PrecoCusto != precoCusto || precoCombustivel.PrecoVendaVista != precoVendaVista ||
                            precoCombustivel.PrecoVendaPrazo != precoVendaPrazo || precoCombustivel.PrecoVendaPromocao != precoVendaPromocao ||
                            precoCombustivel.ValorComissao != valorComissao || precoCombustivel.PercentualComissao != percentualComissao || precoCombustivel.PercentualICMS != percentualICMS)
                    {

                        //Controle de replicação para evitar replicação infinita, onde devido a divergência entre dados de uma tabela no CFWin e PFWin, o sistema fica replicando constantemente dados incorretos

                        if (precoCombustivel.ContadorControleReplicacao > 10)
                        {
                            // Nothing in this method lowers the counter. Starting from 0, eleven
                            // differing updates are accepted (counter 0..10); on the twelfth the
                            // counter is 11 > 10 and the prices are left as they are. A PFWinId
                            // change found above is still saved.
                            Util.GerarLog(TiposLog.Erro, string.Format("Ignorando replicação de PRECO_COMBUSTIVEL PFWinId={0} para evitar looping infinito entre CFWin e PFWin. Contador = {1}", precoCombId, precoCombustivel.ContadorControleReplicacao));
                        }
                        else
                        {
                            precisaSalvar = true;
                            precoCombustivel.ContadorControleReplicacao++;
                            precoCombustivel.ImpedirReplicacao = false;
                        }
                    }

                    // Only writes when the id or prices actually changed, so identical rows
                    // produce no update.
                    if (precisaSalvar)
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.Atualizar));
                }
                else
                {

                    // Reuses the found record if there is one, so its local Id is kept and every
                    // replicated field is overwritten.
                    precoCombustivel = precoCombustivel ?? new PrecoCombustivel();
                    // Combustivel is a stub that carries only the Id, which is enough for the
                    // reference to be saved.
                    precoCombustivel.Combustivel = (dadosPF.Field<short?>("COMBUSTIVEL_ID") == null ? null : new Combustivel() { Id = (int)dadosPF.Field<short>("COMBUSTIVEL_ID") });
                    precoCombustivel.DataMovimento = dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault();
                    precoCombustivel.Turno = dadosPF.Field<short>("TURNO_ID");
                    precoCombustivel.PrecoCusto = dadosPF.Field<decimal?>("PRC_CUSTO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_CUSTO").GetValueOrDefault();
                    precoCombustivel.PrecoVendaVista = dadosPF.Field<decimal?>("PRC_VEN_VISTA") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_VEN_VISTA").GetValueOrDefault();
                    precoCombustivel.PrecoVendaPrazo = dadosPF.Field<decimal?>("PRC_VEN_PRAZO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_VEN_PRAZO").GetValueOrDefault();
                    precoCombustivel.PrecoVendaPromocao = dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO").GetValueOrDefault();
                    precoCombustivel.ValorComissao = dadosPF.Field<decimal?>("VAL_COMISSAO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("VAL_COMISSAO").GetValueOrDefault();
                    precoCombustivel.PercentualComissao = dadosPF.Field<decimal?>("PER_COMISSAO") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PER_COMISSAO").GetValueOrDefault();
                    precoCombustivel.PercentualICMS = dadosPF.Field<decimal?>("PER_ICMS") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("PER_ICMS").GetValueOrDefault();


                    precoCombustivel.PFWinId = dadosPF.Field<int>("PRECO_COMB_ID");
                    precoCombustivel.ImpedirReplicacao = true;
                    // Overwritten records lose the CadastradoPDV flag, so later rows for them take
                    // this full-overwrite path again.
                    precoCombustivel.CadastradoPDV = false;

                    // Insert or update depends on whether the lookup found a record, not on precoCombustivel,
                    // which is never null here.
                    if (!existePreco)
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.Salvar));
                    else
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.Atualizar));
                }
            }
            // Runs on every path, including a delete that found nothing.
            this.Sessao.Flush();
        }

        private void processarPrecoCombustivelBico(DataRow dadosPF, string id, Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao tipo)
        {
            if (dadosPF == null && tipo != Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Apagar)
            {
                Util.GerarLog(TiposLog.Erro, "Abortando replicação de 'PRECO_COMBUSTIVEL_BICO'. Dados PFWin = NULL");
                return;
            }

            ICriteria c;

            if (tipo == Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Apagar)
                c = Sessao.CreateCriteria<Melnorel.RenlaZa.Data.PrecoCombustivelBico>().Add(Restrictions.Eq("PFWinId", Util.ToInt32(id)));
            else
            {
                // The parent fuel price is resolved through its back-office key, and the nozzle
                // record is matched by that parent's PFWinId, date and turn plus the nozzle id.
                var precoCombustivel = Melnorel.RenlaZa.Business.PrecoCombustivelBico.RecuperarPrecoCombustivelPorPfwinID(dadosPF.Field<int>("PRECO_COMB_ID"));

                var bicoId = dadosPF.Field<short?>("BICO_ID");

                c = Sessao.CreateCriteria<Melnorel.RenlaZa.Data.PrecoCombustivelBico>()
                .Add(bicoId == null ? (ICriterion)Restrictions.IsNull("Bico") : Restrictions.Eq("Bico.Id", (int)bicoId.Value));

                if (precoCombustivel == null)
                    c.Add(Restrictions.IsNull("PrecoCombustivel"));
                else
                    c.CreateAlias("PrecoCombustivel", "pc").Add(Restrictions.Eq("pc.PFWinId", precoCombustivel.PFWinId))
                    .Add(Restrictions.Eq("pc.DataMovimento", precoCombustivel.DataMovimento))
                    .Add(Restrictions.Eq("pc.Turno", precoCombustivel.Turno));
            }

            var precoCombustivelBico = c.UniqueResult<Melnorel.RenlaZa.Data.PrecoCombustivelBico>();

            var existePreco = precoCombustivelBico != null;

            if (tipo == Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Apagar)
            {
                if (existePreco)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(precoCombustivelBico, TipoComandoBD.Excluir));
            }
            else
            {

                // The parent is resolved again here because the earlier variable is scoped to the
                // lookup branch.
                var precoCombustivel = Melnorel.RenlaZa.Business.PrecoCombustivelBico.RecuperarPrecoCombustivelPorPfwinID(dadosPF.Field<int>("PRECO_COMB_ID"));

                precoCombustivelBico = precoCombustivelBico ?? new Melnorel.RenlaZa.Data.PrecoCombustivelBico();
                // The parent is linked through a stub holding only the local Id. A null parent
                // leaves PrecoCombustivel null.
                precoCombustivelBico.PrecoCombustivel = (precoCombustivel == null ? null : new PrecoCombustivel() { Id = precoCombustivel.Id });
                precoCombustivelBico.Tanque = (dadosPF.Field<short?>("TANQUE_ID") == null ? null : new Tanque { Id = (int)dadosPF.Field<short>("TANQUE_ID") });
                precoCombustivelBico.Bico = (dadosPF.Field<short?>("BICO_ID") == null ? null : new Bico { Id = (int)dadosPF.Field<short>("BICO_ID") });
                // TIPO_VENDA_ID is widened from short to int?, with null kept.
                precoCombustivelBico.TipoVenda = (dadosPF.Field<short?>("TIPO_VENDA_ID") == null ? (int?)null : (int)dadosPF.Field<short?>("TIPO_VENDA_ID").GetValueOrDefault());
                // The nozzle record keeps its own back-office key, PRECO_COMB_BICO_ID, which is
                // separate from the parent's PRECO_COMB_ID.
                precoCombustivelBico.PFWinId = dadosPF.Field<int>("PRECO_COMB_BICO_ID");

                if (!existePreco)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(precoCombustivelBico, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(precoCombustivelBico, TipoComandoBD.Atualizar));
            }
            // Flushes both the delete and the insert/update paths.
            this.Sessao.Flush();
        }

        private void processarPrecoEspecial(DataRow dadosPF, string id, Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao tipo)
        {
            // Special prices share their primary key with the back office, so the lookup is by Id,
            // and the Id is later set from PRECO_ESPECIAL_ID.
            ICriteria c = Sessao.CreateCriteria<PrecoEspecial>();
            c.Add(Restrictions.IdEq(id));

            PrecoEspecial precoEspecial = c.UniqueResult<PrecoEspecial>();
            var existePreco = precoEspecial != null;

            if (tipo == Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Apagar)
            {
                // Deleting an absent record returns before Flush, so nothing is written.
                if (!existePreco)
                    return;

                // Unlike the fuel-price methods, this deletes through the session directly and not
                // through a DAO command.
                Sessao.Delete(precoEspecial);
            }
            else
            {
                #region Pessoa

                // A null PESSOA_ID becomes 0, which counts as "no person".
                var pessoaId = dadosPF.Field<int?>("PESSOA_ID").GetValueOrDefault();

                if (pessoaId > 0)
                {
                    c = Sessao.CreateCriteria<Pessoa>().Add(Restrictions.IdEq(pessoaId));
                    var pessoa = c.UniqueResult<Pessoa>();

                    if (pessoa == null)
                    {

                        // When the person is missing locally, the back office is asked for that
                        // person before the price is saved.
                        var instrucao = Retaguarda.ObterInstrucao("PESSOA", new string[] { pessoaId.ToString() });
                        var verificarPessoa = ComunicacaoRetaguarda.ObterDados(instrucao);

                        // Continues only if the first column of the first row holds a positive id.
                        // A null or empty DataSet, table, row or value aborts the whole special
                        // price.
                        if (!(verificarPessoa != null && !verificarPessoa.IsEmpty() && !verificarPessoa.Tables.IsNullOrEmpty() && !verificarPessoa.Tables[0].Rows.IsNullOrEmpty() && !verificarPessoa.Tables[0].Rows[0].ItemArray.IsNullOrEmpty() && verificarPessoa.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0))
                        {
                            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Erro, "Abortando replicação do PRECO_ESPECIAL com ID = " + id + ", pois a pessoa vinculada a ele não está disponível para esta empresa");

                            return;
                        }

                        // The fetched person row is replicated as an insert first, so the
                        // reference set below points at an existing local person.
                        Processar(verificarPessoa.Tables[0].Rows[0], "PESSOA", pessoaId.ToString(), Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao.Inserir);
                    }
                }
                #endregion

                #region Grupo de preco
                var grupoPrecoId = dadosPF.Field<int?>("GRUPO_PRECO_ID").GetValueOrDefault();

                if (grupoPrecoId > 0)
                {
                    c = Sessao.CreateCriteria<GrupoPreco>().Add(Restrictions.IdEq(grupoPrecoId));
                    var grupo = c.UniqueResult<GrupoPreco>();

                    if (grupo == null)
                    {

                        // First tries to replicate the group. The same criteria c is then run
                        // again to see whether it arrived.
                        replicarItemAvulsoDeRetaguardaParaCaixa("GRUPO_PRECO", grupoPrecoId.ToString());
                        grupo = c.UniqueResult<GrupoPreco>();

                        if (grupo == null)
                        {
                            // grupoPrecoId is an int, so the statement holds only digits from it.
                            var instrucao = "SELECT GRUPO_PRECO_ID FROM GRUPO_PRECO WHERE GRUPO_PRECO_ID = " + grupoPrecoId.ToString();

                            var retagGrupoPrecoCheck = ComunicacaoRetaguarda.ObterDados(instrucao);

                            if (!(retagGrupoPrecoCheck != null && !retagGrupoPrecoCheck.IsEmpty() && !retagGrupoPrecoCheck.Tables.IsNullOrEmpty() && !retagGrupoPrecoCheck.Tables[0].Rows.IsNullOrEmpty() && !retagGrupoPrecoCheck.Tables[0].Rows[0].ItemArray.IsNullOrEmpty() && retagGrupoPrecoCheck.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0))
                            {
                                // A group absent from the back office is dropped from the price. A
                                // group that exists there but is still missing locally keeps its
                                // id.
                                grupoPrecoId = 0;

                                // Example: with PESSOA_ID 0 and group 7 absent everywhere, the
                                // method returns without saving. With PESSOA_ID 12, the price is
                                // saved with only the person.
                                if (pessoaId <= 0)
                                    return;
                            }
                        }
                    }
                }
                #endregion


                precoEspecial = precoEspecial ?? new PrecoEspecial();
                precoEspecial.Id = dadosPF.Field<int>("PRECO_ESPECIAL_ID");
                // Person and group are linked as Id-only stubs, and a non-positive id leaves the
                // reference null.
                precoEspecial.Pessoa = (pessoaId > 0 ? new Pessoa() { Id = pessoaId } : null);
                precoEspecial.GrupoPreco = (grupoPrecoId > 0 ? new GrupoPreco() { Id = grupoPrecoId } : null);
                precoEspecial.ProdutoNivel1 = (dadosPF.Field<int?>("PRODUTO_NIVEL1_ID") == null ? null : new ProdutoNivel1() { Id = dadosPF.Field<int>("PRODUTO_NIVEL1_ID") });
                precoEspecial.Produto = (dadosPF.Field<int?>("PRODUTO_ID") == null ? null : new Produto() { Id = dadosPF.Field<int>("PRODUTO_ID") });
                precoEspecial.Combustivel = (dadosPF.Field<short?>("COMBUSTIVEL_ID") == null ? null : new Combustivel() { Id = (int)dadosPF.Field<short>("COMBUSTIVEL_ID") });
                precoEspecial.Servico = (dadosPF.Field<int?>("SERVICO_ID") == null ? null : new Servico() { Id = dadosPF.Field<int>("SERVICO_ID") });
                precoEspecial.ServicoNivel1 = (dadosPF.Field<int?>("SERVICO_NIVEL1_ID") == null ? null : new ServicoNivel1() { Id = dadosPF.Field<int>("SERVICO_NIVEL1_ID") });
                precoEspecial.ValorPreco = (dadosPF.Field<decimal?>("VAL_PRC_ESPECIAL") == null ? (double?)null : (double?)dadosPF.Field<decimal?>("VAL_PRC_ESPECIAL").GetValueOrDefault());
                // A null TIPO_PRECO is stored as 0.
                precoEspecial.TipoPrecoEspecial = (dadosPF.Field<short?>("TIPO_PRECO") == null ? (short)0 : dadosPF.Field<short>("TIPO_PRECO"));

                // Runs on the fully populated record, so it sees the final Id and references
                // before Save or Update.
                trataDuplicidadePrecoEspecial(precoEspecial);

                // Save or Update is chosen by the earlier lookup and called on the session
                // directly.
                if (!existePreco)
                    this.Sessao.Save(precoEspecial);
                else
                    this.Sessao.Update(precoEspecial);
            }
            // Every path except the early returns reaches this Flush.
            this.Sessao.Flush();
        }
    }
}
