/*
 * A BindingList of ConexaoBancoDados, giving database connection entries change notifications for
 * data binding.
 */
using System.ComponentModel;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public class ListaDadosConexaoBancoDados : BindingList<ConexaoBancoDados>
    {
        public ListaDadosConexaoBancoDados() { }
    }
}
