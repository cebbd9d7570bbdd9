/*
 * Models one node of a tree of access permissions shown with three-state check boxes. AddChild
 * links nodes and records the parent. Setting IsChecked pushes a definite value down to every
 * descendant, then asks the parent to recompute its own state from its children. That
 * recomputation can ripple up to the root. A parent whose children disagree becomes null, which
 * shows as indeterminate.
 */
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using System.ComponentModel;


namespace Melnorel.RenlaZa.UI
{
    public class PermissaoAcessoViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Assigned by AddChild or Initialize. It stays null for a root, where upward propagation
        /// stops.
        /// </summary>
        private PermissaoAcessoViewModel parent;
        private bool? isChecked = false;

        #endregion



        #region Constructors

        public PermissaoAcessoViewModel(PermissaoAcesso permissaoAcesso)
        {
            this.PermissaoAcesso = permissaoAcesso;
            this.Name = permissaoAcesso.Descricao;
            this.Children = new List<PermissaoAcessoViewModel>();
        }

        #endregion





        #region Public Properties

        /// <summary>
        /// Returns true if this node is selected via the cb.
        /// </summary>
        public bool? IsChecked
        {
            get { return this.isChecked; }
            set { this.SetIsChecked(value, true, true); }
        }

        public List<PermissaoAcessoViewModel> Children
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns true if the node is initial selected via the cb.
        /// </summary>
        public bool IsInitiallySelected
        {
            get;
            private set;
        }

        /// <summary>        
        /// Returns the descrição da permissaoacesso contida no nó
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>        
        /// Returns the permissaoacesso contido no nó
        /// </summary>
        public PermissaoAcesso PermissaoAcesso
        {
            get;
            private set;
        }




        #endregion // Public Properties




        #region Public Methods

        public void AddChild(PermissaoAcessoViewModel child)
        {
            child.parent = this;
            this.Children.Add(child);
        }


        #endregion  // Public Methods







        #region Private Methods

        /// <summary>
        /// Children are updated with updateParent false, so no child triggers a parent recount
        /// partway through the loop. The parent is checked once, after every child holds the new
        /// value, and this node's PropertyChanged is raised last.
        /// </summary>
        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // The early return on an unchanged value is what ends the up-and-down propagation. A
            // node reached again with the same state does nothing.
            if (value == this.isChecked)
                return;

            this.isChecked = value;

            if (updateChildren)
                if (this.isChecked.HasValue)
                    this.Children.ForEach(c => c.SetIsChecked(value, true, false));
            if (updateParent)
                if (this.parent != null)
                    this.parent.VerifyCheckState();

            OnPropertyChanged("IsChecked");
        }


        /// <summary>
        /// Takes the first child's state and switches to null at the first child that differs. For
        /// example, children true, true give true, and true, false give null. With no children the
        /// state stays null.
        /// </summary>
        private void VerifyCheckState()
        {
            bool? state = null;

            for (int i = 0; i < this.Children.Count; ++i)
            {
                bool? current = this.Children[i].IsChecked;

                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }

            // updateChildren is false here, because pushing the computed state down would
            // overwrite the children's mixed states. updateParent continues the ripple toward the
            // root.
            this.SetIsChecked(state, false, true);
        }


        private void Initialize()
        {
            foreach (PermissaoAcessoViewModel child in this.Children)
            {
                child.parent = this;
                child.Initialize();
            }
        }


        #endregion // Private Methods






        #region INotifyPropertyChanged Members

        private void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }


        public event PropertyChangedEventHandler PropertyChanged;


        #endregion // INotifyPropertyChanged Members






    }
}
