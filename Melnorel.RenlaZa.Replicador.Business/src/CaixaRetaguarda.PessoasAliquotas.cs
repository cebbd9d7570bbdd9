/*
 * Copies back-office rows into the point-of-sale fiscal database through the shared NHibernate
 * session `Sessao`, one method per record kind. Each `processar*` method first loads the existing
 * target by id. On `Exclusao` it deletes that target only if it was found. Otherwise it fills the
 * found entity, or a new one, from the `DataRow`, and chooses insert or update by whether the
 * lookup found a row. Most kinds are written through `ExecutarComandoComTratamentoHashCodesPAFECF`
 * with a `ComandoBD`, while prazo and grupo de preço use plain `Save`/`Update`/`Delete`, and each
 * method ends with `Flush`. The alíquota helpers keep `QtdProdutosServicos` as a reference count
 * per percentage/ISS pair and do not flush, so their changes are written at the session's next
 * flush.
 */
#region using

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Extensions = Melnorel.RenlaZa.Data.Extensions;

#endregion

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Classe responsável pela aplicação das operações de criação, atualização e exclusão
    /// nas tabelas principais para as tabelas intermediárias para exportação para o PAFWin/ECFWin.
    /// </summary>
    public partial class CaixaRetaguarda
    {
        #region Estoque Produto

        /// <summary>
        /// Insere, atualiza ou exclui um estoque de produto conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarEstoqueProduto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The stock row is looked up by its product id, not by an id of its own, so `id` here
            // is a product id converted with `Util.ToInt32`.
            ICriteria c = Sessao.CreateCriteria<EstoqueProduto>();
            c.Add(Restrictions.Eq("Produto.Id", Util.ToInt32(id)));

            // Expects at most one stock row per product; the trailing 3 is passed through as is to
            // the DAO helper.
            EstoqueProduto oEstoqueProduto = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<EstoqueProduto>(Sessao, c, 3);
            bool bOEstoqueProdutoNaoNulo = oEstoqueProduto != null;

            // On `Exclusao` the quantity stays 0, so a deletion becomes a zeroed stock rather than
            // a removed row; a null `QTDE_CONTABIL` also becomes 0.
            var dQuantidade = 0.0;
            if (tipo != TiposOperacaoReplicacao.Exclusao)
                dQuantidade = (double) (dadosPF.Field<decimal?>("QTDE_CONTABIL") ?? 0);

            // Exact double comparison: stored 12.5 and incoming 12.5 return here with no write and
            // no flush, so `DataHoraUltimaAlteracao` changes only when the quantity really
            // changes.
            if (bOEstoqueProdutoNaoNulo
                && oEstoqueProduto.Quantidade == dQuantidade
               )
            {
                return;
            }

            // A delete with no local row has nothing to set to zero.
            if (!bOEstoqueProdutoNaoNulo && tipo == TiposOperacaoReplicacao.Exclusao)
                return;

            // When no row exists a new one is built, and then `PRODUTO_ID` is read from `dadosPF`.
            if (!bOEstoqueProdutoNaoNulo)
            {
                oEstoqueProduto = new EstoqueProduto();

                // The product is referenced by a stub that carries only its id, enough for the
                // foreign key.
                oEstoqueProduto.Produto = new Produto {Id = dadosPF.Field<int>("PRODUTO_ID")};
            }

            oEstoqueProduto.Quantidade = dQuantidade;
            // Local machine time, set on every real change.
            oEstoqueProduto.DataHoraUltimaAlteracao = DateTime.Now;

            // Insert or alter is chosen from the lookup result, not from `tipo`, so a repeated
            // insertion becomes an update.
            if (!bOEstoqueProdutoNaoNulo)
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(oEstoqueProduto, TipoComandoBD.Salvar));
            else
                DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(oEstoqueProduto, TipoComandoBD.Atualizar));

            // Writes the stock change right away.
            Sessao.Flush();
        }

        #endregion

        #region Aliquota

        /// <summary>
        /// Retorna a alíquota de acordo com o percentual passado.
        /// </summary>
        /// <param name="percentual">Percentual do alíquota.</param>
        /// <param name="iss">Identifica se é alíquota de ISS ou ICMS.</param>
        /// <returns></returns>
        private Aliquota obterAliquota(double percentual, bool iss)
        {
            // Projects only the four columns into `Aliquota` objects through
            // `AliasToBeanResultTransformer`. The results are plain objects that the session does
            // not track, which is why callers write them back with `SaveOrUpdateCopy` rather than
            // relying on change tracking.
            ICriteria c = Sessao.CreateCriteria<Aliquota>().SetProjection(Extensions.SetAlias("this.Id"),
                                                  Extensions.SetAlias("this.Percentual"),
                                                  Extensions.SetAlias("this.ISS"),
                                                  Extensions.SetAlias("this.QtdProdutosServicos")).
                                SetResultTransformer(new AliasToBeanResultTransformer(typeof(Aliquota)));
            // Both filters are exact matches, so the percentage must equal the stored double
            // exactly, and the ICMS and ISS rates at the same percentage are kept apart.
            c.Add(Restrictions.Eq("Percentual", percentual));
            c.Add(Restrictions.Eq("ISS", iss));

            IList<Aliquota> lAliquota = c.List<Aliquota>();

            // Returns null when no rate matches; with several matches the first is taken, and no
            // ordering is applied.
            if (lAliquota == null || lAliquota.Count < 1)
                return null;

            return lAliquota[0];
        }

        /// <summary>
        /// Atualiza a alíquota após uma inclusão ou alteração de produto/serviço que pode ter alterado a quantidade de produtos/serviços
        /// que utilizam uma determinada alíquota.
        /// </summary>
        /// <param name="aliquota">Alíquota a ser atualizada.</param>
        private void atualizarAliquotaAposInclusaoProdutoServico(Aliquota aliquota)
        {
            // Increments the usage count of the stored rate with the same percentage and ISS flag,
            // or creates that rate with count 1. Example: stored 18% ICMS with count 4 becomes 5;
            // an unseen 7% ICMS is saved with count 1.
            Aliquota oAliquotaNaBase = obterAliquota(aliquota.Percentual, aliquota.ISS);

            if (oAliquotaNaBase != null)
            {
                oAliquotaNaBase.QtdProdutosServicos++;

                // Merges the projected copy into the session, since that copy is not a tracked
                // entity.
                Sessao.SaveOrUpdateCopy(oAliquotaNaBase);
            }
            else
            {
                aliquota.QtdProdutosServicos = 1;

                // Saves the caller's own object, which becomes tracked by the session from here
                // on.
                Sessao.Save(aliquota);
            }
        }

        /// <summary>
        /// Atualiza a alíquota após uma exclusão de produto/serviço que pode ter alterado a quantidade de produtos/serviços
        /// que utilizam uma determinada alíquota.
        /// </summary>
        /// <param name="aliquota">Alíquota a ser atualizada.</param>
        private void atualizarAliquotaAposExclusaoProdutoServico(Aliquota aliquota)
        {
            // Decrements the matching rate and removes it once no product uses it. Example: count
            // 1 becomes 0 and the row is deleted; count 3 becomes 2 and is saved. An unknown rate
            // is ignored.
            Aliquota oAliquotaNaBase = obterAliquota(aliquota.Percentual, aliquota.ISS);

            if (oAliquotaNaBase != null)
            {
                oAliquotaNaBase.QtdProdutosServicos--;

                if (oAliquotaNaBase.QtdProdutosServicos > 0)
                    Sessao.SaveOrUpdateCopy(oAliquotaNaBase);
                else
                    Sessao.Delete(oAliquotaNaBase);
            }
        }
        /// <summary>
        /// Atualiza a alíquota após uma inclusão ou alteração de produto/serviço que pode ter alterado a quantidade de produtos/serviços
        /// que utilizam uma determinada alíquota.
        /// </summary>
        /// <param name="aliquotaAntiga">Alíquota atual na base do banco.</param>
        /// <param name="aliquotaNova">Alíquota que não existe e será inserida.</param>
        private void atualizarAliquotaAposAlteracaoProdutoServico(Aliquota aliquotaAntiga, Aliquota aliquotaNova)
        {
            // Same percentage and same ISS flag means the product still uses the same rate, so
            // neither count moves.
            if (aliquotaNova.ISS == aliquotaAntiga.ISS && aliquotaNova.Percentual == aliquotaAntiga.Percentual)
                return;

            // Moves one use from the old rate to the new one. The old rate is decremented and
            // saved, or deleted once it reaches 0, as in the exclusion helper.
            Aliquota oAliquotaNaBaseAntiga = obterAliquota(aliquotaAntiga.Percentual, aliquotaAntiga.ISS);

            if (oAliquotaNaBaseAntiga != null)
            {
                oAliquotaNaBaseAntiga.QtdProdutosServicos--;

                if (oAliquotaNaBaseAntiga.QtdProdutosServicos > 0)
                    Sessao.SaveOrUpdateCopy(oAliquotaNaBaseAntiga);
                else
                    Sessao.Delete(oAliquotaNaBaseAntiga);
            }

            // Same increment-or-create rule as the inclusion helper, applied to the new rate.
            Aliquota oAliquotaNaBaseNova = obterAliquota(aliquotaNova.Percentual, aliquotaNova.ISS);

            if (oAliquotaNaBaseNova != null)
            {
                oAliquotaNaBaseNova.QtdProdutosServicos++;

                Sessao.SaveOrUpdateCopy(oAliquotaNaBaseNova);
            }
            else
            {
                aliquotaNova.QtdProdutosServicos = 1;

                Sessao.Save(aliquotaNova);
            }
        }

        #endregion

        #region Prazo

        /// <summary>
        /// Insere, atualiza ou exclui um prazo conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarPrazo(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The id string is passed as is to `IdEq`, unlike the price group lookup, which
            // converts it to int first.
            ICriteria c = Sessao.CreateCriteria<Prazo>();
            c.Add(Restrictions.IdEq(id));

            Prazo oPrazo = c.UniqueResult<Prazo>();
            bool bOPrazoNaoNulo = oPrazo != null;

            // Deleting a prazo that is not in the target only flushes.
            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (bOPrazoNaoNulo)
                    Sessao.Delete(oPrazo);
            }
            else
            {
                // Reuses the loaded instance so that `Update` acts on the object the session
                // already holds.
                oPrazo = oPrazo ?? new Prazo();

                // The key comes from the row's `PRAZO_ID` column, not from the `id` parameter.
                oPrazo.Id = dadosPF.Field<int>("PRAZO_ID");
                oPrazo.Descricao = dadosPF.Field<string>("DESCRICAO");
                oPrazo.TipoFechamento = dadosPF.Field<int>("TIPO_FECHAMENTO");
                oPrazo.Dia1 = dadosPF.Field<short?>("DIA_1");
                oPrazo.Dia2 = dadosPF.Field<short?>("DIA_2");
                oPrazo.Dia3 = dadosPF.Field<short?>("DIA_3");
                // The flag is true only for exactly 1; null or any other value gives false.
                oPrazo.Fechamento = dadosPF.Field<short?>("SN_FECHAMENTO") == 1;
                oPrazo.TipoPreco = dadosPF.Field<string>("TIPO_PRECO");

                // Reads the column boxed because it may arrive as short or int. A boxed short can
                // only be unboxed as short, so a direct `(int)` cast would throw
                // `InvalidCastException`; a database null comes back as null and clears the
                // subtype.
                object iTeste = dadosPF.Field<object>("SUB_TIPO_PRAZO_ID");

                if (iTeste == null)
                    oPrazo.SubtipoPrazo = null;
                else
                {
                    if (iTeste is short)
                        oPrazo.SubtipoPrazo = new SubtipoPrazo { Id = (short)iTeste };
                    else
                        oPrazo.SubtipoPrazo = new SubtipoPrazo { Id = (int)iTeste };
                }

                // Insert or update again follows the lookup result, not `tipo`.
                if (!bOPrazoNaoNulo)
                    Sessao.Save(oPrazo);
                else
                    Sessao.Update(oPrazo);
            }

            // Also runs after a delete of a missing row, when the session has nothing pending from
            // this method.
            Sessao.Flush();
        }

        #endregion

        #region Grupo Preco

        /// <summary>
        /// Insere, atualiza ou exclui um grupo de preço conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarGrupoPreco(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The string id is converted to int before the key comparison.
            ICriteria c = Sessao.CreateCriteria<GrupoPreco>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));

            GrupoPreco oGrupoPreco = c.UniqueResult<GrupoPreco>();
            bool bOGrupoPrecoNaoNulo = oGrupoPreco != null;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                // A missing price group on delete returns early, so this path skips the final
                // flush.
                if (!bOGrupoPrecoNaoNulo)
                {
                    return;
                }
                else
                {
                    Sessao.Delete(oGrupoPreco);
                }
            }
            else
            {
                oGrupoPreco = oGrupoPreco ?? new GrupoPreco();

                // Only the id and description are copied; the key comes from `GRUPO_PRECO_ID`.
                oGrupoPreco.Id = dadosPF.Field<int>("GRUPO_PRECO_ID");
                oGrupoPreco.Descricao = dadosPF.Field<string>("DESCRICAO");

                if (!bOGrupoPrecoNaoNulo)
                    Sessao.Save(oGrupoPreco);
                else
                    Sessao.Update(oGrupoPreco);
            }

            Sessao.Flush();
        }

        #endregion

        #region CBS IBS Diferido

        /// <summary>
        /// Insere, atualiza ou exclui um CBSIBS conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarCBSIBSDiferido(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The deferred CBS/IBS record follows the same pattern as prazo, but every write goes
            // through `ExecutarComandoComTratamentoHashCodesPAFECF`.
            ICriteria c = Sessao.CreateCriteria<CBSIBSDiferido>();
            c.Add(Restrictions.IdEq(id));

            CBSIBSDiferido oCBSIBSDiferido = c.UniqueResult<CBSIBSDiferido>();
            bool bOCBSIBSDiferidoNaoNulo = oCBSIBSDiferido != null;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (bOCBSIBSDiferidoNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oCBSIBSDiferido, TipoComandoBD.Excluir));
            }
            else
            {
                oCBSIBSDiferido = oCBSIBSDiferido ?? new CBSIBSDiferido();

                // The key comes from `ALIQUOTA_CBS_IBS_UF_DIF_ID` in the row.
                oCBSIBSDiferido.Id = dadosPF.Field<int>("ALIQUOTA_CBS_IBS_UF_DIF_ID");
                oCBSIBSDiferido.UF = dadosPF.Field<string>("UF");
                oCBSIBSDiferido.CST = dadosPF.Field<string>("CST");
                oCBSIBSDiferido.ClassificacaoTributaria = dadosPF.Field<string>("CLASS_TRIB");
                // The nullable read tests for a database null first; only a present value is read
                // as int and wrapped in an id-only stub. Product and fuel links may both be null.
                oCBSIBSDiferido.Produto =
                    dadosPF.Field<int?>("PRODUTO_ID") != null
                        ? new Produto { Id = dadosPF.Field<int>("PRODUTO_ID") }
                        : null;
                oCBSIBSDiferido.Combustivel =
                    dadosPF.Field<int?>("COMBUSTIVEL_ID") != null
                        ? new Combustivel { Id = dadosPF.Field<int>("COMBUSTIVEL_ID") }
                        : null;

                // These six percentage columns are read as non-nullable decimal, so each must hold
                // a value; each is converted to double for the entity.
                oCBSIBSDiferido.PerCBSDif = (double)(dadosPF.Field<decimal>("P_CBS_DIF"));
                oCBSIBSDiferido.PerIBSEstadualDif = (double)(dadosPF.Field<decimal>("P_IBS_ESTADUAL_DIF"));
                oCBSIBSDiferido.PerIBSMunicipalDif = (double)(dadosPF.Field<decimal>("P_IBS_MUNICIPAL_DIF"));
                oCBSIBSDiferido.PerCBSRed = (double)(dadosPF.Field<decimal>("P_CBS_RED"));
                oCBSIBSDiferido.PerIBSEstadualRed = (double)(dadosPF.Field<decimal>("P_IBS_ESTADUAL_RED"));
                oCBSIBSDiferido.PerIBSMunicipalRed = (double)(dadosPF.Field<decimal>("P_IBS_MUNICIPAL_RED"));

                // Insert or alter by lookup result, as in the other command-based methods.
                if (!bOCBSIBSDiferidoNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oCBSIBSDiferido, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oCBSIBSDiferido, TipoComandoBD.Atualizar));
            }

            Sessao.Flush();
        }

        #endregion

        #region CBS IBS

        /// <summary>
        /// Insere, atualiza ou exclui um CBSIBS conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarCBSIBS(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Same flow as the deferred variant, with three rate percentages instead of six.
            ICriteria c = Sessao.CreateCriteria<CBSIBS>();
            c.Add(Restrictions.IdEq(id));

            CBSIBS oCBSIBS = c.UniqueResult<CBSIBS>();
            bool bOCBSIBSNaoNulo = oCBSIBS != null;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (bOCBSIBSNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oCBSIBS, TipoComandoBD.Excluir));
            }
            else
            {
                oCBSIBS = oCBSIBS ?? new CBSIBS();

                // The key comes from `ALIQUOTA_CBS_IBS_UF_ID`.
                oCBSIBS.Id = dadosPF.Field<int>("ALIQUOTA_CBS_IBS_UF_ID");
                oCBSIBS.UF = dadosPF.Field<string>("UF");
                oCBSIBS.CST = dadosPF.Field<string>("CST");
                oCBSIBS.ClassificacaoTributaria = dadosPF.Field<string>("CLASS_TRIB");
                oCBSIBS.Produto =
                    dadosPF.Field<int?>("PRODUTO_ID") != null
                        ? new Produto { Id = dadosPF.Field<int>("PRODUTO_ID") }
                        : null;
                oCBSIBS.Combustivel =
                    dadosPF.Field<int?>("COMBUSTIVEL_ID") != null
                        ? new Combustivel { Id = dadosPF.Field<int>("COMBUSTIVEL_ID") }
                        : null;

                // Non-nullable reads: `P_CBS`, `P_IBS_ESTADUAL` and `P_IBS_MUNICIPAL` must not be
                // null.
                oCBSIBS.PerCBS = (double)(dadosPF.Field<decimal>("P_CBS"));
                oCBSIBS.PerIBSEstadual = (double)(dadosPF.Field<decimal>("P_IBS_ESTADUAL"));
                oCBSIBS.PerIBSMunicipal = (double)(dadosPF.Field<decimal>("P_IBS_MUNICIPAL"));

                if (!bOCBSIBSNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oCBSIBS, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oCBSIBS, TipoComandoBD.Atualizar));
            }

            Sessao.Flush();
        }

        #endregion

        #region Pessoa

        /// <summary>
        /// Insere, atualiza ou exclui uma pessoa conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarPessoa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Handles the shared person record; the physical, legal and employee details are
            // handled by the methods below.
            ICriteria c = Sessao.CreateCriteria<Pessoa>();
            c.Add(Restrictions.IdEq(id));

            Pessoa oPessoa = c.UniqueResult<Pessoa>();
            bool bOPessoaNaoNulo = oPessoa != null;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (bOPessoaNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoa, TipoComandoBD.Excluir));
            }
            else
            {
                // `CLASSE` picks the concrete subclass only when the person is new. Example: "3"
                // creates a `Funcionario`, while an unknown value or null creates a plain
                // `Pessoa`. A person that already exists keeps the type it was loaded with, even
                // if `CLASSE` has changed.
                string tipoPessoa = dadosPF.Field<string>("CLASSE");
                switch (tipoPessoa)
                {
                    case "1":
                        oPessoa = oPessoa ?? new Cliente();
                        break;

                    case "2":
                        oPessoa = oPessoa ?? new Fornecedor();
                        break;

                    case "3":
                        oPessoa = oPessoa ?? new Funcionario();
                        break;

                    case "4":
                        oPessoa = oPessoa ?? new Conveniado();
                        break;

                    case "5":
                        oPessoa = oPessoa ?? new Transportador();
                        break;

                    case "6":
                        oPessoa = oPessoa ?? new Fabricante();
                        break;

                    default:
                        oPessoa = oPessoa ?? new Pessoa();
                        break;
                }

                // The key comes from `PESSOA_ID`, not from the `id` parameter.
                oPessoa.Id = dadosPF.Field<int>("PESSOA_ID");
                oPessoa.Codigo = dadosPF.Field<int>("CODIGO");
                oPessoa.Nome = dadosPF.Field<string>("NOME");
                oPessoa.TipoPessoa = dadosPF.Field<string>("TIPO_PESSOA");
                oPessoa.NumeroCPFCNPJ = dadosPF.Field<string>("NUM_CPF_CNPJ");
                oPessoa.NumeroRGIE = dadosPF.Field<string>("NUM_RG");
                // True only when the column is exactly 1.
                oPessoa.ContribuinteICMS = dadosPF.Field<short?>("CONTRIBUINTE_ICMS") == 1;
                // Prazo is linked by an id-only stub, or cleared when `PRAZO_ID` is null.
                oPessoa.Prazo = dadosPF.Field<int?>("PRAZO_ID") != null
                                   ? new Prazo {Id = dadosPF.Field<int>("PRAZO_ID")}
                                   : null;

                // The price group is copied here only when the `GRUPO_PRECO_PESSOA` table does not
                // exist; otherwise the loaded value is kept, and a new person keeps its default.
                if (!SQLUtil.VerificarExistenciaTabelaPFWin("GRUPO_PRECO_PESSOA"))
                {
                    oPessoa.GrupoPreco =
                        dadosPF.Field<int?>("GRUPO_PRECO_ID") != null
                            ? new GrupoPreco { Id = dadosPF.Field<int>("GRUPO_PRECO_ID") }
                            : null;
                }

                oPessoa.Ativo = dadosPF.Field<short?>("SN_ATIVO") == 1;
                oPessoa.Observacao = dadosPF.Field<string>("OBS");
                oPessoa.MensagemOperador = dadosPF.Field<string>("MENSAGEM_OPERADOR");
                oPessoa.DataIncluido = dadosPF.Field<DateTime?>("DAT_INCLUIDO");
                oPessoa.DataAlterado = dadosPF.Field<DateTime?>("DAT_ALTERADO");

                // A lifted comparison: null compares as false, so a null restriction gives
                // `Restricao` false, and 2 gives true.
                if (dadosPF.Field<int?>("RESTRICAO_PESSOA") > 0)
                    oPessoa.Restricao = true;
                else
                    oPessoa.Restricao = false;

                // The command is chosen by lookup result, so an insertion for an existing person
                // updates it.
                if (!bOPessoaNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoa, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoa, TipoComandoBD.Atualizar));
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Insere, atualiza ou exclui uma pessoa física conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarPessoaFisica(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // The physical-person details share the person's key.
            ICriteria c = Sessao.CreateCriteria<PessoaFisica>();
            c.Add(Restrictions.IdEq(id));

            PessoaFisica oPessoaFisica = c.UniqueResult<PessoaFisica>();
            bool bOPessoaFisicaNaoNulo = oPessoaFisica != null;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (bOPessoaFisicaNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoaFisica, TipoComandoBD.Excluir));
            }
            else
            {
                oPessoaFisica = oPessoaFisica ?? new PessoaFisica();

                // Both the own id and the `Pessoa` link come from `PESSOA_ID`, keeping the detail
                // row one-to-one with its person.
                oPessoaFisica.Id = dadosPF.Field<int>("PESSOA_ID");
                oPessoaFisica.Pessoa = new Pessoa {Id = dadosPF.Field<int>("PESSOA_ID")};
                oPessoaFisica.Sexo = dadosPF.Field<string>("SEXO");
                oPessoaFisica.DataNascimento = dadosPF.Field<DateTime?>("DAT_NASCIMENTO");
                // The photo bytes are assigned as read from the row, and a database null gives
                // null.
                oPessoaFisica.Foto = dadosPF.Field<byte[]>("FOTO");

                if (!bOPessoaFisicaNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoaFisica, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoaFisica, TipoComandoBD.Atualizar));
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Insere, atualiza ou exclui uma pessoa jurídica conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarPessoaJuridica(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Same one-to-one pattern as the physical person, keyed by `PESSOA_ID`.
            ICriteria c = Sessao.CreateCriteria<PessoaJuridica>();
            c.Add(Restrictions.IdEq(id));

            PessoaJuridica oPessoaJuridica = c.UniqueResult<PessoaJuridica>();
            bool bOPessoaJuridicaNaoNulo = oPessoaJuridica != null;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (bOPessoaJuridicaNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoaJuridica, TipoComandoBD.Excluir));
            }
            else
            {
                oPessoaJuridica = oPessoaJuridica ?? new PessoaJuridica();

                // The own id and the `Pessoa` link share the same `PESSOA_ID` value.
                oPessoaJuridica.Id = dadosPF.Field<int>("PESSOA_ID");
                oPessoaJuridica.Pessoa = new Pessoa {Id = dadosPF.Field<int>("PESSOA_ID")};
                oPessoaJuridica.NumeroIM = dadosPF.Field<string>("NUM_IM");
                oPessoaJuridica.NomeFantasia = dadosPF.Field<string>("NOM_FANTASIA");
                oPessoaJuridica.DataFundacao = dadosPF.Field<DateTime?>("DAT_FUNDACAO");
                oPessoaJuridica.Porte = dadosPF.Field<string>("PORTE");

                if (!bOPessoaJuridicaNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoaJuridica, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao,
                        new ComandoBD(oPessoaJuridica, TipoComandoBD.Atualizar));
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Insere, atualiza ou exclui um funcionario conforme os dados do DataRow passado.
        /// </summary>
        /// <param name="dadosPF">Dados do registro.</param>
        /// <param name="id">ID do registro.</param>
        /// <param name="tipo">Tipo da operação a ser processada.</param>
        private void processarFuncionario(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Only updates employee-specific fields of a `Funcionario` that already exists in the
            // target.
            ICriteria c = Sessao.CreateCriteria<Funcionario>();
            c.Add(Restrictions.IdEq(id));

            Funcionario oFuncionario = c.UniqueResult<Funcionario>();
            bool bOFuncionarioNaoNulo = oFuncionario != null;

            // An insertion for an employee that already exists is treated as an alteration.
            if (bOFuncionarioNaoNulo && tipo == TiposOperacaoReplicacao.Insercao)
                tipo = TiposOperacaoReplicacao.Alteracao;

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (bOFuncionarioNaoNulo)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(oFuncionario, TipoComandoBD.Excluir));
            }
            else
            {
                // Nothing is written when the employee is not in the target. The `Funcionario`
                // instance must already have been created, for example by `processarPessoa` with
                // `CLASSE` "3".
                if (bOFuncionarioNaoNulo)
                {
                    oFuncionario = oFuncionario ?? new Funcionario();

                    // Only employee-specific columns are copied; the id and the shared person
                    // fields stay as loaded.
                    oFuncionario.DataAdmissao = dadosPF.Field<DateTime?>("DAT_ADMISSAO");
                    oFuncionario.DataSaida = dadosPF.Field<DateTime?>("DAT_SAIDA");
                    oFuncionario.Cargo = dadosPF.Field<string>("CARGO");
                    oFuncionario.Funcao = dadosPF.Field<string>("FUNCAO");
                    oFuncionario.SenhaVenda = dadosPF.Field<string>("SENHA_VENDA");
                    oFuncionario.Turno = dadosPF.Field<short?>("TURNO_ID");
                    oFuncionario.NumeroPDVTransferencia = dadosPF.Field<short?>("PDV_ID");
                    oFuncionario.NivelAcesso = dadosPF.Field<string>("NIVEL_ACESSO");

                    // Always an alteration, because this branch runs only for a loaded employee.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(oFuncionario, TipoComandoBD.Atualizar));
                }
            }

            // Flushes in every branch, including when nothing was changed.
            Sessao.Flush();
        }

        #endregion
    }
}
