/*
 * Builds the per-nozzle meter records (EncerranteTurno) of a checkout's shift and looks up earlier
 * shifts' records. tratarUltimoEncerranteTurno makes one record per nozzle. It seeds the opening
 * and closing readings from the previous shift's closing, or from the nozzle's own opening
 * reading. It can then replace the closing with the automation's last reading, less fills still
 * pending. tratarEncerrantesFinalTurnoAtual merges in the records already saved for the shift and
 * sets EncerranteFinalRecuperadoBanco. Together with EncerranteFinalEditavel, that flag decides
 * whether the calibration, own-consumption and maintenance helpers may change the closing reading.
 * The public lookups return the previous record or last automation id per nozzle, and two wrappers
 * hand leftover-balance work to tratarEmissaoCupomRemanescente.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.UI.Resources;
using NHibernate.Criterion;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Data;
using NHibernate.Transform;
using Melnorel.RenlaZa.Gaveta;
using System.Data.SqlClient;
using NHibernate.Type;
using Melnorel.RenlaZa.Reports;
using NHibernate;
using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Returns the records of the latest finalized checkout of this station's Cobertura
        /// (Sistema.NumeroCobertura) that has records and comes strictly before the given checkout.
        /// When no such checkout exists, it returns every EncerranteTurno that has no checkout at
        /// all, or an empty list. It never returns null.
        /// </summary>
        private static List<EncerranteTurno> recuperarEncerrantesTurnoAnterior(Data.Caixa caixa)
        {
            ICriteria caixaTurnoAnteriorCriteria = Sistema.Sessao.CreateCriteria<Data.Caixa>();
            caixaTurnoAnteriorCriteria.Add(Restrictions.Eq("StatusNumerico", (short)TiposStatusCaixa.Finalizado));
            caixaTurnoAnteriorCriteria.CreateAlias("PDV", "PDV");
            caixaTurnoAnteriorCriteria.Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));
            caixaTurnoAnteriorCriteria.Add(Restrictions.And(
               Restrictions.IsNotNull("EncerrantesTurno"),
               Restrictions.IsNotEmpty("EncerrantesTurno")
               ));
            // "Before" means the same movement date with a lower shift, or any earlier date. For
            // date D shift 2, D shift 1 and D-1 shift 3 qualify, while D shift 3 does not.
            caixaTurnoAnteriorCriteria.Add(
                       Restrictions.Or(
                          Restrictions.And(
                            Restrictions.Eq("DataMovimento", caixa.DataMovimento),
                            Restrictions.Lt("Turno", caixa.Turno)),
                          Restrictions.Lt("DataMovimento", caixa.DataMovimento)
                      ));
            // Sorting by date and then shift, both descending, with a single result picks the
            // closest preceding checkout.
            caixaTurnoAnteriorCriteria.AddOrder(new Order("DataMovimento", false));
            caixaTurnoAnteriorCriteria.AddOrder(new Order("Turno", false));
            caixaTurnoAnteriorCriteria.SetMaxResults(1);
            //não aplica lazy na caixa - até porque vamos recuperar todas as propriedades objeto de EncerranteTurno, que são os elementos que não estão com lazy=false na caixa, obtendo obterPropriedadesObjeto = true
            Data.Caixa caixaTurnoAnterior = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, caixaTurnoAnteriorCriteria, 6);
            //obtendo UltimoEncerranteFinal turno anterior..
            if (!(caixaTurnoAnterior is null)) return caixaTurnoAnterior.EncerrantesTurno.ToList();
            else
            {//tratando caso de encerrantes turno anterior serem nulos : buscar registros nulos
                // Fallback used only when no earlier finalized checkout was found: records not
                // tied to any checkout stand in as the previous shift's readings.
                ICriteria encerranteTurnoNaCaixaNullCriteria = Sistema.Sessao.CreateCriteria<EncerranteTurno>()
                                                                          .Add(Restrictions.IsNull("Caixa"));
                IList<EncerranteTurno> resultadosTurnoNaCaixaEncerranteTurnoNullCriteria = encerranteTurnoNaCaixaNullCriteria.List<EncerranteTurno>();
                // Both null and empty results collapse to a new empty list, so callers can iterate
                // without a null check.
                if (Util.IsNullOrEmpty(resultadosTurnoNaCaixaEncerranteTurnoNullCriteria)) return new List<EncerranteTurno>();
                else return resultadosTurnoNaCaixaEncerranteTurnoNullCriteria.ToList();
            }
        }

        /// <summary>
        /// Latest record for this nozzle strictly before the given date and shift, whatever the
        /// status of its checkout. With SetMaxResults(1), UniqueResult returns null when nothing
        /// matches.
        /// </summary>
        public static EncerranteTurno RecuperarEncerranteTurnoAnterior(Data.Bico bico, System.DateTime dataMovimento, int turno)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<EncerranteTurno>()
                                               .Add(Restrictions.Eq("Bico", bico))
                                               .Add(Restrictions.Or(
                                                       Restrictions.Lt("DataMovimento", dataMovimento),
                                                       Restrictions.And(
                                                           Restrictions.Eq("DataMovimento", dataMovimento),
                                                           Restrictions.Lt("Turno", (short)turno)
                                                           )))
                                               .AddOrder(new Order("DataMovimento", false))
                                               .AddOrder(new Order("Turno", false))
                                               .SetMaxResults(1);
            return criteria.UniqueResult<EncerranteTurno>();
        }
        /// <summary>
        /// Maps each nozzle number to the last automation fill id received by that nozzle's most
        /// recent earlier record. Only records whose checkout is finalized or absent count. The
        /// number is compared with Bico.Id. A nozzle with no such record, or whose record has no
        /// positive Id, maps to 0. Repeating a number in numerosBicos makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<int, int> RecuperarIdUltimoAbastecimentoAutomacaoTurnoAnteriorPorBicos(DateTime dataMovimentoBase, int turnoBase, List<int> numerosBicos)
        {
            Dictionary<int, int> dictUltimaAutomacaoBico = new Dictionary<int, int>();
            foreach (int numBico in numerosBicos)
            {
                //recuperar o encerrante turno anterior ao bico caso exista
                ICriteria criteria = Sistema.Sessao.CreateCriteria<EncerranteTurno>()
                                                   .CreateAlias("this.Caixa", "Caixa",NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                   .Add(Restrictions.Or(
                                                       Restrictions.IsNull("Caixa.Id"),
                                                       Restrictions.Eq("Caixa.StatusNumerico", (short)TiposStatusCaixa.Finalizado))
                                                       )
                                                   .Add(Restrictions.Or(
                                                                           Restrictions.And(
                                                                               Restrictions.Eq("DataMovimento", dataMovimentoBase),
                                                                               Restrictions.Lt("Turno", (short)turnoBase)
                                                                               ),
                                                                           Restrictions.Lt("DataMovimento", dataMovimentoBase)
                                                                          ))
                                                    .Add(Restrictions.Eq("Bico.Id", numBico))
                                                    .AddOrder(new Order("DataMovimento", false))
                                                    .AddOrder(new Order("Turno", false))
                                                    .SetMaxResults(1);
                EncerranteTurno encerranteTurnoAnteriorBico = criteria.UniqueResult<EncerranteTurno>();
                int idUltimaAutomacaoBico = 0;
                // An Id of 0 or less is treated like a missing record, leaving the id at 0.
                if (!(encerranteTurnoAnteriorBico is null) && encerranteTurnoAnteriorBico.Id > 0) idUltimaAutomacaoBico = encerranteTurnoAnteriorBico.IdUltimoAbastecimentoRecebidoAutomacao;
                dictUltimaAutomacaoBico.Add(numBico, idUltimaAutomacaoBico);
            }
            return dictUltimaAutomacaoBico;
        }
        /// <summary>
        /// Merges the incoming records with those already saved for the current shift. When nothing
        /// is saved, the input list comes back as is. Otherwise each record takes the saved Id for
        /// its nozzle (0 if that nozzle has none saved) and, when one is saved, is flagged
        /// EncerranteFinalRecuperadoBanco. That flag stops the later calibration, consumption and
        /// maintenance helpers from changing its closing. An empty input with saved records gives
        /// an empty list.
        /// </summary>
        private static List<EncerranteTurno> tratarEncerrantesFinalTurnoAtual(Data.Caixa caixa, List<EncerranteTurno> encerranteTurno)
        {
            System.Collections.Generic.List<Data.EncerranteTurno> encerrantesTurnoAtual = recuperarEncerrantesTurnoAtual(caixa);
            List<EncerranteTurno> retorno;
            if (Util.IsNullOrEmpty(encerrantesTurnoAtual))
                retorno = encerranteTurno;
            else
            {
                retorno = new List<EncerranteTurno>();
                if (!Util.IsNullOrEmpty(encerranteTurno))
                {
                    foreach (Data.EncerranteTurno encTurno in encerranteTurno)
                    {
                        // aux is the same object as encTurno, so every change here also alters the
                        // records in the caller's list.
                        EncerranteTurno aux = encTurno;
                        // Only nozzles without the no-automation calculation, whose closing is
                        // editable, take the saved closing. A nozzle missing from the saved list
                        // keeps its current closing.
                        EncerranteTurno salvo = encerrantesTurnoAtual.Where(e => e.Bico.Id.Equals(encTurno.Bico.Id)).FirstOrDefault();
                        if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(aux.Bico))
                        {
                            if (encTurno.EncerranteFinalEditavel && !(salvo is null))
                                aux.EncerranteFinal = salvo.EncerranteFinal;
                        }
                        aux.Id = encerrantesTurnoAtual.Where(t => t.Bico.Id.Equals(encTurno.Bico.Id))
                                                      .Select(t => t.Id).FirstOrDefault();
                        if (!(salvo is null))
                            aux.EncerranteFinalRecuperadoBanco = true;
                        retorno.Add(aux);
                    }
                }
            }
            return retorno;

        }
        /// <summary>
        /// Sets each record's Afericao to the total calibration quantity of its nozzle, rounded to
        /// 3 decimals, and adds it to the closing. The closing changes only for editable records
        /// not loaded from the database, on nozzles without the no-automation calculation. When the
        /// shift has no calibration items, Afericao is left untouched rather than reset to zero.
        /// </summary>
        private static List<EncerranteTurno> tratarAfericaoEncerranteTurno(Data.Caixa caixa, List<EncerranteTurno> listaEncerrantesTurno)
        {
            List<ItemAfericao> itensRespectivosAAfericoesEfetuadasNoTurno = Afericao.RecuperarAfericaoTurno(caixa);
            if (Util.IsNullOrEmpty(itensRespectivosAAfericoesEfetuadasNoTurno))
                return listaEncerrantesTurno;
            foreach (EncerranteTurno eTurno in listaEncerrantesTurno)
            {
                eTurno.Afericao = Math.Round(itensRespectivosAAfericoesEfetuadasNoTurno.Where(a => a.Bico.Id == eTurno.Bico.Id).Sum(a => a.Quantidade), 3);
                if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurno.Bico))
                {
                    // Example: closing 1000.000 and two calibrations of 20 L give Afericao 40 and
                    // a closing of 1040.000.
                    if (!eTurno.EncerranteFinalRecuperadoBanco && eTurno.EncerranteFinalEditavel && eTurno.Afericao > 0)
                        eTurno.EncerranteFinal = Math.Round((eTurno.EncerranteFinal) + eTurno.Afericao, 3);
                }
            }
            return listaEncerrantesTurno;
        }
        /// <summary>
        /// Same pattern as the calibration step, for own-use and loss sales. Each record's Consumo
        /// is the sum over its nozzle's items, and under the same conditions it is added to the
        /// closing. When no items are found, the list comes back with Consumo untouched.
        /// </summary>
        private static List<EncerranteTurno> tratarPerdaConsumoEncerranteTurno(Data.Caixa caixa, List<EncerranteTurno> listaEncerrantesTurno)
        {
            List<ItemVenda> itensRespectivosAPerdaConsumoEfetuadasNoTurno = recuperarPerdaConsumoTurno(caixa);
            if (Util.IsNullOrEmpty(itensRespectivosAPerdaConsumoEfetuadasNoTurno))
                return listaEncerrantesTurno;
            foreach (EncerranteTurno eTurno in listaEncerrantesTurno)
            {
                // Items with no nozzle are skipped. An item linked to an automation fill with a
                // positive Id counts the fill's quantity instead of its own: an item of 5 L tied
                // to a 5.2 L fill adds 5.2.
                eTurno.Consumo = Math.Round(itensRespectivosAPerdaConsumoEfetuadasNoTurno.Where(a => (!(a.Bico is null) && a.Bico.Id == eTurno.Bico.Id)).Sum(a => !(a.AbastecimentoAutomacao is null) && a.AbastecimentoAutomacao.Id > 0 ? a.AbastecimentoAutomacao.Quantidade : a.Quantidade), 3);
                if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurno.Bico))
                {
                    if (!eTurno.EncerranteFinalRecuperadoBanco && eTurno.EncerranteFinalEditavel && eTurno.Consumo > 0)
                        eTurno.EncerranteFinal = Math.Round((eTurno.EncerranteFinal) + eTurno.Consumo, 3);
                }
            }
            return listaEncerrantesTurno;
        }
        /// <summary>
        /// Collects the released sale items behind released own-use/loss records. It matches the
        /// sale's checkout by shift and movement date only, so sales from any checkout of that same
        /// shift are included. Returns null when the DAO returns null.
        /// </summary>
        private static List<ItemVenda> recuperarPerdaConsumoTurno(Data.Caixa caixa)
        {
            //NH
            List<ItemVenda> itensPerdaConsumo;

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.PerdaConsumoProprio>()
                                               .CreateAlias("RegistroVendaRespectivo", "Venda")
                                               .CreateAlias("Venda.Caixa", "Caixa")
                                               .Add(Restrictions.Eq("SituacaoNumerica", (short)SituacoesVenda.Finalizada))
                                               .Add(Restrictions.Eq("Caixa.Turno", caixa.Turno))
                                               .Add(Restrictions.Eq("Caixa.DataMovimento", caixa.DataMovimento));

            List<Data.PerdaConsumoProprio> perdasConsumoProprio = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PerdaConsumoProprio>(Sistema.Sessao, criteria, 6);
            if (perdasConsumoProprio == null) return null;
            itensPerdaConsumo = new List<ItemVenda>();
            // Only items in the Liberado state are kept from each linked sale.
            perdasConsumoProprio.ForEach(a => itensPerdaConsumo.AddRange(a.RegistroVendaRespectivo.Itens.Where(i => i.Situacao == SituacoesItemVenda.Liberado)));
            return itensPerdaConsumo;

        }
        /// <summary>
        /// Replaces each record's maintenance entries with its nozzle's entries from the shift.
        /// Then, for editable records not loaded from the database, on nozzles without the
        /// no-automation calculation, it subtracts VariacaoManutencaoBico from the closing. Unlike
        /// calibration and consumption, the collection is always cleared, even when there are no
        /// entries.
        /// </summary>
        private static List<EncerranteTurno> tratarManutencaoBicoEncerranteTurno(List<EncerranteTurno> listaEncerrantesTurno)
        {
            List<Data.ManutencaoBico> manutencaoBicoTurno = Bico.RecuperarManutencoesBicoTurno();
            foreach (EncerranteTurno eTurno in listaEncerrantesTurno)
            {
                eTurno.ManutencoesBico.Clear();
                eTurno.ManutencoesBico.AddAll(manutencaoBicoTurno.Where(m => m.Bico.Id == eTurno.Bico.Id).ToList<Data.ManutencaoBico>());
                if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurno.Bico))
                {
                    // Example: closing 1040.000 with a variation of 3 becomes 1037.000. A negative
                    // variation raises the closing instead.
                    if (!eTurno.EncerranteFinalRecuperadoBanco && eTurno.EncerranteFinalEditavel && eTurno.VariacaoManutencaoBico != 0)
                        eTurno.EncerranteFinal = Math.Round((eTurno.EncerranteFinal) - eTurno.VariacaoManutencaoBico, 3);
                }
            }
            return listaEncerrantesTurno;

        }

        /// <summary>
        /// Builds exactly one record per nozzle in bicos, stamped with this checkout. The opening
        /// comes from the previous shift's closing or from the nozzle's opening reading. The
        /// closing may then be replaced by the automation's last reading and adjusted for pending
        /// fills.
        /// </summary>
        private static List<EncerranteTurno> tratarUltimoEncerranteTurno(List<EncerranteTurno> encerrantesTurnoAnterior,
                                                                         List<EncerranteTurno> encerrantesTurnoAtual,
                                                                         List<Data.Bico> bicos,
                                                                         Data.Caixa caixa,
                                                                         List<UltimoEncerranteBico> ultEncerranteBico)
        {
            // -> Tratando UltimoEncerranteFinal
            bool ajusteEncerrantePelaParcela = Sistema.UtilizaAutomacaoBombas && Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FUNC_AJUSTA_ENCERRANTE_PELA_PARCELA) == "s";
            // Pending fills are loaded only when the per-parcel adjustment is on. Otherwise the
            // list stays null and is only read under the same flag.
            List<AbastecimentoPendente> abastecPorComandoAtual = null;
            if (ajusteEncerrantePelaParcela)
                abastecPorComandoAtual = Abastecimento.RecuperarListaAbastecimentosPendentes(false, true);
            List<EncerranteTurno> retorno = new List<EncerranteTurno>();
            UltimoEncerranteBico encDosBicos;
            foreach (Data.Bico bico in bicos)
            {
                EncerranteTurno eTurno = null;
                // With DAO.LazyLoad, an already saved record for this nozzle is reused and marked
                // as loaded from the database. Otherwise a new record is always created.
                if (DAO.LazyLoad)
                {
                    foreach (EncerranteTurno aux in encerrantesTurnoAtual)
                    {
                        if (aux.Bico.Id == bico.Id)
                        {
                            eTurno = aux;
                            eTurno.EncerranteFinalRecuperadoBanco = true;
                            break;
                        }
                    }
                }
                if (eTurno is null)
                    eTurno = new EncerranteTurno();
                // A previous record overwrites the opening and closing even on a reused record.
                // Both become the previous closing, so the shift starts with zero movement, and
                // the previous automation id is carried over.
                foreach (EncerranteTurno encTurno in encerrantesTurnoAnterior)
                {
                    if (encTurno.Bico.Id == bico.Id)
                    {
                        eTurno.Bico = bico;
                        eTurno.Combustivel = bico.Tanque.Combustivel;
                        eTurno.Tanque = bico.Tanque;
                        eTurno.EncerranteInicial = encTurno.EncerranteFinal;
                        eTurno.EncerranteFinal = encTurno.EncerranteFinal;
                        eTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior = encTurno.IdUltimoAbastecimentoRecebidoAutomacao;
                        break;
                    }
                }
                // A null Bico here means no previous record matched, so the nozzle's opening
                // reading is used, or 0 when it is null.
                if (eTurno.Bico is null)
                {
                    eTurno.Bico = bico;
                    eTurno.EncerranteInicial = bico.EncerranteAberturaLitros.GetValueOrDefault();
                    eTurno.EncerranteFinal = bico.EncerranteAberturaLitros.GetValueOrDefault();
                    eTurno.Combustivel = bico.Tanque.Combustivel;
                    eTurno.Tanque = bico.Tanque;
                }
                // Without pump automation the closing is always editable. With automation it is
                // editable only for BicoFora nozzles, and never when VersaoClientePadraoNacional
                // is set.
                if (Sistema.UtilizaAutomacaoBombas)
                {
                    if (Sistema.VersaoClientePadraoNacional)
                        eTurno.EncerranteFinalEditavel = false;
                    else
                        eTurno.EncerranteFinalEditavel = eTurno.Bico.BicoFora;
                }
                else
                    eTurno.EncerranteFinalEditavel = true;

                // -> Ultimo Encerrante e último id do abastecimento da automação... bico específico
                if (!Util.IsNullOrEmpty(ultEncerranteBico) && (!eTurno.EncerranteFinalEditavel || Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao()))
                {
                    // The automation's last reading applies to non-editable nozzles, or to all
                    // nozzles when the fiscal no-automation calculation is active. A nozzle with
                    // no entry keeps its seeded readings.
                    encDosBicos = ultEncerranteBico.Where(u => u.Bico.Id.Equals(bico.Id)).FirstOrDefault();
                    if (!(encDosBicos is null))
                    {
                        eTurno.EncerranteFinal = encDosBicos.UltimoEncerrante;
                        eTurno.IdUltimoAbastecimentoRecebidoAutomacao = encDosBicos.IdUltimoAbastecimentoRecebidoAutomacao;
                        if (ajusteEncerrantePelaParcela)
                        {
                            // Adds up this nozzle's pending fills whose id is not greater than the
                            // last received automation id, rounded to the nozzle's decimal places.
                            // That total is taken off the automation reading.
                            double totalQTDLitrosAbastecimento = Math.Round(abastecPorComandoAtual.Where(a => (a.Bico.Id == eTurno.Bico.Id) &&
                                                                                                        (!(a.Id > eTurno.IdUltimoAbastecimentoRecebidoAutomacao))).Sum(a => a.Quantidade), eTurno.Bico.NumeroCasasDecimaisEncerrante);
                            if (totalQTDLitrosAbastecimento > 0)
                            {
                                double novoEncerrante = Math.Round((eTurno.EncerranteFinal) - totalQTDLitrosAbastecimento, eTurno.Bico.NumeroCasasDecimaisEncerrante);
                                // A negative result means the meter rolled over. The code adds
                                // 10^NumeroCasasInteirasEncerrante before subtracting. Example
                                // with 6 integer digits: closing 3.000 and pending 10.000 give -7,
                                // then 1000003 - 10 = 999993.000.
                                if (novoEncerrante < 0)
                                {
                                    double aux = Math.Round(Math.Pow(10, eTurno.Bico.NumeroCasasInteirasEncerrante) + eTurno.EncerranteFinal, eTurno.Bico.NumeroCasasDecimaisEncerrante);
                                    novoEncerrante = Math.Round(aux - totalQTDLitrosAbastecimento, eTurno.Bico.NumeroCasasDecimaisEncerrante);
                                }

                                // Example: opening 500.0, closing 505.0, pending 6 gives 499.0.
                                // The gap of 1.0 is not under 0.2, but the unadjusted closing 505
                                // is at least the opening, so the result is clamped to 500.0. A
                                // gap under 0.2 is always clamped.
                                if (novoEncerrante < eTurno.EncerranteInicial)
                                {
                                    //Já identificou que a virada do Encerrante já aconteceu
                                    if (eTurno.EncerranteInicial - novoEncerrante < 0.2) //ele passou a foi virado para zero
                                        novoEncerrante = eTurno.EncerranteInicial; //ele leva o ultimo encerrante diretamente para o inicial pois considera a virada quebrando os calculos por nada.
                                    else
                                    {
                                        if (eTurno.EncerranteFinal >= eTurno.EncerranteInicial)
                                            novoEncerrante = eTurno.EncerranteInicial;//neste ponto o ultimo encerrante precisa ser carregado direto com o inicial
                                    }
                                }
                                // A result that is still negative leaves the automation closing
                                // unchanged.
                                if (novoEncerrante >= 0)
                                    eTurno.EncerranteFinal = novoEncerrante;
                            }
                        }
                    }
                }
                // Every record, reused or new, is stamped with this checkout's date, shift and
                // checkout reference.
                eTurno.DataMovimento = caixa.DataMovimento;
                eTurno.Turno = caixa.Turno;
                eTurno.Caixa = caixa;
                retorno.Add(eTurno);
            }
            return retorno;

        }

        /// <summary>
        /// Runs the leftover-balance handling in its normal mode and discards the balances it
        /// computes.
        /// </summary>
        public static bool TratarEmissaoCupomRemanescente(List<EncerranteTurno> encerranteTurno, bool perguntarUsuario, bool apresentarMsgNaoExistemItensComSaldoRemanescente)
        {
            List<ItemSaldoCupomRemanescente> saldosRemanescentesCalculados;
            return tratarEmissaoCupomRemanescente(encerranteTurno, perguntarUsuario, apresentarMsgNaoExistemItensComSaldoRemanescente, false, out saldosRemanescentesCalculados);
        }
        /// <summary>
        /// Calculation-only call: no prompt to the user and no message. The fourth argument is
        /// true, and the computed balances are returned through the out parameter.
        /// </summary>
        public static bool ObterSaldosRemanescentesCalculados(List<EncerranteTurno> encerranteTurno, out List<ItemSaldoCupomRemanescente> saldosRemanescentesCalculados)
        {
            return tratarEmissaoCupomRemanescente(encerranteTurno, false, false, true, out saldosRemanescentesCalculados);
        }
        
    }
}
