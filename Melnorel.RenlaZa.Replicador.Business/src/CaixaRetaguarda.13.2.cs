/*
 * Applies replicated rows for three tables to the local NHibernate session: fuel prices, special
 * prices and banks. Each method takes a DataRow, an id string and an operation type. It looks up
 * the local entity, deletes it for Deleted, and otherwise creates or overwrites it from the row's
 * columns, then flushes the shared Sessao. Fuel prices are written through
 * DAO.ExecutarComandoComTratamentoHashCodesPAFECF, and a per-record counter limits how often price
 * changes are applied. Special prices first make sure their linked person and price group exist
 * locally, pulling them from Replicador.ComunicacaoRetaguarda when missing.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        private void processarPrecoCombustivel(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // A null row is accepted only for deletes, because the delete lookup needs nothing but
            // the id.
            if (dadosPF == null && tipo != TiposOperacaoReplicacao.Deleted)
            {
                Util.GerarLog(TiposLog.Replicador, "Abortando replicação de PRECO_COMBUSTIVEL. Dados PFWin = NULL");
                return;
            }

            ICriteria c;
            PrecoCombustivel precoCombustivel;
            bool existe;

            // Deletes find the record by PFWinId parsed from the id. Inserts and updates find it
            // by fuel, movement date and shift instead, so a local record that has no PFWinId yet
            // can still be matched and linked.
            if (tipo == TiposOperacaoReplicacao.Deleted)
            {
                c = Sessao.CreateCriteria<PrecoCombustivel>();
                c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(id)));
            }
            else
            {
                // A null DAT_MOVIMENTO becomes DateTime.MinValue, and the query then matches
                // records stored with that date.
                DateTime dtMovimento = dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault();
                // Field<short> throws InvalidCastException when the column is DBNull, so
                // COMBUSTIVEL_ID and TURNO_ID must be present on this path.
                int combustivelId = dadosPF.Field<short>("COMBUSTIVEL_ID");
                short turno = dadosPF.Field<short>("TURNO_ID");

                c = Sessao.CreateCriteria<PrecoCombustivel>();
                c.Add(Restrictions.Eq("Combustivel.Id", combustivelId));
                c.Add(Restrictions.Eq("DataMovimento", dtMovimento));
                c.Add(Restrictions.Eq("Turno", turno));
            }

            // UniqueResult returns null when nothing matches and throws when more than one row
            // matches the criteria.
            precoCombustivel = c.UniqueResult<PrecoCombustivel>();
            existe = precoCombustivel != null;

            if (tipo == TiposOperacaoReplicacao.Deleted)
            {
                // A delete whose target is absent writes nothing, but the session is still flushed
                // at the end.
                if (existe)
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.ExecuteDelete));
                }
            }
            else
            {
                // Records with CadastradoPDV set are not overwritten wholesale. Only the PFWinId
                // link and the seven price and percentage fields are compared, and the record is
                // updated only when something differs.
                if (existe && precoCombustivel.CadastradoPDV)
                {
                    // tratar alterações no preço, caso ele tenha sido alterado
                    decimal? valProduto = dadosPF.Field<decimal?>("PRC_CUSTO");
                    // The decimal is converted to double? with null kept as null. The lifted !=
                    // below then treats null against a value as a change and null against null as
                    // equal.
                    double? preco1 = valProduto.HasValue ? (double?)valProduto.GetValueOrDefault() : null;

                    valProduto = dadosPF.Field<decimal?>("PRC_VEN_VISTA");
                    double? preco2 = valProduto.HasValue ? (double?)valProduto.GetValueOrDefault() : null;

                    valProduto = dadosPF.Field<decimal?>("PRC_VEN_PRAZO");
                    double? preco3 = valProduto.HasValue ? (double?)valProduto.GetValueOrDefault() : null;

                    valProduto = dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO");
                    double? preco4 = valProduto.HasValue ? (double?)valProduto.GetValueOrDefault() : null;

                    valProduto = dadosPF.Field<decimal?>("VAL_COMISSAO");
                    double? preco5 = valProduto.HasValue ? (double?)valProduto.GetValueOrDefault() : null;

                    valProduto = dadosPF.Field<decimal?>("PER_COMISSAO");
                    double? valor6 = valProduto.HasValue ? (double?)valProduto.GetValueOrDefault() : null;

                    valProduto = dadosPF.Field<decimal?>("PER_ICMS");
                    double? valor7 = valProduto.HasValue ? (double?)valProduto.GetValueOrDefault() : null;

                    int idPFWin = dadosPF.Field<int>("PRECO_COMB_ID");

                    bool atualizar = false;

                    // Relinking to a new PFWinId alone sets ImpedirReplicacao to true. If prices
                    // also changed, the branch below sets the flag back to false, because it runs
                    // later.
                    if (precoCombustivel.PFWinId != idPFWin)
                    {
                        atualizar = true;
                        precoCombustivel.PFWinId = idPFWin;
                        precoCombustivel.ImpedirReplicacao = true;
                    }

                    if (precoCombustivel.PrecoCusto != preco1 ||
                        precoCombustivel.PrecoVendaVista != preco2 ||
                        precoCombustivel.PrecoVendaPrazo != preco3 ||
                        precoCombustivel.PrecoVendaPromocao != preco4 ||
                        precoCombustivel.ValorComissao != preco5 ||
                        precoCombustivel.PercentualComissao != valor6 ||
                        precoCombustivel.PercentualICMS != valor7)
                    {
                        // The counter is checked before it is incremented. At 10 the update still
                        // happens and the counter becomes 11; at 11 the change is logged and
                        // skipped. Starting from 0, a record therefore takes at most 11
                        // price-driven updates, and nothing here resets the counter.
                        if (precoCombustivel.ContadorControleReplicacao > 10)
                        {
                            Util.GerarLog(TiposLog.Replicador, string.Format("Ignorando replicação de PRECO_COMBUSTIVEL PFWinId={0} para evitar looping infinito entre CFWin e PFWin. Contador = {1}", idPFWin, precoCombustivel.ContadorControleReplicacao));
                        }
                        else
                        {
                            atualizar = true;
                            precoCombustivel.ContadorControleReplicacao++;
                            precoCombustivel.ImpedirReplicacao = false;
                        }
                    }

                    // A skipped price change is still saved together with a PFWinId relink,
                    // because atualizar may already be true from that step.
                    if (atualizar)
                    {
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.ExecuteUpdate));
                    }
                }
                else
                {
                    // This branch covers a missing record and an existing record with
                    // CadastradoPDV false. Both get every column copied from the row.
                    if (precoCombustivel == null)
                    {
                        precoCombustivel = new PrecoCombustivel();
                    }

                    // The fuel reference is a stub Combustivel carrying only its Id.
                    precoCombustivel.Combustivel = dadosPF.Field<short?>("COMBUSTIVEL_ID").HasValue ? new Combustivel { Id = dadosPF.Field<short>("COMBUSTIVEL_ID") } : null;                    
                    precoCombustivel.DataMovimento = dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault();
                    precoCombustivel.Turno = dadosPF.Field<short>("TURNO_ID");

                    decimal? valDecimal = dadosPF.Field<decimal?>("PRC_CUSTO");
                    precoCombustivel.PrecoCusto = valDecimal.HasValue ? (double?)valDecimal.GetValueOrDefault() : null;                    

                    valDecimal = dadosPF.Field<decimal?>("PRC_VEN_VISTA");
                    precoCombustivel.PrecoVendaVista = valDecimal.HasValue ? (double?)valDecimal.GetValueOrDefault() : null;

                    valDecimal = dadosPF.Field<decimal?>("PRC_VEN_PRAZO");
                    precoCombustivel.PrecoVendaPrazo = valDecimal.HasValue ? (double?)valDecimal.GetValueOrDefault() : null;

                    valDecimal = dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO");
                    precoCombustivel.PrecoVendaPromocao = valDecimal.HasValue ? (double?)valDecimal.GetValueOrDefault() : null;

                    valDecimal = dadosPF.Field<decimal?>("VAL_COMISSAO");
                    precoCombustivel.ValorComissao = valDecimal.HasValue ? (double?)valDecimal.GetValueOrDefault() : null;

                    valDecimal = dadosPF.Field<decimal?>("PER_COMISSAO");
                    precoCombustivel.PercentualComissao = valDecimal.HasValue ? (double?)valDecimal.GetValueOrDefault() : null;

                    valDecimal = dadosPF.Field<decimal?>("PER_ICMS");
                    precoCombustivel.PercentualICMS = valDecimal.HasValue ? (double?)valDecimal.GetValueOrDefault() : null;

                    precoCombustivel.PFWinId = dadosPF.Field<int>("PRECO_COMB_ID");
                    // CadastradoPDV is set to false, so the next replication of this record takes
                    // this full-overwrite branch again.
                    precoCombustivel.ImpedirReplicacao = true;
                    precoCombustivel.CadastradoPDV = false;


                    if (!existe)
                    {
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.ExecuteInsert));
                    }
                    else
                    {
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(precoCombustivel, TipoComandoBD.ExecuteUpdate));
                    }
                }
            }

            // Every path of this method reaches this flush, including deletes of missing records
            // and updates that were skipped.
            Sessao.Flush();
        }

        private void processarPrecoEspecial(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c;
            c = Sessao.CreateCriteria<PrecoEspecial>();
            // The lookup uses the raw id string. For inserts and updates, the saved Id comes from
            // the PRECO_ESPECIAL_ID column instead.
            c.Add(Restrictions.IdEq(id));
            PrecoEspecial precoEspecial = c.UniqueResult<PrecoEspecial>();
            bool existe = precoEspecial != null;

            // Unlike the fuel price method, dadosPF is not checked here, so a null row on a
            // non-delete fails at its first Field call.
            if (tipo == TiposOperacaoReplicacao.Deleted)
            {
                if (!existe)
                {
                    // This early return, and the ones at 207 and 238, leave without reaching the
                    // Flush at the end.
                    return;
                }
                else
                {
                    Sessao.Delete(precoEspecial);
                }
            }
            else
            {
                // A null PESSOA_ID becomes 0, which means no person is linked and the person check
                // is skipped.
                int pessoaId = dadosPF.Field<int?>("PESSOA_ID").GetValueOrDefault();
                // caso não tenha encontrado a dependência PESSOA, busca diretamente na retaguarda e na empresa atual
                if (pessoaId > 0)
                {
                    c = Sessao.CreateCriteria<Pessoa>();
                    c.Add(Restrictions.IdEq(pessoaId));
                    if (c.UniqueResult<Pessoa>() == null)
                    {
                        // When the person is not local, it is fetched from the source. The checks
                        // below require the first cell of the first row to be a positive int;
                        // otherwise the special price is dropped. The log line is written only
                        // when Sistema.GerarLogsAdicionais is set.
                        string instrucao = Replicador.Retaguarda.ObterInstrucao("PESSOA", new string[] { pessoaId.ToString() });
                        DataSet dsPessoa = Replicador.ComunicacaoRetaguarda.ObterDados(instrucao);
                        if (dsPessoa == null || dsPessoa.IsEmpty() || dsPessoa.Tables.IsNullOrEmpty() ||
                            dsPessoa.Tables[0].Rows.IsNullOrEmpty() || dsPessoa.Tables[0].Rows[0].ItemArray.IsNullOrEmpty() ||
                            dsPessoa.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() <= 0)
                        {
                            if (Sistema.GerarLogsAdicionais)
                            {
                                Util.GerarLog(TiposLog.Replicador, "Abortando replicação do PRECO_ESPECIAL com ID = " + id + ", pois a pessoa vinculada a ele não está disponível para esta empresa");
                            }

                            return;
                        }
                        else
                        {
                            Processar(dsPessoa.Tables[0].Rows[0], "PESSOA", pessoaId.ToString(), TiposOperacaoReplicacao.Inserted);
                        }
                    }
                }

                int grupoPrecoId = dadosPF.Field<int?>("GRUPO_PRECO_ID").GetValueOrDefault();
                if (grupoPrecoId > 0)
                {
                    c = Sessao.CreateCriteria<GrupoPreco>();
                    c.Add(Restrictions.IdEq(grupoPrecoId));
                    if (c.UniqueResult<GrupoPreco>() == null)
                    {
                        // The same criteria object is run again after this call to see whether the
                        // group was brought in locally.
                        replicarItemAvulsoDeRetaguardaParaCaixa("GRUPO_PRECO", grupoPrecoId.ToString());

                        if (c.UniqueResult<GrupoPreco>() == null)
                        {
                            // The direct query only confirms whether the group exists at the
                            // source; a row found here does not store the group locally.
                            DataSet dsGrupoPreco = Replicador.ComunicacaoRetaguarda.ObterDados("SELECT GRUPO_PRECO_ID FROM GRUPO_PRECO WHERE GRUPO_PRECO_ID = " + grupoPrecoId);
                            if (dsGrupoPreco == null || dsGrupoPreco.IsEmpty() || dsGrupoPreco.Tables.IsNullOrEmpty() ||
                                dsGrupoPreco.Tables[0].Rows.IsNullOrEmpty() || dsGrupoPreco.Tables[0].Rows[0].ItemArray.IsNullOrEmpty() ||
                                dsGrupoPreco.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() <= 0)
                            {
                                // caso ele não tenha sido encontrado a relação GRUPO_PRECO, a não ser que tenha sido relacionado 
                                // diretamente a pessoa, não faz sentido cadastrar esse compartilhamento, pois ele não se aplica a 
                                // este computador/empresa
                                grupoPrecoId = 0;
                                // If the source has no such group, the group link is dropped.
                                // Example: with group 5 missing and pessoaId 0, nothing is saved;
                                // with pessoaId 7, the price is saved linked to the person only.
                                if (pessoaId <= 0)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }

                if (precoEspecial == null)
                {
                    precoEspecial = new PrecoEspecial();
                }

                // Each reference below is a stub entity carrying only an Id, and it is created
                // only when the source column is not null.
                precoEspecial.Id = dadosPF.Field<int>("PRECO_ESPECIAL_ID");
                precoEspecial.Pessoa = pessoaId > 0 ? new Pessoa { Id = pessoaId } : null;
                precoEspecial.GrupoPreco = grupoPrecoId > 0 ? new GrupoPreco { Id = grupoPrecoId } : null;
                precoEspecial.ProdutoNivel1 = dadosPF.Field<int?>("PRODUTO_NIVEL1_ID").HasValue ? new ProdutoNivel1 { Id = dadosPF.Field<int>("PRODUTO_NIVEL1_ID") } : null;
                precoEspecial.Produto = dadosPF.Field<int?>("PRODUTO_ID").HasValue ? new Produto { Id = dadosPF.Field<int>("PRODUTO_ID") } : null;
                precoEspecial.Combustivel = dadosPF.Field<short?>("COMBUSTIVEL_ID").HasValue ? new Combustivel { Id = dadosPF.Field<short>("COMBUSTIVEL_ID") } : null;
                precoEspecial.Servico = dadosPF.Field<int?>("SERVICO_ID").HasValue ? new Servico { Id = dadosPF.Field<int>("SERVICO_ID") } : null;
                precoEspecial.ServicoNivel1 = dadosPF.Field<int?>("SERVICO_NIVEL1_ID").HasValue ? new ServicoNivel1 { Id = dadosPF.Field<int>("SERVICO_NIVEL1_ID") } : null;
                // A null VAL_PRC_ESPECIAL stays null, while a null TIPO_PRECO becomes 0.
                precoEspecial.ValorPreco = dadosPF.Field<decimal?>("VAL_PRC_ESPECIAL").HasValue ? (double?)dadosPF.Field<decimal>("VAL_PRC_ESPECIAL") : null;
                precoEspecial.TipoPrecoEspecial = dadosPF.Field<short?>("TIPO_PRECO").HasValue ? dadosPF.Field<short>("TIPO_PRECO") : 0;


                // These writes call Sessao.Save and Sessao.Update directly rather than going
                // through the DAO command path used for fuel prices.
                if (!existe)
                {
                    Sessao.Save(precoEspecial);
                }
                else
                {
                    Sessao.Update(precoEspecial);
                }
            }

            Sessao.Flush();
        }

        private void processarBanco(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c;
            c = Sessao.CreateCriteria<Banco>();
            c.Add(Restrictions.IdEq(id));
            Banco banco = c.UniqueResult<Banco>();
            bool existe = banco != null;

            // A delete of a bank that is not local is a no-op apart from the flush.
            if (tipo == TiposOperacaoReplicacao.Deleted)
            {
                if (existe)
                {
                    Sessao.Delete(banco);
                }
            }
            else
            {
                if (banco == null)
                {
                    banco = new Banco();
                }

                // The Id is taken from BANCO_ID rather than from the id parameter that was used
                // for the lookup.
                banco.Id = dadosPF.Field<int>("BANCO_ID");
                banco.NomeBanco = dadosPF.Field<string>("NOM_BANCO");

                // existe, captured before a new Banco was possibly created, chooses Save for new
                // rows and Update for existing ones.
                if (!existe)
                {
                    Sessao.Save(banco);
                }
                else
                {
                    Sessao.Update(banco);
                }
            }

            Sessao.Flush();
        }
    }
}
