/*
 * A bindable list of ChequeEmitido objects that has only the parameterless BindingList
 * constructor.
 */
using System.ComponentModel;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public class ListaChequesEmitidos : BindingList<ChequeEmitido>
    {
        public ListaChequesEmitidos() : base()
        {
            
        }
        
    }
}
