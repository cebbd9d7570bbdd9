/*
 * Applies replicated back-office rows to the local NHibernate session, with one private handler
 * per table; each handler takes the source DataRow, a key string and the operation type. Each
 * handler first finds the local entity by its key, which may be a numeric id, a pipe-separated
 * composite key or a natural column. On Excluir it deletes the entity if found and returns quietly
 * if not. Otherwise it reuses or creates the entity, copies columns through Replicador.Field and
 * saves. Each path that neither returns early nor throws ends with Sessao.Flush, and missing
 * parent rows are requested through replicarItemAvulsoDeRetaguardaParaCaixa before the lookup is
 * retried.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Business.Utils;
using FirebirdSql.Data.FirebirdClient;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region Métodos de processamento do registro de replicação

        //// ITENS AVULSOS

        private void processarValorParametroIntegracaoSistema(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The key string is parsed with Util.ToInt32 and matched against the entity id;
            // UniqueResult gives null when no row matches, which drives both branches below.
            ICriteria c = Sessao.CreateCriteria<ValorParametroIntegracaoSistema>().Add(Restrictions.IdEq(Util.ToInt32(id)));
            var objeto = c.UniqueResult<ValorParametroIntegracaoSistema>();
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                // Deleting a row that is not present locally is a no-op, and the method returns
                // before Flush, so a repeated delete is simply ignored.
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                // Reusing the loaded entity makes SaveOrUpdate update it in place; otherwise a new
                // entity is filled in and inserted. The id is copied from the source row, so local
                // and source keys stay equal.
                objeto = objeto ?? new ValorParametroIntegracaoSistema();
                objeto.Id = Replicador.Field<int>(dadosPF, "PRM_INTEGRACAO_VALOR_ID");
                objeto.ProdutoId = Replicador.Field<int?>(dadosPF, "PRODUTO_ID");
                objeto.ProdutoNivel1Id = Replicador.Field<int?>(dadosPF, "PRODUTO_NIVEL1_ID");
                objeto.CombustivelId = Replicador.Field<int?>(dadosPF, "COMBUSTIVEL_ID");
                objeto.ServicoId = Replicador.Field<int?>(dadosPF, "EMPRESA_SERVICO_ID");
                objeto.EmpresaId = Replicador.Field<int?>(dadosPF, "EMPRESA_ID");
                objeto.Valor = Replicador.Field<string>(dadosPF, "VALOR");

                // The value must point at a parameter that exists locally. The source id of that
                // parameter is read here and used to look it up by primary key.
                int parametroIntegracaoId = Replicador.Field<int>(dadosPF, "PRM_INTEGRACAO_ID");
                c = Sessao.CreateCriteria<ParametroIntegracaoSistema>();
                c.Add(Restrictions.IdEq(parametroIntegracaoId));
                var parametro = c.UniqueResult<ParametroIntegracaoSistema>();
                // If the parameter is missing, the PRM_INTEGRACAO row with that id is requested
                // through replicarItemAvulsoDeRetaguardaParaCaixa. The same criteria c is then run
                // again, and a second null throws before SaveOrUpdate, so the value is never saved
                // without its parameter.
                if (parametro == null)
                {
                    replicarItemAvulsoDeRetaguardaParaCaixa("PRM_INTEGRACAO", parametroIntegracaoId.ToString());
                    parametro = c.UniqueResult<ParametroIntegracaoSistema>();
                    if (parametro == null)
                    {
                        throw new Exception("Não foi encontrado no PFWin o 'Parâmetro de Integração com Sistemas' (tabela PRM_INTEGRACAO) com ID = " + parametroIntegracaoId.ToString());
                    }
                }
                objeto.Parametro = parametro;

                Sessao.SaveOrUpdate(objeto);
            }

            // Flushing here pushes the pending delete or save to the database before the handler
            // returns, so later steps in the same session see it.
            Sessao.Flush();
        }

        private void processarParametroIntegracaoSistema(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // This handler has the same lookup-delete-or-save shape as the one above, keyed by the
            // numeric PRM_INTEGRACAO_ID, and has no parent to resolve.
            ParametroIntegracaoSistema objeto = Sessao.CreateCriteria<ParametroIntegracaoSistema>().Add(Restrictions.IdEq(Util.ToInt32(id))).UniqueResult<ParametroIntegracaoSistema>();
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                objeto = objeto ?? new ParametroIntegracaoSistema();
                objeto.Id = Replicador.Field<int>(dadosPF, "PRM_INTEGRACAO_ID");
                // NOME_CAMPO feeds Descricao and HINT feeds DescricaoDetalhada; VALOR_PADRAO is
                // kept as text.
                objeto.Descricao = Replicador.Field<string>(dadosPF, "NOME_CAMPO");
                objeto.DescricaoDetalhada = Replicador.Field<string>(dadosPF, "HINT");
                objeto.ValorPadrao = Replicador.Field<string>(dadosPF, "VALOR_PADRAO");

                Sessao.SaveOrUpdate(objeto);
            }

            Sessao.Flush();
        }

        //// TABELAS PRINCIPAIS

        private void processarModeloDocumentoFiscalAcobertamento(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The key is not an id: the raw key string is compared with the ModeloDocumentoFiscal
            // column, so the model code itself identifies the row.
            ModeloDocumentoFiscalAcobertamento objeto = Sessao.CreateCriteria<ModeloDocumentoFiscalAcobertamento>().Add(Restrictions.Eq("ModeloDocumentoFiscal", id)).UniqueResult<ModeloDocumentoFiscalAcobertamento>();
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                objeto = objeto ?? new ModeloDocumentoFiscalAcobertamento();
                // The lookup column and the only copied value are the same model code, so an
                // update simply rewrites MODELO onto the row that was found.
                objeto.ModeloDocumentoFiscal = Replicador.Field<string>(dadosPF, "MODELO");
                Sessao.SaveOrUpdate(objeto);
            }

            Sessao.Flush();
        }

        private void processarAliquotasIBPT(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The key is either a single number or four pipe-separated parts, UF|TIPO|CODIGO|EX;
            // for example "SP|0|123|1" gives UF "SP", TipoTabela 0, Codigo 123 and Excecao "1".
            string[] listaIds = id.Split('|');
            ICriteria c;
            bool idUnico = false;

            // With more than one part, indexes 0 to 3 are read, so a composite key needs all four.
            // The result is ordered by Id descending and limited to one, so duplicate rows return
            // the highest Id and UniqueResult does not throw.
            if (listaIds.Length > 1) // Com múltiplas chaves primárias
            {
                c = Sessao.CreateCriteria<AliquotaImpostoTotal>()
                    .Add(Restrictions.Eq("UF", listaIds[0].ToString()))
                    .Add(Restrictions.Eq("TipoTabela", Util.ToInt32(listaIds[1])))
                    .Add(Restrictions.Eq("Codigo", Util.ToInt32(listaIds[2])))
                    .Add(Restrictions.Eq("Excecao", listaIds[3]))
                    .AddOrder(new Order("Id", false))
                    .SetMaxResults(1);
            }
            else // Com chave primária única
            {
                idUnico = true;
                c = Sessao.CreateCriteria<AliquotaImpostoTotal>().Add(Restrictions.IdEq(Util.ToInt32(listaIds[0])));
            }

            AliquotaImpostoTotal objeto = c.UniqueResult<AliquotaImpostoTotal>();
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                objeto = objeto ?? new AliquotaImpostoTotal();
                // With a single key the source id is copied. A new row under a composite key gets
                // the highest existing Id plus one, for example 57 gives 58, and an existing row
                // keeps its Id.
                if (idUnico)
                {
                    objeto.Id = Replicador.Field<int>(dadosPF, "ALIQUOTAS_IBPT_ID");
                }
                else if (!objetoExiste)
                {
                    int maiorId = DAO.ObterMaiorIdExistenteTabela<AliquotaImpostoTotal>(Sessao);
                    objeto.Id = maiorId + 1;
                }

                // A null or non-positive PERFIL_IBPT_ID falls back first to the spreadsheet in
                // force, then to the highest existing spreadsheet Id; if that is still 0 or less,
                // no spreadsheet exists and the handler throws.
                int perfilIBPTId = Replicador.Field<int?>(dadosPF, "PERFIL_IBPT_ID") ?? 0;
                if (perfilIBPTId <= 0)
                {
                    PlanilhaImpostoTotal ibptVigente = AliquotasImpostoTotal.ObterPlanilhaImpostoTotalVigente(Sessao);
                    if (ibptVigente != null && ibptVigente.Id > 0)
                    {
                        perfilIBPTId = ibptVigente.Id;
                    }
                    else
                    {
                        perfilIBPTId = DAO.ObterMaiorIdExistenteTabela<PlanilhaImpostoTotal>(Sessao);
                        if (perfilIBPTId <= 0)
                        {
                            throw new Exception("Não foi encontrada nenhuma planilha de alíquotas IBPT");
                        }
                    }
                }
                // Only the Id is set on this PlanilhaImpostoTotal, so it serves as a reference to
                // the chosen spreadsheet rather than as loaded data.
                objeto.PlanilhaImpostoTotal = new PlanilhaImpostoTotal() { Id = perfilIBPTId };

                objeto.Codigo = Replicador.Field<int>(dadosPF, "CODIGO");
                // EX is read as an int and stored as text, so EX 1 becomes "1", the form the
                // composite lookup compares against its fourth key part.
                objeto.Excecao = Replicador.Field<int>(dadosPF, "EX").ToString();
                objeto.TipoTabela = Replicador.Field<int>(dadosPF, "TIPO");
                objeto.AliquotaNacional = Replicador.Field<double>(dadosPF, "NACIONAL_FEDERAL");
                objeto.AliquotaImportada = Replicador.Field<double>(dadosPF, "IMPORTADOS_FEDERAL");
                objeto.AliquotaEstadual = Replicador.Field<double>(dadosPF, "ESTADUAL");
                objeto.AliquotaMunicipal = Replicador.Field<double>(dadosPF, "MUNICIPAL");
                objeto.UF = Replicador.Field<string>(dadosPF, "UF");

                Sessao.SaveOrUpdate(objeto);
            }

            Sessao.Flush();
        }

        private void processarPerfilIBPT(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            bool idUnico = false;
            PlanilhaImpostoTotal objeto = null;
            // A key made only of digits, one that ObterApenasNumeros returns unchanged such as
            // "123", is a numeric primary key. Any other key is matched as a whole against Versao,
            // taking the row with the latest DataVigenciaFim.
            if (id == Util.ObterApenasNumeros(id)) // Pesquisa por chave primária única (sistemas antigos sem suporte a IBPT por UF)
            {
                objeto = Sessao.CreateCriteria<PlanilhaImpostoTotal>().Add(Restrictions.IdEq(Util.ToInt32(id))).UniqueResult<PlanilhaImpostoTotal>();
                idUnico = true;
            }
            else // Pesquisa por chave primária composta (sistemas novos com suporte a IBPT por UF)
            {
                objeto = Sessao.CreateCriteria<PlanilhaImpostoTotal>().Add(Restrictions.Eq("Versao", id)).AddOrder(new Order("DataVigenciaFim", false)).SetMaxResults(1).UniqueResult<PlanilhaImpostoTotal>();
                idUnico = false;
            }
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                objeto = objeto ?? new PlanilhaImpostoTotal();
                // Id handling follows the IBPT rate handler: the source id is copied for numeric
                // keys, and a new row looked up by Versao gets the highest existing Id plus one.
                if (idUnico)
                {
                    objeto.Id = Replicador.Field<int>(dadosPF, "PERFIL_IBPT_ID");
                }
                else if (!objetoExiste)
                {
                    int maiorId = DAO.ObterMaiorIdExistenteTabela<PlanilhaImpostoTotal>(Sessao);
                    objeto.Id = maiorId + 1;
                }

                objeto.Versao = Replicador.Field<string>(dadosPF, "VERSAO");
                objeto.Chave = Replicador.Field<string>(dadosPF, "CHAVE");
                objeto.Fonte = Replicador.Field<string>(dadosPF, "FONTE");
                objeto.DataVigenciaInicio = Replicador.Field<DateTime>(dadosPF, "VIGENCIA_INICIO");
                objeto.DataVigenciaFim = Replicador.Field<DateTime>(dadosPF, "VIGENCIA_FIM");
                objeto.UF = Replicador.Field<string>(dadosPF, "UF");
                // A blank UF is filled with the UF of the current connection record, so every
                // saved spreadsheet carries a UF.
                if (Util.IsNullOrTrimEmpty(objeto.UF)) // Tratando os casos das planilhas com vigência de uma época onde a planilha possui apenas denotização federal
                {
                    objeto.UF = Replicador.RegistroConexaoAtual.UF;
                }

                Sessao.SaveOrUpdate(objeto);
            }

            Sessao.Flush();
        }

        private void processarRegimeTributarioAliquota(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            RegimeTributarioAliquota objeto = Sessao.CreateCriteria<RegimeTributarioAliquota>().Add(Restrictions.IdEq(Util.ToInt32(id))).UniqueResult<RegimeTributarioAliquota>();
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                objeto = objeto ?? new RegimeTributarioAliquota();
                objeto.Id = Replicador.Field<int>(dadosPF, "REGIME_TRIBUTARIO_ALIQUOTA_ID");
                objeto.Periodo = Replicador.Field<DateTime>(dadosPF, "PERIODO");
                // The PIS and COFINS percentages arrive as decimal and are converted to double to
                // fit the entity properties.
                objeto.AliquotaPIS = Convert.ToDouble(Replicador.Field<decimal>(dadosPF, "PER_ALIQUOTA_PIS"));
                objeto.AliquotaCOFINS = Convert.ToDouble(Replicador.Field<decimal>(dadosPF, "PER_ALIQUOTA_COFINS"));

                Sessao.SaveOrUpdate(objeto);
            }

            Sessao.Flush();
        }

        private void processarLacreBomba(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria<LacreBomba>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            // The lamp seal is looked up by its numeric id.
            LacreBomba objeto = c.UniqueResult<LacreBomba>();
            bool objetoExiste = objeto != null;
            
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                // Tratando situação onde a coluna ID no banco de dados Firebird é SMALLINT ao invés de INTEGER
                objeto = objeto ?? new LacreBomba();
                // Field<object> yields a boxed value, and a boxed short cannot be unboxed straight
                // to int. It is therefore unboxed as short and then widened. Any other type is
                // unboxed as int, and that cast throws if the value is not an int.
                object lacreBombaId = Replicador.Field<object>(dadosPF, "LACRE_BOMBA_ID");
                if (lacreBombaId is short) objeto.Id = (int)((short)lacreBombaId);
                else objeto.Id = (int)lacreBombaId;
                
                // Tratando situação onde a coluna BOMBA_ID no banco de dados Firebird é SMALLINT ao invés de INTEGER
                object bombaId = Replicador.Field<object>(dadosPF, "BOMBA_ID");
                // A null BOMBA_ID clears the pump link. Otherwise a Bomba holding only the Id is
                // attached as a reference, after the same short-or-int unboxing.
                if (bombaId == null)
                {
                    objeto.Bomba = null;
                }
                else
                {
                    if (bombaId is short) objeto.Bomba = new Bomba() { Id = (int)((short)bombaId) };
                    else objeto.Bomba = new Bomba() { Id = (int)bombaId };
                }

                // Tratando situação onde a coluna TURNO_ID no banco de dados Firebird é SMALLINT ao invés de INTEGER
                object turnoId = Replicador.Field<object>(dadosPF, "TURNO_ID");
                // TURNO_ID goes through the same short-or-int unboxing and is stored as a plain
                // int in TurnoAplicacao rather than as an entity reference.
                if (turnoId is short) objeto.TurnoAplicacao = (int)((short)turnoId);
                else objeto.TurnoAplicacao = (int)turnoId;
                
                objeto.Numero = Replicador.Field<string>(dadosPF, "NUM_LACRE");
                objeto.DataAplicacao = Replicador.Field<DateTime>(dadosPF, "DAT_LACRACAO");

                // The choice between Save for a new entity and Update for a loaded one is made
                // explicitly from objetoExiste, instead of leaving it to SaveOrUpdate.
                if (!objetoExiste)
                {
                    Sessao.Save(objeto);
                }
                else
                {
                    Sessao.Update(objeto);
                }
            }

            Sessao.Flush();
        }

        private void processarNaturezaOperacao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            NaturezaOperacao objeto = Sessao.CreateCriteria<NaturezaOperacao>().Add(Restrictions.IdEq(Util.ToInt32(id))).UniqueResult<NaturezaOperacao>();
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                // Tratando situação onde a coluna ID no banco de dados Firebird é SMALLINT ao invés de INTEGER
                objeto = objeto ?? new NaturezaOperacao();
                // The id uses the same short-or-int unboxing as the seal handler, because the
                // source column can be SMALLINT.
                object naturezaOperacaoId = Replicador.Field<object>(dadosPF, "NATUREZA_OPERACAO_ID");
                if (naturezaOperacaoId is short) objeto.Id = (int)((short)naturezaOperacaoId);
                else objeto.Id = (int)naturezaOperacaoId;

                objeto.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                objeto.DescricaoImpressao = Replicador.Field<string>(dadosPF, "DESCRICAO_IMPRESSAO");
                // A nullable short compared with 1 is true only for 1, so both null and any other
                // value give false.
                objeto.Devolucao = Replicador.Field<short?>(dadosPF, "DEVOLUCAO") == 1;
                objeto.GeraCreditoEntrada = Replicador.Field<short?>(dadosPF, "GERA_CREDITO_ENTRADA") == 1;
                // The S/N text flags are true only for exactly "S"; "N", null and any other text
                // give false.
                objeto.NotaAvulsa = Replicador.Field<string>(dadosPF, "SN_NOTA_AVULSA") == "S";
                objeto.ProcessaDescontoAcrescimo = Replicador.Field<short>(dadosPF, "PROCESSA_DESC_ACR") == 1;
                // TIPO "S" maps to Entrada and every other value to Saida. The enum is cast to
                // short for the numeric property.
                objeto.TipoMovimentoNaturezaOperacaoNumerica = (short)(Replicador.Field<string>(dadosPF, "TIPO") == "S" ? TipoMovimentoNaturezaOperacao.Entrada : TipoMovimentoNaturezaOperacao.Saida);
                objeto.Ativo = (Replicador.Field<string>(dadosPF, "SN_ATIVO") == "S");

                Sessao.SaveOrUpdate(objeto);
            }

            Sessao.Flush();
        }

        private void processarCFOP(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Quebrando o parâmetro id para pesquisar o registro de CFOP pelas colunas NATUREZA_OPERACAO_ID e CFOP
            string[] idParametroArray = id.Split('|');

            // The key is NATUREZA_OPERACAO_ID|CFOP, for example "5|5102", which matches operation
            // nature 5 and Cfop "5102". It needs at least two parts, and the result is limited to
            // one so duplicates do not make UniqueResult throw.
            CFOP objeto = Sessao.CreateCriteria<CFOP>()
                .Add(Restrictions.Eq("NaturezaOperacao.Id", Util.ToInt32(idParametroArray[0])))
                .Add(Restrictions.Eq("Cfop", idParametroArray[1]))
                .SetMaxResults(1).UniqueResult<CFOP>();
            
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                objeto = objeto ?? new CFOP();
                
                objeto.Cfop = Replicador.Field<string>(dadosPF, "CFOP");
                objeto.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                objeto.Apelido = Replicador.Field<string>(dadosPF, "APELIDO");
                // Here SN_ATIVO is read as a nullable short compared with 1, unlike the "S" text
                // test used for the operation nature.
                objeto.Ativo = Replicador.Field<short?>(dadosPF, "SN_ATIVO") == 1;
                objeto.OutroEstado = Replicador.Field<string>(dadosPF, "OUTRO_ESTADO");

                // Tratando situação onde a coluna NATUREZA_OPERACAO_ID no banco de dados Firebird é SMALLINT ao invés de INTEGER
                object naturezaOperacaoId = Replicador.Field<object>(dadosPF, "NATUREZA_OPERACAO_ID");
                if (naturezaOperacaoId == null)
                {
                    objeto.NaturezaOperacao = null;
                }
                else
                {
                    if (naturezaOperacaoId is short) objeto.NaturezaOperacao = new NaturezaOperacao() { Id = (int)((short)naturezaOperacaoId) };
                    else objeto.NaturezaOperacao = new NaturezaOperacao() { Id = (int)naturezaOperacaoId };
                }
                
                Sessao.SaveOrUpdate(objeto);
            }

            Sessao.Flush();
        }

        private void processarRegimeTributario(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria<RegimeTributario>();
            // The tax regime is found by year (Ano) rather than by id, taking the first match.
            c.Add(Restrictions.Eq("Ano", Util.ToInt32(id))).SetMaxResults(1);
            RegimeTributario objeto = c.UniqueResult<RegimeTributario>();
            bool objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                objeto = objeto ?? new RegimeTributario();
                
                objeto.Ano = Replicador.Field<short>(dadosPF, "ANO");
                objeto.TipoRegimeTributarioNumerico = Replicador.Field<short>(dadosPF, "TIPO_REGIME");

                if (!objetoExiste)
                {
                    Sessao.Save(objeto);
                }
                else
                {
                    Sessao.Update(objeto);
                }
            }

            Sessao.Flush();
        }

        private void processarTransferenciaEstoque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria<TransferenciaLocalEstoque>();
            // More than two parts mean LOCAL_ESTOQUE|PRODUTO|year-month-day|TURNO, with the date
            // split on '-' into year, month and day. Fewer parts carry the source-side id in the
            // second position.
            string[] alparametro = id.Split('|');
            
            TransferenciaLocalEstoque objeto;
            bool objetoExiste;
            if (alparametro.Length > 2) // Pesquisa por chave primária composta
            {
                // Any failure while parsing the composite key is rethrown with the full key and
                // the details, such as a non-numeric part, an impossible date or a missing fourth
                // part.
                try
                {
                    c.Add(Restrictions.Eq("LocalEstoque.Id", Util.ToInt32(alparametro[0])));
                    c.Add(Restrictions.Eq("Produto.Id", Util.ToInt32(alparametro[1])));
                    string[] data = alparametro[2].Split('-');
                    DateTime dataMovimento = new DateTime(Util.ToInt32(data[0]), Util.ToInt32(data[1]), Util.ToInt32(data[2]));
                    c.Add(Restrictions.Eq("DataMovimento", dataMovimento));
                    c.Add(Restrictions.Eq("Turno", Util.ToInt32(alparametro[3])));
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Erro na leitura da chave de replicação da tabela de Transferências de Estoque (chave {0}): {1}", id, Util.GetExceptionDetails(e)));
                }

                objeto = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TransferenciaLocalEstoque>(Sessao, c, 2);
            }
            else // Pesquisa por chave primária única
            {
                // The second key part is matched against PFWinId, with the newest DataMovimento
                // and then Turno first, and only one row is kept. The key still needs at least two
                // parts.
                c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(alparametro[1]))).AddOrder(Order.Desc("DataMovimento")).AddOrder(Order.Desc("Turno")).SetMaxResults(1);
                objeto = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TransferenciaLocalEstoque>(Sessao, c, 2);

                objetoExiste = objeto != null;

                // Caso não tenha pesquisado, mas temos como buscar na chave natural da tabela, então pesquisamos por ela
                if (!objetoExiste && dadosPF != null)
                {
                    if (Replicador.Field<int?>(dadosPF, "PRODUTO_ID").GetValueOrDefault() > 0)
                    {
                        if (Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID").GetValueOrDefault() > 0)
                        {
                            if (Replicador.Field<DateTime?>(dadosPF, "DATA").GetValueOrDefault() > DateTime.MinValue)
                            {
                                // TURNO_ID is read as object and parsed from its text, so SMALLINT
                                // and INTEGER columns both work.
                                if (Replicador.Field<object>(dadosPF, "TURNO_ID") != null && Util.ToInt32(Replicador.Field<object>(dadosPF, "TURNO_ID").ToString()) > 0)
                                {
                                    c = Sessao.CreateCriteria<TransferenciaLocalEstoque>();
                                    c.Add(Restrictions.Eq("Produto.Id", Replicador.Field<int?>(dadosPF, "PRODUTO_ID").GetValueOrDefault()));
                                    c.Add(Restrictions.Eq("LocalEstoque.Id", Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID").GetValueOrDefault()));
                                    c.Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime?>(dadosPF, "DATA").GetValueOrDefault()));
                                    c.Add(Restrictions.Eq("Turno", Util.ToInt32(Replicador.Field<object>(dadosPF, "TURNO_ID").ToString())));
                                    objeto = c.UniqueResult<TransferenciaLocalEstoque>();
                                }
                            }
                        }
                    }
                }
            }

            // objetoExiste is recomputed here because the composite branch never set it and the
            // natural-key fallback may have found a row.
            objetoExiste = objeto != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!objetoExiste)
                {
                    return;
                }
                Sessao.Delete(objeto);
            }
            else
            {
                // Parâmetros de inserção para verificar isonomia:
                DateTime dataMovimentoIguais = Replicador.Field<DateTime?>(dadosPF, "DATA").GetValueOrDefault();
                int turnoIdIguais = Replicador.Field<object>(dadosPF, "TURNO_ID") == null ? 0 : Util.ToInt32(Replicador.Field<object>(dadosPF, "TURNO_ID").ToString());
                int produtoIdIguais = Replicador.Field<int?>(dadosPF, "PRODUTO_ID").GetValueOrDefault();
                int localEstoqueBaseIdIguais = Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID").GetValueOrDefault();
                Double quantidadeIguais = (Double)Replicador.Field<decimal?>(dadosPF, "QTDE").GetValueOrDefault();
                short operacaoIguais = Replicador.Field<short?>(dadosPF, "OPERACAO").GetValueOrDefault();
                int pFWinIdIguais = Replicador.Field<int?>(dadosPF, "TRANSFERENCIA_ESTOQUE_ID").GetValueOrDefault();

                // Caso a transferência origem e destino sejam iguais, será seguro considerar que o registro já está igual (transferência originada neste caixa e por replicação retornada de volta para este caixa)
                if (objetoExiste && objeto.PFWinId > 0 && objeto.DataMovimento == dataMovimentoIguais && objeto.Turno == turnoIdIguais && objeto.LocalEstoque.Id == localEstoqueBaseIdIguais && objeto.Produto.Id == produtoIdIguais && objeto.Quantidade == quantidadeIguais && objeto.TipoOperacaoNumerico == operacaoIguais)
                {
                    return;
                }

                // Only new rows receive the natural-key fields. An existing row keeps its date,
                // shift, product and location, and gets only quantity, PFWinId and operation.
                if (!objetoExiste)
                {
                    objeto = new TransferenciaLocalEstoque();
                    objeto.DataMovimento = dataMovimentoIguais;
                    objeto.Turno = turnoIdIguais;
                    objeto.Produto = new Produto() { Id = Replicador.Field<int>(dadosPF, "PRODUTO_ID") };
                    // The stock location must exist locally. If it is missing, LOCAL_ESTOQUE is
                    // requested and the same criteria is retried, and a second miss throws before
                    // anything is saved.
                    c = Sessao.CreateCriteria<LocalEstoque>();
                    c.Add(Restrictions.IdEq(localEstoqueBaseIdIguais));
                    LocalEstoque LocalEstoqueBase = c.UniqueResult<LocalEstoque>();
                    if (LocalEstoqueBase == null)
                    {
                        replicarItemAvulsoDeRetaguardaParaCaixa("LOCAL_ESTOQUE", localEstoqueBaseIdIguais.ToString());
                        LocalEstoqueBase = c.UniqueResult<LocalEstoque>();
                        if (LocalEstoqueBase == null)
                        {
                            throw new Exception("Não foi encontrado no PFWin o Local de Estoque com ID = " + localEstoqueBaseIdIguais.ToString());
                        }
                    }
                    objeto.LocalEstoque = LocalEstoqueBase;
                }

                objeto.Quantidade = quantidadeIguais;
                // With a composite key, PFWinId comes from the TRANSFERENCIA_ESTOQUE_ID column.
                // Otherwise it comes from the key's second part, the same value used for the
                // lookup.
                if (alparametro.Length > 2) // Pesquisa por chave primária composta
                {
                    objeto.PFWinId = pFWinIdIguais;
                }
                else
                {
                    objeto.PFWinId = Util.ToInt32(alparametro[1]);
                }
                objeto.TipoOperacaoNumerico = operacaoIguais;
                objeto.ColocarNaFilaReplicacao = false;

                if (!objetoExiste)
                {
                    Sessao.Save(objeto);
                }
                else
                {
                    Sessao.Update(objeto);
                }
            }

            Sessao.Flush();
        }

        #endregion
    }
}
