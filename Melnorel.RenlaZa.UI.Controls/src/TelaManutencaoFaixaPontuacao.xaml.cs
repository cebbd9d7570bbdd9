/*
 * Exposes the input controls of a scoring-range form directly to its owner: the fuel search field,
 * the minimum and maximum quantity boxes, two promotion-specific value boxes and the OK/Cancel
 * bar. The owning code fills and reads values through these properties, since the control keeps no
 * values of its own beyond its XAML elements. AcertarCamposTela picks which of the two
 * promotion-specific boxes is on screen from the promotion type.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Editors;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaManutencaoFaixaPontuacao.xaml
    /// </summary>
    public partial class TelaManutencaoFaixaPontuacao : UserControl
    {
        public BotoesOKCancelar BarraBotoes
        {
            get { return this.barraBotoesOKCancelar; }
        }
        public CampoPesquisa CampoPesquisaCombustivel
        {
            get
            {
                return this.campoPesquisaCombustivel;
            }
        }
        public InfoTextBox TextBoxQtdMinima
        {
            get
            {
                return this.textboxQtdMinima;
            }
        }
        public InfoTextBox TextBoxQtdMaxima
        {
            get
            {
                return this.textboxQtdMaxima;
            }
        }
        public InfoTextBox TextBoxPercentualValeBrinde
        {
            get
            {
                return this.textboxPercentualValeBrinde;
            }
        }
        public InfoTextBox TextBoxPontosPorLTM3ValePontos
        {
            get
            {
                return this.textboxPontosPorLTM3ValePontos;
            }
        }
        public TelaManutencaoFaixaPontuacao()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// ValeBrinde shows the percentage box and its title and collapses the
        /// PontosPorLTM3ValePontos pair; every other promotion type gets the reverse, so one of the
        /// two value boxes is visible at a time.
        /// </summary>
        public void AcertarCamposTela(TiposValePromocao _tipoPromocao)
        {
            if (_tipoPromocao == TiposValePromocao.ValeBrinde)
            {
                textboxPercentualValeBrinde.Visibility = Visibility.Visible;
                textBlockTituloPercentualPontuacaoValeBrinde.Visibility = Visibility.Visible;
                // Collapsed, unlike Hidden, also frees the element's layout space.
                textboxPontosPorLTM3ValePontos.Visibility = Visibility.Collapsed;
                textBlockTituloPontosPorLTM3ValePontos.Visibility = Visibility.Collapsed;
            }
            else
            {
                textboxPercentualValeBrinde.Visibility = Visibility.Collapsed;
                textBlockTituloPercentualPontuacaoValeBrinde.Visibility = Visibility.Collapsed;
                textboxPontosPorLTM3ValePontos.Visibility = Visibility.Visible;
                textBlockTituloPontosPorLTM3ValePontos.Visibility = Visibility.Visible;
            }
        }
    }
}
