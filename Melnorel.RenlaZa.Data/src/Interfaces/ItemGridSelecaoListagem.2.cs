/*
 * Wraps one row object of a selection grid with a checked flag that raises PropertyChanged, so a
 * bound grid updates when the flag changes.
 */
using System;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    using System;
    using System.ComponentModel;

    public class ItemGridSelecaoListagem : INotifyPropertyChanged
    {
        /// <summary>
        /// Objeto que representa a linha 
        /// </summary>
        public Object Objeto
        { get; set; }

        private bool selecionado;
        public bool Selecionado
        {
            get
            {
                return selecionado;
            }
            set
            {
                // Assigning the current value returns early, so no event fires for a no-op.
                if (selecionado == value)
                    return;

                selecionado = value;
                OnPropertyChanged("Selecionado");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(String propertyName)
        {
            // Copying the handler to a local means a handler removed between the null check and
            // the call cannot cause a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
