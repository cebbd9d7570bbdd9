/*
 * Shows one pump: its number, how many fuelings are pending and the value of the last one. The
 * tooltip holds only the last-fueling text, so each define call replaces it and each remove call
 * clears it. BicosBomba, IndiceBomba and the two status flags are plain state that callers set and
 * read; no logic here uses them. A click on the inner button is raised again as this control's
 * Click event.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Melnorel.RenlaZa.UI
{
	public partial class ControleBomba : UserControl
	{
		#region Variáveis

		public event RoutedEventHandler Click;

		int numeroBomba;
		int quantidadeAbastecimentos;

		/// <summary>
		/// Only stored here; filled and read by the code that hosts the control.
		/// </summary>
		public List<Melnorel.RenlaZa.Data.Bico> BicosBomba;

		#endregion

		#region Construtores

		public ControleBomba()
		{
			InitializeComponent();
		}

		#endregion

		#region Métodos

		public bool ContemBicoStatusDisponivel { get; set; }
		public bool ContemBicoStatusAbastecendo { get; set; }
		public int IndiceBomba { get; set; }

		public int NumeroBomba
		{
			get { return numeroBomba; }
			set
			{ 
				numeroBomba = value;
				textBlockNumeroBomba.Text = value.ToString();      
      
			}
		}

		public int QuantidadeAbastecimentos
		{
			get { return quantidadeAbastecimentos; }
			set
			{
				quantidadeAbastecimentos = value;
				textBlockQtdAbastecimentos.Text = value.ToString();
				// Zero hides the value panel and the count badge; any other value shows them.
				stackPanelValorAbastecimento.Visibility = value == 0 ? Visibility.Collapsed : Visibility.Visible;
				gridNumeroAbastecimentos.Visibility = value == 0 ? Visibility.Collapsed : Visibility.Visible;
			}
		}



		public void DefinirUltimoAbastecimento(Data.AbastecimentoPendente ap)
		{
			textBlockUltimoValor.Visibility = System.Windows.Visibility.Visible;
			// Badge uses fixed two decimals, e.g. 7 shows as "7.00"; the tooltip uses the
			// culture's currency format.
			textBlockUltimoValor.Text = ap.ValorTotal.ToString("0.00");

			this.ToolTip = new TextBlock() { Text = "Último abastecimento:\r\n" + ap.DataHora.ToString() + " - " + ap.ValorTotal.ToString("c"), Foreground = System.Windows.Media.Brushes.Black, FontSize = 16 };
		}

		public void RemoverUltimoAbastecimento()
		{
			textBlockUltimoValor.Visibility = System.Windows.Visibility.Hidden;
			textBlockUltimoValor.Text = string.Empty;

			// Clears the tooltip unconditionally.
			this.ToolTip = null;
		}

		#endregion

		#region Eventos

		private void buttonControleBomba_Click(object sender, RoutedEventArgs e)
		{
			if (this.Click != null) Click(this, new RoutedEventArgs());
		}


		#endregion

      
	}
}
