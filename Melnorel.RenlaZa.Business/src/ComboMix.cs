/*
 * Reads ComboMix promotions through the shared NHibernate session Sistema.Sessao: lookup by id, a
 * list of the combos valid right now, and a search by code or partial description. RecuperarPorId
 * returns null for a combo whose ValorTotalComboCustomizado is zero or negative, and GetList
 * leaves such combos out and returns null instead of an empty list. The search applies neither the
 * value filter nor the date filter.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class ComboMix
    {
        public static RenlaZa.Data.ComboMix RecuperarPorId(int id)
        {
            var consulta = Sistema.Sessao.CreateCriteria<RenlaZa.Data.ComboMix>().Add(Restrictions.IdEq(id));
            var combo = DAO.UnproxyTree<RenlaZa.Data.ComboMix>(consulta.UniqueResult<RenlaZa.Data.ComboMix>());

            // A combo that exists but has a zero or negative custom total is treated as not found.
            if (combo != null && (combo.ValorTotalComboCustomizado <= 0))
            {
                combo = null;
            }

            return combo;
        }

        public static System.Collections.Generic.List<RenlaZa.Data.ComboMix> GetList()
        {
            var consulta = Sistema.Sessao.CreateCriteria<RenlaZa.Data.ComboMix>();

            // Sorts ascending by Descricao in the query, and the in-memory filter below keeps that
            // order.
            consulta.AddOrder(new Order("Descricao", true));

            System.Collections.Generic.IList<RenlaZa.Data.ComboMix> resultado = consulta.List<RenlaZa.Data.ComboMix>();

            // All combos are loaded and then filtered in memory against the current local time. A
            // missing date becomes DateTime.MinValue, so a combo with no start date passes the
            // start check and one with no end date never passes the end check.
            DateTime dataAtual = DateTime.Now;

            // Apenas combos dentro da vigência e sem valores nulos ou iguais a zero serão apresentados
            resultado = resultado.Where(p => (p.DataInicioPromocao.GetValueOrDefault() <= dataAtual &&
                                              p.DataFinalPromocao.GetValueOrDefault() >= dataAtual &&
                                              p.ValorTotalComboCustomizado > 0)).ToList();

            // An empty filtered result is turned into null, so callers must handle null rather
            // than an empty list.
            if (Util.IsNullOrEmpty(resultado)) return null;
            else return resultado.ToList();
        }

        public static System.Collections.Generic.IList<RenlaZa.Data.ComboMix> RecuperaComboMix(string CampoPesquisa, ModosIdentificacaoEntidadeItemVenda identificacaoEntidadePesquisa)
        {
            // A null search text returns null without querying.
            if (CampoPesquisa == null) return null;

            CampoPesquisa = CampoPesquisa.ToUpper();

            System.Collections.Generic.IList<RenlaZa.Data.ComboMix> combos = null;

            // The groups and their items are fetched eagerly by joins, which repeats the combo row
            // once per joined row.
            var consulta = Sistema.Sessao.CreateCriteria<RenlaZa.Data.ComboMix>().SetFetchMode("Grupos", NHibernate.FetchMode.Join)
                    .SetFetchMode("Grupos.Itens", NHibernate.FetchMode.Join);

            // The two restrictions exclude each other. Any other identification mode adds none, so
            // every combo is returned.
            if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.CodigoInterno)
                consulta.Add(Restrictions.IdEq(CampoPesquisa));

            if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.DescricaoParcial)
                consulta.Add(Restrictions.Like("Descricao", CampoPesquisa, NHibernate.Criterion.MatchMode.Anywhere));

            // Collapses the rows repeated by the joins so each combo appears once.
            consulta.SetResultTransformer(NHibernate.Transform.Transformers.DistinctRootEntity);

            combos = consulta.List<RenlaZa.Data.ComboMix>();

            return combos;
        }
    }
}
