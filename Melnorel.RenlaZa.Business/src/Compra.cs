/*
 * Loads the purchases whose DataMovimento falls within a range of days and groups all their items
 * by CodigoFiscal, returning null when no purchase is found.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class Compra
    {
        /// <summary>
        /// Recupera compras entre datas informadas agrupadas por código fiscal
        /// </summary>
        /// <param name="dataInicial">data inicial informada</param>
        /// <param name="dataFinal">data final informada</param>
        /// <returns>compras do periodo informado, agrupadas por código fiscal, null caso não encontre nada</returns>
        public static IEnumerable<IGrouping<string, ItemCompra>> RecuperarComprasAgrupadas(DateTime dataInicial, DateTime dataFinal)
        {
            // Extends the end date to its last millisecond, so a final date at midnight includes
            // that whole day, up to 23:59:59.999. A final date that already has a time is pushed
            // almost a day further.
            dataFinal = dataFinal.AddDays(1).AddMilliseconds(-1);

            var compras = Sistema.Sessao.QueryOver<RenlaZa.Data.Compra>()
                .Where(c => c.DataMovimento >= dataInicial && c.DataMovimento <= dataFinal)
                .List();

            // No purchases yields null, not an empty grouping.
            if (Util.IsNullOrEmpty(compras)) return null;

            // Items from every purchase are flattened into one list, so a fiscal code used in
            // several purchases forms a single group.
            List<ItemCompra> itensNotaCompra = compras.SelectMany(c => c.Itens).ToList();
            // The grouping is deferred and built each time the result is enumerated, over the list
            // materialised above.
            return itensNotaCompra.GroupBy(i => i.CodigoFiscal);
        }
    }
}
