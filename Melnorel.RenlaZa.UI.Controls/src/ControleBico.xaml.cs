/*
 * Shows one nozzle on screen: its number, how many fuelings are pending, the value of the last
 * one, and a status alert with a tooltip. AlterarSituacao sets the alert icon and tooltip for each
 * status. It also grows or shrinks the grid through two-second animations, and the abastecendo
 * flag records whether the enlarged size was last requested. The ToolTip is shared between status
 * messages and the last-fueling message. The mostrandoToolTipStatus flag makes a status message
 * win, so the last-fueling methods leave the tooltip alone while a status is shown. A click on the
 * inner button is raised again as the control's own Click event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for ControleBico.xaml
	/// </summary>
	public partial class ControleBico : UserControl
	{
		public event RoutedEventHandler Click;

		// Situação do bico no momento
		public SituacoesBico? Situacao = null;

		/// <summary>
		/// True while ToolTip holds a message built by AlterarSituacao; while true, last-fueling
		/// updates do not touch the tooltip.
		/// </summary>
		bool mostrandoToolTipStatus = false;

		public ControleBico()
		{
			InitializeComponent();
		}

		public void DefinirUltimoAbastecimento(Data.AbastecimentoPendente ap)
		{
			textUltimoValor.Visibility = System.Windows.Visibility.Visible;
			// Fixed two decimals on the badge, e.g. 12.5 shows as "12.50"; the tooltip uses the
			// current culture's currency format.
			textUltimoValor.Text = ap.ValorTotal.ToString("0.00");

			if (!mostrandoToolTipStatus)
				this.ToolTip = new TextBlock() { Text = "Último abastecimento:\r\n" + ap.DataHora.ToString() + " - " + ap.ValorTotal.ToString("c"), Foreground = System.Windows.Media.Brushes.Black, FontSize = 16 };
		}

		public void RemoverUltimoAbastecimento()
		{
			textUltimoValor.Visibility = System.Windows.Visibility.Hidden;
			textUltimoValor.Text = string.Empty;

			if (!mostrandoToolTipStatus)
				this.ToolTip = null;
		}

		int quantidadeAbastecimentos;
		public int QuantidadeAbastecimentos {
			get
			{
				return quantidadeAbastecimentos;
			}
			set
			{
				quantidadeAbastecimentos = value;
				textAbastecimentos.Text = value.ToString();
				// Zero hides both the value panel and the count badge; any other value, negatives
				// included, shows them.
				stackPanelValorAbastecimento.Visibility = value == 0 ? Visibility.Collapsed : Visibility.Visible;
				gridNumeroAbastecimentos.Visibility = value == 0 ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		int numeroBico;
		public int NumeroBico
		{
			get
			{
				return numeroBico;
			}
			set
			{
				numeroBico = value;
				textBomba.Text = value.ToString();
				textBomba.Foreground = System.Windows.Media.Brushes.White;
			}
		}

		public void AlterarSituacao(SituacoesBico _situacao)
		{
			// Repeating the current status returns early, so the tooltip is not rebuilt and the
			// grow animation is not restarted.
			if (Situacao.HasValue && Situacao == _situacao) return;
			Situacao = _situacao;
			// Clears only a tooltip that this method set; a last-fueling tooltip survives unless a
			// case below replaces it.
			if (mostrandoToolTipStatus) this.ToolTip = null;
			mostrandoToolTipStatus = false;

			switch (_situacao)
			{
				case SituacoesBico.SemComunicacao:    
					imageAlertaStatusBico.Visibility = Visibility.Visible;
					this.ToolTip = new TextBlock() { Text = "Bico " + NumeroBico.ToString() + " sem comunicação", Foreground = System.Windows.Media.Brushes.Black, FontSize = 16 };
					mostrandoToolTipStatus = true;
					break;

				case SituacoesBico.ForaDoAr:
					imageAlertaStatusBico.Visibility = Visibility.Visible;
					this.ToolTip = new TextBlock() { Text = "Bico " + NumeroBico.ToString() + " fora do ar", Foreground = System.Windows.Media.Brushes.Black, FontSize = 16 };
					mostrandoToolTipStatus = true;
					break;
 
				case SituacoesBico.Parcial:    
					imageAlertaStatusBico.Visibility = Visibility.Hidden;
					break;

				// Fechamento shows the same alert and "fora do ar" text as ForaDoAr.
				case SituacoesBico.Fechamento:
					imageAlertaStatusBico.Visibility = Visibility.Visible;
					this.ToolTip = new TextBlock() { Text = "Bico " + NumeroBico.ToString() + " fora do ar", Foreground = System.Windows.Media.Brushes.Black, FontSize = 16 };
					mostrandoToolTipStatus = true;
					break;    

				case SituacoesBico.Abastecendo:
					imageAlertaStatusBico.Visibility = Visibility.Hidden;
					aumentarBico();
					break;

				case SituacoesBico.AbastecimentoFinalizado:
					imageAlertaStatusBico.Visibility = Visibility.Hidden;
					if (abastecendo) diminuirBico();
					break;

				default:
					imageAlertaStatusBico.Visibility = Visibility.Hidden;
					break;
			}    

			// Any status other than Abastecendo returns an enlarged control to its normal size.
			// For AbastecimentoFinalizado the case above already shrank it and cleared
			// abastecendo, so it is not animated twice.
			if ((_situacao != SituacoesBico.Abastecendo) && (abastecendo))
				diminuirBico();
		}

		/// <summary>
		/// Set by aumentarBico and cleared by diminuirBico; AlterarSituacao reads it to decide
		/// whether to shrink.
		/// </summary>
		bool abastecendo = false;

		private void aumentarBico()
		{
			// One animation object drives both sizes: width goes to 68, then To is changed so
			// height goes to 96, each over 2 seconds from the current size.
			DoubleAnimation animacao = new DoubleAnimation();
			animacao.To = 68;
			animacao.Duration = TimeSpan.FromSeconds(2);

			gridControleBico.BeginAnimation(Grid.WidthProperty, animacao);
			animacao.To = 96;
			gridControleBico.BeginAnimation(Grid.HeightProperty, animacao);

			abastecendo = true;
		}

		private void diminuirBico()
		{
			// Returns the grid to 50 wide by 68 high over 2 seconds.
			DoubleAnimation animacao = new DoubleAnimation();
			animacao.To = 50;
			animacao.Duration = TimeSpan.FromSeconds(2);

			gridControleBico.BeginAnimation(Grid.WidthProperty, animacao);
			animacao.To = 68;
			gridControleBico.BeginAnimation(Grid.HeightProperty, animacao);

			abastecendo = false;
		}

		/// <summary>
		/// Maps a fuel type to its display name; any type not listed gives an empty string.
		/// </summary>
		private string obterNomeCombustivel(TiposCombustivel tipoCombustivel)
		{
			switch (tipoCombustivel)
			{
				case TiposCombustivel.TipoCombustivelGasolina:
					return "Gasolina";

				case TiposCombustivel.TipoCombustivelEtanol:
					return "Etanol";

				case TiposCombustivel.TipoCombustivelDiesel:
					return "Diesel";

				case TiposCombustivel.TipoCombustivelGNV:
					return "GNV";

				default:
					return string.Empty;
			}
		}

		private void buttonControleBico_Click(object sender, RoutedEventArgs e)
		{
			// Raised with this control as sender and fresh arguments, so handlers do not see the
			// inner button.
			if (this.Click != null) Click(this, new RoutedEventArgs());
		}
	}
}
