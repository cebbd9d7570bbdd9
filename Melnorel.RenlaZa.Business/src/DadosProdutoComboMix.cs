/*
 * Holds a product's id, description and quantity as plain settable values, with no behaviour.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Linq;


namespace Melnorel.RenlaZa.Business
{
    public class DadosProdutoComboMix
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public int Quantidade { get; set; }


    }
}
