/*
 * Applies one replicated product row from the back-office system to the checkout terminal's
 * database, as an insert, an update or a delete. The terminal's product is loaded by id, and its
 * columns are copied from the row. The row's effective date and shift are compared with the last
 * cash session to decide whether new prices apply now or are stored as a scheduled price change.
 * Tax rate bookkeeping is kept in step with the product's ICMS percentage on every insert, update
 * and delete. A new product also gets a stock entry with quantity zero, and the session is flushed
 * only when something was written.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Aliquota = Melnorel.RenlaZa.Data.Aliquota;
using Caixa = Melnorel.RenlaZa.Business.Caixa;
using Fabricante = Melnorel.RenlaZa.Data.Fabricante;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region Métodos locais

        /// <summary>
        /// Handles one product for the given operation type; dadosPF carries the back-office row,
        /// and id is the key used to find the terminal's current copy of the product.
        /// </summary>
        private void processarProduto(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            // Looks the product up by primary key in the current session; a null result later
            // means the product is new on the terminal.
            NHibernate.ICriteria c = Sessao.CreateCriteria<Produto>();
            c.Add(Restrictions.IdEq(id));
            // The depth argument 3 is passed as is to the DAO helper, which returns the product
            // with related objects already loaded instead of lazy proxies.
            Produto p = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Produto>(Sessao, c, 3);

            AgendamentoAlteracaoPreco ag = null;

            //Se o produto existir no caixa
            bool existeProduto = p != null;
            // These defaults mean "not scheduled": with no row, or no last cash session, prices
            // are applied to the product right away.
            bool dataVigenciaReplicacaoForDataFutura = false;
            DateTime dataVigencia = DateTime.MinValue;
            int turnoVigencia = 0;

            //Indica se exste agendamento de alteração de preço para o dia atual ou para dias futuros.
            if (dadosPF != null)
            {
                // Missing effective date or shift columns become MinValue and 0, so they can never
                // compare as later than the last cash session.
                dataVigencia = dadosPF.Field<DateTime?>("CFWIN_DATA_VIGENCIA") ?? DateTime.MinValue;
                turnoVigencia = dadosPF.Field<short?>("CFWIN_TURNO_ID_VIGENCIA") ?? 0;

                // The last cash session's movement date and shift mark "now" on this terminal.
                Melnorel.RenlaZa.Data.Caixa ultimoCaixa = Caixa.RecuperarUltimoCaixa(Sessao, false, true);
                // Later date, or same date and later shift, counts as future. Example: last
                // session on date D, shift 2; a row effective on D, shift 3 is future; D, shift 2
                // is not.
                if (ultimoCaixa != null && (
                    dataVigencia > ultimoCaixa.DataMovimento ||
                    (dataVigencia == ultimoCaixa.DataMovimento && turnoVigencia > ultimoCaixa.Turno)
                ))
                    dataVigenciaReplicacaoForDataFutura = true;
            }

            // Set only when a command is sent to the database, so the flush at the end runs only
            // after a real write.
            bool existeAlteracao = false;

            //Verifica se a operação é um DELETE, caso seja irá deletar o produto do banco de dados do Caixa
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeProduto)
                {
                    // Deletes go through the DAO helper, as the insert and update commands below
                    // do.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(p, TipoComandoBD.Excluir));
                    existeAlteracao = true;

                    // Only a positive ICMS percentage is counted as an in-use tax rate, so only
                    // then is the rate registry told that one product using it is gone.
                    if (p.PercentualICMS > 0)
                    {
                        Aliquota aliquotaExcluida = new Aliquota();
                        aliquotaExcluida.ISS = false;
                        aliquotaExcluida.Percentual = (double)p.PercentualICMS;
                        atualizarAliquotaAposExclusaoProdutoServico(aliquotaExcluida);
                    }
                }
                else
                {
                    // A delete for a product the terminal does not have changes nothing, and no
                    // flush follows.
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicacao, string.Format("Processando produto: tentou deletar ID inexistente: {0}", id));
                }
            }
            else //Caso seja Inserção
            {
                // The same object serves insert and update: a new Produto is filled here, or the
                // loaded one is overwritten field by field.
                if (p == null)
                    p = new Produto();

                p.Id = dadosPF.Field<Int32>("PRODUTO_ID");
                p.Descricao = dadosPF.Field<string>("DESCRICAO");
                p.DescricaoAbreviada = dadosPF.Field<string>("DESC_ABREVIADO");
                int idNivel1 = dadosPF.Field<Int32>("PRODUTO_NIVEL1_ID");
                // A new category reference is created only when the id changed, so an unchanged
                // category keeps the reference that is already loaded.
                if (p.ProdutoNivel1 == null || p.ProdutoNivel1.Id != idNivel1)
                    p.ProdutoNivel1 = new ProdutoNivel1() { Id = idNivel1 };
                int idNivel2 = dadosPF.Field<Int32>("PRODUTO_NIVEL2_ID");
                if (p.ProdutoNivel2 == null || p.ProdutoNivel2.Id != idNivel2)
                    p.ProdutoNivel2 = new ProdutoNivel2() { Id = idNivel2 };
                // A positive UND_COMERCIAL_VENDA takes priority; null or zero falls back to
                // UND_VENDA.
                Int32? unidadeComercialVenda = dadosPF.Field<Int32?>("UND_COMERCIAL_VENDA");
                //Caso UND_COMERCIAL_VENDA esteja preenchida no produto é utilizada aqui, caso contrário utiliza a UND_VENDA
                if (unidadeComercialVenda.HasValue && unidadeComercialVenda.Value > 0)
                    p.UnidadeVenda = unidadeComercialVenda.Value;
                else
                    p.UnidadeVenda = dadosPF.Field<Int32?>("UND_VENDA");

                p.UnidadeMedida = dadosPF.Field<Int32?>("UND_MEDIDA");

                // QTDE_COMERCIAL_VENDA wins whenever it is non-null, even when it is zero; only
                // null falls back to QTD_EMBALAGEM.
                double? escalaPromoc = (double?)dadosPF.Field<decimal?>("QTDE_COMERCIAL_VENDA");
                p.QuantidadeEmbalagem = escalaPromoc != null ? escalaPromoc : (double?)dadosPF.Field<decimal?>("QTD_EMBALAGEM");

                p.QuantidadeCaixa = (double?)dadosPF.Field<decimal?>("QTD_CAIXA");
                p.CT = dadosPF.Field<Int16>("CT");
                p.CTO = dadosPF.Field<Int16>("CTO");
                p.Observacao = dadosPF.Field<string>("OBSERVACAO");
                p.CodigoNCM = dadosPF.Field<string>("CODIGO_NCM");
                p.QuantidadeFracionada = dadosPF.Field<string>("SN_QUANTIDADE_FRACIONARIA") == "S" ? true : false;
                p.Componente = dadosPF.Field<string>("SN_COMPONENTE") == "S" ? true : false;
                string tipoComponente = dadosPF.Field<string>("TIPO_COMPONENTE");
                // "K" maps to Kit and "P" to Producao, without regard to case or surrounding
                // spaces; any other non-blank letter leaves the kit type the product already had.
                if (Util.IsNullOrTrimEmpty(tipoComponente))
                    p.TipoKitProdutos = TiposKitProdutos.Nenhum;
                else
                    switch (tipoComponente.Trim().ToUpper())
                    {
                        case "K": p.TipoKitProdutos = TiposKitProdutos.Kit; break;
                        case "P": p.TipoKitProdutos = TiposKitProdutos.Producao; break;
                    }
                p.ValorComissao = (double?)dadosPF.Field<decimal?>("VAL_COMISSAO");
                p.PercentualComissao = (double?)dadosPF.Field<decimal?>("PER_COMISSAO");

                p.PrecoCustoInicial = (double?)dadosPF.Field<decimal?>("PRC_CUSTO_INICIAL");
                // Rounding to two decimals only touches positive values, because a comparison with
                // a null nullable is false. Example: 3.456 becomes 3.46.
                if (p.PrecoCustoInicial > 0)
                    p.PrecoCustoInicial = Math.Round(p.PrecoCustoInicial.Value, 2);

                // Prices effective in the future are not written to the product here; they go into
                // the scheduled price change built further down, so the current prices stay in
                // force until then.
                if (!dataVigenciaReplicacaoForDataFutura)
                {
                    p.PrecoCusto = (double?)dadosPF.Field<decimal?>("PRC_CUSTO");
                    if (p.PrecoCusto > 0)
                        p.PrecoCusto = Math.Round(p.PrecoCusto.Value, 2);

                    p.PrecoVendaVista = (double?)dadosPF.Field<decimal?>("PRC_VEN_VISTA");
                    if (p.PrecoVendaVista > 0)
                        p.PrecoVendaVista = Math.Round(p.PrecoVendaVista.Value, 2);
                    p.PrecoVendaPrazo = (double?)dadosPF.Field<decimal?>("PRC_VEN_PRAZO");
                    if (p.PrecoVendaPrazo > 0)
                        p.PrecoVendaPrazo = Math.Round(p.PrecoVendaPrazo.Value, 2);
                }

                // The promotional price always applies at once, whatever the effective date.
                p.PrecoVendaPromocional = (double?)dadosPF.Field<decimal?>("PRC_VEN_PROMOCAO");
                if (p.PrecoVendaPromocional > 0)
                    p.PrecoVendaPromocional = Math.Round(p.PrecoVendaPromocional.Value, 2);

                p.QuantidadeMinima = (double?)dadosPF.Field<decimal?>("QTD_MINIMA");
                p.Markup = (double?)dadosPF.Field<decimal?>("MARKUP");
                // Only SN_ATIVO equal to 1 is active; null and any other value mean inactive.
                p.Ativo = dadosPF.Field<short?>("SN_ATIVO").GetValueOrDefault() == 1;

                #region Trata as aliquotas

                //Para comparar as aliquotas existentes de acordo com a tabela de tributação.
                double percentualAliquotaAntiga = 0;
                // For a new product, old and new rates both stay 0, since the insert path passes
                // the rate directly instead of comparing.
                double percentualAliquotaNova = 0;
                if (existeProduto)
                {
                    percentualAliquotaAntiga = p.PercentualICMS.GetValueOrDefault();
                    // The old rate is read before PercentualICMS is overwritten below, so the
                    // update path can tell the rate registry which rate was left and which was
                    // taken.
                    percentualAliquotaNova = (double)dadosPF.Field<decimal?>("PER_ALIQUOTA").GetValueOrDefault();
                }
                p.PercentualICMS = (double?)dadosPF.Field<decimal?>("PER_ALIQUOTA");
                p.PercentualReducaoICMS = (double?)dadosPF.Field<decimal?>("RED_ICMS");

                p.PercentualICMSFCP = (double?)dadosPF.Field<decimal?>("PER_ALIQUOTA_FCP_DESTINO");
                p.PercentualICMSEfetivo = (double?)dadosPF.Field<decimal?>("PER_ALIQUOTA_EFETIVA");
                p.PercentualReducaoICMSEfetivo = (double?)dadosPF.Field<decimal?>("PER_REDUCAO_BASE_CALCULO");

                p.PercentualICMSDesonerado = (double?)dadosPF.Field<decimal?>("PER_ICMS_DESONERADO");
                p.PercentualFCPDesonerado = (double?)dadosPF.Field<decimal?>("PER_FCP_DESONERADO");
                p.PercentualReducaoBaseICMSDesoneradoProprio = (double?)dadosPF.Field<decimal?>("PER_REDUCAO_BASE_ICMS_PROPRIO");
                // The column is read twice: first as nullable to test for null, then as a value to
                // build the reference.
                p.MotivoDesoneracaoICMS = dadosPF.Field<Int32?>("MOTIVO_DESONERACAO_ICMS_ID") != null ? new MotivoDesoneracaoICMS() { Id = dadosPF.Field<Int32>("MOTIVO_DESONERACAO_ICMS_ID") } : null;
                #endregion Trata as aliquotas

                p.ConcederDescontoVenda = dadosPF.Field<string>("SN_CONCEDER_DESCONTO_VENDA") == "S" ? true : false;
                object pontuacaoPromocional = dadosPF.Field<object>("PONTUACAO_PROMOCIONAL");
                if (pontuacaoPromocional == null)
                    p.PontuacaoPromocional = null;
                else
                    p.PontuacaoPromocional = Util.ToDouble(pontuacaoPromocional.ToString());

                p.PermitirVenda = dadosPF.Field<string>("SN_PERMITIR_VENDA") == "S" ? true : false;
                p.MostrarRelatorioPlanilhaDiaria = dadosPF.Field<string>("SN_MOSTRAR_RELAT_PLAN_DIARIA") == "S" ? true : false;
                p.MostrarRelatorioEstoque = dadosPF.Field<string>("SN_MOSTRAR_RELATORIO_ESTOQUE") == "S" ? true : false;

                // Checks the back-office parameter at most once an hour while it is missing; once
                // it has been found, the cached true value is never checked again.
                if (!existeParametroClassificacaoProdutoPFWin && DateTime.Now.Subtract(dataHoraUltimaVerificacaoExistenciaParametroClassificacaoProdutoPFWin).TotalHours > 1)
                {
                    existeParametroClassificacaoProdutoPFWin = verificarExistenciaParametroClassificacaoProdutoPFWin();
                    dataHoraUltimaVerificacaoExistenciaParametroClassificacaoProdutoPFWin = DateTime.Now;
                }

                if (existeParametroClassificacaoProdutoPFWin)
                {
                    string categoriaProduto = dadosPF.Field<string>("CATEGORIA_PRODUTO");

                    // With the parameter present, category "1" or "2" (surrounding spaces ignored)
                    // marks consumption material.
                    p.MaterialConsumo = !Util.IsNullOrTrimEmpty(categoriaProduto) &&
                                        (categoriaProduto.Trim() == "1"
                                            || categoriaProduto.Trim() == "2");
                    // The category number becomes the classification only when the enum defines
                    // it; undefined values fall back to ProdutoParaRevenda.
                    if (Enum.IsDefined(typeof(ClassificacoesProdutosPFWin), Util.ToInt32(categoriaProduto)))
                        p.Classificacao = (ClassificacoesProdutosPFWin)Util.ToInt32(categoriaProduto);
                    else
                        p.Classificacao = ClassificacoesProdutosPFWin.Revenda;
                }
                else
                {
                    // Without the parameter, only the SN_MATERIAL_CONSUMO flag "S" gives
                    // MaterialDeConsumo; anything else gives ProdutoParaRevenda.
                    string snMaterialConsumo = dadosPF.Field<string>("SN_MATERIAL_CONSUMO");
                    p.MaterialConsumo = !Util.IsNullOrTrimEmpty(snMaterialConsumo) && snMaterialConsumo.Trim() == "S";
                    if (p.MaterialConsumo)
                        p.Classificacao = ClassificacoesProdutosPFWin.MaterialConsumo;
                    else
                        p.Classificacao = ClassificacoesProdutosPFWin.Revenda;
                }

                p.VerificarEstoqueInsuficiente = dadosPF.Field<string>("SN_VERIF_ESTOQUE_INSUFICIENTE") == "S" ? true : false;
                // The column is negated: a blank value or "N" means the product is replicated to
                // the terminal.
                p.ReplicarParaCaixa = Util.IsNullOrTrimEmpty(dadosPF.Field<string>("SN_NAO_REPLICAR_PARA_CAIXA")) || dadosPF.Field<string>("SN_NAO_REPLICAR_PARA_CAIXA") == "N";
                // A null code becomes 0, which obterCSTPisCofins maps to NA.
                p.CSTPisCofins = obterCSTPisCofins(dadosPF.Field<Int16?>("CST_PIS_COFINS").GetValueOrDefault());
                p.CodigoANP = dadosPF.Field<string>("CODIGO_ANP");
                p.CodigoCEST = dadosPF.Field<string>("CODIGO_CEST");
                p.PercentualGLP_pGLP = (double?)dadosPF.Field<decimal?>("PER_GLP");
                p.PercentualGLP_pGNn = (double?)dadosPF.Field<decimal?>("PER_GLGNN");
                p.PercentualGLP_pGNi = (double?)dadosPF.Field<decimal?>("PER_GLGNI");
                p.QuantidadeTributariaVenda = (double?)dadosPF.Field<decimal?>("QTDE_TRIB_VENDA");
                p.UnidadeMedidaTributariaVenda = dadosPF.Field<Int32?>("UND_TRIB_VENDA");
                //Pode ser nulo, e id zero, watchout!
                int filaImpressao = Util.ToInt32(dadosPF.Field<string>("FILA_PRODUCAO"));
                if (filaImpressao <= 0)
                    p.FilaImpressao = null;
                else
                    p.FilaImpressao = new FilaImpressao() { Id = filaImpressao };
                p.EscalaNaoRelevante = dadosPF.Field<short?>("INDICADOR_REL").GetValueOrDefault() == 1;
                p.CodigoBeneficioFiscal = dadosPF.Field<string>("CODIGO_BENEFICIO");

                Int32? fabricanteId = dadosPF.Field<Int32?>("FABRICANTE_ID");
                // Null becomes 0 here, so a missing manufacturer is caught by the "<= 0" test
                // below.
                int? fabricanteIdInt = new int?(fabricanteId.GetValueOrDefault());
                if (fabricanteIdInt == null || fabricanteIdInt <= 0) p.Fabricante = null;
                else p.Fabricante = new Fabricante { Id = fabricanteIdInt.GetValueOrDefault() };

                #region Agendamento
                //Caso exista em alteração de preço futura ele será inserido aqui
                //É cético a inserção para que caso mude a data a alteração de preço já esteja correta.
                if (dataVigenciaReplicacaoForDataFutura)
                {
                    // An existing schedule for this product is reused, so a changed effective date
                    // overwrites the same record instead of adding a second one.
                    ag = Melnorel.RenlaZa.Business.Produto.RecuperarAgendamentoAlteracaoPrecoProduto(p.Id);
                    if (ag == null)
                        ag = new AgendamentoAlteracaoPreco();
                    // The schedule gets the same copied and rounded prices that the immediate path
                    // would have written to the product.
                    ag.Produto = p;

                    ag.PrecoAVista = (double?)dadosPF.Field<decimal?>("PRC_VEN_VISTA");
                    if (ag.PrecoAVista > 0)
                        ag.PrecoAVista = Math.Round(ag.PrecoAVista.Value, 2);
                    ag.PrecoCusto = (double?)dadosPF.Field<decimal?>("PRC_CUSTO");
                    if (ag.PrecoCusto > 0)
                        ag.PrecoCusto = Math.Round(ag.PrecoCusto.Value, 2);
                    ag.PrecoPrazo = (double?)dadosPF.Field<decimal?>("PRC_VEN_PRAZO");
                    if (ag.PrecoPrazo > 0)
                        ag.PrecoPrazo = Math.Round(ag.PrecoPrazo.Value, 2);

                    // The date and shift go with the schedule so the change can be applied once
                    // that session is reached.
                    ag.DataMovimento = dataVigencia;
                    ag.Turno = turnoVigencia;
                }
                #endregion
                if (!existeProduto)
                {
                    // The product is inserted before the stock entry and the schedule are saved,
                    // since both refer to it.
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(p, TipoComandoBD.Salvar));
                    existeAlteracao = true;

                    if (p.PercentualICMS > 0)
                    {
                        Aliquota aliquotaIncluida = new Aliquota();
                        aliquotaIncluida.ISS = false;
                        aliquotaIncluida.Percentual = (double)p.PercentualICMS;
                        // Registers the product's positive ICMS rate as an in-use rate, as the
                        // delete path unregisters it.
                        atualizarAliquotaAposInclusaoProdutoServico(aliquotaIncluida);
                    }


                    //Adiciona a lista de saldo de estoque inicial
                    EstoqueProduto estProds = new EstoqueProduto();
                    estProds.Produto = p;
                    estProds.DataHoraUltimaAlteracao = DateTime.Now;
                    // New products start with a stock balance of zero, stamped with the time of
                    // replication.
                    estProds.Quantidade = 0;

                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(estProds, TipoComandoBD.Salvar));
                }
                else
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(p, TipoComandoBD.Atualizar));
                    existeAlteracao = true;

                    // The registry gets both the previous and the new rate so it can move the
                    // product from one to the other; it is called even when the two are equal.
                    atualizarAliquotaAposAlteracaoProdutoServico(
                        new Aliquota() { ISS = false, Percentual = percentualAliquotaAntiga },
                        new Aliquota() { ISS = false, Percentual = percentualAliquotaNova }
                    );

                }
                //Se a refenrência estiver preenchida mas a operação for alcançada será um update
                if (ag != null && ag.Id > 0)
                    Sessao.Update(ag);
                //Se a refenrência estiver preenchida mas a operação for alcançada será um insert
                else if (ag != null && ag.Id == 0)
                    Sessao.Save(ag);
                else if (!dataVigenciaReplicacaoForDataFutura)
                {
                    // With no future date, any pending schedule for this product is deleted,
                    // because the row's prices have just been applied to the product.
                    ag = Melnorel.RenlaZa.Business.Produto.RecuperarAgendamentoAlteracaoPrecoProduto(p.Id);
                    if (ag != null && ag.Id > 0)
                        Sessao.Delete(ag);
                }
            }
            // Writes all pending commands and session changes in one flush; a delete of a product
            // the terminal lacks skips it.
            if (existeAlteracao)
                Sessao.Flush();
        }


        /// <summary>
        /// Maps the back-office PIS/COFINS code to the terminal's enum. The two number the codes
        /// differently, so a case-by-case table is used instead of a cast.
        /// </summary>
        private CSTPisCofins obterCSTPisCofins(int codigoCSTPISCofinsPFWin)
        {
            // Codes outside 1 to 9, including 0 for a missing value, return NA.
            CSTPisCofins cstPisCofinsEnum = CSTPisCofins.Nenhuma;

            //A Ordem de enumeração do CST Pis cofins da Melnorel é obdecendo a tabela da Receita Federal, utilizada pela PNTS, portanto não pode ser modificada.
            //Já na PFWin o CST tem sua enumeração de acordo com a Tabela que usaram sendo esta modificada.
            #region Switch que faz o cruzamento da enumeração respectiva

            switch (codigoCSTPISCofinsPFWin)
            {
                case 1:
                    cstPisCofinsEnum = CSTPisCofins.VendaDeMercadoriaDeRevendaOuTributadoMonofasicamenteEAliquotaZero;
                    break;
                case 2:
                    cstPisCofinsEnum = CSTPisCofins.OperacoesDeExportacao;
                    break;
                case 3:
                    cstPisCofinsEnum = CSTPisCofins.OperacaoTributavelComAliquotaDiferenciada;
                    break;
                case 4:
                    cstPisCofinsEnum = CSTPisCofins.OperacoesComAliquotasPorUnidadeDeMedidaDeProduto;
                    break;
                case 5:
                    cstPisCofinsEnum = CSTPisCofins.OperacaoTributavelMonofasicaRevendaAliquotaZero;
                    break;
                case 6:
                    cstPisCofinsEnum = CSTPisCofins.OperacaoTributavelPorSubstituicaoTributaria;
                    break;
                case 7:
                    cstPisCofinsEnum = CSTPisCofins.OutrasOperacoesSaida;
                    break;
                case 8:
                    cstPisCofinsEnum = CSTPisCofins.OutrasOperacoes;
                    break;
                case 9:
                    cstPisCofinsEnum = CSTPisCofins.PisCofinsOutrasOperacoesComAliquotaDefinidaPelaReceitaBruta;
                    break;
            }
            #endregion

            return cstPisCofinsEnum;
        }

        /// <summary>
        /// Verifica na Base de Dados da Retaguarda (Usuário PFWin) se foi criado o parâmetro 88 - Produto - Classificação do produto
        /// Se o parâmetro existir retorna true, caso contrário false.
        /// Esse parâmetro indica se deve ou não considerar a coluna "CATEGORIA_PRODUTO" para informar se um produto é Material de Consumo (Valores 1 e 2) ou Produto para Revenda (Demais Valores).
        /// </summary>
        /// <returns></returns>
        private bool verificarExistenciaParametroClassificacaoProdutoPFWin()
        {
            // FIRST 1 limits the result to at most one row; the parameter is looked for by its id
            // 88.
            DataSet ds = ComunicacaoRetaguarda.ObterDados("SELECT FIRST 1 PRM_ATR_LOGICO_ID from PRM_ATR_LOGICO where PRM_ATR_LOGICO_ID = 88");
            // Every level (data set, tables, rows) is checked before indexing; a row whose value
            // is null or not positive counts as absent.
            if (ds != null && !Util.IsEmpty(ds) && !Util.IsNullOrEmpty(ds.Tables) && !Util.IsNullOrEmpty(ds.Tables[0].Rows))
                return ds.Tables[0].Rows[0].Field<Int32?>(0).GetValueOrDefault() > 0;
            // An empty or missing result means the parameter does not exist, so the caller falls
            // back to the SN_MATERIAL_CONSUMO column.
            return false;
        }


        #endregion
    }
}
