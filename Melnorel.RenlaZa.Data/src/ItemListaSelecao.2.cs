/*
 * Wraps any object as a selectable list entry with a description and id. Selection changes are
 * announced both through INotifyPropertyChanged and through a separate OnSelectionChanged event.
 */
using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data
{
    public class ItemListaSelecao : INotifyPropertyChanged
    {
        #region Properties
        public string Descricao { get; set; }
        public object Objeto { get; set; }
        public int IdObjeto { get; set; }

        private bool selecionado;
        public bool Selecionado
        {
            get
            {
                return selecionado;
            }
            set
            {
                // Events fire only on a real change, so setting the same value twice raises
                // nothing. PropertyChanged is raised before OnSelectionChanged, which receives the
                // new state and Objeto.
                if (selecionado != value)
                {
                    selecionado = value;
                    OnPropertyChanged("Selecionado");

                    if (OnSelectionChanged != null)
                    {
                        OnSelectionChanged(value, Objeto);
                    }
                }
            }
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        //Delegate Interno
        public delegate void DelegateAtualizarValores(bool objetoSelecionado, object Objeto);
        public event DelegateAtualizarValores OnSelectionChanged;
        #endregion

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this,
                       new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
