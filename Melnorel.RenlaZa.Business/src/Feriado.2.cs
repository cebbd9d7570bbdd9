/*
 * Plain data holder: a long id, description text, a type, and day, month, year as integers.
 */
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class Feriado
    {
        public long Id { get; set; }
        public string Descricao { get; set; }
        public TipoFeriado Tipo { get; set; }
        public int Dia { get; set; }
        public int Mes { get; set; }
        public int Ano { get; set; }
    }
}
