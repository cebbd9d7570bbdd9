using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaDivisaoAbastecimentos.xaml
    /// </summary>
    public partial class TelaDivisaoAbastecimentos : UserControl
    {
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

        public InfoTextBox TextBoxNovoValor
        {
            get { return textBoxNovoValor; }
            set { textBoxNovoValor = value; }
        }

        public InfoTextBox TextBoxComplemento
        {
            get { return textBoxComplemento; }
            set { textBoxComplemento = value; }
        }

        public TelaDivisaoAbastecimentos()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hides the information text when the screen is used from inside the system.
        /// </summary>
        public void ConfigurarTelaParaUsoDentroSistema()
        {
            textBlockInformacao.Visibility = Visibility.Collapsed;
        }

        private void ButtonTodosAbastecimentos_Click(object sender, RoutedEventArgs e)
        {
            if (TodosAbastecimentosClick != null)
            {
                TodosAbastecimentosClick(sender, e);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Each key goes to the bar through the preview event, before the focused field sees
            // it, and the bar decides which keys act as shortcuts.
            barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        /// <summary>
        /// A null dispense blanks every display field, clears the new value and drops the nozzle
        /// selection. Otherwise quantity and unit price are shown with three decimals and totals
        /// with two, using the current culture's decimal separator. Complemento starts equal to the
        /// full total, so a total of 50 shows "50.00" in both Valor atual and Complemento. A
        /// non-null dispense leaves the new-value box as it was.
        /// </summary>
        public void SetCamposTela(AbastecimentoPendente abastecimento)
        {
            textBoxCombustivel.Text = abastecimento == null ? string.Empty : abastecimento.Descricao;
            textBoxQuantidade.Text = abastecimento == null ? string.Empty : abastecimento.Quantidade.ToString("0.000");
            textBoxPrecoUnitario.Text = abastecimento == null ? string.Empty : abastecimento.PrecoUnitario.ToString("0.000");
            textBoxValorAtual.Text = abastecimento == null ? string.Empty : abastecimento.ValorTotal.ToString("0.00");
            textBoxComplemento.Text = abastecimento == null ? string.Empty : (abastecimento.ValorTotal).ToString("0.00");
            if (abastecimento == null)
            {
                textBoxNovoValor.Clear();
                campoPesquisaBico.LimparSelecao();
            }
        }
    }
}
