/*
 * Loads the purchases whose movement date falls in a day range and returns all their items grouped
 * by fiscal code.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Business
{
    public class Compra
    {
        public static IEnumerable<IGrouping<string, ItemCompra>> RecuperarComprasAgrupadas(DateTime dataInicial, DateTime dataFinal)
        {
            // Widens the end date to the last millisecond of that day, so an end date at midnight
            // still includes every purchase made later on that day.
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);
            var compras = Sistema.Sessao.QueryOver<Data.Compra>()
                .Where(c => c.DataMovimento >= dataInicial && c.DataMovimento <= dataFinal).List();
            // With no purchases this returns null, not an empty grouping, so callers must check
            // for null.
            if (compras.IsNullOrEmpty()) return null;

            var listaNaoAgrupada = compras.SelectMany(c=>c.Itens).ToList();
            return listaNaoAgrupada.GroupBy(i => i.CodigoFiscal);
        }
    }
}
