using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaGraficosMedicaoTanque.xaml
    /// </summary>
    public partial class TelaGraficosMedicaoTanque : UserControl
    {
        #region TelaGraficosMedicaoTanque()
        /// <summary>
        /// Método TelaGraficosMedicaoTanque
        /// </summary>
        public TelaGraficosMedicaoTanque()
        {
            InitializeComponent();
        }
        #endregion

        #region Propriedades

        #region ButtonFechar
        /// <summary>
        /// Propriedade pública que acessa o botão de Fechar para que possa ser clicado na tela 
        /// principal
        /// </summary>
        public Button ButtonFechar
        {
            get { return buttonFechar; }
            set { buttonFechar = value; }
        }
        #endregion

        #region WrapPanelMedicoes
        /// <summary>
        /// Propriedade pública acessando o WrapPanel que contém os controles a serem exibidos na tela 
        /// principal
        /// </summary>
        public WrapPanel WrapPanelMedicoes
        {
            get { return WrapPanelTanques; }
            set { WrapPanelTanques = value; }
        }
        #endregion

        #endregion

        /// <summary>
        /// Evento UserControl_Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Set on Loaded, once the named scroll viewer exists. Focusing the viewer lets
            // keyboard scrolling work right away.
            KineticBehaviour.SetHandleKineticScrolling(scrollViewerMedicoes,true);

            FocusHelper.Focus(scrollViewerMedicoes);
        }

        #region ExibirInformacoesConsultaEstoqueTanques(ConsultaMedicaoFisica consultaMedicaoFisica, bool consultaMedicaoAnterior)
        /// <summary>
        /// Exibe informações da consulta efetuada. 
        /// </summary>
        /// <param name="consultaMedicaoFisica">Instância da classe ConsultaMedicaoFisica</param>
        /// <param name="consultaMedicaoAnterior">Indica se a consulta foi de medição encerrada anteriormente</param>
        public void ExibirInformacoesConsultaEstoqueTanques(ConsultaMedicaoFisica consultaMedicaoFisica, bool consultaMedicaoAnterior)
        {
            // Always filled in, as "dd/MM/yyyy às HH:mm:ss" of the reading's end time.
            textBlockDataHoraMedicao.Text = consultaMedicaoFisica.DataHoraTerminoLeitura.ToString("dd/MM/yyyy") + " às " + consultaMedicaoFisica.DataHoraTerminoLeitura.ToString("HH:mm:ss");

            // The movement and kind panels start Collapsed and are only ever made visible here,
            // never collapsed again.
            if (consultaMedicaoAnterior)
            {
                stackPanelDataMovimento.Visibility = Visibility.Visible;
                // With Turno 2 and NumeroPDV 3 this gives "Data de movimento: dd/MM/yyyy - Turno 2
                // - PDV 3". A zero or negative NumeroPDV leaves out the PDV part.
                textBlockDataMovTurnoPDV.Text = string.Format("Data de movimento: {0:dd/MM/yyyy} - Turno {1}{2}",
                    consultaMedicaoFisica.DataMovimento, consultaMedicaoFisica.Turno,
                    consultaMedicaoFisica.NumeroPDV > 0 ?
                        " - PDV " + consultaMedicaoFisica.NumeroPDV.ToString() : string.Empty);

                stackPanelTipoMedicao.Visibility = Visibility.Visible;
                textBlockTipoMedicao.Text = consultaMedicaoFisica.DescricaoTipoMedicao;

                // The same non-positive NumeroPDV that hides the PDV part adds this suffix to the
                // kind text.
                if (consultaMedicaoFisica.NumeroPDV <= 0)
                    textBlockTipoMedicao.Text += " (Lançada no PFWin)";
            }
        }
        #endregion

        #region AcertarTamanhoTela(bool visualizacaoPorTanques)
        /// <summary>
        /// Função que acerta o tamanho da tela dependendo do tamanho da área de exibição dos controles
        /// </summary>
        /// <param name="visualizacaoPorTanques"></param>
        public void AcertarTamanhoTela(bool visualizacaoPorTanques)
        {
            // Both views are capped at 800 wide. The tank view is 130 shorter (410 against 540).
            if (visualizacaoPorTanques)
            {
                scrollViewerMedicoes.MaxWidth = 800;
                scrollViewerMedicoes.MaxHeight = 410;
            }
            else
            {
                scrollViewerMedicoes.MaxWidth = 800;
                scrollViewerMedicoes.MaxHeight = 540;
            }

            // Layout is forced at once only in development mode. Otherwise the new limits apply on
            // the next layout pass.
            if (Sistema.ModoDesenvolvimento)
                this.UpdateLayout();
        }
        #endregion
    }
}
