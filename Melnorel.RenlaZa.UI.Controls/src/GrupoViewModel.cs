/*
 * Wraps a Grupo for display in a checkable list. The group's Nome is copied into Name once, at
 * construction. IsChecked is a three-state flag that raises PropertyChanged only when its value
 * actually changes.
 */
using Melnorel.RenlaZa.Data;

using System.Windows;
using System.ComponentModel;


namespace Melnorel.RenlaZa.UI
{
    public class GrupoViewModel : INotifyPropertyChanged
    {
        public GrupoViewModel(Grupo grupo)
        {
            isChecked = false;
            Name = grupo.Nome;
            Grupo = grupo;
        }

        #region Membros

        private bool? isChecked = false;

        #endregion


        #region Propriedades Públicas

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                // Equal values return early, so re-assigning the current state raises no
                // notification. For example, setting false when it is already false notifies
                // nothing.
                if (isChecked == value)
                    return;
                isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        public string Name { get; private set; }

        public Grupo Grupo { get; private set; }

        #endregion


        #region Métodos Públicos

        /// <summary>
        /// Returning Name lets controls that render items through ToString show the group's
        /// description.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }

        #endregion


        #region INotifyPropertyChanged Members

        // Implementation of INotifyPropertyChanged interface.
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion
    }
}
