/*
 * Wraps any object as a grid row with a Selecionado flag that tells WPF bindings about changes
 * through INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    public class ItemGridSelecaoListagem : INotifyPropertyChanged
    {
        public object Objeto { get; set; }
        bool selecionado = false;
        public bool Selecionado
        {
            get { return selecionado; }
            set
            {
                // Setting the current value again returns early, so no event fires.
                if (selecionado == value)
                    return;

                selecionado = value;
                OnPropertyChanged("Selecionado");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            // Copying to a local keeps the null check and the call on the same delegate if a
            // subscriber detaches between them.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
