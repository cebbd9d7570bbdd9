/*
 * Works out the approximate national, state and municipal taxes of a sale. For each item it looks
 * up the rate row of the newest rate table in force today for the register's UF, rounds the
 * per-item values and sums them. The sums are then formatted into receipt lines. A separate check
 * compares the current table's end date with today and fills a shared alert message, which
 * ExibirMensagemAlertaVigencia shows once and then clears, so the check must run before the
 * display. ReestruturarDadosLeiDeOlhoNoImposto runs a staged migration of the rate tables and
 * stores its progress as a status string in the system's general information, so a restart or
 * another PDV resumes from the last recorded stage.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Text;

namespace Melnorel.RenlaZa.Business {

    /// <summary>
    /// All members are static, so the alert message and the two back-office flags are shared by
    /// every caller in the process.
    /// </summary>
    public class AliquotasImpostoTotal {

        #region metodos públicos

        /// <summary>
        /// Filled by verificarVigenciaPlanilhaImpostoTotal and emptied by
        /// ExibirMensagemAlertaVigencia after every display attempt; an empty string means there is
        /// nothing to warn about.
        /// </summary>
        public static string MensagemAlertaLeiDeOlhoNoImposto;
        /// <summary>
        /// Set by verificarCompatibilidadeRetaguarda when the back office has the PERFIL_IBPT
        /// table. It stays false if that check throws or has not run yet.
        /// </summary>
        private static bool RetaguardaComLeiDeOlhoNoImposto;
        /// <summary>
        /// Set when ALIQUOTAS_IBPT has the PERFIL_IBPT_ID column. When true, the migration skips
        /// the table restructuring stage and goes straight to copying the rates.
        /// </summary>
        private static bool RetaguardaComLeiDeOlhoNoImpostoReestruturada;

        /// <summary>
        /// Returns null when no table is in force today, so callers can tell "no table" apart from
        /// a sale whose taxes sum to zero. Otherwise all four keys are always present, starting at
        /// 0.0.
        /// </summary>
        public static IDictionary<TipoAliquotaImpostoTotal, double> ObterAliquotasTotaisPorTipoDeImposto(Data.Venda venda) {
            PlanilhaImpostoTotal planilhaImpostoTotal = ObterPlanilhaImpostoTotalVigente();
            if (planilhaImpostoTotal != null) {
                IDictionary<TipoAliquotaImpostoTotal, double> valoresTotaisAproximados = new Dictionary<TipoAliquotaImpostoTotal, double>();
                valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Nacional, 0.0);
                valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Estadual, 0.0);
                valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Municipal, 0.0);
                valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Todos, 0.0);
                IDictionary<TipoAliquotaImpostoTotal, double> valoresAproximadosTributosItem;
                // Cancelled items and items without a matching rate return an empty dictionary and
                // are skipped, so they add nothing to any total.
                foreach (ItemVenda itemVenda in venda.Itens) {
                    valoresAproximadosTributosItem = ObterValorAproximadoTributosItemVenda(itemVenda);
                    if (valoresAproximadosTributosItem.Count > 0) {
                        valoresTotaisAproximados[TipoAliquotaImpostoTotal.Todos] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Todos];
                        valoresTotaisAproximados[TipoAliquotaImpostoTotal.Nacional] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Nacional];
                        valoresTotaisAproximados[TipoAliquotaImpostoTotal.Estadual] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Estadual];
                        valoresTotaisAproximados[TipoAliquotaImpostoTotal.Municipal] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Municipal];
                    }
                }
                return valoresTotaisAproximados;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string when receipt printing of the rates is off or no table is in
        /// force. Otherwise it returns two lines ending in newlines: the tax values, then the
        /// table's source and key.
        /// </summary>
        public static string ObterAliquotasImpostoTotalVenda(Data.Venda venda) {
            if (Sistema.ImpressaoAliquotasCupomAtivada) {
                string aliquotasImpostoVenda = string.Empty;
                PlanilhaImpostoTotal planilhaImpostoTotal = ObterPlanilhaImpostoTotalVigente();
                if (planilhaImpostoTotal != null) {
                    IDictionary<TipoAliquotaImpostoTotal, double> valoresTotaisAproximados = new Dictionary<TipoAliquotaImpostoTotal, double>();
                    valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Nacional, 0.0);
                    valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Estadual, 0.0);
                    valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Municipal, 0.0);
                    valoresTotaisAproximados.Add(TipoAliquotaImpostoTotal.Todos, 0.0);
                    IDictionary<TipoAliquotaImpostoTotal, double> valoresAproximadosTributosItem;
                    foreach (ItemVenda itemVenda in venda.Itens) {
                        valoresAproximadosTributosItem = ObterValorAproximadoTributosItemVenda(itemVenda);
                        if (valoresAproximadosTributosItem.Count > 0) {
                            valoresTotaisAproximados[TipoAliquotaImpostoTotal.Todos] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Todos];
                            valoresTotaisAproximados[TipoAliquotaImpostoTotal.Nacional] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Nacional];
                            valoresTotaisAproximados[TipoAliquotaImpostoTotal.Estadual] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Estadual];
                            valoresTotaisAproximados[TipoAliquotaImpostoTotal.Municipal] += valoresAproximadosTributosItem[TipoAliquotaImpostoTotal.Municipal];
                        }
                    }
                    // Printers wider than 42 columns get the longer wording ("Federal e", "Trib
                    // aprox"). Narrower ones get shorter labels ("Trib apr.", "Est,") when the
                    // municipal value is also printed.
                    int larguraImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
                    StringBuilder aliquotasImpostoVendaBuilder = new StringBuilder();
                    if (larguraImpressao > 42) {
                        // The municipal value is left out when the company has no municipal
                        // registration. It is also left out when the sale has no service items and
                        // the municipal total is exactly 0. Example: a sale with only goods and
                        // municipal total 0.00 prints only Federal and Estadual.
                        if (
                            Util.IsNullOrTrimEmpty(Sistema.Empresa.InscricaoMunicipal)
                            || (!Venda.VerificarSeVendaContemItensServico(venda) && valoresTotaisAproximados[TipoAliquotaImpostoTotal.Municipal] == 0)
                        ) {
                            aliquotasImpostoVendaBuilder.AppendLine(
                                Util.JustificarTexto(larguraImpressao,
                                    string.Format("Trib aprox R$: {0:0.00} Federal e", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Nacional]),
                                    string.Format("{0:0.00} Estadual", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Estadual])
)
                            );
                        } else {
                            aliquotasImpostoVendaBuilder.AppendLine(
                                Util.JustificarTexto(larguraImpressao,
                                    string.Format("Trib aprox R$: {0:0.00} Fed,", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Nacional]),
                                    string.Format("{0:0.00} Est e", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Estadual]),
                                    string.Format("{0:0.00} Mun", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Municipal])
)
                            );
                        }
                    } else {
                        if (
                            Util.IsNullOrTrimEmpty(Sistema.Empresa.InscricaoMunicipal)
                            || (!Venda.VerificarSeVendaContemItensServico(venda) && valoresTotaisAproximados[TipoAliquotaImpostoTotal.Municipal] == 0)
                        ) {
                            aliquotasImpostoVendaBuilder.AppendLine(
                                Util.JustificarTexto(larguraImpressao,
                                    string.Format("Trib aprox R$: {0:0.00} Federal,", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Nacional]),
                                    string.Format("{0:0.00} Estadual", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Estadual])
)
                            );
                        } else {
                            aliquotasImpostoVendaBuilder.AppendLine(
                                Util.JustificarTexto(larguraImpressao,
                                    string.Format("Trib apr. R$: {0:0.00} Fed,", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Nacional]),
                                    string.Format("{0:0.00} Est,", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Estadual]),
                                    string.Format("{0:0.00} Mun", valoresTotaisAproximados[TipoAliquotaImpostoTotal.Municipal])
)
                            );
                        }
                    }
                    // The second line pairs "Fonte: " plus the table's source with its key, both
                    // handed to Util.JustificarTexto with the same printer width.
                    aliquotasImpostoVendaBuilder.AppendLine(
                        Util.JustificarTexto(larguraImpressao, "Fonte: " + planilhaImpostoTotal.Fonte, planilhaImpostoTotal.Chave)
                    );
                    return aliquotasImpostoVendaBuilder.ToString();
                } else {
                    return string.Empty;
                }
            } else {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the shared session and today's date. The overloads below fix only one of the two
        /// inputs.
        /// </summary>
        public static PlanilhaImpostoTotal ObterPlanilhaImpostoTotalVigente() {
            return obterPlanilhaImpostoTotalVigente(Sistema.Sessao, DateTime.Today);
        }

        public static PlanilhaImpostoTotal ObterPlanilhaImpostoTotalVigente(ISession sessao) {
            return obterPlanilhaImpostoTotalVigente(sessao, DateTime.Today);
        }

        public static PlanilhaImpostoTotal ObterPlanilhaImpostoTotalVigente(DateTime dataReferencia) {
            return obterPlanilhaImpostoTotalVigente(Sistema.Sessao, dataReferencia);
        }

        #endregion

        #region metodos privados

        /// <summary>
        /// Obtém a planilha de imposto vigente para a dataReferencia informada.
        /// </summary>
        private static PlanilhaImpostoTotal obterPlanilhaImpostoTotalVigente(ISession sessao, DateTime dataReferencia) {
            // Picks at most one table whose validity range contains the reference date (both ends
            // inclusive) for the client register's UF. It prefers the latest start date, then the
            // highest version. Example: two tables cover today, both starting on the same day with
            // versions 1 and 2; version 2 wins. UniqueResult gives null when none match.
            ICriteria criteria = sessao.CreateCriteria<PlanilhaImpostoTotal>()
                .Add(Restrictions.Le("DataVigenciaInicio", dataReferencia))
                .Add(Restrictions.Ge("DataVigenciaFim", dataReferencia))
                .Add(Restrictions.Eq("UF", CacheDados.UFRegistroCliente))
                .AddOrder(Order.Desc("DataVigenciaInicio"))
                .AddOrder(Order.Desc("Versao"))
                .SetMaxResults(1);
            PlanilhaImpostoTotal planilhaImpostoTotal = criteria.UniqueResult<PlanilhaImpostoTotal>();
            return planilhaImpostoTotal;
        }

        /// <summary>
        /// Always evaluates against today's date.
        /// </summary>
        private static AliquotaImpostoTotal obterAliquotaImpostoTotalVigente(int codigoNCM_NBS, int tipoTabela) {
            return obterAliquotaImpostoTotalVigente(DateTime.Today, codigoNCM_NBS, tipoTabela);
        }

        private static AliquotaImpostoTotal obterAliquotaImpostoTotalVigente(DateTime dataReferencia, int codigoNCM_NBS, int tipoTabela) {
            // Same validity and ordering rules as the table query, but it filters by
            // Sistema.Registro.UF through an inner join to the owning table. Among rows of the
            // chosen table with the same code and type, the lowest Excecao value comes first.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<AliquotaImpostoTotal>()
                .Add(Restrictions.Eq("Codigo", codigoNCM_NBS))
                .Add(Restrictions.Eq("TipoTabela", tipoTabela))
                .CreateAlias("PlanilhaImpostoTotal", "PlanilhaImpostoTotal", JoinType.InnerJoin)
                .Add(Restrictions.Le("PlanilhaImpostoTotal.DataVigenciaInicio", dataReferencia))
                .Add(Restrictions.Ge("PlanilhaImpostoTotal.DataVigenciaFim", dataReferencia))
                .Add(Restrictions.Eq("PlanilhaImpostoTotal.UF", Sistema.Registro.UF))
                .AddOrder(Order.Desc("PlanilhaImpostoTotal.DataVigenciaInicio"))
                .AddOrder(Order.Desc("PlanilhaImpostoTotal.Versao"))
                .AddOrder(Order.Asc("Excecao"))
                .SetMaxResults(1);
            AliquotaImpostoTotal aliquotaImpostoTotal = criteria.UniqueResult<AliquotaImpostoTotal>();
            return aliquotaImpostoTotal;
        }

        /// <summary>
        /// Clears the message first, so a table that is valid for more than 3 more days leaves no
        /// alert.
        /// </summary>
        private static void verificarVigenciaPlanilhaImpostoTotal(PlanilhaImpostoTotal planilhaImpostoTotal) {
            MensagemAlertaLeiDeOlhoNoImposto = string.Empty;
            if (planilhaImpostoTotal == null) {
                MensagemAlertaLeiDeOlhoNoImposto = "A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) está desatualizada.\r\n\r\nA carga tributária da venda não será impressa no documento fiscal.";
            } else {
                DateTime dataReferencia = DateTime.Today;
                // The cast truncates the fractional days. Example: end date two days after today
                // gives 2; end date today gives 0.
                int faltamDiasVencimento = (int)planilhaImpostoTotal.DataVigenciaFim.Subtract(dataReferencia).TotalDays;
                // vamos ficar com margem de 3 dias restantes de vigência para começar a avisar o cliente da necessidade
                // de atualização das alíquotas IBPT
                if (faltamDiasVencimento <= 3) {
                    // verifica se existe uma tabela vigente mais recente que a atual, caso não exista, avisa pra chamar o suporte logo...
                    DateTime dataReferenciaProximaVigencia = planilhaImpostoTotal.DataVigenciaFim.AddDays(1);
                    // Asks whether a table already exists for the day after the current one ends.
                    // If one does, the switch is covered and no warning is set.
                    PlanilhaImpostoTotal planilhaImpostoTotalVigenciaFutura = ObterPlanilhaImpostoTotalVigente(dataReferenciaProximaVigencia);
                    if (planilhaImpostoTotalVigenciaFutura == null) {
                        if (faltamDiasVencimento < 0) {
                            MensagemAlertaLeiDeOlhoNoImposto = "A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) está desatualizada.\r\n\r\nA carga tributária da venda não será impressa no documento fiscal.";
                        } else if (faltamDiasVencimento == 0) {
                            MensagemAlertaLeiDeOlhoNoImposto = "A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) precisa ser atualizada. Caso contrário, o cálculo deixará de aparecer no documento fiscal.\r\n\r\nA tabela atual expira HOJE.";
                        } else {
                            // Builds singular or plural wording. With 1 day it reads "Falta 1
                            // dia", with 2 days "Faltam 2 dias".
                            bool possuiPlural = faltamDiasVencimento > 1;
                            MensagemAlertaLeiDeOlhoNoImposto = string.Format("A tabela de alíquotas para atendimento à lei de transparência fiscal (De Olho no Imposto) precisa ser atualizada. Caso contrário, o cálculo deixará de aparecer no documento fiscal.\r\n\r\nFalta{0} {1} dia{2}.", possuiPlural ? "m" : string.Empty, faltamDiasVencimento, possuiPlural ? "s" : string.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty dictionary for cancelled items and when no rate row is found, so
        /// callers must check Count before indexing. When filled it has all four keys.
        /// </summary>
        public static IDictionary<TipoAliquotaImpostoTotal, double> ObterValorAproximadoTributosItemVenda(ItemVenda itemVenda) {
            double valorTotalAproximadoInformarNacional = 0.0;
            double valorTotalAproximadoImpostosEstedual = 0.0;
            double valorTotalAproximadoImpostosMunicipal = 0.0;
            int codigoNCM_NBS = 0;
            int cto = 0;
            bool isServico = false;
            IDictionary<TipoAliquotaImpostoTotal, double> valorTotalAproximado = new Dictionary<TipoAliquotaImpostoTotal, double>();
            if (itemVenda.Situacao != SituacoesItemVenda.Cancelado) {
                // The code source is chosen in the order product, fuel, service, each needing a
                // positive Id and a positive numeric code. If none qualifies, the lookup still
                // runs with code 0 and table type 0.
                if (itemVenda.Produto != null && itemVenda.Produto.Id > 0 && Util.ToInt32(itemVenda.Produto.CodigoNCM) > 0) {
                    codigoNCM_NBS = Util.ToInt32(itemVenda.Produto.CodigoNCM);
                    cto = itemVenda.Produto.CTO;
                } else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0 && Util.ToInt32(itemVenda.Combustivel.CodigoNCM) > 0) {
                    codigoNCM_NBS = Util.ToInt32(itemVenda.Combustivel.CodigoNCM);
                    cto = itemVenda.Combustivel.CTO;
                } else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0 && Util.ToInt32(itemVenda.Servico.CodigoNBS) > 0) {
                    isServico = true;
                    codigoNCM_NBS = Util.ToInt32(itemVenda.Servico.CodigoNBS);
                }
                // Table type 1 is used for services (NBS code) and 0 for products and fuel (NCM
                // code).
                AliquotaImpostoTotal aliquota = obterAliquotaImpostoTotalVigente(codigoNCM_NBS, isServico ? 1 : 0);
                if (aliquota != null) {
                    // The origin is the first character of the CTO's decimal text. Services never
                    // set cto, so it stays 0 and gives "0". Example: CTO 200 gives "2", which is
                    // treated as imported.
                    string tipoOrigem = cto.ToString().Substring(0, 1);
                    // produtos nacionais
                    if (tipoOrigem == "0" || tipoOrigem == "3" || tipoOrigem == "4" || tipoOrigem == "5" || isServico) {
                        // Each level is rounded to cents on its own. Example: item total 100.00
                        // with national 13.45, state 18 and municipal 0 gives 13.45, 18.00 and
                        // 0.00.
                        valorTotalAproximadoInformarNacional = Math.Round(itemVenda.ValorTotal * (aliquota.AliquotaNacional / 100), 2);
                    } else {//produtos importados
                        valorTotalAproximadoInformarNacional = Math.Round(itemVenda.ValorTotal * (aliquota.AliquotaImportada / 100), 2);
                    }
                    valorTotalAproximadoImpostosEstedual = Math.Round(itemVenda.ValorTotal * (aliquota.AliquotaEstadual / 100), 2);
                    valorTotalAproximadoImpostosMunicipal = Math.Round(itemVenda.ValorTotal * (aliquota.AliquotaMunicipal / 100), 2);

                    valorTotalAproximado.Add(TipoAliquotaImpostoTotal.Nacional, valorTotalAproximadoInformarNacional);
                    valorTotalAproximado.Add(TipoAliquotaImpostoTotal.Estadual, valorTotalAproximadoImpostosEstedual);
                    valorTotalAproximado.Add(TipoAliquotaImpostoTotal.Municipal, valorTotalAproximadoImpostosMunicipal);
                    // The total is the sum of the already rounded parts, rounded again. In the
                    // example above that is 31.45, so it always matches the three printed values.
                    valorTotalAproximado.Add(TipoAliquotaImpostoTotal.Todos, Math.Round((valorTotalAproximadoInformarNacional + valorTotalAproximadoImpostosEstedual + valorTotalAproximadoImpostosMunicipal), 2));
                }
            }
            return valorTotalAproximado;
        }

        /// <summary>
        /// Startup path. It runs the validity check on today's table and then shows any resulting
        /// alert with no sale attached.
        /// </summary>
        public static void ExibirMensagemAlertaVigencia_InicializacaoPDV() {
            PlanilhaImpostoTotal planilhaImpostoTotalAtual = ObterPlanilhaImpostoTotalVigente();
            verificarVigenciaPlanilhaImpostoTotal(planilhaImpostoTotalAtual);
            ExibirMensagemAlertaVigencia(null);
        }

        /// <summary>
        /// The alert is shown only when there is a message, no automatic fiscal coupon is printing,
        /// and there is either no sale or an ordinary sale that did not come from the self-service
        /// totem.
        /// </summary>
        public static void ExibirMensagemAlertaVigencia(Data.Venda venda) {
            if (!
                    Util.IsNullOrEmpty(MensagemAlertaLeiDeOlhoNoImposto)
                    && !CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF
                    && (
                        venda == null || (
                             venda.TipoVenda == TiposVenda.VendaComum
                             && venda.TipoOrigemVenda != TiposOrigemVenda.TotemAutoAtendimento
                        )
                    )
            ) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(MensagemAlertaLeiDeOlhoNoImposto, TiposMensagem.Atencao);
            }
            // Cleared whether or not it was shown, so each check produces at most one display.
            MensagemAlertaLeiDeOlhoNoImposto = string.Empty;
        }

        /// <summary>
        /// Both flags keep their earlier values if either query throws. The error is only logged.
        /// </summary>
        private static void verificarCompatibilidadeRetaguarda() {
            try {
                RetaguardaComLeiDeOlhoNoImposto = SQLUtil.VerificarExistenciaTabelaPFWin("PERFIL_IBPT");
                RetaguardaComLeiDeOlhoNoImpostoReestruturada = SQLUtil.VerificarExistenciaCampoTabelaPFWin("ALIQUOTAS_IBPT", "PERFIL_IBPT_ID");
            } catch (Exception e) {
                Util.GerarLog(TiposLog.ECF, "ERRO na consulta de campos do PFWin, para ver se ele está atualizado e preparado para atender a lei de olho no imposto: " + Util.GetExceptionDetails(e));
            }
        }

        /// <summary>
        /// Returns false if either delete throws. The rate rows are removed before the tables
        /// because each rate row carries the table's id in PLANILHA_IMPOSTO_TOTAL_ID.
        /// </summary>
        public static bool ExcluirTodos() {
            bool sucesso = true;
            try {
                string cmd = string.Format("DELETE FROM ALIQUOTA_IMPOSTO_TOTAL");
                int registrosAfetados = DAO.ExecutarSQL(cmd);
                cmd = string.Format("DELETE FROM PLANILHA_IMPOSTO_TOTAL");
                registrosAfetados = DAO.ExecutarSQL(cmd);
            } catch (Exception e) {
                sucesso = false;
                Util.GerarLog(TiposLog.ECF, "ERRO na exclusão de registros da tabela ALIQUOTA_IMPOSTO_TOTAL: " + Util.GetExceptionDetails(e));
            }
            return sucesso;
        }

        /// <summary>
        /// Deletes expired tables that have no UF. If any table remains, the one with the highest
        /// id is moved to the fixed id 999888777 and given the register's UF. Rate rows with no
        /// table id are then attached to it, with their ids shifted by 100000000. If no table
        /// remains, all rate rows are deleted.
        /// </summary>
        public static bool ReestruturarTabelas() {
            bool sucesso = true;
            try {
                // The date is formatted as yyyy-MM-dd text for the SQL comparison against
                // DATA_VIGENCIA_FIM.
                string data = string.Format("{0:yyyy-MM-dd}", DateTime.Now);
                string cmd = string.Format("DELETE FROM PLANILHA_IMPOSTO_TOTAL WHERE UF IS NULL AND DATA_VIGENCIA_FIM < '{0}'", data);
                int registrosAfetados = DAO.ExecutarSQL(cmd);
                int ultimoId = DAO.ObterMaiorIdExistenteTabela<PlanilhaImpostoTotal>();
                if (ultimoId == 0) {
                    cmd = string.Format("DELETE FROM ALIQUOTA_IMPOSTO_TOTAL");
                    registrosAfetados = DAO.ExecutarSQL(cmd);
                } else {
                    // Single quotes are doubled because the UF is placed inside a SQL string
                    // literal; a null UF becomes an empty literal.
                    string uf = (Sistema.Registro.UF ?? string.Empty).Replace("'", "''");
                    cmd = string.Format("UPDATE PLANILHA_IMPOSTO_TOTAL SET PLANILHA_IMPOSTO_TOTAL_ID = 999888777, UF = '{0}' WHERE PLANILHA_IMPOSTO_TOTAL_ID = {1} AND UF IS NULL", uf, ultimoId);
                    registrosAfetados = DAO.ExecutarSQL(cmd);
                    // Rate rows are re-pointed only when the table row was actually moved.
                    // Otherwise an already restructured database is left alone.
                    if (registrosAfetados > 0) {
                        cmd = string.Format("UPDATE ALIQUOTA_IMPOSTO_TOTAL SET ALIQUOTA_IMPOSTO_TOTAL_ID = (ALIQUOTA_IMPOSTO_TOTAL_ID + 100000000), PLANILHA_IMPOSTO_TOTAL_ID = 999888777 WHERE PLANILHA_IMPOSTO_TOTAL_ID IS NULL");
                        registrosAfetados = DAO.ExecutarSQL(cmd);
                    }
                }
            } catch (Exception e) {
                sucesso = false;
                Util.GerarLog(TiposLog.ECF, "ERRO na reestruturação das tabelas IBPT: " + Util.GetExceptionDetails(e));
            }
            return sucesso;
        }

        /// <summary>
        /// Callback that copies the rates from the back office. It returns true on success, and
        /// only then is the stage recorded as complete.
        /// </summary>
        public delegate bool DelegateMetodoMigrarAliquotas();

        /// <summary>
        /// The stored status string moves through these values: empty, "0" or "1", then
        /// "1|pdv|date time" while restructuring, "1|OK", "2|pdv|date time" while migrating,
        /// "2|OK", and finally "3|OK". Each value is written before its work starts, so an
        /// interrupted PDV leaves a claim that others can see.
        /// </summary>
        public static void ReestruturarDadosLeiDeOlhoNoImposto(DelegateMetodoMigrarAliquotas metodoMigrarAliquotas) {
            // Printing stays off unless one of the later status checks turns it back on.
            Sistema.ImpressaoAliquotasCupomAtivada = false;
            int valorInformacao = 0;
            // A missing value is treated as an empty string, which starts the process from stage
            // 1.
            string registroSIG = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.Desabilitar_Preenchimento_InformacoesLeiOlhoImposto) ?? string.Empty;
            // "3|OK" (in any letter case) is the final state: printing is enabled with no
            // back-office check and no status screen.
            if (registroSIG.ToUpper() == "3|OK") {
                Sistema.ImpressaoAliquotasCupomAtivada = true;
            } else {
                // The status screen stays up until the end of this branch and is hidden once all
                // stages have run.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando pré requisitos para atendimento à Lei 12.741/2012 (De Olho no Imposto).\r\nEste processo pode demorar alguns minutos.");
                verificarCompatibilidadeRetaguarda();
                if (Util.IsNullOrTrimEmpty(registroSIG) || registroSIG == "0" || registroSIG == "1") {
                    valorInformacao = 1;
                } else {
                    if (registroSIG == "1|OK") {
                        valorInformacao = 2;
                    } else {
                        // A "1|pdv|date time" claim is taken over when it belongs to this PDV or
                        // when more than 60 minutes have passed since the recorded time (midnight
                        // for a claim holding the date alone). A claim with fewer than three parts
                        // is never taken over.
                        string[] descricaoInformacao = registroSIG.Split('|');
                        if (descricaoInformacao[0] == "1") {
                            if (
                                    descricaoInformacao.Length > 2
                                    && (
                                        descricaoInformacao[1] == Sistema.PDV.Id.ToString()
                                        || DateTime.Now.Subtract(DateTime.ParseExact(descricaoInformacao[2], new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" }, null, System.Globalization.DateTimeStyles.None)).TotalMinutes > 60
                                    )
                            ) {
                                valorInformacao = 1;
                            }
                        }
                    }
                }
                // Stage 1 is not needed if the back office is already restructured. With only the
                // older layout, the claim is written before ReestruturarTabelas runs. With
                // neither, the user is told to update the back office and the status stays
                // unchanged.
                if (valorInformacao == 1) {
                    if (RetaguardaComLeiDeOlhoNoImpostoReestruturada) {
                        valorInformacao = 2;
                    } else if (RetaguardaComLeiDeOlhoNoImposto) {
                        registroSIG = string.Format("1|{0}|{1}", Sistema.PDV.Id, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                        Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.Desabilitar_Preenchimento_InformacoesLeiOlhoImposto, registroSIG);
                        if (ReestruturarTabelas()) {
                            valorInformacao = 2;
                        }
                    } else {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É necessário atualizar o sistema de retaguarda para atendimento à Lei 12.741/2012 (De Olho no Imposto).", TiposMensagem.Advertencia);
                    }
                    if (valorInformacao == 2) {
                        registroSIG = "1|OK";
                        Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.Desabilitar_Preenchimento_InformacoesLeiOlhoImposto, registroSIG);
                    }
                }
                // Decides whether to enter stage 2: right after stage 1 finishes, or when an
                // existing "2|pdv|date time" claim belongs to this PDV or is older than the
                // 60-minute rule. "2|OK" splits into only two parts, so it does not restart the
                // migration.
                if (registroSIG == "1|OK") {
                    valorInformacao = 2;
                } else {
                    string[] descricaoInformacao = registroSIG.Split('|');
                    if (descricaoInformacao[0] == "2") {
                        if (
                                descricaoInformacao.Length > 2
                                && (
                                    descricaoInformacao[1] == Sistema.PDV.Id.ToString()
                                    || DateTime.Now.Subtract(DateTime.ParseExact(descricaoInformacao[2], new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" }, null, System.Globalization.DateTimeStyles.None)).TotalMinutes > 60
                                )
                        ) {
                            valorInformacao = 2;
                        }
                    }
                }
                // Stage 2 needs the restructured back office. It records the claim, wipes both
                // local tables, then runs the callback. If either step fails, the claim remains so
                // a later start can retry.
                if (valorInformacao == 2) {
                    if (RetaguardaComLeiDeOlhoNoImpostoReestruturada) {
                        registroSIG = string.Format("2|{0}|{1}", Sistema.PDV.Id, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                        Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.Desabilitar_Preenchimento_InformacoesLeiOlhoImposto, registroSIG);
                        if (ExcluirTodos()) {
                            bool sucesso = metodoMigrarAliquotas();
                            if (sucesso) {
                                registroSIG = "2|OK";
                                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.Desabilitar_Preenchimento_InformacoesLeiOlhoImposto, registroSIG);
                            }
                        }
                    }
                }
                // Any status starting with "2" enables printing, including an unfinished
                // "2|pdv|date time" claim.
                if (registroSIG.ToUpper() == "1|OK" || registroSIG.StartsWith("2"))
                    Sistema.ImpressaoAliquotasCupomAtivada = true;
                if (registroSIG == "2|OK") {
                    // "3|OK" is written only after both back-office triggers are confirmed. Until
                    // then every start repeats this check from "2|OK".
                    if (verificarExistenciaTriggersPFWin())
                        Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.Desabilitar_Preenchimento_InformacoesLeiOlhoImposto, "3|OK");
                }
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Returns false unless the back office is restructured. The inserted-trigger check runs
        /// only if the updated-trigger check succeeded, and the result is true only when both
        /// exist.
        /// </summary>
        private static bool verificarExistenciaTriggersPFWin() {
            bool sucesso = false;
            if (RetaguardaComLeiDeOlhoNoImpostoReestruturada) {
                sucesso = SQLUtil.VerificarExistenciaTriggerPFWin(TriggerCFWinPFWin.AliquotaImpostoTotalUpdated, true);
                if (sucesso) sucesso = SQLUtil.VerificarExistenciaTriggerPFWin(TriggerCFWinPFWin.AliquotaImpostoTotalInserted, true);
            }
            return sucesso;
        }

        #endregion

    }
}
