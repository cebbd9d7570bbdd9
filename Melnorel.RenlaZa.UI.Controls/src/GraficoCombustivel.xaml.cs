/*
 * Shows a gauge of the stock of one fuel against the total tank capacity. AtualizarValores stores
 * the values and computes the percentage, and PrepararApresentacao must be called afterwards to
 * push them onto the gauge and labels. volumeComplementar is only stored and exposed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for GraficoCombustivel.xaml
    /// </summary>
    public partial class GraficoCombustivel : UserControl
    {
        private double porcentagem;
        private double volumeAtual;
        private double volumeComplementar;
        private double capacidadeTotalTanques;
        public Combustivel Combustivel { get; set; }

        public double Porcentagem { get { return porcentagem; } }
        public double VolumeAtual { get { return volumeAtual; } }
        public double VolumeComplementar { get { return volumeComplementar; } }
        public double CapacidadeTotalTanques { get { return capacidadeTotalTanques; } }

        public GraficoCombustivel()
        {
            InitializeComponent();
        }

        public void AtualizarValores(double volumeAtual, double volumeComplementar, double capacidadeTotalTanques, Combustivel combustivel)
        {
            this.Combustivel = combustivel;
            this.volumeAtual = volumeAtual;
            this.volumeComplementar = volumeComplementar;
            this.capacidadeTotalTanques = capacidadeTotalTanques;
            // For example, 3000 in 15000 gives 20. A capacity of 0 gives Infinity or NaN rather
            // than an exception.
            porcentagem = (volumeAtual * 100) / capacidadeTotalTanques;            
        }

        /// <summary>
        /// Clamps the needle to capacity and the percentage to 100, which also changes what
        /// Porcentagem returns afterwards. The volume label still shows the unclamped volume.
        /// Combustivel must be non-null.
        /// </summary>
        public void PrepararApresentacao()
        {
            arcScaleValue.Value = volumeAtual;
            arcScaleMedicaoTanque.EndValue = capacidadeTotalTanques;

            if (arcScaleValue.Value > capacidadeTotalTanques)
                arcScaleValue.Value = capacidadeTotalTanques;

            if (porcentagem > 100)
                porcentagem = 100;

            customLabelPercentual.Text = porcentagem.ToString("0.0") + "%";
            customLabelValor.Text = volumeAtual.ToString("0.0") + " lts";

            TextBlockCombustivel.Text = Combustivel.Descricao;

        }
    }
}
