/*
 * Wraps any object with a description and a selection flag for a selectable list. Selection
 * changes are announced both through INotifyPropertyChanged and through OnSelectionChanged.
 */
namespace Melnorel.RenlaZa.Data {

    using System.ComponentModel;

    public class ItemListaSelecao : INotifyPropertyChanged {
        public delegate void DelegateAtualizarValores(bool objetoSelecionado, object Objeto);
        public event PropertyChangedEventHandler PropertyChanged;
        public event DelegateAtualizarValores OnSelectionChanged;

        public string Descricao { get; set; }
        public object Objeto { get; set; }
        public int IdObjeto { get; set; }

        private bool selecionado = false;
        public bool Selecionado {
            get {
                return this.selecionado;
            }
            set {
                // Setting the current value again returns early, so neither event fires. On a real
                // change, PropertyChanged is raised before OnSelectionChanged receives the new
                // value and Objeto.
                if (this.selecionado == value)
                    return;

                this.selecionado = value;

                this.OnPropertyChanged("Selecionado");

                if (this.OnSelectionChanged != null)
                    this.OnSelectionChanged(value, this.Objeto);
            }
        }

        protected void OnPropertyChanged(string propertyName) {
            // Copying the handler to a local keeps the null check and the call on the same
            // delegate.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
