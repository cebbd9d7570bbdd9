/*
 * Holds a table name paired with an NHibernate ICriteria, both as settable properties.
 */
using NHibernate;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public class CriteriaTabelaReplicacao
    {
        #region Propriedades
        public string NomeTabela { get; set; }
        public ICriteria Criteria { get; set; }
        #endregion
    }
}
