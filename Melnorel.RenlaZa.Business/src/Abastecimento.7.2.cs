/*
 * Gathers, for a set of nozzles (Bico), what was dispensed since the previous remanescente coupon:
 * finalized fuel sale items, manual-launch items, aferição items and nozzle maintenance readings.
 * Each is read by id window with NHibernate criteria. For sale, manual-launch and aferição items,
 * rows tied to an automation fueling must also fall inside per-nozzle bounds on
 * IdAbastecimentoPendente. The small summing helpers then total those projected rows per nozzle,
 * rounded to three decimals. A separate path totals pending fuelings per fuel that occurred after
 * the latest physical measurement of each fuel and tank, caching one measurement lookup per
 * fuel/tank pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.ComunicacaoPFSOA;

namespace Melnorel.RenlaZa.Business {
    public partial class Abastecimento {
        #region [ Dados Cupom Remanescente ]


        /// <summary>
        /// Returns projected ItemVenda rows whose sale id lies in
        /// [idVendaCupomFiscalMaisAntigaASerRecuperada, idUltimaVendaAConsiderar], or in the
        /// pending-sale list when one is given. Both sale and item must be finalized. Each item
        /// must either have no automation fueling or match a nozzle branch built from the two
        /// control lists. The automation fueling is left-outer-joined so items without one still
        /// survive the join and can pass the IsNull test further down.
        /// </summary>
        private static List<ItemVenda> obterItensVendidosCombustivelDesdeCupomRemanescenteAnterior(List<Data.Bico> bicos, List<UltimoEncerranteBico> ultimosEncerrantes, int idVendaCupomFiscalMaisAntigaASerRecuperada, int idUltimaVendaAConsiderar, List<ControleCupomRemanescentePAFECF> controlesCupomRemanescente, List<int> idsVendasGeradasBaixaAbastecimentosPendentes) {
            //pega todas as vendas de combustíveis regulares realizadas após o último cupom fiscal remanescente emitido
            var criteria = Sistema.Sessao.CreateCriteria<ItemVenda>()
                .CreateAlias("this.Venda", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin)
                .CreateAlias("this.AbastecimentoAutomacao", "AbastecimentoAutomacao", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            // With no pending-sale ids only the inclusive window applies. Otherwise the window is
            // OR-ed with an In list. Example: window 10..20 and list [7] also brings sale 7, even
            // though it is outside the window.
            if (Util.IsNullOrEmpty(idsVendasGeradasBaixaAbastecimentosPendentes)) {
                criteria.Add(NHibernate.Criterion.Restrictions.Ge("Venda.Id", idVendaCupomFiscalMaisAntigaASerRecuperada))
                    .Add(NHibernate.Criterion.Restrictions.Le("Venda.Id", idUltimaVendaAConsiderar));
            } else {
                criteria.Add(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.And(
                            NHibernate.Criterion.Restrictions.Ge("Venda.Id", idVendaCupomFiscalMaisAntigaASerRecuperada),
                            NHibernate.Criterion.Restrictions.Le("Venda.Id", idUltimaVendaAConsiderar)
                        ),
                        NHibernate.Criterion.Restrictions.In("Venda.Id", idsVendasGeradasBaixaAbastecimentosPendentes)
                    )
                );
            }

            // Both status filters apply to every branch above, including sales pulled in through
            // the pending-sale list.
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("Venda.SituacaoNumerica", VendaSituacao.Finalizada))
                .Add(NHibernate.Criterion.Restrictions.Eq("this.SituacaoNumerica", ItemVendaSituacao.Finalizado));

            // Despite its name this is a disjunction: an item passes if it satisfies any one
            // nozzle's conjunction. It is only consulted for items that have an automation
            // fueling.
            var conjunctionBicos = NHibernate.Criterion.Restrictions.Disjunction();

            // One conjunction per nozzle. It always holds the nozzle id, and optionally a lower
            // and an upper bound on the automation fueling id.
            foreach (Data.Bico bico in bicos) {
                var conjunctionEncerrantePosterior = NHibernate.Criterion.Restrictions.Conjunction();
                conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Eq("this.Bico.Id", bico.Id));

                // Lower bound, exclusive, taken from the nozzle's remanescente control. It is
                // skipped when the list is null, has no entry for the nozzle, or the stored id is
                // 0 or less, which leaves that nozzle without a lower bound.
                if (controlesCupomRemanescente != null) {
                    var cont = controlesCupomRemanescente.FirstOrDefault(c => c.Bico.Id == bico.Id);
                    if (cont != null && cont.IdUltimoAbastecimentoRecebidoAutomacao > 0) {
                        conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Gt("AbastecimentoAutomacao.IdAbastecimentoPendente", cont.IdUltimoAbastecimentoRecebidoAutomacao));
                    }
                }

                // Upper bound, inclusive, from the nozzle's last encerrante. Example: control id
                // 100 and encerrante id 150 accept IdAbastecimentoPendente 101 through 150 for
                // that nozzle.
                if (ultimosEncerrantes != null) {
                    var ue = ultimosEncerrantes.FirstOrDefault(u => u.Bico.Id == bico.Id);
                    if (ue != null && ue.IdUltimoAbastecimentoRecebidoAutomacao > 0) {
                        conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Le("AbastecimentoAutomacao.IdAbastecimentoPendente", ue.IdUltimoAbastecimentoRecebidoAutomacao));
                    }
                }

                conjunctionBicos.Add(conjunctionEncerrantePosterior);
            }

            // With ER0204PAFECF on, an item tied to an automation fueling must also not have
            // finalidade LancamentoManual; a null finalidade passes. Items without an automation
            // fueling pass this OR without meeting any nozzle condition. Nothing in this query
            // restricts them to the nozzles in the list.
            if (Fiscal.ER0204PAFECF) {
                criteria.Add(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                        NHibernate.Criterion.Restrictions.And(
                            NHibernate.Criterion.Restrictions.Or(
                                NHibernate.Criterion.Restrictions.IsNull("AbastecimentoAutomacao.FinalidadeNumerica"),
                                NHibernate.Criterion.Restrictions.Not(
                                    NHibernate.Criterion.Restrictions.Eq("AbastecimentoAutomacao.FinalidadeNumerica", AbastecimentoAutomacaoFinalidade.LancamentoManual)
                                )
                            ),
                            conjunctionBicos
                        )
                    )
                );
            } else {
                // Without the flag, finalidade is ignored and only the nozzle branches apply to
                // items with an automation fueling.
                criteria.Add(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                        conjunctionBicos
                    )
                );
            }

            // Only these four aliased values are read into the returned objects. Callers such as
            // the quantity summing helpers rely on Bico.Id, Venda.Id and Quantidade being filled
            // through these aliases.
            criteria.SetProjection(
                "this.Id".SetAlias(),
                "Venda.Id".SetAlias(),
                "this.Bico.Id".SetAlias(),
                "this.Quantidade".SetAlias())
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ItemVenda)));

            // The SQL is generated and logged before the query is executed by List below.
            var sqlGerado = DAO.GetGeneratedSql(criteria);
            Util.GerarLog(TiposLog.SQL, "SQL gerado para consulta das vendas realizadas: " + sqlGerado);

            return criteria.List<ItemVenda>().ToList();
        }

        /// <summary>
        /// Same structure as the sale-item query, applied to manual-launch items joined through
        /// VendaLancamentoManual and Abastecimento. It has no status filters and no extra list of
        /// pending-sale ids, so only the inclusive id window bounds the launches.
        /// </summary>
        private static List<ItemVendaLancamentoManual> obterItensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior(List<Data.Bico> bicos, List<UltimoEncerranteBico> ultimosEncerrantes, int idVendaLancamentoManualMaisAntigaASerRecuperada, int idUltimaVendaLancamentoManualAConsiderar, List<ControleCupomRemanescentePAFECF> controlesCupomRemanescente) {
            //pega todos os abastecimentos feitos via lançamento manual de vendas de combustíveis regulares realizadas após o último cupom fiscal remanescente emitido
            var criteria = Sistema.Sessao.CreateCriteria<ItemVendaLancamentoManual>()
                .CreateAlias("this.VendaLancamentoManual", "VendaLancamentoManual", NHibernate.SqlCommand.JoinType.InnerJoin)
                .CreateAlias("this.Abastecimento", "Abastecimento", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(NHibernate.Criterion.Restrictions.Ge("VendaLancamentoManual.Id", idVendaLancamentoManualMaisAntigaASerRecuperada))
                .Add(NHibernate.Criterion.Restrictions.Le("VendaLancamentoManual.Id", idUltimaVendaLancamentoManualAConsiderar));

            // Disjunction of per-nozzle conjunctions, built exactly as in the sale-item query but
            // against the Abastecimento alias.
            var conjunctionBicos = NHibernate.Criterion.Restrictions.Disjunction();

            foreach (Data.Bico bico in bicos) {
                var conjunctionEncerrantePosterior = NHibernate.Criterion.Restrictions.Conjunction();
                conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Eq("this.Bico.Id", bico.Id));

                if (controlesCupomRemanescente != null) {
                    var cont = controlesCupomRemanescente.FirstOrDefault(c => c.Bico.Id == bico.Id);
                    if (cont != null && cont.IdUltimoAbastecimentoRecebidoAutomacao > 0) {
                        conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Gt("Abastecimento.IdAbastecimentoPendente", cont.IdUltimoAbastecimentoRecebidoAutomacao));
                    }
                }

                if (ultimosEncerrantes != null) {
                    var ue = ultimosEncerrantes.FirstOrDefault(u => u.Bico.Id == bico.Id);
                    if (ue != null && ue.IdUltimoAbastecimentoRecebidoAutomacao > 0) {
                        conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Le("Abastecimento.IdAbastecimentoPendente", ue.IdUltimoAbastecimentoRecebidoAutomacao));
                    }
                }

                conjunctionBicos.Add(conjunctionEncerrantePosterior);
            }

            // Same finalidade and nozzle rule as for sale items. Items without a linked
            // Abastecimento pass without any nozzle condition.
            if (Fiscal.ER0204PAFECF) {
                criteria.Add(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.IsNull("this.Abastecimento.Id"),
                        NHibernate.Criterion.Restrictions.And(
                            NHibernate.Criterion.Restrictions.Or(
                                NHibernate.Criterion.Restrictions.IsNull("Abastecimento.FinalidadeNumerica"),
                                NHibernate.Criterion.Restrictions.Not(
                                    NHibernate.Criterion.Restrictions.Eq("Abastecimento.FinalidadeNumerica", AbastecimentoAutomacaoFinalidade.LancamentoManual)
                                )
                            ),
                            conjunctionBicos
                        )
                    )
                );
            } else {
                criteria.Add(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.IsNull("this.Abastecimento.Id"),
                        conjunctionBicos
                    )
                );
            }

            // Projects launch id, nozzle id and quantity so
            // obterQuantidadeBicoVendidaLancamentoManualDesdeUltimoCupomRemanescente can group by
            // nozzle and compare launch ids.
            criteria.SetProjection(
                "this.Id".SetAlias(),
                "VendaLancamentoManual.Id".SetAlias(),
                "this.Bico.Id".SetAlias(),
                "this.Quantidade".SetAlias())
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ItemVendaLancamentoManual)));

            return criteria.List<ItemVendaLancamentoManual>().ToList();
        }

        /// <summary>
        /// Reads aferição items whose Afericao id lies in the inclusive window. It applies the same
        /// per-nozzle automation-fueling bounds and finalidade rule as the sale-item query, and
        /// does no status filtering.
        /// </summary>
        private static List<ItemAfericao> obterAfericoesDesdeCupomRemanescenteAnterior(List<Data.Bico> bicos, List<UltimoEncerranteBico> ultimosEncerrantes, int idAfericaoMaisAntigaASerRecuperada, int idUltimaAfericaoAConsiderar, List<ControleCupomRemanescentePAFECF> controlesCupomRemanescente) {
            //pega todos os abastecimentos que foram feitos para aferição desde o último cupom fiscal a ser considerado para a recuperação de cupom remanescente
            var criteria = Sistema.Sessao.CreateCriteria<ItemAfericao>()
                .CreateAlias("this.Afericao", "Afericao", NHibernate.SqlCommand.JoinType.InnerJoin)
                .CreateAlias("this.AbastecimentoAutomacao", "AbastecimentoAutomacao", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(NHibernate.Criterion.Restrictions.Ge("Afericao.Id", idAfericaoMaisAntigaASerRecuperada))
                .Add(NHibernate.Criterion.Restrictions.Le("Afericao.Id", idUltimaAfericaoAConsiderar));

            // Disjunction over nozzles; an aferição item tied to an automation fueling must
            // satisfy one nozzle's bounds.
            var conjunctionBicos = NHibernate.Criterion.Restrictions.Disjunction();

            foreach (Data.Bico bico in bicos) {
                var conjunctionEncerrantePosterior = NHibernate.Criterion.Restrictions.Conjunction();
                conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Eq("this.Bico.Id", bico.Id));

                if (controlesCupomRemanescente != null) {
                    var cont = controlesCupomRemanescente.FirstOrDefault(c => c.Bico.Id == bico.Id);
                    if (cont != null && cont.IdUltimoAbastecimentoRecebidoAutomacao > 0) {
                        conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Gt("AbastecimentoAutomacao.IdAbastecimentoPendente", cont.IdUltimoAbastecimentoRecebidoAutomacao));
                    }
                }

                if (ultimosEncerrantes != null) {
                    var ue = ultimosEncerrantes.FirstOrDefault(u => u.Bico.Id == bico.Id);
                    if (ue != null && ue.IdUltimoAbastecimentoRecebidoAutomacao > 0) {
                        conjunctionEncerrantePosterior.Add(NHibernate.Criterion.Restrictions.Le("AbastecimentoAutomacao.IdAbastecimentoPendente", ue.IdUltimoAbastecimentoRecebidoAutomacao));
                    }
                }

                conjunctionBicos.Add(conjunctionEncerrantePosterior);
            }

            if (Fiscal.ER0204PAFECF) {
                criteria.Add(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                        NHibernate.Criterion.Restrictions.And(
                            NHibernate.Criterion.Restrictions.Or(
                                NHibernate.Criterion.Restrictions.IsNull("AbastecimentoAutomacao.FinalidadeNumerica"),
                                NHibernate.Criterion.Restrictions.Not(
                                    NHibernate.Criterion.Restrictions.Eq("AbastecimentoAutomacao.FinalidadeNumerica", AbastecimentoAutomacaoFinalidade.LancamentoManual)
                                )
                            ),
                            conjunctionBicos
                        )
                    )
                );
            } else {
                criteria.Add(
                    NHibernate.Criterion.Restrictions.Or(
                        NHibernate.Criterion.Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                        conjunctionBicos
                    )
                );
            }

            // Returns only item id, Afericao id, nozzle id and quantity.
            criteria.SetProjection(
                "this.Id".SetAlias(),
                "Afericao.Id".SetAlias(),
                "this.Bico.Id".SetAlias(),
                "this.Quantidade".SetAlias())
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ItemAfericao)));

            return criteria.List<ItemAfericao>().ToList();
        }


        /// <summary>
        /// Maintenance records whose id lies in the inclusive window and that reference a nozzle.
        /// Each is projected to its id, nozzle id and the encerrante values before and after the
        /// maintenance, so the change per nozzle can be derived later.
        /// </summary>
        private static List<ManutencaoBico> obterVariacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior(int idManutencaoBicoMaisAntigaASerRecuperada, int idUltimaManutencaoBicoAConsiderar) {
            return Sistema.Sessao.CreateCriteria<ManutencaoBico>()
                .Add(NHibernate.Criterion.Restrictions.Ge("this.Id", idManutencaoBicoMaisAntigaASerRecuperada))
                .Add(NHibernate.Criterion.Restrictions.Le("this.Id", idUltimaManutencaoBicoAConsiderar))
                .Add(NHibernate.Criterion.Restrictions.IsNotNull("this.Bico"))
                .SetProjection(
                    "this.Id".SetAlias(),
                    "this.Bico.Id".SetAlias(),
                    "this.EncerranteAnterior".SetAlias(),
                    "this.EncerrantePosterior".SetAlias())
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ManutencaoBico)))
                .List<ManutencaoBico>()
                .ToList();
        }


        #endregion

        #region [ Atualizações de Medição Física ]

        /// <summary>
        /// Sums pending fueling quantities per fuel id, counting only those not already reflected
        /// in the latest physical measurement of their fuel and tank.
        /// </summary>
        public static Dictionary<int, double> ObterSomaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel() {
            // busca todos os abastecimentos pendentes, pois mesmo que não sejam esperadas vendas, em caso de falha de coleta de informações do supervisor, podem ter mudado os valores das medições físicas sem que os sistema esperasse
            var abastecimentos = RecuperarListaAbastecimentosPendentes(false, 0, 0, false, false);

            // Key is fuel id; a fuel appears only once at least one of its pending fuelings is
            // counted.
            var totalAbastPorCombustivel = new Dictionary<int, double>();
            // One entry per fuel/tank pair seen so far, so the measurement query and the
            // per-nozzle id lookup run once per pair rather than once per fueling.
            var controlesIdUltimoAbastecimentoPorCombustTanque = new List<ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica>();

            foreach (AbastecimentoPendente ap in abastecimentos) {
                bool somarQtdAoCombustivelAtual = false;

                // controla os id's de último abastecimento por combustível e por tanque
                ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica controle = null;
                // Linear search by fuel id and tank id; the list holds one entry per distinct
                // pair.
                foreach (var cont in controlesIdUltimoAbastecimentoPorCombustTanque) {
                    if (cont.IdCombustivel == ap.Combustivel.Id && cont.IdTanque == ap.Bico.Tanque.Id) {
                        controle = cont;
                        break;
                    }
                }

                // First fueling for this pair. The control starts with an empty per-nozzle
                // dictionary, which stays empty if no measurement is found.
                if (controle == null) {
                    controle = new ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica();
                    controle.IdCombustivel = ap.Combustivel.Id;
                    controle.IdTanque = ap.Bico.Tanque.Id;
                    controle.IdUltimoAbastecimentoPorBico = new Dictionary<int, int>();

                    // busca a última medição física até três dias antes da data da última conciliação, e turno mais recente, por ser o que será usado para conciliação em caso de encontrar medições físicas com dtMovimento igual
                    DateTime dataMinima = Sistema.UltimoCaixa.DataMovimento.AddDays(-3);

                    // The window is the three days up to the last caixa's DataMovimento. Example:
                    // DataMovimento day 10 admits measurements from day 7 to day 10; among them
                    // the latest date wins, then the highest IdTurno.
                    var medicaoFisica = DAO.Query<MedicaoFisica>(Sistema.Sessao)
                        .Where(m => m.DataMovimento >= dataMinima && m.DataMovimento <= Sistema.UltimoCaixa.DataMovimento && m.Combustivel.Id == ap.Combustivel.Id && m.Tanque.Id == ap.Bico.Tanque.Id)
                        .OrderByDescending(m => m.DataMovimento)
                       .ThenByDescending(m => m.IdTurno)
                        .FirstOrDefault();

                    // Only a found measurement with a positive id sets IdUltimaMedicaoFisica and
                    // fills the per-nozzle last-fueling ids for every nozzle of the tank.
                    if (medicaoFisica != null && medicaoFisica.Id > 0) {
                        controle.IdUltimaMedicaoFisica = medicaoFisica.Id;

                        List<Data.Bico> bicosTanque = Bico.RecuperarBicosPorTanque(controle.IdTanque);

                        // busca o id do último abastecimento o qual deu origem a geração de vendas no turno da última medição física ou anterior a este turno, para decidir se esse abastecimento pendente deve ser somado porque já temos venda para ele em nossa base de dados ou ainda não. para isso, busca o id do último abastecimento realizado em cada bico, para construir a lista de id's abastecimentos pendentes a serem desconsiderados para recuperar medição
                        controle.IdUltimoAbastecimentoPorBico = Abastecimento.RecuperarIdUltimoAbastecimentoAutomacaoTurnoAnteriorPorBicos(medicaoFisica.DataMovimento, medicaoFisica.IdTurno, bicosTanque.Select(b => b.Id).ToList());
                    }

                    // The control is stored even when no measurement was found, so later fuelings
                    // of the same pair reuse the no-measurement result without querying again.
                    controlesIdUltimoAbastecimentoPorCombustTanque.Add(controle);
                }

                // A control with IdUltimaMedicaoFisica at 0 or below means no usable measurement,
                // so every pending fueling of that pair counts.
                if (controle.IdUltimaMedicaoFisica <= 0) {
                    // se não encontrou medição física para o combustível e tanque, considera todos os abastecimentos pendentes
                    somarQtdAoCombustivelAtual = true;
                } else {
                    // verifica se o abastecimento atual é posterior ao último abastecimento que tinha gerado vendas na hora da medição física. caso afirmativo, deve ser considerado. caso contrário, significa que a venda gerada por esse abastecimento pendente já foi contabilizada na medição física, e não deve ser considerado
                    int idUltAbastPorBico = 0;
                    // A nozzle absent from the dictionary keeps 0, so any fueling with a positive
                    // id on it is counted.
                    if (controle.IdUltimoAbastecimentoPorBico.ContainsKey(ap.Bico.Id)) {
                        idUltAbastPorBico = controle.IdUltimoAbastecimentoPorBico[ap.Bico.Id];
                    }

                    // Example: last id for the nozzle is 500; pending fueling 501 is counted, 499
                    // is treated as already in the measurement and skipped.
                    if (ap.Id > idUltAbastPorBico) {
                        somarQtdAoCombustivelAtual = true;
                    }
                }

                if (somarQtdAoCombustivelAtual) {
                    if (!totalAbastPorCombustivel.ContainsKey(ap.Combustivel.Id)) {
                        totalAbastPorCombustivel.Add(ap.Combustivel.Id, 0);
                    }

                    // Rounded to three decimals after each addition. Example: running total
                    // 10.1234 plus 2.5 is stored as 12.623.
                    totalAbastPorCombustivel[ap.Combustivel.Id] = Math.Round((totalAbastPorCombustivel[ap.Combustivel.Id] + ap.Quantidade), 3);
                }
            }

            return totalAbastPorCombustivel;
        }


        /// <summary>
        /// Sums the cached pending fuelings of one fuel, skipping one fueling by id. The result is
        /// rounded to three decimals.
        /// </summary>
        internal static double ObterQuantidadeTotalAbastecimentosPendentesCombustivel(int idCombustivel, AbastecimentoPendente abastecimentoPendenteADesconsiderar) {
            // An empty or missing cache yields 0 without querying anything.
            if (Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos)) {
                return 0;
            }

            // When the fueling to skip is null or has no positive id, the filter compares against
            // 0 instead, which excludes only cached entries whose id is 0.
            int idAbastecimentoADesconsiderar = 0;
            if (abastecimentoPendenteADesconsiderar != null && abastecimentoPendenteADesconsiderar.Id > 0) {
                idAbastecimentoADesconsiderar = abastecimentoPendenteADesconsiderar.Id;
            }

            return Math.Round(
                (from a in CacheDados.ListaAbastecimentos
                 where a.Combustivel.Id == idCombustivel && a.Id != idAbastecimentoADesconsiderar
                 select a.Quantidade).Sum(), 3);
        }

        /// <summary>
        /// Sums the projected sale quantities of one nozzle for sale ids strictly after the last
        /// one used by the previous remanescente coupon, leaving out the saldo sale. Example: last
        /// id 40, saldo sale 45, items on sales 41, 45 and 47 sum the quantities of 41 and 47.
        /// </summary>
        private static double obterQuantidadeBicoVendidaCupomFiscalDesdeUltimoCupomRemanescente(List<ItemVenda> vendasBicosCuponsFiscais, Data.Bico bico, int idUltimaVendaCFConsideradaNoCupomRemanescenteAnterior, int idVendaSaldoRemanescente) {
            return Math.Round(
                (from iv in vendasBicosCuponsFiscais
                 where iv.Bico.Id == bico.Id && iv.Venda.Id > idUltimaVendaCFConsideradaNoCupomRemanescenteAnterior && iv.Venda.Id != idVendaSaldoRemanescente
                 select iv.Quantidade).Sum(), 3);
        }

        /// <summary>
        /// Same sum for manual-launch items: the nozzle must match and the launch id must be
        /// strictly greater than the last one considered, with the result rounded to three
        /// decimals.
        /// </summary>
        private static double obterQuantidadeBicoVendidaLancamentoManualDesdeUltimoCupomRemanescente(List<ItemVendaLancamentoManual> vendasBicosLancamentoManual, Data.Bico bico, int idUltimaVendaLMConsideradaNoCupomRemanescenteAnterior) {
            return Math.Round(
                (from iv in vendasBicosLancamentoManual
                 where iv.Bico.Id == bico.Id && iv.VendaLancamentoManual.Id > idUltimaVendaLMConsideradaNoCupomRemanescenteAnterior
                 select iv.Quantidade).Sum(), 3);
        }


        #endregion
    }
}
