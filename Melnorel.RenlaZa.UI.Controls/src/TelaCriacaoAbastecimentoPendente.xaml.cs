/*
 * Exposes the screen's named child controls as public properties so hosting code can configure
 * them and read their input. These are a CampoPesquisa field, three InfoTextBox entries for preço,
 * quantidade and valor, an OK/Cancel bar and a unit text block. The control has no logic beyond
 * loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI {
    /// <summary>
    /// Interaction logic for TelaCriacaoAbastecimentoPendente.xaml
    /// </summary>
    public partial class TelaCriacaoAbastecimentoPendente : UserControl {

        public CampoPesquisa CampoPesquisaBico
        {
            get { return campoPesquisaBico; }
            // Each setter only reassigns the generated field; the element placed by the markup
            // stays in the visual tree.
            set { campoPesquisaBico = value; }
        }

        public InfoTextBox InfoTextBoxPreco
        {
            get { return textBoxPreco; }
            set { textBoxPreco = value; }
        }

        public InfoTextBox InfoTextBoxQuantidade
        {
            get { return textBoxQuantidade; }
            set { textBoxQuantidade = value; }
        }

        public InfoTextBox InfoTextBoxValor
        {
            get { return textBoxValor; }
            set { textBoxValor = value; }
        }

        public BotoesOKCancelar BarraBotoesOKCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }

        public TextBlock TextBlockUnidadeMedida
        {
            get { return textBlockUnidadeMedida; }
            set { textBlockUnidadeMedida = value; }
        }

        public TelaCriacaoAbastecimentoPendente() {
            InitializeComponent();
        }
    }
}
