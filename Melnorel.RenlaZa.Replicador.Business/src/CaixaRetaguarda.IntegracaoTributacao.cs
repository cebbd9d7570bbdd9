/*
 * Copies single back-office records into matching point-of-sale entities, one method per source
 * table, all sharing one shape. Each method gets a DataRow, the record's key as text and an
 * operation type, and looks up the local entity through the shared session Sessao using that key.
 * A delete request removes the entity if it was found and otherwise returns. Any other request
 * creates the entity if needed, copies the row's columns into it and saves it. Missing related
 * records are pulled in first through replicarItemAvulsoDeRetaguardaParaCaixa, and each method
 * ends with Sessao.Flush so every record is written before the next one is handled.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Melnorel.RenlaZa.Replicador.Business
{
    // Classe mais complexa do sistema de replicação, responsável por implementar processamentos específicos para cada tabela cujos mecanismos
    // padrão do serviço de replicação não são capazes de realizar sem a intervenção de um programador humano.
    // Esta classe recebe trechos de dados "crus" de tabelas do PFWin Retaguarda e os transforma em entidades mapeadas por NHibernate para uso no CaixaFácil,
    // realizando as devidas correlações entre as duas estruturas.
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Replicates one PRM_INTEGRACAO value row. The id text is the key; the row supplies every
        /// field, including the Id itself, so the local record keeps the back-office key.
        /// </summary>
        void processarValorParametroIntegracaoSistema(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ValorParametroIntegracaoSistema>().Add(Restrictions.IdEq(id.ToInt32()));
            ValorParametroIntegracaoSistema valorParametroIntegracaoSistemaOriginal = criteria.UniqueResult<ValorParametroIntegracaoSistema>(),
                                            valorParametroIntegracaoSistema = valorParametroIntegracaoSistemaOriginal;
            bool dadoExiste = valorParametroIntegracaoSistema != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(valorParametroIntegracaoSistema);
            }
            else
            {
                // A record not found locally is created here; SaveOrUpdate then inserts or updates
                // it depending on which branch it came from.
                valorParametroIntegracaoSistema = valorParametroIntegracaoSistema ?? new ValorParametroIntegracaoSistema();
                valorParametroIntegracaoSistema.Id = Replicador.Field<int>(dadosPF, "PRM_INTEGRACAO_VALOR_ID");
                valorParametroIntegracaoSistema.ProdutoId = Replicador.Field<int?>(dadosPF, "PRODUTO_ID");
                valorParametroIntegracaoSistema.ProdutoNivel1Id = Replicador.Field<int?>(dadosPF, "PRODUTO_NIVEL1_ID");
                valorParametroIntegracaoSistema.CombustivelId = Replicador.Field<int?>(dadosPF, "COMBUSTIVEL_ID");
                valorParametroIntegracaoSistema.ServicoId = Replicador.Field<int?>(dadosPF, "EMPRESA_SERVICO_ID");
                valorParametroIntegracaoSistema.EmpresaId = Replicador.Field<int?>(dadosPF, "EMPRESA_ID");
                valorParametroIntegracaoSistema.Valor = Replicador.Field<string>(dadosPF, "VALOR");
                // LEMBRAR: NÃO ESTÁ SENDO USADO O MÉTODO Replicador.ObterVinculoObjetoRetaguardaComCaixaArmazenado PORQUE O OBJETO AINDA NÃO FOI CRIADO
                int parametroIntegracaoSistemaId = Replicador.Field<int>(dadosPF, "PRM_INTEGRACAO_ID");
                // The parent parameter must exist locally before the value can point to it, so it
                // is looked up by the PRM_INTEGRACAO_ID taken from the row.
                criteria = Sessao.CreateCriteria<ParametroIntegracaoSistema>();
                criteria.Add(Restrictions.IdEq(parametroIntegracaoSistemaId));
                ParametroIntegracaoSistema parametroIntegracaoSistema = criteria.UniqueResult<ParametroIntegracaoSistema>();
                if (parametroIntegracaoSistema == null)
                {
                    // Missing parent: replicate just that PRM_INTEGRACAO record, then run the same
                    // criteria again; if it is still absent, the exception stops the save so no
                    // value is stored without its parent.
                    replicarItemAvulsoDeRetaguardaParaCaixa("PRM_INTEGRACAO", parametroIntegracaoSistemaId.ToString());
                    parametroIntegracaoSistema = criteria.UniqueResult<ParametroIntegracaoSistema>();
                    if (parametroIntegracaoSistema == null)
                        throw new Exception($"Não foi encontrado no PFWin o 'Parâmetro de Integração com Sistemas' (tabela PRM_INTEGRACAO) com ID = {parametroIntegracaoSistemaId}");
                }
                valorParametroIntegracaoSistema.Parametro = parametroIntegracaoSistema;
                Sessao.SaveOrUpdate(valorParametroIntegracaoSistema);
            }
            // Reached after both delete and save, but not after the early return for a delete of a
            // missing record, where nothing changed.
            Sessao.Flush();
        }

        /// <summary>
        /// Replicates one PRM_INTEGRACAO row with the same find, delete-or-fill and flush pattern
        /// as the value table, but with no related records to resolve.
        /// </summary>
        void processarParametroIntegracaoSistema(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<ParametroIntegracaoSistema>().Add(Restrictions.IdEq(id.ToInt32()));
            ParametroIntegracaoSistema parametroIntegracaoSistemaOriginal = criteria.UniqueResult<ParametroIntegracaoSistema>(),
                                       parametroIntegracaoSistema = parametroIntegracaoSistemaOriginal;
            bool dadoExiste = parametroIntegracaoSistema != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(parametroIntegracaoSistema);
            }
            else
            {
                parametroIntegracaoSistema = parametroIntegracaoSistema ?? new ParametroIntegracaoSistema();
                parametroIntegracaoSistema.Id = Replicador.Field<int>(dadosPF, "PRM_INTEGRACAO_ID");
                parametroIntegracaoSistema.Descricao = Replicador.Field<string>(dadosPF, "NOME_CAMPO");
                parametroIntegracaoSistema.DescricaoDetalhada = Replicador.Field<string>(dadosPF, "HINT");
                parametroIntegracaoSistema.ValorPadrao = Replicador.Field<string>(dadosPF, "VALOR_PADRAO");
                Sessao.SaveOrUpdate(parametroIntegracaoSistema);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Same pattern for the document model table, with the query built through QueryOver. The
        /// entity Id is copied from the row's EMPRESA_ID column and the model code from MODELO.
        /// </summary>
        void processarModeloDocumentoFiscalAcobertamento(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ModeloDocumentoFiscalAcobertamento mdfaOriginal = Sistema.Sessao.QueryOver<ModeloDocumentoFiscalAcobertamento>()
                                               .Where(m => m.Id == id.ToInt32())
                                               .Take(1)
                                               .SingleOrDefault(),
                                               mdfa = mdfaOriginal;
            bool dadoExiste = mdfa != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(mdfa);
            }
            else
            {
                mdfa = mdfa ?? new ModeloDocumentoFiscalAcobertamento();
                mdfa.Id = Replicador.Field<int>(dadosPF, "EMPRESA_ID");
                mdfa.ModeloDocumentoFiscal = Replicador.Field<string>(dadosPF, "MODELO");
                Sessao.SaveOrUpdate(mdfa);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Replicates one tax rate row. The id text takes one of two forms: a single number, used
        /// as the entity Id, or a pipe-separated natural key of UF, table type, code and exception.
        /// </summary>
        private void processarAliquotasIBPT(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            string[] itens = id.Split('|');
            ICriteria criteria;
            bool processarComChaveExterna = false;
            // Example: "SP|0|1234|0" splits into four items, so the lookup filters UF = "SP",
            // TipoTabela = 0, Codigo = 1234 and Excecao = "0". Ordering by Id and keeping one row
            // keeps UniqueResult from throwing when several rows share that key.
            if (itens.Length > 1)
            {
                criteria = Sessao.CreateCriteria<AliquotaImpostoTotal>()
                                   .Add(Restrictions.Eq("UF", itens[0].ToString()))
                                   .Add(Restrictions.Eq("TipoTabela", itens[1].ToInt32()))
                                   .Add(Restrictions.Eq("Codigo", itens[2].ToInt32()))
                                   .Add(Restrictions.Eq("Excecao", itens[3]))
                                   .AddOrder(new Order("Id", false)) // Garante que só vai ter o registro mais recente dos valores de alíquotas
                                   .SetMaxResults(1);
            }
            else
            {
                // A plain number is the back-office key, and the flag makes the save branch copy
                // that key into Id.
                processarComChaveExterna = true;
                criteria = Sessao.CreateCriteria<AliquotaImpostoTotal>().Add(Restrictions.IdEq(itens[0].ToInt32()));
            }
            AliquotaImpostoTotal aliquotaOriginal = criteria.UniqueResult<AliquotaImpostoTotal>(),
                                 aliquota = aliquotaOriginal;
            bool dadoExiste = aliquota != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(aliquota);
            }
            else
            {
                // Id rules: a numeric key always copies ALIQUOTAS_IBPT_ID; a natural-key record
                // found locally keeps its Id; a new natural-key record gets the largest existing
                // Id plus one, e.g. 41 becomes 42.
                aliquota = aliquota ?? new AliquotaImpostoTotal();
                if (processarComChaveExterna)
                {
                    aliquota.Id = Replicador.Field<int>(dadosPF, "ALIQUOTAS_IBPT_ID");
                }
                else if (!dadoExiste)
                {
                    int maiorCodigo = DAO.ObterMaiorIdExistenteTabela<AliquotaImpostoTotal>(Sessao);
                    aliquota.Id = maiorCodigo + 1;
                }
                // Se não houver ID de PERFIL_IBPT, tem que usar o que estiver vigente (veja nota abaixo)
                int perfilIBPTId = Replicador.Field<int?>(dadosPF, "PERFIL_IBPT_ID") ?? 0;
                // A missing or non-positive PERFIL_IBPT_ID falls back first to the current
                // spreadsheet, then to the largest spreadsheet Id; with neither, the exception
                // stops the save.
                if (perfilIBPTId <= 0)
                {
                    // Lembrar: no CaixaFácil, uma alíquota importada que tenha DataVigenciaFim igual a NULL, ela é considerada VIGENTE, e ela é só uma também, para as alíquotas
                    // não virarem uma 'bagunça' (mesmo NCM com valor completamente diferente entre duas versões de tabelas distintas), assim sendo quando mudar a tabela de alíquotas,
                    // as vigentes anteriores terão que ter sua data de vigência fim preenchida com a data anterior a vigência das novas alíquotas
                    PlanilhaImpostoTotal perfilImpostoTotalVigente = AliquotasImpostoTotal.ObterPlanilhaImpostoTotalVigente(Sessao);
                    if (perfilImpostoTotalVigente != null && perfilImpostoTotalVigente.Id > 0)
                        perfilIBPTId = perfilImpostoTotalVigente.Id;
                    else
                    {
                        perfilIBPTId = DAO.ObterMaiorIdExistenteTabela<PlanilhaImpostoTotal>(Sessao);
                        if (perfilIBPTId <= 0)
                            throw new Exception("Não foi encontrada nenhuma planilha de alíquotas IBPT");
                    }
                }
                // Only the Id is set on this spreadsheet object, so it serves as a reference to an
                // existing row rather than a loaded entity.
                aliquota.PlanilhaImpostoTotal = new PlanilhaImpostoTotal { Id = perfilIBPTId };
                aliquota.Codigo = Replicador.Field<int>(dadosPF, "CODIGO");
                // The EX column is read as a number and stored as its text, so 0 becomes "0", the
                // same text form the natural-key lookup compares against.
                aliquota.Excecao = Replicador.Field<int>(dadosPF, "EX").ToString();
                aliquota.TipoTabela = Replicador.Field<int>(dadosPF, "TIPO");
                aliquota.AliquotaNacional = Replicador.Field<double>(dadosPF, "NACIONAL_FEDERAL");
                aliquota.AliquotaImportada = Replicador.Field<double>(dadosPF, "IMPORTADOS_FEDERAL");
                aliquota.AliquotaEstadual = Replicador.Field<double>(dadosPF, "ESTADUAL");
                aliquota.AliquotaMunicipal = Replicador.Field<double>(dadosPF, "MUNICIPAL");
                aliquota.UF = Replicador.Field<string>(dadosPF, "UF");
                Sessao.SaveOrUpdate(aliquota);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Replicates one tax rate spreadsheet. An id made only of digits (left unchanged by
        /// Util.ObterApenasNumeros) is the entity Id; any other id is a version string.
        /// </summary>
        private void processarPerfilIBPT(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria;
            bool processarComChaveExterna = false;
            PlanilhaImpostoTotal planilhaOriginal = null;
            if (id == Util.ObterApenasNumeros(id))
            {
                criteria = Sessao.CreateCriteria<PlanilhaImpostoTotal>().Add(Restrictions.IdEq(id.ToInt32()));
                planilhaOriginal = criteria.UniqueResult<PlanilhaImpostoTotal>();
                processarComChaveExterna = true;
            }
            else
            {
                // Several spreadsheets can share a version, so ordering by DataVigenciaFim
                // descending and taking one row picks the one whose validity ends last.
                criteria = Sessao.CreateCriteria<PlanilhaImpostoTotal>().Add(Restrictions.Eq("Versao", id))
                                   .AddOrder(new Order("DataVigenciaFim", false)) // Garante que pegue o mais recente
                                   .SetMaxResults(1);
                planilhaOriginal = criteria.UniqueResult<PlanilhaImpostoTotal>();
                processarComChaveExterna = false;
            }
            PlanilhaImpostoTotal planilha = planilhaOriginal;
            bool dadoExiste = planilha != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(planilha);
            }
            else
            {
                planilha = planilha ?? new PlanilhaImpostoTotal();
                // Id rules match the rate table: a numeric key copies PERFIL_IBPT_ID, a found
                // version keeps its Id, and a new version gets the largest existing Id plus one.
                if (processarComChaveExterna)
                {
                    planilha.Id = Replicador.Field<int>(dadosPF, "PERFIL_IBPT_ID");
                }
                else if (!dadoExiste)
                {
                    int maiorCodigo = DAO.ObterMaiorIdExistenteTabela<PlanilhaImpostoTotal>(Sessao);
                    planilha.Id = maiorCodigo + 1;
                }
                planilha.Versao = Replicador.Field<string>(dadosPF, "VERSAO");
                planilha.Chave = Replicador.Field<string>(dadosPF, "CHAVE");
                planilha.Fonte = Replicador.Field<string>(dadosPF, "FONTE");
                planilha.DataVigenciaInicio = Replicador.Field<DateTime>(dadosPF, "VIGENCIA_INICIO");
                planilha.DataVigenciaFim = Replicador.Field<DateTime>(dadosPF, "VIGENCIA_FIM");
                planilha.UF = Replicador.Field<string>(dadosPF, "UF");
                // A blank UF in the row falls back to the UF of the current connection record, so
                // the spreadsheet always leaves here with a state set.
                if (planilha.UF.IsNullOrTrimEmpty())
                    planilha.UF = Replicador.RegistroConexaoAtual.UF;
                Sessao.SaveOrUpdate(planilha);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Replicates one row of PIS and COFINS rates by period, keyed by the numeric id.
        /// </summary>
        private void processarRegimeTributarioAliquota(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria criteria = Sessao.CreateCriteria<RegimeTributarioAliquota>().Add(Restrictions.IdEq(id.ToInt32()));
            RegimeTributarioAliquota regTributAliqOriginal = criteria.UniqueResult<RegimeTributarioAliquota>(),
                                     regTributAliq = regTributAliqOriginal;
            bool dadoExiste = regTributAliq != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(regTributAliq);
            }
            else
            {
                regTributAliq = regTributAliq ?? new RegimeTributarioAliquota();
                regTributAliq.Id = Replicador.Field<int>(dadosPF, "REGIME_TRIBUTARIO_ALIQUOTA_ID");
                regTributAliq.Periodo = Replicador.Field<DateTime>(dadosPF, "PERIODO");
                // The rate columns arrive as decimal and the entity stores double, hence the
                // conversion.
                regTributAliq.AliquotaPIS = Convert.ToDouble(Replicador.Field<decimal>(dadosPF, "PER_ALIQUOTA_PIS"));
                regTributAliq.AliquotaCOFINS = Convert.ToDouble(Replicador.Field<decimal>(dadosPF, "PER_ALIQUOTA_COFINS"));
                Sessao.SaveOrUpdate(regTributAliq);
            }
            Sessao.Flush();
        }

        // Especial para LACRE_BOMBA
        private void processarLacreBomba(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Replicates one pump seal. Unlike most methods here, it picks Save or Update itself
            // from whether the record was found.
            ICriteria criteria = Sessao.CreateCriteria<LacreBomba>();
            criteria.Add(Restrictions.IdEq(id.ToInt32()));
            LacreBomba lacreBombaOriginal = criteria.UniqueResult<LacreBomba>(),
                       lacreBomba = lacreBombaOriginal;
            bool dadoExiste = lacreBomba != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(lacreBomba);
            }
            else
            {
                lacreBomba = lacreBomba ?? new LacreBomba();
                object valor = Replicador.Field<object>(dadosPF, "LACRE_BOMBA_ID");
                // The key column may arrive boxed as Int16 or as int; unboxing a boxed Int16
                // straight to int throws InvalidCastException, so the Int16 case is converted
                // first. The same check repeats for BOMBA_ID and TURNO_ID.
                if (valor is Int16)
                    lacreBomba.Id = Convert.ToInt32((Int16)valor);
                else
                    lacreBomba.Id = (int)valor;
                valor = Replicador.Field<object>(dadosPF, "BOMBA_ID");
                // A null BOMBA_ID clears the pump link; otherwise the pump is referenced by Id
                // only, without loading it.
                if (valor == null)
                    lacreBomba.Bomba = null;
                else
                {
                    if (valor is Int16)
                        lacreBomba.Bomba = new Bomba { Id = Convert.ToInt32((Int16)valor) };
                    else
                        lacreBomba.Bomba = new Bomba { Id = (int)valor };
                }
                valor = Replicador.Field<object>(dadosPF, "TURNO_ID");
                if (valor is Int16)
                    lacreBomba.TurnoAplicacao = Convert.ToInt32((Int16)valor);
                else
                    lacreBomba.TurnoAplicacao = (int)valor;
                lacreBomba.Numero = Replicador.Field<string>(dadosPF, "NUM_LACRE");
                lacreBomba.DataAplicacao = Replicador.Field<DateTime>(dadosPF, "DAT_LACRACAO");
                // Save inserts the new object with the Id copied above; Update attaches the loaded
                // one.
                if (!dadoExiste)
                    Sessao.Save(lacreBomba);
                else
                    Sessao.Update(lacreBomba);
            }
            Sessao.Flush();
        }

        // Especial para NATUREZA_OPERACAO
        private void processarNaturezaOperacao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Replicates one fiscal operation row, keyed by the numeric id, with the same Int16 or
            // int handling for the key column.
            ICriteria criteria = Sessao.CreateCriteria<NaturezaOperacao>().Add(Restrictions.IdEq(id.ToInt32()));
            NaturezaOperacao nativaOriginal = criteria.UniqueResult<NaturezaOperacao>(),
                             nativa = nativaOriginal;
            bool dadoExiste = nativa != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(nativa);
            }
            else
            {
                nativa = nativa ?? new NaturezaOperacao();
                object valor = Replicador.Field<object>(dadosPF, "NATUREZA_OPERACAO_ID");
                if (valor is Int16)
                    nativa.Id = Convert.ToInt32((Int16)valor);
                else
                    nativa.Id = (int)valor;
                nativa.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                nativa.DescricaoImpressao = Replicador.Field<string>(dadosPF, "DESCRICAO_IMPRESSAO");
                // Flags stored as small integers are true only for exactly 1; null becomes 0 and
                // so false, and 2 is false as well.
                nativa.Devolucao = (Replicador.Field<short?>(dadosPF, "DEVOLUCAO") ?? 0) == (short)1 ? true : false;
                nativa.GeraCreditoEntrada = (Replicador.Field<short?>(dadosPF, "GERA_CREDITO_ENTRADA") ?? 0) == (short)1 ? true : false;
                // Text flags are true only for exactly "S"; null or any other text is false.
                nativa.NotaAvulsa = Replicador.Field<string>(dadosPF, "SN_NOTA_AVULSA") == "S" ? true : false;
                nativa.ProcessaDescontoAcrescimo = Replicador.Field<short>(dadosPF, "PROCESSA_DESC_ACR") == 1 ? true : false;
                // The TIPO text maps to a number: "S" gives 2, and any other value, including
                // null, gives 1.
                nativa.TipoMovimentoNaturezaOperacaoNumerica = (short)(Replicador.Field<string>(dadosPF, "TIPO") == "S" ? 2 : 1);
                nativa.Ativo = Replicador.Field<string>(dadosPF, "SN_ATIVO") == "S" ? true : false;
                Sessao.SaveOrUpdate(nativa);
            }
            Sessao.Flush();
        }

        // Especial para CFOP
        private void processarCFOP(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The id text is "operation id|code", e.g. "7|X" filters NaturezaOperacao.Id = 7 and
            // Cfop = "X"; keeping one result keeps UniqueResult from throwing on duplicates.
            string[] itens = id.Split('|');
            ICriteria criteria = Sessao.CreateCriteria<CFOP>()
                                .Add(Restrictions.Eq("NaturezaOperacao.Id", itens[0].ToInt32()))
                                .Add(Restrictions.Eq("Cfop", itens[1]))
                                .SetMaxResults(1);
            CFOP cfopOriginal = criteria.UniqueResult<CFOP>(),
                 cfop = cfopOriginal;
            bool dadoExiste = cfop != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(cfop);
            }
            else
            {
                cfop = cfop ?? new CFOP();
                cfop.Cfop = Replicador.Field<string>(dadosPF, "CFOP");
                cfop.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                cfop.Apelido = Replicador.Field<string>(dadosPF, "APELIDO");
                // Here SN_ATIVO is a small integer where 1 means active, unlike the "S" text used
                // for the same column name in the fiscal operation table.
                cfop.Ativo = (Replicador.Field<short?>(dadosPF, "SN_ATIVO") ?? 0) == (short)1 ? true : false;
                cfop.OutroEstado = Replicador.Field<string>(dadosPF, "OUTRO_ESTADO");
                object valor = Replicador.Field<object>(dadosPF, "NATUREZA_OPERACAO_ID");
                // A null NATUREZA_OPERACAO_ID clears the link; otherwise the operation is
                // referenced by Id only, with the Int16 or int handling used elsewhere.
                if (valor == null)
                    cfop.NaturezaOperacao = null;
                else
                {
                    if (valor is Int16)
                        cfop.NaturezaOperacao = new NaturezaOperacao { Id = Convert.ToInt32((Int16)valor) };
                    else
                        cfop.NaturezaOperacao = new NaturezaOperacao { Id = (int)valor };
                }
                Sessao.SaveOrUpdate(cfop);
            }
            Sessao.Flush();
        }

        // Especial para REGIME_TRIBUTARIO
        private void processarRegimeTributario(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The tax regime is keyed by year: the id text is matched against Ano, not against the
            // entity Id, and one row is kept.
            ICriteria criteria = Sessao.CreateCriteria<RegimeTributario>();
            criteria.Add(Restrictions.Eq("Ano", id.ToInt32())).SetMaxResults(1);
            RegimeTributario regTribOriginal = criteria.UniqueResult<RegimeTributario>(),
                             regTrib = regTribOriginal;
            bool dadoExiste = regTrib != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(regTrib);
            }
            else
            {
                regTrib = regTrib ?? new RegimeTributario();
                regTrib.Ano = Replicador.Field<short>(dadosPF, "ANO");
                regTrib.TipoRegimeTributarioNumerico = Replicador.Field<short>(dadosPF, "TIPO_REGIME");
                // Chooses Save or Update explicitly from whether the year was found, as for pump
                // seals.
                if (!dadoExiste)
                    Sessao.Save(regTrib);
                else
                    Sessao.Update(regTrib);
            }
            Sessao.Flush();
        }

        // Especial para TRANSFERENCIA_ESTOQUE
        void processarTransferenciaEstoque(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Replicates one stock transfer. A key of more than two pipe-separated items is a
            // natural key of stock place, product, date and shift; a shorter key carries the
            // back-office transfer number in its second item.
            ICriteria criteria = Sessao.CreateCriteria<TransferenciaLocalEstoque>();
            string[] itens = id.Split('|');
            TransferenciaLocalEstoque transferencia;
            bool dadoExiste;
            if (itens.Length > 2)
            {
                try
                {
                    criteria.Add(Restrictions.Eq("LocalEstoque.Id", itens[0].ToInt32()));
                    criteria.Add(Restrictions.Eq("Produto.Id", itens[1].ToInt32()));
                    string[] dataFatoSeparada = itens[2].Split('-');
                    // The third item is split on '-' into year, month and day, so "a-b-c" becomes
                    // new DateTime(a, b, c); any parse error is rethrown with the whole key in the
                    // message.
                    DateTime dataMovimento = new DateTime(dataFatoSeparada[0].ToInt32(), dataFatoSeparada[1].ToInt32(), dataFatoSeparada[2].ToInt32());
                    criteria.Add(Restrictions.Eq("DataMovimento", dataMovimento));
                    criteria.Add(Restrictions.Eq("Turno", itens[3].ToInt32()));
                }
                catch (Exception erro)
                {
                    throw new Exception($"Erro na leitura da chave de replicação da tabela de Transferências de Estoque (chave {id}): {erro.GetExceptionDetails()}");
                }
                transferencia = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TransferenciaLocalEstoque>(Sessao, criteria, 2);
            }
            else
            {
                // Lookup by PFWinId: several local rows can hold the same number, so the newest by
                // date and then by shift is taken.
                criteria.Add(Restrictions.Eq("PFWinId", itens[1].ToInt32()))
                        .AddOrder(Order.Desc("DataMovimento"))
                        .AddOrder(Order.Desc("Turno"))
                        .SetMaxResults(1);
                transferencia = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TransferenciaLocalEstoque>(Sessao, criteria, 2);

                // Caso de usar um PFWIN_ID que geralmente é 0, causando problemas nos inserts
                dadoExiste = transferencia != null;
                // When nothing matched the number and the row has positive product, place, date
                // and shift, the search is repeated on that natural key, so a local transfer saved
                // without its number is found and given one instead of being inserted twice.
                if (!dadoExiste && dadosPF != null &&
                    Replicador.Field<int?>(dadosPF, "PRODUTO_ID") > 0 &&
                    Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID") > 0 &&
                    Replicador.Field<DateTime?>(dadosPF, "DATA") > DateTime.MinValue &&
                    (Replicador.Field<object>(dadosPF, "TURNO_ID") ?? 0).ToString().ToInt32() > 0)
                {
                    criteria = Sessao.CreateCriteria<TransferenciaLocalEstoque>();
                    criteria.Add(Restrictions.Eq("Produto.Id", Replicador.Field<int?>(dadosPF, "PRODUTO_ID") ?? 0));
                    criteria.Add(Restrictions.Eq("LocalEstoque.Id", Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID") ?? 0));
                    criteria.Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime?>(dadosPF, "DATA") ?? DateTime.MinValue));
                    criteria.Add(Restrictions.Eq("Turno", Replicador.Field<object>(dadosPF, "TURNO_ID").ToString().ToInt32()));
                    transferencia = criteria.UniqueResult<TransferenciaLocalEstoque>();
                }
            }
            dadoExiste = transferencia != null;
            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!dadoExiste)
                    return;
                Sessao.Delete(transferencia);
            }
            else
            {
                // Missing row values default to zero or an empty date. TURNO_ID goes through
                // ToString before ToInt32 so both short and int column types are read the same
                // way.
                DateTime data = Replicador.Field<DateTime?>(dadosPF, "DATA") ?? new DateTime();
                int turno = Replicador.Field<object>(dadosPF, "TURNO_ID") == null ? 0 : Replicador.Field<object>(dadosPF, "TURNO_ID").ToString().ToInt32();
                int idProduto = Replicador.Field<int?>(dadosPF, "PRODUTO_ID") ?? 0;
                int idLocalEstoque = Replicador.Field<int?>(dadosPF, "LOCAL_ESTOQUE_ID") ?? 0;
                double quantidade = (double?)Replicador.Field<decimal?>(dadosPF, "QTDE") ?? 0;
                Int16 operacaoTipo = Replicador.Field<Int16?>(dadosPF, "OPERACAO") ?? 0;
                int pfwinId = Replicador.Field<int?>(dadosPF, "TRANSFERENCIA_ESTOQUE_ID") ?? 0;

                // An existing transfer that already has a number and matches the row in date,
                // shift, place, product, quantity and type is left as is: no write and no flush.
                if (dadoExiste && transferencia.PFWinId > 0 && transferencia.DataMovimento == data && transferencia.Turno == turno && transferencia.LocalEstoque.Id == idLocalEstoque && transferencia.Produto.Id == idProduto && transferencia.Quantidade == quantidade && transferencia.TipoOperacaoNumerico == operacaoTipo) return;

                // Date, shift, product and place are set only on a new transfer; an update changes
                // just the quantity, number and operation type.
                if (!dadoExiste)
                {
                    transferencia = new TransferenciaLocalEstoque();
                    transferencia.DataMovimento = data;
                    transferencia.Turno = turno;
                    // The product is referenced by Id only, while the stock place is loaded and,
                    // if missing, replicated on demand, and the save is stopped when it still
                    // cannot be found.
                    transferencia.Produto = new Produto { Id = Replicador.Field<int>(dadosPF, "PRODUTO_ID") };
                    criteria = Sessao.CreateCriteria<LocalEstoque>();
                    criteria.Add(Restrictions.IdEq(idLocalEstoque));
                    LocalEstoque localEstoque = criteria.UniqueResult<LocalEstoque>();
                    if (localEstoque == null)
                    {
                        replicarItemAvulsoDeRetaguardaParaCaixa("LOCAL_ESTOQUE", idLocalEstoque.ToString());
                        localEstoque = criteria.UniqueResult<LocalEstoque>();
                        if (localEstoque == null)
                            throw new Exception($"Não foi encontrado no PFWin o Local de Estoque com ID = {idLocalEstoque}");
                    }
                    transferencia.LocalEstoque = localEstoque;
                }
                transferencia.Quantidade = quantidade;
                // With a natural key the number comes from TRANSFERENCIA_ESTOQUE_ID in the row;
                // with a short key it comes from the key itself.
                if (itens.Length > 2)
                    transferencia.PFWinId = pfwinId;
                else // Que é o caso da procura quando "caixa" existir sem ID, ai ele que é o correto
                    transferencia.PFWinId = itens[1].ToInt32();
                transferencia.TipoOperacaoNumerico = operacaoTipo;
                // Cleared on every insert and update made by this method.
                transferencia.ColocarNaFilaReplicacao = false;
                if (!dadoExiste)
                    Sessao.Save(transferencia);
                else
                    Sessao.Update(transferencia);
            }
            // Reached after a delete or a save, but not after an early return for a missing record
            // or for an unchanged transfer.
            Sessao.Flush();
        }
    }
}
