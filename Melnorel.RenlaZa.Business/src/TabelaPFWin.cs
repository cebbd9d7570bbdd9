/*
 * Table name plus its column names; null Campos means columns not yet loaded.
 */
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class TabelaPFWin
    {
        public string Nome { get; set; }
        public List<string> Campos { get; set; }
    }
}
