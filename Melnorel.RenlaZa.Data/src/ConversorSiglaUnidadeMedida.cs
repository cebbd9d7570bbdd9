/*
 * Maps a unit-of-measure id to its abbreviation through a process-wide dictionary that other code
 * must fill, and answers "UN" whenever the dictionary is unset or lacks the id.
 */
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Linq;
using System.Collections.Generic;
namespace Melnorel.RenlaZa.Data
{
    public static class ConversorSiglaUnidadeMedida
    {
        #region | CAMPOS  |
        public static Dictionary<int, string> UnidadesMedidaProduto;
        #endregion
        #region | MÉTODOS |
        public static string ObterSigla(int idUnidadeMedida)
        {
            if ((UnidadesMedidaProduto == null) || (!UnidadesMedidaProduto.ContainsKey(idUnidadeMedida)))
                return "UN";

            return UnidadesMedidaProduto[idUnidadeMedida];
        }
        #endregion
    }
}
