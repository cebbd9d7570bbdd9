using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaAgrupamentoAbastecimentos.xaml
    /// </summary>
    public partial class TelaAgrupamentoAbastecimentos : UserControl
    {
        /// <summary>
        /// Raised with the original sender and event args, both from a click and from F1.
        /// </summary>
        public event RoutedEventHandler TodosAbastecimentosClick;

        public CampoPesquisa CampoPesquisaBico
        {
            get { return campoPesquisaBico; }
            set { campoPesquisaBico = value; }
        }

        public Button ButtonCancelar
        {
            get { return buttonCancelar; }
            set { buttonCancelar = value; }
        }

        public TelaAgrupamentoAbastecimentos()
        {
            InitializeComponent();
        }

        private void ButtonTodosAbastecimentos_Click(object sender, RoutedEventArgs e)
        {
            if (this.TodosAbastecimentosClick != null)
            {
                this.TodosAbastecimentosClick(sender, e);
            }
        }

        /// <summary>
        /// The Preview event catches F1 from any child control before that child handles it.
        /// Modified presses such as Shift+F1 are ignored.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (this.TodosAbastecimentosClick != null)
                {
                    this.TodosAbastecimentosClick(sender, e);
                }
            }
        }
    }
}
