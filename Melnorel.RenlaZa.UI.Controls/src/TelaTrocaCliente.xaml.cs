/*
 * Shows a read-only summary of a sale (coupon number, net total, client, conveniado, vehicle,
 * driver and odometer) next to a PainelClienteConveniadoVeiculo panel used to enter the new
 * client. AtribuirVenda fills both the panel and the summary. Each summary row, value and title
 * together, is shown only when its data is present and is collapsed otherwise. OK hands completion
 * to the panel, while Cancel raises EventoCancelarClick to the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaTrocaCliente.xaml
    /// </summary>
    public partial class TelaTrocaCliente : UserControl
    {
        public delegate void DelegateEventoCancelarClick();

        public PainelClienteConveniadoVeiculo PainelClienteNovo
        {
            get { return this.painelClienteNovo; }
        }

        #region CONSTRUTOR
        public TelaTrocaCliente()
        {
            InitializeComponent();

            // The driver title is set only here, so the flag must already hold its value when the
            // control is built; AtribuirVenda later changes only its visibility.
            if (Util.HabilitarParticularidadesAeroporto)
                this.textBlockTituloMotorista.Text = "Piloto Atual";
        }
        #endregion

        public event DelegateEventoCancelarClick EventoCancelarClick;

        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            // The event is invoked directly, so the host must attach a handler before the Cancel
            // button can be clicked.
            this.EventoCancelarClick();
        }

        public void AlterarTextoBotaoCancelar(string texto)
        {
            this.textCanc.Text = texto;
        }

        public void AtribuirVenda(Data.Venda venda)
        {
            this.painelClienteNovo.AtribuirVenda(venda);
            // The number is padded to six digits, e.g. 42 becomes "000042"; the total uses the
            // current culture's currency format.
            this.textBlockNumeroCupom.Text = venda.NumeroCOO.ToString("000000");
            this.textBlockValorVenda.Text = venda.ValorTotalLiquido.ToString("c");

            // A code of zero or less counts as no client, the same as a null Cliente.
            if (venda.Cliente != null && venda.Cliente.Codigo > 0)
            {
                this.textBlockNomeCliente.Text = string.Format("{0} - {1}", venda.Cliente.Codigo, venda.Cliente.Nome);
                this.textBlockNomeCliente.Visibility = Visibility.Visible;
                this.textBlockTituloCliente.Visibility = Visibility.Visible;
            }
            else
            {
                this.textBlockNomeCliente.Visibility = Visibility.Collapsed;
                this.textBlockTituloCliente.Visibility = Visibility.Collapsed;
            }

            if (venda.Conveniado != null && venda.Conveniado.Codigo > 0)
            {
                this.textBlockNomeConveniado.Text = string.Format("{0} - {1}", venda.Conveniado.Codigo, venda.Conveniado.Nome);
                this.textBlockNomeConveniado.Visibility = Visibility.Visible;
                this.textBlockTituloNomeConveniado.Visibility = Visibility.Visible;
            }
            else
            {
                this.textBlockNomeConveniado.Visibility = Visibility.Collapsed;
                this.textBlockTituloNomeConveniado.Visibility = Visibility.Collapsed;
            }

            // The plate must stay non-blank after its hyphens are removed, so a plate of only "-"
            // counts as absent. For example, "ABC-1234" with Marca "Fiat" shows "ABC-1234 - Fiat",
            // and with a blank Marca shows just "ABC-1234".
            if (venda.Veiculo != null && !Util.IsNullOrTrimEmpty(venda.Veiculo.Placa) && !Util.IsNullOrTrimEmpty(venda.Veiculo.Placa.Replace("-", "")))
            {
                this.textBlockVeiculo.Text = string.Format("{0}{1}", venda.Veiculo.Placa, Util.IsNullOrTrimEmpty(venda.Veiculo.Marca) ? string.Empty : " - " + venda.Veiculo.Marca);
                this.textBlockVeiculo.Visibility = Visibility.Visible;
                this.textBlockTituloVeiculo.Visibility = Visibility.Visible;
            }
            else
            {
                this.textBlockVeiculo.Visibility = Visibility.Collapsed;
                this.textBlockTituloVeiculo.Visibility = Visibility.Collapsed;
            }

            if (!Util.IsNullOrTrimEmpty(venda.Motorista))
            {
                this.textBlockMotorista.Text = venda.Motorista;
                this.textBlockMotorista.Visibility = Visibility.Visible;
                this.textBlockTituloMotorista.Visibility = Visibility.Visible;
            }
            else
            {
                this.textBlockMotorista.Visibility = Visibility.Collapsed;
                this.textBlockTituloMotorista.Visibility = Visibility.Collapsed;
            }

            // An odometer of zero or less hides the KM row.
            if (venda.Kilometragem > 0)
            {
                this.textBlockKM.Text = venda.Kilometragem.ToString();
                this.textBlockKM.Visibility = Visibility.Visible;
                this.textBlockTituloKM.Visibility = Visibility.Visible;
            }
            else
            {
                this.textBlockKM.Visibility = Visibility.Collapsed;
                this.textBlockTituloKM.Visibility = Visibility.Collapsed;
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // OK raises no event of its own; it only tells the panel to finish its data entry.
            this.painelClienteNovo.ForcarFinalizacaoEntradaDados();
        }
    }
}
