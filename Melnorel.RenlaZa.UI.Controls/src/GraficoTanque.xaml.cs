/*
 * Draws one tank as a percentage, volume, capacity and caption, with a coloured fill that animates
 * to the stock level. AtualizarValores stores the data and hooks Loaded, and drawing happens once
 * the control has loaded, when the element heights are known. PreencherDadosGrafico can also be
 * called directly, but does nothing before the control has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for GraficoTanque.xaml
    /// </summary>
    public partial class GraficoTanque : UserControl
    {
        private double porcentagem;
        private double volumeAtual;
        private double volumeComplementar;
        public Tanque Tanque;
        public Combustivel Combustivel;

        double alturaGraficoValorOriginal = 0;

        public GraficoTanque()
        {
            InitializeComponent();
        }
        public double Porcentagem { get { return porcentagem; } }
        public double VolumeAtual { get { return volumeAtual; } }
        public double VolumeComplementar { get { return volumeComplementar; } }

        public void AtualizarValores(double volumeAtual, double volumeComplementar, Combustivel combustivel, Tanque tanque)
        {
            this.volumeAtual = volumeAtual;
            this.volumeComplementar = volumeComplementar;
            this.Combustivel = combustivel;
            this.Tanque = tanque;
			// Each call adds another Loaded subscription.
			this.Loaded += new RoutedEventHandler(GraficoTanque_Loaded);
        }

        private void GraficoTanque_Loaded(object sender, RoutedEventArgs e)
        {
            alturaGraficoValorOriginal = BorderPreenchimentoTanque.ActualHeight;
            PreencherDadosGrafico();
        }

        public void PreencherDadosGrafico()
        {

            // ActualHeight is 0 before layout, so the fill can only be computed after loading.
            if (!this.IsLoaded) return;

            // Capacity comes from the tank type; a value of 0 makes the percentage Infinity, which
            // is then clamped to 100, or NaN when the volume is also 0.
            double capacidadeTotal = Tanque.Tipo.CapacidadeTratada;

            porcentagem = (volumeAtual * 100) / capacidadeTotal;
            if (porcentagem > 100)
                porcentagem = 100;
           
            TextBlockPorcentagem.Text = porcentagem.ToString("0.0") + "%";
            TextBlockVolumeAtual.Text = volumeAtual.ToString("0.0") + " litros";
            TextBlockCapacidade.Text = capacidadeTotal.ToString() + " L";
            TextBlockTanque.Text = string.Format("{0} - {1}", Tanque.Codigo, Combustivel.Descricao);

            // The fuel type id is cast to the enum, and any id outside the four named types uses
            // the CorTanqueOutros brush.
            TiposCombustivel tipoCombustivel = (TiposCombustivel)Combustivel.Tipo.Id;
            if (tipoCombustivel == TiposCombustivel.Gasolina)
                BorderPreenchimentoTanque.Background = FindResource("CorTanqueGasolina") as LinearGradientBrush;
            else if (tipoCombustivel == TiposCombustivel.Etanol)
                BorderPreenchimentoTanque.Background = FindResource("CorTanqueEtanol") as LinearGradientBrush;
            else if (tipoCombustivel == TiposCombustivel.Diesel)
                BorderPreenchimentoTanque.Background = FindResource("CorTanqueDiesel") as LinearGradientBrush;
            else if(tipoCombustivel == TiposCombustivel.GNV)
                BorderPreenchimentoTanque.Background = FindResource("CorTanqueGNV") as LinearGradientBrush;
            else
                BorderPreenchimentoTanque.Background = FindResource("CorTanqueOutros") as LinearGradientBrush;

            // Animates the panel to the unfilled share of the border height over 1.5 s. For
            // example, a height of 200 at 25% gives altura 50, and the panel animates to 150.
            double altura = BorderPreenchimentoTanque.ActualHeight * (porcentagem / 100);

            DoubleAnimation fillingHeightAnimation = new DoubleAnimation(BorderPreenchimentoTanque.ActualHeight - altura, TimeSpan.FromSeconds(1.5));
            StackPanelControlePreenchimento.BeginAnimation(StackPanel.HeightProperty, fillingHeightAnimation);
        }
    }
}
