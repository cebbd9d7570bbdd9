/*
 * Reads fuel dispenses and their linked sale items through the NHibernate session, and reprices
 * dispenses at cost. The sale-item lookup bounds one query by the earliest and latest dispense
 * times. It then rebuilds lightweight ItemVenda and Venda objects from projected columns and
 * matches each one back to the caller's dispense by id. The period queries stretch the end date to
 * the last millisecond of that day. RecuperarPorId loads one pending dispense by criteria and
 * passes it through validarCoerenciaDadosAbastecimentos, and the cost repricing changes the passed
 * dispenses in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de negócio relacionada a abastecimentos
    /// </summary>
    public partial class Abastecimento
    {
        /// <summary>
        /// Recupera uma relação de itens de venda a partir dos abastecimentos de automação informados.
        /// </summary>
        /// <param name="abastecimentosAutomacao">Uma lista de objetos de abastecimento de automação.</param>
        public static List<ItemVenda> RecuperarItemVendaComAbastecimentoAutomacao(List<AbastecimentoAutomacao> abastecimentosAutomacao)
        {
            if (Util.IsNullOrEmpty(abastecimentosAutomacao))
                return new List<ItemVenda>();

            // This stays null when nothing matches, so a non-empty input can give null while a
            // null or empty input gives an empty list.
            List<ItemVenda> listaItensVenda = null;

            List<int> idsAbastecimentosAutomacao = abastecimentosAutomacao.Select(a => a.Id).ToList();
            // Sorting by DataHora makes First and Last the earliest and latest times, which bound
            // the query window below.
            abastecimentosAutomacao = abastecimentosAutomacao.OrderBy(aa => aa.DataHora).ToList();

            DateTime dataHoraPrimeiroAbastecimento = abastecimentosAutomacao.First().DataHora;
            DateTime dataHoraUltimoAbastecimento = abastecimentosAutomacao.Last().DataHora;

            // The window matches on time only, so items of dispenses outside the caller's list can
            // come back. Only active items of active sales are kept, and a sale without ECF is
            // projected as an empty serial and id 0.
            var itensVendaSelecionados =
                DAO.Query<ItemVenda>(Melnorel.RenlaZa.Business.Sistema.Sessao)
                .Where(i => i.AbastecimentoAutomacao != null
                            && i.AbastecimentoAutomacao.DataHora >= dataHoraPrimeiroAbastecimento
                            && i.AbastecimentoAutomacao.DataHora <= dataHoraUltimoAbastecimento
                            && i.SituacaoNumerica == (int)SituacoesItemVenda.Ativo
                            && i.Venda.SituacaoNumerica == (int)SituacoesVenda.Ativo)
                .Select(i => new
                {
                    i.Quantidade,
                    DataHoraInicioOperacaoECF = i.Venda.DataHoraInicioOperacaoECF,
                    idAutomacao = i.AbastecimentoAutomacao.Id,
                    numSerieECF = i.Venda.ECF == null ? string.Empty : i.Venda.ECF.NumeroSerie,
                    idECF = i.Venda.ECF == null ? 0 : i.Venda.ECF.Id,
                    idVenda = i.Venda.Id,
                    TipoVenda = i.Venda.TipoVendaNumerico,
                    DadosNFManualVinculada = i.Venda.DadosNFManualVinculada,
                });
            // Count() and the foreach each enumerate the query, so the database is queried twice.
            if (itensVendaSelecionados.Count() > 0)
                listaItensVenda = new List<ItemVenda>();
            foreach (var itemVendaSelecionado in itensVendaSelecionados)
            {
                // These are new objects, not entities loaded into the session, and only the fields
                // set below are filled.
                ItemVenda item = new ItemVenda();
                // vinculo de um para um
                item.AbastecimentoAutomacao = abastecimentosAutomacao.Where(aci => itemVendaSelecionado.idAutomacao == aci.Id).FirstOrDefault();
                // Items whose dispense lies in the time window but is not in the caller's list are
                // dropped here.
                if (item.AbastecimentoAutomacao == null)
                    continue;
                item.Combustivel = item.AbastecimentoAutomacao.Combustivel;
                item.Bico = item.AbastecimentoAutomacao.Bico;
                item.Quantidade = itemVendaSelecionado.Quantidade;

                item.Venda = new Data.Venda();
                item.Venda.Id = itemVendaSelecionado.idVenda;
                item.Venda.TipoVendaNumerico = itemVendaSelecionado.TipoVenda;
                item.Venda.DataHoraInicioOperacaoECF = itemVendaSelecionado.DataHoraInicioOperacaoECF;
                item.Venda.DadosNFManualVinculada = itemVendaSelecionado.DadosNFManualVinculada;
                // ECF is always created, even when the sale had none, in which case its Id is 0.
                item.Venda.ECF = new Data.ECF();
                item.Venda.ECF.Id = itemVendaSelecionado.idECF;
                item.Venda.ECF.NumeroSerie = itemVendaSelecionado.numSerieECF;

                listaItensVenda.Add(item);
            }
            return listaItensVenda;
        }

        public static List<AbastecimentoAutomacao> RecuperarListaAbastecimentosAutomacaoPorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // A dataFinal at 00:00 becomes 23:59:59.999 of the same day, so the whole last day is
            // included. A dataFinal with a time part reaches into the next day.
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            var abastecimentosAutomacao =
                       DAO.Query<AbastecimentoAutomacao>(Melnorel.RenlaZa.Business.Sistema.Sessao)
                       .Where(a => a.DataHora >= dataInicial && a.DataHora <= dataFinal)
                       .ToList();

            return abastecimentosAutomacao;
        }

        public static List<AbastecimentoPendente> RecuperarListaAbastecimentosPendentesSemAbastecimentoAutomacaoCorrespondentePorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            var abastecimentosPendentes =
                       DAO.Query<AbastecimentoPendente>(Melnorel.RenlaZa.Business.Sistema.Sessao)
                       .Where(a => (a.AbastecimentoAutomacao == null || a.AbastecimentoAutomacao.Id <= 0)
                                   && a.DataHora >= dataInicial && a.DataHora <= dataFinal)
                       .ToList();

            return abastecimentosPendentes;
        }

        public static AbastecimentoPendente RecuperarPorId(int id)
        {
            // In the POS WiFi app the session may not be configured yet, and CreateCriteria below
            // needs it.
            if (Business.Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                Business.Sistema.ConfigurarSessao(Business.Sistema.Conexao);

            ICriteria criteria = Business.Sistema.Sessao
                .CreateCriteria<AbastecimentoPendente>()
                .Add(Restrictions.IdEq(id));

            if (Business.Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                Business.Sistema.ConfigurarSessao(Business.Sistema.Conexao);

            // The DAO helper runs the criteria on the session and returns the resulting list.
            var listaAbastecimentos = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<AbastecimentoPendente>(
                Sistema.Sessao,
                criteria,
                5);
            
            if (Util.IsNullOrEmpty(listaAbastecimentos))
                return null;
            // Validation can drop the entry, and then the method returns null instead of an
            // invalid dispense.
            listaAbastecimentos = validarCoerenciaDadosAbastecimentos(listaAbastecimentos);
            if (Util.IsNullOrEmpty(listaAbastecimentos))
                return null;
            // The id restriction leaves at most one row, so the first element is the result.
            return listaAbastecimentos[0];
        }

        public static IList<AbastecimentoPendente> PrepararListaAbastecimentosParaOperacaoPerdaConsumo(IList<AbastecimentoPendente> abastecimentos)
        {
            if (Util.IsNullOrEmpty(abastecimentos))
                return abastecimentos;
            // This cache lives for one call and is keyed by fuel id, so each fuel's current price
            // is read once.
            var precosCusto = new Dictionary<int, double>();
            double precoCusto;
            double valorTotalAbastecimentoRecalculado;
            double valorDescontoAcrescimoAbastecimento;
            foreach (AbastecimentoPendente _abastecimento in abastecimentos)
            {
                precoCusto = 0;
                // Dispenses without a fuel, or with a fuel Id <= 0, are left unchanged.
                if (_abastecimento.Combustivel != null && _abastecimento.Combustivel.Id > 0)
                {
                    // procura no dicionário o preço calculado
                    if (precosCusto.ContainsKey(_abastecimento.Combustivel.Id))
                    {
                        precoCusto = precosCusto[_abastecimento.Combustivel.Id];
                    }
                    else
                    {
                        PrecoCombustivel precoCombustivel = Combustivel.RecuperarPrecoVigente(_abastecimento.Combustivel);
                        if (precoCombustivel != null)
                            precoCusto = precoCombustivel.PrecoCusto3CasasDecimais;
                        // A fuel with no current price is cached as 0. Its dispenses then get a
                        // recalculated total of 0 and a value equal to minus ValorTotal.
                        precosCusto.Add(_abastecimento.Combustivel.Id, precoCusto);
                    }

                    // The total is quantity times cost price, and CacheDados decides whether fuel
                    // item totals are rounded.
                    valorTotalAbastecimentoRecalculado = CacheDados.CalcularValorTotalItem(
                        _abastecimento.Quantidade,
                        precoCusto,
                        CacheDados.VerificarNecessidadeArredondarValorTotalItem(
                            TiposEntidadeItemVenda.Combustivel,
                            false));

                    // ValorTotal plus this value gives the cost total. For example, 10 litres at
                    // cost 5.123 give about 51.23 (subject to rounding in CalcularValorTotalItem).
                    // With ValorTotal 60.00 this becomes -8.77.
                    valorDescontoAcrescimoAbastecimento = Math.Round(
                            valorTotalAbastecimentoRecalculado - _abastecimento.ValorTotal,
                            2);

                    // The percentage is cleared so that only the absolute value applies. Dispenses
                    // already at that value keep their percentage.
                    if (_abastecimento.ValorDescontoAcrescimo != valorDescontoAcrescimoAbastecimento)
                    {
                        _abastecimento.ValorDescontoAcrescimo = valorDescontoAcrescimoAbastecimento;
                        _abastecimento.PercentualDescontoAcrescimo = 0;
                    }
                }
            }
            // The same list is returned, with its items changed in place.
            return abastecimentos;
        }
    }
}
