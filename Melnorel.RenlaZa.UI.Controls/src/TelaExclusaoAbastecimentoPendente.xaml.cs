using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI {
    /// <summary>
    /// Interaction logic for TelaExclusaoAbastecimentoPendente.xaml
    /// </summary>
    public partial class TelaExclusaoAbastecimentoPendente : UserControl {

        public CampoPesquisa CampoPesquisaBico
        {
            get { return campoPesquisaBico; }
            set { campoPesquisaBico = value; }
        }

        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }

        public event RoutedEventHandler TodosAbastecimentosClick;

        public TelaExclusaoAbastecimentoPendente() {
            InitializeComponent();
        }

        private void ButtonTodosAbastecimentos_Click(object sender, RoutedEventArgs e) {
            if (TodosAbastecimentosClick != null)
            {
                // The button's own sender and args are passed on unchanged.
                TodosAbastecimentosClick(sender, e);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels, so F1 is seen before any child handles it. F1 raises the event
        /// with the KeyEventArgs but does not mark it handled. F1 with a modifier, like any other
        /// key, goes to TratarTeclaAtalho.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.F1 && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                if (TodosAbastecimentosClick != null)
                {
                    TodosAbastecimentosClick(sender, e);
                }
                return;
            }
            else
                barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }
    }
}
