/*
 * Looks up sales made on smart POS terminals through the shared NHibernate session Sistema.Sessao.
 * Each method can first clear that session so entities cached from earlier work are not returned.
 * Single-sale lookups left-join the fiscal document, so sales without one still match. They then
 * return the result with its proxies resolved to a depth of 6.
 */
using System;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using System.Collections.Generic;
using System.Web.UI;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public static class VendaSmartPos
    {
        public static Data.Venda ObterVendaPorId(String codigoVenda, Boolean limparSessao)
        {
            if (limparSessao)
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // codigoVenda is parsed with Int64.Parse, so a non-numeric or empty code throws before
            // the query runs.
            var vendaAlias = Sistema.Sessao.CreateCriteria<Data.Venda>("v").CreateAlias("DocumentoFiscal", "doc", NHibernate.SqlCommand.JoinType.LeftOuterJoin, Restrictions.EqProperty("v.DocumentoFiscal.Id", "doc.Id"))
                .Add(Restrictions.IdEq(Int64.Parse(codigoVenda)));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, vendaAlias, 6);
        }

        public static Data.Venda ObterVendaPorVendaSmartPosId(String codigoVenda, Boolean limparSessao, Boolean receipt)
        {
            if (limparSessao)
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // Without receipt, the newest sale with that smart id is returned. The search only
            // looks back to midnight at the start of yesterday, and a miss returns null.
            if (!receipt)
            {
                var receiptAux =  Sistema.Sessao.QueryOver<Data.Venda>()
                    .OrderBy(x => x.DataHoraInicioOperacaoCPU).Desc
                    .Where(v => v.IdVendaSmart == codigoVenda && v.DataHoraInicioOperacaoCPU >= DateTime.Today.Subtract(TimeSpan.FromDays(1)))
                    .Take(1)
                    .SingleOrDefault();

                return receiptAux;
            }

            // With receipt there is no time limit, and every sale with that smart id matches the
            // criteria.
            var vendaAlias = Sistema.Sessao.CreateCriteria<Data.Venda>("v").CreateAlias("DocumentoFiscal", "doc", NHibernate.SqlCommand.JoinType.LeftOuterJoin, Restrictions.EqProperty("v.DocumentoFiscal.Id", "doc.Id"))
                .Add(Restrictions.Eq("IdVendaSmart", codigoVenda))
                .AddOrder(Order.Desc("DataHoraInicioOperacaoCPU"))
                .SetMaxResults(1);

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, vendaAlias, 6);
        }

        /// <summary>
        /// Returns the sales from one terminal that have a non-empty smart id, a fiscal document
        /// and a CPU start time, and whose till has StatusNumerico 0, newest first.
        /// </summary>
        public static IList<Data.Venda> ObterTodasVendas(Int32 numeroTerminal, Boolean limparSessao)
        {
            if (limparSessao)
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            try
            {
                Data.Caixa caixaAlias = null;
                var r = Sistema.Sessao.QueryOver<Data.Venda>()
                    .Where(s => s.IdVendaSmart != null && s.IdVendaSmart != string.Empty && s.DocumentoFiscal != null && s.DataHoraInicioOperacaoCPU != null && s.IdSmartPos == numeroTerminal)
                    .OrderBy(v => v.DataHoraInicioOperacaoCPU).Desc
                    .JoinQueryOver<Data.Caixa>(v => v.Caixa, () => caixaAlias)
                    .Where(c => c.StatusNumerico == 0);
                return r
                .List();
            }
            catch (Exception ex)
            {
                // Any query failure returns null instead of a list. The message is logged only in
                // the POS WiFi app.
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos(ex.Message);
                return null;
            }
        }
    }
}
