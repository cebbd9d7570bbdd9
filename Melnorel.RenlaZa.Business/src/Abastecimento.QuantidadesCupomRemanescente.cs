/*
 * Collects, per nozzle and per fuel, the fuel quantities a remnant fiscal receipt and the stock
 * control depend on: manual-sale items, calibrations and nozzle maintenance readings within an id
 * window, plus pending pump dispenses. The three private queries fetch raw rows between an oldest
 * and a newest id, and the in-memory helpers then filter those rows per nozzle by the id each
 * nozzle last reached and sum them. Results are rounded to 3 decimals so repeated floating
 * additions stay stable. The public total walks the pending dispenses and only counts those after
 * the last physical tank measurement. It caches one lookup per fuel and tank pair while it does
 * so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using JoinType = NHibernate.SqlCommand.JoinType;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Returns manual-sale items whose parent sale id lies in the inclusive range [oldest,
        /// newest]. Items with no linked dispense always pass. An item with a linked dispense must
        /// match one nozzle's conjunction: same nozzle, pending dispense id above that nozzle's
        /// remnant-control id, and at or below its last closing-reading id. Either bound is skipped
        /// when its list is null, the nozzle has no entry, or the stored id is 0 or less.
        /// </summary>
        private static List<ItemVendaLancamentoManual> obterItensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior(List<Data.Bico> bicos, List<UltimoEncerranteBico> ultimosEncerrantes, int idVendaLancamentoManualMaisAntigaASerRecuperada, int idUltimaVendaLancamentoManualAConsiderar, List<ControleCupomRemanescentePAFECF> controlesCupomRemanescente)
        {
            // The left outer join keeps items typed in by hand with no dispense behind them. An
            // inner join would silently drop them.
            var criteria = Sistema.Sessao.CreateCriteria<ItemVendaLancamentoManual>().CreateAlias("this.VendaLancamentoManual", "VendaLancamentoManual").CreateAlias("this.Abastecimento", "Abastecimento", JoinType.LeftOuterJoin).Add(Restrictions.Ge("VendaLancamentoManual.Id", idVendaLancamentoManualMaisAntigaASerRecuperada)).Add(Restrictions.Le("VendaLancamentoManual.Id", idUltimaVendaLancamentoManualAConsiderar));
            var disjunction = Restrictions.Disjunction();

            foreach (var bico in bicos)
            {
                var conjunction = Restrictions.Conjunction();
                conjunction.Add(Restrictions.Eq("this.Bico.Id", bico.Id));

                if (controlesCupomRemanescente != null)
                {
                    // FirstOrDefault means that if a nozzle has duplicate control entries, only
                    // the first one sets the lower bound.
                    var controleCupomRemanescentePAFECF = controlesCupomRemanescente.FirstOrDefault(c => c.Bico.Id == bico.Id);

                    if (controleCupomRemanescentePAFECF != null && controleCupomRemanescentePAFECF.IdUltimoAbastecimentoRecebidoAutomacao > 0)
                        conjunction.Add(Restrictions.Gt("Abastecimento.IdAbastecimentoPendente", controleCupomRemanescentePAFECF.IdUltimoAbastecimentoRecebidoAutomacao));
                }

                if (ultimosEncerrantes != null)
                {
                    var ultimoEncerrante = ultimosEncerrantes.FirstOrDefault(u => u.Bico.Id == bico.Id);

                    if (ultimoEncerrante != null && ultimoEncerrante.IdUltimoAbastecimentoRecebidoAutomacao > 0)
                        conjunction.Add(Restrictions.Le("Abastecimento.IdAbastecimentoPendente", ultimoEncerrante.IdUltimoAbastecimentoRecebidoAutomacao));
                }

                // Each nozzle adds one AND group, and the groups are ORed. A dispense must satisfy
                // the bounds of its own nozzle, not those of any other nozzle.
                disjunction.Add(conjunction);
            }
            // With this flag set, linked dispenses marked as test are also excluded. A null
            // purpose is kept explicitly, because NOT(x = Teste) alone would drop rows where the
            // purpose is null.
            if (Fiscal.ER0204PAFECF)
            {
                criteria.Add(Restrictions.Or(Restrictions.IsNull("this.Abastecimento.Id"), Restrictions.And(Restrictions.Or(Restrictions.IsNull("Abastecimento.FinalidadeNumerica"), Restrictions.Not(Restrictions.Eq("Abastecimento.FinalidadeNumerica", (short)Data.Enum.FinalidadesAbastecimento.FluxoTesteCalibracao))), disjunction)));
            }
            else
            {
                criteria.Add(Restrictions.Or(Restrictions.IsNull("this.Abastecimento.Id"), disjunction));
            }
            // Only these four columns are selected and shaped back into ItemVendaLancamentoManual
            // objects. The in-memory helpers below read only the nozzle id, the sale id and the
            // quantity.
            criteria.SetProjection(new IProjection[] { Data.Extensions.SetAlias("this.Id"), Data.Extensions.SetAlias("VendaLancamentoManual.Id"), Data.Extensions.SetAlias("this.Bico.Id"), Data.Extensions.SetAlias("this.Quantidade") }).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ItemVendaLancamentoManual)));

            var combustivelVendido = criteria.List<ItemVendaLancamentoManual>();

            var combustivelVendidoRetorno = combustivelVendido.ToList();

            return combustivelVendidoRetorno;
        }

        /// <summary>
        /// Same filtering as the manual-sale query, applied to calibration items. The id range is
        /// on the parent calibration, and the optional link goes through AbastecimentoAutomacao.
        /// Calibration items without a linked automation dispense always pass the nozzle filter.
        /// </summary>
        private static List<ItemAfericao> obterAfericoesDesdeCupomRemanescenteAnterior(List<Data.Bico> bicos, List<UltimoEncerranteBico> ultimosEncerrantes, int idAfericaoMaisAntigaASerRecuperada, int idUltimaAfericaoAConsiderar, List<ControleCupomRemanescentePAFECF> controlesCupomRemanescente)
        {
            var criteria = Sistema.Sessao.CreateCriteria<ItemAfericao>().CreateAlias("this.Afericao", "Afericao").CreateAlias("this.AbastecimentoAutomacao", "AbastecimentoAutomacao", JoinType.LeftOuterJoin).Add(Restrictions.Ge("Afericao.Id", idAfericaoMaisAntigaASerRecuperada)).Add(Restrictions.Le("Afericao.Id", idUltimaAfericaoAConsiderar));
            var disjunction = Restrictions.Disjunction();

            foreach (var bico in bicos)
            {
                var conjunction = Restrictions.Conjunction();
                conjunction.Add(Restrictions.Eq("this.Bico.Id", bico.Id));

                if (controlesCupomRemanescente != null)
                {
                    var controleCupomRemanescentePAFECF = controlesCupomRemanescente.FirstOrDefault(c => c.Bico.Id == bico.Id);

                    if (controleCupomRemanescentePAFECF != null && controleCupomRemanescentePAFECF.IdUltimoAbastecimentoRecebidoAutomacao > 0)
                        conjunction.Add(Restrictions.Gt("AbastecimentoAutomacao.IdAbastecimentoPendente", controleCupomRemanescentePAFECF.IdUltimoAbastecimentoRecebidoAutomacao));
                }

                if (ultimosEncerrantes != null)
                {
                    var ultimoEncerrante = ultimosEncerrantes.FirstOrDefault(u => u.Bico.Id == bico.Id);

                    if (ultimoEncerrante != null && ultimoEncerrante.IdUltimoAbastecimentoRecebidoAutomacao > 0)
                        conjunction.Add(Restrictions.Le("AbastecimentoAutomacao.IdAbastecimentoPendente", ultimoEncerrante.IdUltimoAbastecimentoRecebidoAutomacao));
                }

                disjunction.Add(conjunction);
            }
            if (Fiscal.ER0204PAFECF)
            {
                criteria.Add(Restrictions.Or(Restrictions.IsNull("this.AbastecimentoAutomacao.Id"), Restrictions.And(Restrictions.Or(Restrictions.IsNull("AbastecimentoAutomacao.FinalidadeNumerica"), Restrictions.Not(Restrictions.Eq("AbastecimentoAutomacao.FinalidadeNumerica", (short)Data.Enum.FinalidadesAbastecimento.FluxoTesteCalibracao))), disjunction)));
            }
            else
            {
                criteria.Add(Restrictions.Or(Restrictions.IsNull("this.AbastecimentoAutomacao.Id"), disjunction));
            }
            criteria.SetProjection(new IProjection[] { Data.Extensions.SetAlias("this.Id"), Data.Extensions.SetAlias("Afericao.Id"), Data.Extensions.SetAlias("this.Bico.Id"), Data.Extensions.SetAlias("this.Quantidade") }).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ItemAfericao)));

            var afericoes = criteria.List<ItemAfericao>();

            var afericoesRetorno = afericoes.ToList();

            return afericoesRetorno;
        }

        /// <summary>
        /// Fetches nozzle maintenance records with ids in the inclusive range, leaving out those
        /// with no nozzle. Only id, nozzle id and the before and after meter readings are
        /// projected, which is all the per-nozzle variation sum uses.
        /// </summary>
        private static List<Data.ManutencaoBico> obterVariacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior(int idManutencaoBicoMaisAntigaASerRecuperada, int idUltimaManutencaoBicoAConsiderar)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.ManutencaoBico>().Add(Restrictions.Ge("this.Id", idManutencaoBicoMaisAntigaASerRecuperada)).Add(Restrictions.Le("this.Id", idUltimaManutencaoBicoAConsiderar)).Add(Restrictions.IsNotNull("this.Bico")).SetProjection(new IProjection[] { Data.Extensions.SetAlias("this.Id"), Data.Extensions.SetAlias("this.Bico.Id"), Data.Extensions.SetAlias("this.EncerranteAnterior"), Data.Extensions.SetAlias("this.EncerrantePosterior") }).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ManutencaoBico)));

            var manutencoes = criteria.List<Data.ManutencaoBico>();

            var manutencoesRetorno = manutencoes.ToList();

            return manutencoesRetorno;
        }

        /// <summary>
        /// Returns fuel id mapped to the summed quantity of pending dispenses that came after the
        /// last physical measurement of their tank. For each fuel and tank pair it looks up, once,
        /// the newest measurement from the last three days. If one exists, it builds a
        /// nozzle-to-last-dispense-id map from the shift before that measurement. A dispense is
        /// counted only if its id exceeds its nozzle's entry. A fuel whose tank has no recent
        /// measurement gets all its pending dispenses summed.
        /// </summary>
        public static Dictionary<int, double> ObterSomaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel()
        {
            var abastecimentosPendentes = Business.Abastecimento.RecuperarListaAbastecimentosPendentes(false, 0, 0, false, false);

            var abastecimentosPendentesPorCombustivel = new Dictionary<int, double>();

            //Recupera o último abastecimento pendente antes da última medição física de cada combustível (na data da última medição física) para cada bico
            var listaControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica = new List<ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica>();

            foreach (var ap in abastecimentosPendentes)
            {
                bool somarAbastecimento = false;

                ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica = null;
                // Linear search over the pairs seen so far, so the measurement and nozzle queries
                // below run once per fuel and tank pair, not once per dispense.
                foreach (var controle in listaControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica)
                {
                    if (controle.IdCombustivel == ap.Combustivel.Id && controle.IdTanque == ap.Bico.Tanque.Id)
                    {
                        controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica = controle;
                        break;
                    }
                }

                if (controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica == null)
                {
                    controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica = new ControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica();
                    controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdCombustivel = ap.Combustivel.Id;
                    controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdTanque = ap.Bico.Tanque.Id;
                    controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdUltimoAbastecimentoPorBico = new Dictionary<int, int>();

                    // The window runs from three days before the last cash register's movement
                    // date up to that date, both inclusive. For example, a movement date of day 10
                    // accepts measurements dated day 7 to day 10. Ties on date are broken by the
                    // highest shift id.
                    var dataMinima = Sistema.UltimoCaixa.DataMovimento.AddDays(-3);
                    var ultimaMedicaoFisica = DAO.Query<MedicaoFisica>(Sistema.Sessao).Where(m => m.DataMovimento >= dataMinima && m.DataMovimento <= Sistema.UltimoCaixa.DataMovimento && m.Combustivel.Id == ap.Combustivel.Id && m.Tanque.Id == ap.Bico.Tanque.Id).OrderByDescending(m => m.DataMovimento).ThenByDescending(m => m.IdTurno).FirstOrDefault();

                    if (ultimaMedicaoFisica != null && ultimaMedicaoFisica.Id > 0)
                    {
                        controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdUltimaMedicaoFisica = ultimaMedicaoFisica.Id;
                        // Uses every nozzle of the tank, not just those seen in the pending list,
                        // so later dispenses from other nozzles of the same tank find their entry
                        // already built.
                        var bicosTanque = Bico.RecuperarBicosPorTanque(controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdTanque);

                        controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdUltimoAbastecimentoPorBico = RecuperarIdUltimoAbastecimentoAutomacaoTurnoAnteriorPorBicos(ultimaMedicaoFisica.DataMovimento, ultimaMedicaoFisica.IdTurno, bicosTanque.Select(b => b.Id).ToList());
                    }

                    listaControleIdUltimoAbastecimentoAntesUltimaMedicaoFisica.Add(controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica);
                }

                // If no measurement was found, IdUltimaMedicaoFisica keeps its unset value and
                // every dispense of this pair is summed.
                if (!(controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdUltimaMedicaoFisica > 0))//Se não existe a última medição física
                {
                    somarAbastecimento = true;
                }
                else
                {
                    // A nozzle missing from the map keeps the threshold 0, so all its dispenses
                    // with a positive id are summed. For example, with map {5: 120}, dispense 118
                    // on nozzle 5 is skipped and 121 is counted.
                    int idAbastecimentoPendenteADesconsiderar = 0;

                    if (controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdUltimoAbastecimentoPorBico.ContainsKey(ap.Bico.Id))
                        idAbastecimentoPendenteADesconsiderar = controleIdUltimoAbrastecimentoAntesUltimaMedicaoFisica.IdUltimoAbastecimentoPorBico[ap.Bico.Id];

                    if (ap.Id > idAbastecimentoPendenteADesconsiderar)//Se o abastecimento é posterior ao último considerado
                        somarAbastecimento = true;
                }

                if (somarAbastecimento)
                {
                    if (!abastecimentosPendentesPorCombustivel.ContainsKey(ap.Combustivel.Id))
                        abastecimentosPendentesPorCombustivel.Add(ap.Combustivel.Id, 0);

                    // Rounding after every addition keeps binary floating error from building up
                    // across many dispenses. For example, 10.1 + 20.2 is stored as 30.3, not
                    // 30.299999….
                    abastecimentosPendentesPorCombustivel[ap.Combustivel.Id] = Math.Round(abastecimentosPendentesPorCombustivel[ap.Combustivel.Id] + ap.Quantidade, 3);
                }
            
            }

            return abastecimentosPendentesPorCombustivel;
        }
        /// <summary>
        /// Sums the cached pending dispenses of one fuel, leaving out the given dispense by id. It
        /// returns 0 when the cache is null or empty. With a null or unsaved dispense the excluded
        /// id stays 0, so only a cached entry with id 0 would be left out.
        /// </summary>
        internal static double ObterQuantidadeTotalAbastecimentosPendentesCombustivel(int idCombustivel, AbastecimentoPendente abastecimentoPendenteADesconsiderar)
        {
            if (Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos)) return 0d;

            int idAbastecimentoADesconsiderar = 0;

            if (abastecimentoPendenteADesconsiderar != null && abastecimentoPendenteADesconsiderar.Id > 0)
                idAbastecimentoADesconsiderar = abastecimentoPendenteADesconsiderar.Id;

            return Math.Round(CacheDados.ListaAbastecimentos.Where(a => a.Combustivel.Id == idCombustivel && a.Id != idAbastecimentoADesconsiderar).Sum(a => a.Quantidade), 3);
        }
        /// <summary>
        /// Sums one nozzle's fiscal-receipt sale items with sale id strictly above the last one
        /// covered by the previous remnant receipt. The remnant-balance sale itself is excluded so
        /// it is not counted twice.
        /// </summary>
        private static double obterQuantidadeBicoVendidaCupomFiscalDesdeUltimoCupomRemanescente(List<ItemVenda> vendasBicosCuponsFiscais, Data.Bico bico, int idUltimaVendaCFConsideradaNoCupomRemanescenteAnterior, int idVendaSaldoRemanescente)
        {
            return Math.Round(vendasBicosCuponsFiscais.Where(iv => iv.Bico.Id == bico.Id && iv.Venda.Id > idUltimaVendaCFConsideradaNoCupomRemanescenteAnterior && iv.Venda.Id != idVendaSaldoRemanescente).Sum(iv => iv.Quantidade), 3);
        }

        /// <summary>
        /// Sums one nozzle's manual-sale items with sale id strictly above the last one covered by
        /// the previous remnant receipt. The fetched list may start lower, because its query begins
        /// at the oldest id across all nozzles.
        /// </summary>
        private static double obterQuantidadeBicoVendidaLancamentoManualDesdeUltimoCupomRemanescente(List<ItemVendaLancamentoManual> vendasBicosLancamentoManual, Data.Bico bico, int idUltimaVendaLMConsideradaNoCupomRemanescenteAnterior)
        {
            return Math.Round(vendasBicosLancamentoManual.Where(iv => iv.Bico.Id == bico.Id && iv.VendaLancamentoManual.Id > idUltimaVendaLMConsideradaNoCupomRemanescenteAnterior).Sum(iv => iv.Quantidade), 3);
        }

        /// <summary>
        /// Same per-nozzle cut-off for calibrations: only calibrations with id above that nozzle's
        /// last covered calibration are summed.
        /// </summary>
        private static double obterQuantidadeBicoAferidaDesdeUltimoCupomRemanescente(List<Data.ItemAfericao> afericoes, Data.Bico bico, int idUltimaAfericaoConsideradaNoCupomRemanescenteAnterior)
        {
            return Math.Round(afericoes.Where(ia => ia.Bico.Id == bico.Id && ia.Afericao.Id > idUltimaAfericaoConsideradaNoCupomRemanescenteAnterior).Sum(ia => ia.Quantidade), 3);
        }

        /// <summary>
        /// Each maintenance contributes the meter advance it caused, rounded first, and the total
        /// is rounded again. For example, readings 1000.250 then 1003.750 add 3.5 liters.
        /// </summary>
        private static double obterVariacaoManutencoesBicoDesdeUltimoCupomRemanescente(List<Data.ManutencaoBico> manutencoes, Data.Bico bico, int idUltimaManutencaoBicoConsideradaNoCupomRemanescenteAnterior)
        {
            return Math.Round(manutencoes.Where(m => m.Bico.Id == bico.Id && m.Id > idUltimaManutencaoBicoConsideradaNoCupomRemanescenteAnterior).Sum(m => Math.Round(m.EncerrantePosterior - m.EncerranteAnterior, 3)), 3);
        }

        /// <summary>
        /// The range is half-open (inicial, final]. For example, inicial 100 and final 105 sums ids
        /// 101 to 105. With the flag set, dispenses marked as test are left out, matching the query
        /// filters above.
        /// </summary>
        private static double obterTotalAbastecimentosPendentesPorBicoEPeriodo(List<AbastecimentoPendente> abastecimentosPendentes, Data.Bico bico, int idAbastecimentoPendenteInicial, int idAbastecimentoPendenteFinal)
        {
            if (Fiscal.ER0204PAFECF)
                return Math.Round(abastecimentosPendentes.Where(a => a.Bico.Id == bico.Id && a.Id > idAbastecimentoPendenteInicial && a.Id <= idAbastecimentoPendenteFinal && a.FinalidadeNumerica != (short)Data.Enum.FinalidadesAbastecimento.FluxoTesteCalibracao).Sum(a => a.Quantidade), 3);
            else
                return Math.Round(abastecimentosPendentes.Where(a => a.Bico.Id == bico.Id && a.Id > idAbastecimentoPendenteInicial && a.Id <= idAbastecimentoPendenteFinal).Sum(a => a.Quantidade), 3);
        }
        /// <summary>
        /// The smallest last-covered id across all nozzles is the start point for one query that
        /// serves every nozzle. The per-nozzle helpers then trim each nozzle to its own cut-off.
        /// Min on an empty list throws InvalidOperationException.
        /// </summary>
        private static int obterIdVendaCupomFiscalMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaVendaCupomFiscal);
        }
        /// <summary>
        /// Same lowest-common starting id for manual sales, and the same exception on an empty
        /// list.
        /// </summary>
        private static int obterIdVendaLancamentoManualMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaVendaLancamentoManual);
        }

        /// <summary>
        /// Same lowest-common starting id for calibrations, and the same exception on an empty
        /// list.
        /// </summary>
        private static int obterIdAfericaoMaisAntiga(List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECF)
        {
            return controlesCupomRemanescentePAFECF.Min(c => c.IdUltimaAfericao);
        }
    }
}
