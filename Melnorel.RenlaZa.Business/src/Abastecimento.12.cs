/*
 * Reads AbastecimentoAutomacao, AbastecimentoPendente and ItemVenda data through the shared
 * NHibernate session in Sistema.Sessao, using LINQ queries from DAO.Query for some methods and the
 * Criteria API for others. One method links a caller's AbastecimentoAutomacao records to active
 * sale items and rebuilds light ItemVenda objects from a column projection rather than loading
 * full entities. The period queries stretch the end date so that it includes that date's whole
 * day. Another method recalculates each pending record's discount or surcharge from the current
 * cost price of its Combustivel, with a per-call cache. A private builder returns criteria whose
 * projected columns are named by dotted property paths.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using static Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// A null or empty input returns an empty list, but when no sale item matches, the method
        /// returns null, because the list is only created once the count is above zero.
        /// </summary>
        public static List<ItemVenda> RecuperarItemVendaComAbastecimentoAutomacao(List<AbastecimentoAutomacao> abastecimentosAutomacao)
        {
            if (abastecimentosAutomacao.IsNullOrEmpty())
            {
                return new List<ItemVenda>();
            }

            List<ItemVenda> itensVendaRetorno = null;

            var idsAbastecimentosAutomacao = abastecimentosAutomacao.Select(a => a.Id).ToList();

            // Sorting by DataHora lets First and Last give the earliest and latest times, which
            // bound the query below. The query filters only by that time window and not by Id.
            abastecimentosAutomacao = abastecimentosAutomacao.OrderBy(aa => aa.DataHora).ToList();

            var dataHoraPrimeiroAbastecimento = abastecimentosAutomacao.First().DataHora;
            var dataHoraUltimoAbastecimento = abastecimentosAutomacao.Last().DataHora;

            // The anonymous projection fetches only the columns needed to rebuild each item. A
            // sale without an ECF yields an empty serial number and an ECF Id of 0 instead of a
            // null access. Both the item and its Venda must be in the Ativo state.
            var query = DAO.Query<ItemVenda>(Sistema.Sessao)
                .Where(i => i.AbastecimentoAutomacao != null && i.AbastecimentoAutomacao.DataHora >= dataHoraPrimeiroAbastecimento &&
                            i.AbastecimentoAutomacao.DataHora <= dataHoraUltimoAbastecimento &&
                            i.SituacaoNumerica == (int)SituacoesVenda.Ativo && i.Venda.SituacaoNumerica == (int)SituacoesVenda.Ativo)
                .Select(i => new
                {
                    i.Quantidade,
                    i.Venda.DataHoraInicioOperacaoECF,
                    idAutomacao = i.AbastecimentoAutomacao.Id,
                    numSerieECF = i.Venda.ECF == null ? string.Empty : i.Venda.ECF.NumeroSerie,
                    idECF = i.Venda.ECF == null ? 0 : i.Venda.ECF.Id,
                    idVenda = i.Venda.Id,
                    i.Venda.TipoVendaNumerico,
                    i.Venda.DadosNFManualVinculada
                });

            // Count() runs the query as a count, and the foreach below runs it again to fetch the
            // rows.
            if (query.Count() > 0)
                itensVendaRetorno = new List<ItemVenda>();

            foreach (var itemVendaSelecionado in query)
            {
                // A new detached ItemVenda is built instead of using a loaded entity. Its
                // AbastecimentoAutomacao is the caller's own instance, matched by the Id in the
                // row.
                var itemVendaComAbastecAutomacao = new ItemVenda
                {
                    AbastecimentoAutomacao = abastecimentosAutomacao.Where(a => a.Id == itemVendaSelecionado.idAutomacao).FirstOrDefault()
                };


                // A row whose automation record falls inside the time window but is not in the
                // input list finds no match and is skipped.
                if (itemVendaComAbastecAutomacao.AbastecimentoAutomacao != null)
                {
                    itemVendaComAbastecAutomacao.Combustivel = itemVendaComAbastecAutomacao.AbastecimentoAutomacao.Combustivel;
                    itemVendaComAbastecAutomacao.Bico = itemVendaComAbastecAutomacao.AbastecimentoAutomacao.Bico;
                    itemVendaComAbastecAutomacao.Quantidade = itemVendaSelecionado.Quantidade;

                    // Venda and ECF are new objects that carry only the projected fields. Every
                    // other property keeps its default value.
                    itemVendaComAbastecAutomacao.Venda = new Venda();
                    itemVendaComAbastecAutomacao.Venda.Id = itemVendaSelecionado.idVenda;
                    itemVendaComAbastecAutomacao.Venda.TipoVendaNumerico = itemVendaSelecionado.TipoVendaNumerico;
                    itemVendaComAbastecAutomacao.Venda.DataHoraInicioOperacaoECF = itemVendaSelecionado.DataHoraInicioOperacaoECF;
                    itemVendaComAbastecAutomacao.Venda.DadosNFManualVinculada = itemVendaSelecionado.DadosNFManualVinculada;
                    itemVendaComAbastecAutomacao.Venda.ECF = new ECF();
                    itemVendaComAbastecAutomacao.Venda.ECF.Id = itemVendaSelecionado.idECF;
                    itemVendaComAbastecAutomacao.Venda.ECF.NumeroSerie = itemVendaSelecionado.numSerieECF;

                    itensVendaRetorno.Add(itemVendaComAbastecAutomacao);
                }
            }

            return itensVendaRetorno;
        }

        /// <summary>
        /// Only dataFinal is adjusted. A dataFinal at 00:00 becomes 23:59:59.999 of the same day,
        /// so the inclusive comparison covers that whole day. A dataFinal at 10:00 would instead
        /// end at 09:59:59.999 of the following day. dataInicial is used as given.
        /// </summary>
        public static List<AbastecimentoAutomacao> RecuperarListaAbastecimentosAutomacaoPorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // Acrescentar + 23h59m59s999ms
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            return DAO.Query<AbastecimentoAutomacao>(Sistema.Sessao).Where(a => a.DataHora >= dataInicial && a.DataHora <= dataFinal).ToList();
        }

        /// <summary>
        /// The same end-of-day widening applies here. A pending record counts as unlinked when its
        /// AbastecimentoAutomacao is null or has an Id of zero or less.
        /// </summary>
        public static List<AbastecimentoPendente> RecuperarListaAbastecimentosPendentesSemAbastecimentoAutomacaoCorrespondentePorPeriodo(DateTime dataInicial, DateTime dataFinal)
        {
            // Acrescentar + 23h59m59s999ms
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            return DAO.Query<AbastecimentoPendente>(Sistema.Sessao)
                .Where(a => (a.AbastecimentoAutomacao == null || a.AbastecimentoAutomacao.Id <= 0) && a.DataHora >= dataInicial && a.DataHora <= dataFinal)
                .ToList();
        }

        /// <summary>
        /// The record is fetched through criteria by primary key and then passed to
        /// validarCoerenciaDadosAbastecimentos. The method returns null when nothing is found or
        /// when that call returns an empty list. Otherwise it returns the first element.
        /// </summary>
        public static AbastecimentoPendente RecuperarPorId(int id)
        {
            var criteria = Sistema.Sessao.CreateCriteria<AbastecimentoPendente>().Add(Restrictions.IdEq(id));

            var abastecimentos = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<AbastecimentoPendente>(Sistema.Sessao, criteria, 5);

            if (abastecimentos.IsNullOrEmpty()) return null;

            abastecimentos = validarCoerenciaDadosAbastecimentos(abastecimentos);

            if (abastecimentos.IsNullOrEmpty()) return null;

            return abastecimentos[0];
        }

        /// <summary>
        /// Items are changed in place and the same list is returned. A null or empty list comes
        /// back untouched. The new ValorDescontoAcrescimo is the item total recomputed at the
        /// current cost price minus ValorTotal, rounded to 2 places. For example, a recomputed
        /// total of 45.00 against a ValorTotal of 50.00 gives -5.00.
        /// </summary>
        public static IList<AbastecimentoPendente> PrepararListaAbastecimentosParaOperacaoPerdaConsumo(IList<AbastecimentoPendente> abastecimentos)
        {
            if (abastecimentos.IsNullOrEmpty()) return abastecimentos;

            // The cache is keyed by Combustivel.Id, so RecuperarPrecoVigente runs once per
            // distinct fuel in the list. A fuel with no current price is cached as 0, and its
            // items are then recomputed with a price of 0.
            var cacheValoresPrecoPorCombustivel = new Dictionary<int, double>();

            foreach (var item in abastecimentos)
            {
                double precoCombustivel = 0;

                if (cacheValoresPrecoPorCombustivel.ContainsKey(item.Combustivel.Id))
                {
                    precoCombustivel = cacheValoresPrecoPorCombustivel[item.Combustivel.Id];
                }
                else
                {
                    PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(item.Combustivel);

                    if (precoVigente != null)
                    {
                        precoCombustivel = precoVigente.PrecoCusto3CasasDecimais;
                    }

                    cacheValoresPrecoPorCombustivel.Add(item.Combustivel.Id, precoCombustivel);
                }

                // VerificarNecessidadeArredondarValorTotalItem is asked for the
                // AbastecimentoPendente entity type, so the rounding of the recomputed total
                // follows that type's setting.
                var novoValorTotalAcrDesc = Math.Round(CacheDados.CalcularValorTotalItem(item.Quantidade, precoCombustivel, CacheDados.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.AbastecimentoPendente)) - item.ValorTotal, 2);

                // Only a changed value is written. PercentualDescontoAcrescimo is then reset to 0
                // so that it does not describe the old value.
                if (item.ValorDescontoAcrescimo != novoValorTotalAcrDesc)
                {
                    item.ValorDescontoAcrescimo = novoValorTotalAcrDesc;
                    item.PercentualDescontoAcrescimo = 0;
                }
            }

            return abastecimentos;
        }

        /// <summary>
        /// Every join is a left outer join, so a record with no Bico, Combustivel or other related
        /// row still returns a row, with nulls in those columns. Related columns are paired with
        /// dotted names such as Bico.Cobertura.Id.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(bool apenasCamposPrincipais = false)
        {
            // The short form joins only Bico and Combustivel and projects the identity, time,
            // quantity, price and total columns plus the fuel description.
            if (apenasCamposPrincipais)
            {
                return Sistema.Sessao.CreateCriteria<AbastecimentoPendente>()
                    .CreateAlias("Bico", "b", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .CreateAlias("Combustivel", "c", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                    .SetProjection(
                        Extensions.SetAlias("Id"),
                        Extensions.SetAlias("DataHora"),
                        Extensions.SetAlias("DataHoraAutomacao"),
                        Extensions.SetAlias("Quantidade"),
                        Extensions.SetAlias("PrecoUnitario"),
                        Extensions.SetAlias("ValorTotal"),
                        Extensions.SetAlias("b.Id", "Bico.Id"),
                        Extensions.SetAlias("c.Id", "Combustivel.Id"),
                        Extensions.SetAlias("c.Descricao", "Combustivel.Descricao"));
            }

            // The full form adds joins for the tank, cover and pump of the Bico, the fuel type,
            // ClienteConveniado, Funcionario and the linked AbastecimentoAutomacao. It also
            // projects the integrated payment fields and the divergence flag.
            return Sistema.Sessao.CreateCriteria<AbastecimentoPendente>()
                .CreateAlias("Bico", "b", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("Bico.Tanque", "bt", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("Bico.Cobertura", "bc", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("Bico.Bomba", "bb", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("Combustivel", "c", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("Combustivel.Tipo", "t", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("ClienteConveniado", "p", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("Funcionario", "f", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateAlias("AbastecimentoAutomacao", "a", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .SetProjection(
                    Extensions.SetAlias("Id"),
                    Extensions.SetAlias("DataHora"),
                    Extensions.SetAlias("DataHoraAutomacao"),
                    Extensions.SetAlias("EncerranteInicial"),
                    Extensions.SetAlias("EncerranteFinal"),
                    Extensions.SetAlias("NumeroCartaoDescontoAcrescimo"),
                    Extensions.SetAlias("PercentualDescontoAcrescimo"),
                    Extensions.SetAlias("ValorDescontoAcrescimo"),
                    Extensions.SetAlias("Quantidade"),
                    Extensions.SetAlias("NumeroPDV"),
                    Extensions.SetAlias("PrecoUnitario"),
                    Extensions.SetAlias("ManutencaoBicoDetectadaNumerico"),
                    Extensions.SetAlias("a.Id", "AbastecimentoAutomacao.Id"),
                    Extensions.SetAlias("ValorTotal"),
                    Extensions.SetAlias("SituacaoNumerica"),
                    Extensions.SetAlias("CodigoSistemaPagamentoIntegrado"),
                    Extensions.SetAlias("NSUTransacaoSistemaIntegrado"),
                    Extensions.SetAlias("CPF_CNPJ_ClienteTransacaoSistemaIntegrado"),
                    Extensions.SetAlias("b.Id", "Bico.Id"),
                    Extensions.SetAlias("b.AutomacaoPonto", "Bico.AutomacaoPonto"),
                    Extensions.SetAlias("b.AutomacaoBico", "Bico.AutomacaoBico"),
                    Extensions.SetAlias("b.BicoFora", "Bico.BicoFora"),
                    Extensions.SetAlias("b.TipoVenda", "Bico.TipoVenda"),
                    Extensions.SetAlias("bc.Id", "Bico.Cobertura.Id"),
                    Extensions.SetAlias("bc.Descricao", "Bico.Cobertura.Descricao"),
                    Extensions.SetAlias("bb.Id", "Bico.Bomba.Id"),
                    Extensions.SetAlias("bt.Id", "Bico.Tanque.Id"),
                    Extensions.SetAlias("c.Id", "Combustivel.Id"),
                    Extensions.SetAlias("c.Descricao", "Combustivel.Descricao"),
                    Extensions.SetAlias("c.Abreviacao", "Combustivel.Abreviacao"),
                    Extensions.SetAlias("c.CodigoTicketTefDiscado", "Combustivel.CodigoTicketTefDiscado"),
                    Extensions.SetAlias("c.CodigoTicketTefDedicado", "Combustivel.CodigoTicketTefDedicado"),
                    Extensions.SetAlias("c.CT", "Combustivel.CT"),
                    Extensions.SetAlias("c.CodigoNCM", "Combustivel.CodigoNCM"),
                    Extensions.SetAlias("c.CodigoCEST", "Combustivel.CodigoCEST"),
                    Extensions.SetAlias("c.CTO", "Combustivel.CTO"),
                    Extensions.SetAlias("c.CSTPisCofinsNumerica", "Combustivel.CSTPisCofinsNumerica"),
                    Extensions.SetAlias("c.CodigoANP", "Combustivel.CodigoANP"),
                    Extensions.SetAlias("c.IdContaContabilCreditoRevenda", "Combustivel.IdContaContabilCreditoRevenda"),
                    Extensions.SetAlias("c.IdContaContabilCreditoConsumo", "Combustivel.IdContaContabilCreditoConsumo"),
                    Extensions.SetAlias("t.Id", "Combustivel.Tipo.Id"),
                    Extensions.SetAlias("t.UnidadeMedida", "Combustivel.Tipo.UnidadeMedida"),
                    Extensions.SetAlias("p.Id", "ClienteConveniado.Id"),
                    Extensions.SetAlias("p.Codigo", "ClienteConveniado.Codigo"),
                    Extensions.SetAlias("p.Nome", "ClienteConveniado.Nome"),
                    Extensions.SetAlias("f.Id", "Funcionario.Id"),
                    Extensions.SetAlias("f.Codigo", "Funcionario.Codigo"),
                    Extensions.SetAlias("f.Nome", "Funcionario.Nome"),
                    Extensions.SetAlias("DivergenciaEncerranteDetectada"));
        }
    }
}
