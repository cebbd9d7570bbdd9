using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Array = System.Array;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe para gerenciar as funções da Lei de Olho no Imposto.
    /// </summary>
    public class AliquotasImpostoTotal
    {
        #region Atributos
        public static string MensagemAlertaLeiDeOlhoNoImposto;
        private static bool RetaguardaComLeiDeOlhoNoImposto;
        private static bool RetaguardaComLeiDeOlhoNoImpostoReestruturada;
        #endregion

        /// <summary>
        /// Calcular trbutos aproximados da venda, baseado na PlanilhaImpostoTotal e AliquotaImpostoTotal vigentes na data de hoje.
        /// </summary>
        public static string ObterAliquotasImpostoTotalVenda(Data.Venda venda)
        {
            // Returning an empty string, not null, lets callers append the result to the receipt
            // text without a check; the expiry alert is also skipped, so
            // MensagemAlertaLeiDeOlhoNoImposto keeps whatever value it had.
            if (!Sistema.ImpressaoAliquotasCupomAtivada)
            {
                return string.Empty; // Não havendo aliquotas para retornar, sai fora
            }

            #region Calcular os tributos aproximados da venda, baseado na PlanilhaImpostoTotal e AliquotaImpostoTotal vigentes

            // Obter a planilha de alíquotas do IBPT vigente hoje
            PlanilhaImpostoTotal planilhaImpostoTotal = ObterPlanilhaImpostoTotalVigente();

            // Verificar qual a planilha vigente e se ela expira em breve
            verificarVigenciaPlanilhaImpostoTotal(planilhaImpostoTotal, venda);
            
            // The expiry check runs before this test on purpose, so a missing table still leaves
            // the "out of date" alert for ExibirMensagemAlertaVigencia even though nothing is
            // printed.
            if (planilhaImpostoTotal != null)
            {
                #region Preencher o objeto de totais antes de começar os acumuladores das itens da venda
                // All four keys are seeded with zero so the += below never throws
                // KeyNotFoundException, and the printed line always has a value, 0.00 when no item
                // matched.
                IDictionary<TipoAliquotaImpostoTotal, double> aliquotasImpostoTotal = new Dictionary<TipoAliquotaImpostoTotal, double>()
                {
                    { TipoAliquotaImpostoTotal.Federal, 0 },
                    { TipoAliquotaImpostoTotal.Estadual, 0 },
                    { TipoAliquotaImpostoTotal.Municipal, 0 },
                    { TipoAliquotaImpostoTotal.SemImposto, 0 }
                };
                #endregion

                #region Percorrer todos os itens da venda, verificar os códigos NCM_NBS e a partir disso obter as alíquotas correspondentes.
                IDictionary<TipoAliquotaImpostoTotal, double> aliquotasImpostoTotalItem;
                foreach (ItemVenda itemVenda in venda.Itens)
                {
                    #region Verificar o item da venda
                    aliquotasImpostoTotalItem = ObterValorAproximadoTributosItemVenda(itemVenda);
                    // An empty dictionary means a cancelled item or one with no rate in force;
                    // indexing it would throw, so such items add nothing to the totals.
                    if (aliquotasImpostoTotalItem.Count > 0)
                    {
                        // SemImposto carries the per-item sum of the three tiers, so it holds the
                        // total approximate tax, not a tax-free amount.
                        aliquotasImpostoTotal[TipoAliquotaImpostoTotal.SemImposto] += aliquotasImpostoTotalItem[TipoAliquotaImpostoTotal.SemImposto];
                        aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Federal] += aliquotasImpostoTotalItem[TipoAliquotaImpostoTotal.Federal];
                        aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Estadual] += aliquotasImpostoTotalItem[TipoAliquotaImpostoTotal.Estadual];
                        aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Municipal] += aliquotasImpostoTotalItem[TipoAliquotaImpostoTotal.Municipal];
                    }
                    #endregion
                }
                #endregion

                #region Montar texto a ser impresso com os valores de alíquota para a venda atual
                // Printer width picks the wording: above 42 columns the long labels fit, otherwise
                // shorter abbreviations keep each part on one justified line.
                int colunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

                 var mensagem = new StringBuilder();

                 if (colunasImpressao > 42)
                 {
                     // The municipal part is left out when the company has no municipal
                     // registration, or when the sale has no service items and no municipal tax
                     // was computed.
                     if (Sistema.Empresa.InscricaoMunicipal.IsNullOrTrimEmpty() || (!Venda.VerificarSeVendaContemItensServico(venda) && aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Municipal] == 0))
                         mensagem.AppendLine(Util.JustificarTexto(colunasImpressao, new[] { String.Format("Trib aprox R$: {0:0.00} Federal e", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Federal]), String.Format("{0:0.00} Estadual", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Estadual]) }));
                     else
                         mensagem.AppendLine(Util.JustificarTexto(colunasImpressao, new[] { String.Format("Trib aprox R$: {0:0.00} Fed,", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Federal]), String.Format("{0:0.00} Est e", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Estadual]), String.Format("{0:0.00} Mun", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Municipal]) }));
                 }
                 else
                 {
                     if (Sistema.Empresa.InscricaoMunicipal.IsNullOrTrimEmpty() || (!Venda.VerificarSeVendaContemItensServico(venda) && aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Municipal] == 0))
                         mensagem.AppendLine(Util.JustificarTexto(colunasImpressao, new[] { String.Format("Trib aprox R$: {0:0.00} Federal,", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Federal]), String.Format("{0:0.00} Estadual", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Estadual]) }));
                     else
                     {
                         mensagem.AppendLine(Util.JustificarTexto(colunasImpressao, new[] { String.Format("Trib apr. R$: {0:0.00} Fed,", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Federal]), String.Format("{0:0.00} Est,", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Estadual]), String.Format("{0:0.00} Mun", aliquotasImpostoTotal[TipoAliquotaImpostoTotal.Municipal]) }));
                     }                  
                 }

                 // The source and key of the rate table are printed as a second line, after the
                 // tax totals.
                 mensagem.AppendLine(Util.JustificarTexto(colunasImpressao, new[] { "Fonte: " + planilhaImpostoTotal.Fonte, planilhaImpostoTotal.Chave }));

                #endregion

                return mensagem.ToString();
            }

            return string.Empty; // Não havendo Planilha de Alíquotas para retornar, sai fora
            #endregion
        }

        /// <summary>
        /// Obter a planilha de alíquotas Imposto Total com a data de vigencia mais recente.
        /// </summary>
        public static PlanilhaImpostoTotal ObterPlanilhaImpostoTotalVigente()
        {
            // All overloads filter by today's date, or the given one, and by the client's UF; with
            // no table in force they return null.
            return obterPlanilhaImpostoTotalVigente(Sistema.Sessao, DateTime.Today);
        }

        /// <summary>
        /// Obter a planilha de alíquotas Imposto Total com a data de vigencia mais recente.
        /// </summary>
        public static PlanilhaImpostoTotal ObterPlanilhaImpostoTotalVigente(NHibernate.ISession sessao)
        {
            return obterPlanilhaImpostoTotalVigente(sessao, DateTime.Today);
        }

        /// <summary>
        /// Obter a planilha de alíquotas Imposto Total com a data de vigencia mais recente, baseando na data de referência.
        /// </summary>
        public static PlanilhaImpostoTotal ObterPlanilhaImpostoTotalVigente(DateTime dataReferencia)
        {
            return obterPlanilhaImpostoTotalVigente(Sistema.Sessao, dataReferencia);
        }

        /// <summary>
        /// Obter a planilha de alíquotas Imposto Total com a data de vigencia mais recente, baseando na data de referência.
        /// </summary>
        private static PlanilhaImpostoTotal obterPlanilhaImpostoTotalVigente(NHibernate.ISession sessao, DateTime dataReferencia)
        {
            // With overlapping tables, the one with the latest start wins, then the highest
            // Versao; SetMaxResults(1) keeps UniqueResult from throwing when more than one row
            // matches.
            return sessao.CreateCriteria<PlanilhaImpostoTotal>()
                   .Add(Restrictions.Le("DataVigenciaInicio", dataReferencia))
                   .Add(Restrictions.Ge("DataVigenciaFim", dataReferencia))
                   .Add(Restrictions.Eq("UF", CacheDados.UFRegistroCliente))
                   .AddOrder(Order.Desc("DataVigenciaInicio"))
                   .AddOrder(Order.Desc("Versao"))
                   .SetMaxResults(1)
                   .UniqueResult<PlanilhaImpostoTotal>();
        }

        /// <summary>
        /// Obter a aliquota de imposto total com a data de vigencia mais recente, baseando na data de hoje.
        /// </summary>
        private static AliquotaImpostoTotal obterAliquotaImpostoTotalVigente(int codigoNCM_NBS, int tipoTabela)
        {
            return obterAliquotaImpostoTotalVigente(DateTime.Today, codigoNCM_NBS, tipoTabela);
        }

        /// <summary>
        /// Obter a aliquota de imposto total com a data de vigencia mais recente, baseando na data de referência.
        /// </summary>
        private static AliquotaImpostoTotal obterAliquotaImpostoTotalVigente(DateTime dataReferencia, int codigoNCM_NBS, int tipoTabela)
        {
            // The UF here comes from Sistema.Registro.UF, while the table lookup uses
            // CacheDados.UFRegistroCliente; both must refer to the same state or rates come from a
            // table other than the one printed.
            return Sistema.Sessao.CreateCriteria<AliquotaImpostoTotal>()
                   .Add(Restrictions.Eq("Codigo", codigoNCM_NBS))
                   .Add(Restrictions.Eq("TipoTabela", tipoTabela))
                   .CreateAlias("PlanilhaImpostoTotal", "PlanilhaImpostoTotal", JoinType.InnerJoin)
                   .Add(Restrictions.Le("PlanilhaImpostoTotal.DataVigenciaInicio", dataReferencia))
                   .Add(Restrictions.Ge("PlanilhaImpostoTotal.DataVigenciaFim", dataReferencia))
                   .Add(Restrictions.Eq("PlanilhaImpostoTotal.UF", Sistema.Registro.UF))
                   .AddOrder(Order.Desc("PlanilhaImpostoTotal.DataVigenciaInicio"))
                   .AddOrder(Order.Desc("PlanilhaImpostoTotal.Versao"))
                   .AddOrder(Order.Asc("Excecao"))
                   .SetMaxResults(1)
                   .UniqueResult<AliquotaImpostoTotal>();
        }

        /// <summary>
        /// Verificar a vigência da planilha de impostoTotal e, a partir de 3 dias da expiração, registrar a mensagem de alerta a ser exibida em tela.
        /// </summary>
        private static void verificarVigenciaPlanilhaImpostoTotal(PlanilhaImpostoTotal planilhaImpostoTotal, Data.Venda venda)
        {
            // Cleared first so an alert from an earlier sale never carries over to this one.
            MensagemAlertaLeiDeOlhoNoImposto = string.Empty;

            // Caso a planilha de impostoTotal não esteja mais vigente, grava a mensagem em memória para que seja exibida em tela depois da impressão fiscal
            if (planilhaImpostoTotal == null)
            {
                MensagemAlertaLeiDeOlhoNoImposto = "A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) está desatualizada." + Environment.NewLine + Environment.NewLine + 
                    "A carga tributária da venda não será impressa no documento fiscal.";
                return;
            }

            #region Apresentar a mensagem em tela até 3 dias antes da expiração

            DateTime hoje = DateTime.Today;
            // The cast truncates the fractional part; both dates are at midnight here, so an end
            // date of tomorrow gives 1 and today gives 0.
            int todosDias = (int) planilhaImpostoTotal.DataVigenciaFim.Subtract(hoje).TotalDays;

            if (todosDias <= 3)
            {
                #region Verificar se existe alguma versão nova da planilha vigente em algum dia após a atual
                // Looks one day past the current end; if another table already starts then, no
                // warning is needed because printing will continue.
                if (ObterPlanilhaImpostoTotalVigente(planilhaImpostoTotal.DataVigenciaFim.AddDays(1)) == null)
                {
                    if (todosDias < 0)
                    {
                        MensagemAlertaLeiDeOlhoNoImposto = "A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) está desatualizada." + Environment.NewLine + Environment.NewLine +
                            "A carga tributária da venda não será impressa no documento fiscal.";
                    }
                    else if (todosDias == 0)
                    {
                        MensagemAlertaLeiDeOlhoNoImposto = "A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) precisa ser atualizada. Caso contrário, o cálculo deixará de aparecer no documento fiscal." +
                            Environment.NewLine + Environment.NewLine + "A tabela atual expira HOJE.";
                    }
                    else
                    {
                        // Builds the Portuguese plural: 1 gives "Falta 1 dia.", 2 gives "Faltam 2
                        // dias.".
                        bool temMais = todosDias > 1;
                        MensagemAlertaLeiDeOlhoNoImposto = "A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) precisa ser atualizada. Caso contrário, o cálculo deixará de aparecer no documento fiscal." +
                            Environment.NewLine + Environment.NewLine + String.Format("Falta{0} {1} dia{2}.", temMais ? "m" : string.Empty, todosDias, temMais ? "s" : string.Empty);
                    }
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Returns an empty dictionary for cancelled items or when no rate applies; otherwise all
        /// four keys, each value rounded to two decimals.
        /// </summary>
        public static IDictionary<TipoAliquotaImpostoTotal, double> ObterValorAproximadoTributosItemVenda(ItemVenda itemVenda)
        {
            double aliquotaFederalValor = 0, aliquotaEstadualValor = 0, aliquotaMunicipalValor = 0;
            // Zero code and tipoTabela 0 (goods) are the defaults; an item with no product, fuel
            // or service still queries with code 0 and usually finds nothing.
            int codigoNCM_NBS = 0, cto = 0, tipoTabela = 0;

            IDictionary<TipoAliquotaImpostoTotal, double> aliquotasImpostoTotal = new Dictionary<TipoAliquotaImpostoTotal, double>();
            
            if (itemVenda.Situacao != SituacoesItemVenda.Cancelado)
            {
                if (itemVenda.Produto != null && itemVenda.Produto.Id > 0 && itemVenda.Produto.CodigoNCM.ToInt32() > 0)
                {
                    codigoNCM_NBS = itemVenda.Produto.CodigoNCM.ToInt32();
                    cto = itemVenda.Produto.CTO;
                }
                else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0 && itemVenda.Combustivel.CodigoNCM.ToInt32() > 0)
                {
                    codigoNCM_NBS = itemVenda.Combustivel.CodigoNCM.ToInt32();
                    cto = itemVenda.Combustivel.CTO;
                }
                else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0 && itemVenda.Servico.CodigoNBS.ToInt32() > 0)
                {
                    // Services use the NBS code table, type 1; products and fuel use the NCM
                    // table, type 0.
                    tipoTabela = 1; // Serviços
                    codigoNCM_NBS = itemVenda.Servico.CodigoNBS.ToInt32();
                }

                // Obter a aliquota de imposto total correspondente ao NCM ou NBS, que esteja vigente
                var aliquotaImpostoTotal = obterAliquotaImpostoTotalVigente(codigoNCM_NBS, tipoTabela);

                if (aliquotaImpostoTotal != null)
                {
                    // Only the first digit of CTO is read; for services cto stays 0, so it never
                    // reaches the imported-rate branch.
                    var primeiroNumeroCTO = cto.ToString().Substring(0, 1);
                    // First digits 0, 3, 4 and 5, and every service, take the national rate; any
                    // other origin takes the imported rate.
                    if ((primeiroNumeroCTO == "0" || primeiroNumeroCTO == "3" || primeiroNumeroCTO == "4" || primeiroNumeroCTO == "5") || tipoTabela == 1)
                    {
                        // Example: ValorTotal 100.00 at a 13.45% national rate gives 13.45
                        // federal.
                        aliquotaFederalValor = Math.Round(itemVenda.ValorTotal * (aliquotaImpostoTotal.AliquotaNacional / 100), 2);
                    }
                    else
                    {
                        aliquotaFederalValor = Math.Round(itemVenda.ValorTotal * (aliquotaImpostoTotal.AliquotaImportada / 100), 2);
                    }

                    aliquotaEstadualValor = Math.Round(itemVenda.ValorTotal * (aliquotaImpostoTotal.AliquotaEstadual / 100), 2);
                    aliquotaMunicipalValor = Math.Round(itemVenda.ValorTotal * (aliquotaImpostoTotal.AliquotaMunicipal / 100), 2);

                    aliquotasImpostoTotal.Add(TipoAliquotaImpostoTotal.Federal, aliquotaFederalValor);
                    aliquotasImpostoTotal.Add(TipoAliquotaImpostoTotal.Estadual, aliquotaEstadualValor);
                    aliquotasImpostoTotal.Add(TipoAliquotaImpostoTotal.Municipal, aliquotaMunicipalValor);
                    // Total of the three tiers, rounded again to remove floating-point residue;
                    // the sale sums this under SemImposto.
                    aliquotasImpostoTotal.Add(TipoAliquotaImpostoTotal.SemImposto, Math.Round(aliquotaFederalValor + aliquotaEstadualValor + aliquotaMunicipalValor, 2));
                }
            }

            return aliquotasImpostoTotal;
        }

        /// <summary>
        /// Exibir mensagem de alerta, caso exista algum aviso de vigência da tabela de alíquotas
        /// </summary>
        public static void ExibirMensagemAlertaVigencia(Data.Venda venda)
        {
            // The alert is set during receipt calculation and shown afterwards, so it never
            // interrupts fiscal printing.
            bool exibirMsgAlerta = !MensagemAlertaLeiDeOlhoNoImposto.IsNullOrEmpty() && // Só exibir mensagem de que o cálculo deixará de aparecer, caso exista
                                   venda.TipoVenda == TiposVenda.Venda && // Exibir só em processo de venda
                                   venda.TipoOrigemVenda != TiposOrigemVenda.PedidoAguardandoFinalizacao &&  // Exibir sem ser emissão fiscal de pedido, pois o operador já deve ter visto
                                   !CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF; // Exibir sem se tratar de uma tentativa de recuperação de cupom fiscal (PAF-ECF)

            if (exibirMsgAlerta)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(MensagemAlertaLeiDeOlhoNoImposto, TiposMensagem.Info);
            }

            // Always cleared, shown or not, so the same alert is not repeated on the next call.
            MensagemAlertaLeiDeOlhoNoImposto = String.Empty;
        }

        #region Métodos para atendimento de migração de estrutura de dados da Lei de Olho no Imposto
        private static void verificarCompatibilidadeRetaguarda()
        {
            // On failure both flags keep their earlier values, false unless set before, and the
            // migration then treats the back office as outdated.
            try
            {
                RetaguardaComLeiDeOlhoNoImposto = SQLUtil.VerificarExistenciaTabelaPFWin("PERFIL_IBPT");
                RetaguardaComLeiDeOlhoNoImpostoReestruturada = SQLUtil.VerificarExistenciaCampoTabelaPFWin("ALIQUOTAS_IBPT", "PERFIL_IBPT_ID");
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na consulta de campos do PFWin, para ver se ele está atualizado e preparado para atender a lei de olho no imposto: " + Util.GetExceptionDetails(ex));
            }        
        }

        /// <summary>
        /// Excluir todos os registros de PlanilhaImpostoTotal e AliquotaImpostoTotal
        /// </summary>
        public static bool ExcluirTodos()
        {
            // The rates are deleted before the tables because the rate rows reference a table
            // through PLANILHA_IMPOSTO_TOTAL_ID.
            bool sucesso = true;

            try
            {
                DAO.ExecutarSQL(String.Format("DELETE FROM {0}", "ALIQUOTA_IMPOSTO_TOTAL"));
                DAO.ExecutarSQL(String.Format("DELETE FROM {0}", "PLANILHA_IMPOSTO_TOTAL"));

            }
            catch (Exception ex)
            {
                sucesso = false;
                Util.GerarLog(TiposLog.Erro, "ERRO na exclusão de registros da tabela " + "ALIQUOTA_IMPOSTO_TOTAL" + ": " + Util.GetExceptionDetails(ex));
            }

            return sucesso;
        }

        /// <summary>
        /// Reestruturação de registros das tabelas do IBPT para aceitar várias UFs. Executar apenas uma vez.
        /// </summary>
        public static bool ReestruturarTabelas()
        {
            bool sucesso = true;

            #region Preparar reestruturação
            try
            {
                #region Excluir registros antigos
                // Only tables without UF (the old single-state format) whose validity has already
                // ended are removed; tables still in force are migrated below.
                string dataHoje = String.Format("{0:yyyy-MM-dd}", DateTime.Now);
                DAO.ExecutarSQL(String.Format("DELETE FROM PLANILHA_IMPOSTO_TOTAL WHERE UF IS NULL AND DATA_VIGENCIA_FIM < '{0}'", dataHoje));
                #endregion

                #region Migrar registros existentes para utilizar a Chave primária sequencial

                // Obter o ID do último registro
                int ultimoIdExistente = DAO.ObterMaiorIdExistenteTabela<PlanilhaImpostoTotal>();

                // SE NÃO existir registros de planilha, excluir as alíquotas
                if (ultimoIdExistente == 0)
                {
                    DAO.ExecutarSQL(String.Format("DELETE FROM {0}", "ALIQUOTA_IMPOSTO_TOTAL"));
                }
                else
                {
                    // Alterar a PlanilhaImpostoTotal_ID do último registro sem UF para 999888777 e a UF para a UF do cliente
                    // Em seguida, vincular as alíquotas sem planilha a esse registro, somando 100000000 aos seus IDs
                    string uf = (Sistema.Registro.UF ?? string.Empty).Replace("'", "''");
                    // The update renumbers the latest table with no UF to the fixed ID 999888777
                    // and gives it the client's UF; quotes in the UF are doubled for the SQL
                    // literal.
                    if (DAO.ExecutarSQL(String.Format("UPDATE PLANILHA_IMPOSTO_TOTAL SET PLANILHA_IMPOSTO_TOTAL_ID = " + 999888777 +", UF = '{0}' WHERE PLANILHA_IMPOSTO_TOTAL_ID = {1} AND UF IS NULL", uf, ultimoIdExistente)) > 0)
                    {
                        // Orphan rates are tied to that table, and adding 100000000 to their IDs
                        // moves them into a separate range; runs only if the table update changed
                        // a row.
                        DAO.ExecutarSQL(String.Format("UPDATE ALIQUOTA_IMPOSTO_TOTAL SET ALIQUOTA_IMPOSTO_TOTAL_ID = (ALIQUOTA_IMPOSTO_TOTAL_ID + 100000000), PLANILHA_IMPOSTO_TOTAL_ID = " + 999888777 +" WHERE PLANILHA_IMPOSTO_TOTAL_ID IS NULL"));
                    }                
                }
                #endregion
            }
            catch (Exception ex)
            {
                sucesso = false;
                Util.GerarLog(TiposLog.Erro, "ERRO na reestruturação das tabelas IBPT: " + Util.GetExceptionDetails(ex));
            }
            #endregion

            return sucesso;
        }

        /// <summary>
        /// Remover os dados anteriores ao processo de atualização da lei de olho no imposto
        /// e refazer a carga das alíquotas.
        /// </summary>
        /// <param name="metodoMigrarAliquotas">Delegate para executar a carga das alíquotas do IBPT.</param>
        public static void ReestruturarDadosLeiDeOlhoNoImposto(DelegateMetodoMigrarAliquotas metodoMigrarAliquotas)
        {
            // Desligar alíquotas para que não haja nenhum tipo de inconsistência
            Sistema.ImpressaoAliquotasCupomAtivada = false;

            // passo 1 restructures the back office tables and passo 2 reloads all rates; the
            // stored flag is "step|PDV id|date time" while running and "step|OK" when done.
            int passo = 0;

            #region Verificar se já foi feita alguma mudança, para não repetir. Caso a flag esteja DESATIVADA em um PDV, deve ser ativada, caso a retaguarda esteja compatível
            // With no stored value this becomes an empty string, which falls into step 1 below.
            string informacaoSistemaLeiImposto = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.InstalacaoRenlaZa) ?? String.Empty;

            // Caso os ajustes já tenham sido concluídos, apenas ativar a impressão das alíquotas
            if (informacaoSistemaLeiImposto.ToUpper() == "3|OK")
            {
                Sistema.ImpressaoAliquotasCupomAtivada = true;
                return;
            }

            Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando pré requisitos para atendimento à Lei 12.741/2012 (De Olho no Imposto).\r\nEste processo pode demorar alguns minutos.");
            verificarCompatibilidadeRetaguarda();

            if (informacaoSistemaLeiImposto.IsNullOrTrimEmpty() || informacaoSistemaLeiImposto == "0" || informacaoSistemaLeiImposto == "1")
            {
                passo = 1;
            }
            else if (informacaoSistemaLeiImposto == "1|OK") // Caso a flag indique que a retaguarda já foi reestruturada
            {
                passo = 2;
            }
            else // Flags de reestruturação em andamento ficam bloqueadas por 60 minutos para os outros PDVs, e depois o processo é tentado novamente
            {
                string[] flags = informacaoSistemaLeiImposto.Split('|');

                if (flags[0] == "1" && flags.Length > 2)
                {
                    // A step in progress is taken over by the same PDV, or by any PDV once the
                    // lock is older than 60 minutes. The date and time are stored; a flag holding
                    // the date alone counts from midnight.
                    if (flags[1] == Sistema.PDV.Id.ToString() || DateTime.Now.Subtract(DateTime.ParseExact(flags[2], new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" }, null, System.Globalization.DateTimeStyles.None)).TotalMinutes > 60)
                    {
                        passo = 1;
                    }
                }
            }

            // Caso a retaguarda esteja atualizada para a lei de olho no imposto, progredir o passo do PDV atual
            if (passo == 1)
            {
                // Caso a retaguarda esteja reestruturada, parte para o Passo 2
                if (RetaguardaComLeiDeOlhoNoImpostoReestruturada)
                {
                    passo = 2;
                }
                // Caso a retaguarda esteja criada apenas com os campos anteriores, apenas dispara a operação
                else if (RetaguardaComLeiDeOlhoNoImposto)
                {
                    // The lock is written before ReestruturarTabelas runs so other PDVs skip the
                    // work while it runs.
                    informacaoSistemaLeiImposto = String.Format("1|{0}|{1}", Sistema.PDV.Id, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.InstalacaoRenlaZa, informacaoSistemaLeiImposto);

                    // If the restructure fails the flag stays "1|id|date time", and it is retried by
                    // this PDV or after the lock times out.
                    if (ReestruturarTabelas())
                    {
                        passo = 2;
                    }
                }
                else
                {
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É necessário atualizar o sistema de retaguarda para atendimento à Lei 12.741/2012 (De Olho no Imposto).", TiposMensagem.Alerta);
                }

                if (passo == 2)
                {
                    informacaoSistemaLeiImposto = "1|OK";
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.InstalacaoRenlaZa, informacaoSistemaLeiImposto);
                }
            }

            // Verificar novamente a flag, que pode ter sido alterada no passo anterior
            if (informacaoSistemaLeiImposto == "1|OK")
            {
                passo = 2;
            }
            else
            {
                string[] flags = informacaoSistemaLeiImposto.Split('|');

                if (flags[0] == "2" && flags.Length > 2)
                {
                    if (flags[1] == Sistema.PDV.Id.ToString() || DateTime.Now.Subtract(DateTime.ParseExact(flags[2], new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" }, null, System.Globalization.DateTimeStyles.None)).TotalMinutes > 60)
                    {
                        passo = 2;
                    }
                }
            }

            // The full reload happens only when the back office has the restructured schema,
            // whatever the flag says.
            if (passo == 2 && RetaguardaComLeiDeOlhoNoImpostoReestruturada)
            {
                // Quando a retaguarda está EFETIVAMENTE atualizada, apagar todos os dados e registrá-los novamente, para evitar inconsistência
                informacaoSistemaLeiImposto = String.Format("2|{0}|{1}", Sistema.PDV.Id, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.InstalacaoRenlaZa, informacaoSistemaLeiImposto);

                // The delegate runs only if the delete worked; if either fails the flag stays at
                // step 2 in progress.
                if (AliquotasImpostoTotal.ExcluirTodos() && metodoMigrarAliquotas())
                {
                    informacaoSistemaLeiImposto = "2|OK";
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.InstalacaoRenlaZa, informacaoSistemaLeiImposto);
                }
            }
            #endregion

            #region Verificar se houve ajustes efetivos. Caso a flag na retaguarda esteja DESATIVADA, ativar.
            // Printing is turned back on after step 1 completes or step 2 starts, even when the
            // step 2 reload has not finished.
            if (informacaoSistemaLeiImposto.ToUpper() == "1|OK" || informacaoSistemaLeiImposto.StartsWith("2")) // SE a retaguarda estiver OK, registrar que deve trabalhar com alíquotas a partir de agora para esse PDV
            {
                Sistema.ImpressaoAliquotasCupomAtivada = true;
            }

            // "3|OK" is written only after the back office triggers are confirmed, so until then
            // every start runs this check again.
            if (informacaoSistemaLeiImposto == "2|OK" && verificarExistenciaTriggersPFWin())
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.InstalacaoRenlaZa, "3|OK");
            }
            #endregion

            // Not reached on the early "3|OK" return, where no status was shown.
            Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        private static bool verificarExistenciaTriggersPFWin()
        {
            bool atualizado = false;

            if (RetaguardaComLeiDeOlhoNoImpostoReestruturada)
            {
                // Both triggers must exist; the second is checked only when the first is found.
                atualizado = SQLUtil.VerificarExistenciaTriggerPFWin(TriggerCFWinPFWin.ItemGradeTributacao, true);

                if (atualizado)
                {
                    atualizado = SQLUtil.VerificarExistenciaTriggerPFWin(TriggerCFWinPFWin.ProdutoGradeTributacao, true);
                }
            }

            return atualizado;
        }
        #endregion

        /// <summary>
        /// Método delegate para migração dos dados de alíquotas.
        /// </summary>
        public delegate bool DelegateMetodoMigrarAliquotas();
    }
}
