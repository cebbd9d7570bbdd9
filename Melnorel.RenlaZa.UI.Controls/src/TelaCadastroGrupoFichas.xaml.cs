/*
 * Collects a start and an end card number plus a remaining-balance option for generating a range
 * of pre-account cards, and passes Gerar and Fechar clicks to the host through events. The host
 * reads the two number boxes and the checkbox itself. The remaining-balance checkbox follows the
 * same visibility rule as the single-card screen: it is hidden for the national client version,
 * and also unless both profiles read exactly "s".
 */
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaCadastroGrupoFichas : UserControl
    {
        public event RoutedEventHandler FecharClick;
        public event RoutedEventHandler GerarClick;

        public TextBox TextBoxNumeroInicial
        {
            get { return this.textBoxNumeroInicialFicha; }
            // The setters only replace the field reference; the box already shown on screen stays
            // in place.
            set { this.textBoxNumeroInicialFicha = value; }
        }

        public TextBox TextBoxNumeroFinal
        {
            get { return this.textBoxNumeroFinalFicha; }
            set { this.textBoxNumeroFinalFicha = value; }
        }

        public CheckBox CheckBoxReservadaSaldoRemanescente
        {
            get { return this.checkBoxReservadaSaldoRemanescente; }
            set { this.checkBoxReservadaSaldoRemanescente = value; }
        }

        public TelaCadastroGrupoFichas()
        {
            InitializeComponent();

            if (Sistema.VersaoClientePadraoNacional)
                this.checkBoxReservadaSaldoRemanescente.Visibility = Visibility.Hidden;
            else
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsaCartaoPreContaNoAutoServicoPosto) != "s"
                    || LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirUtilizarCartaoPreContaSaldoRemanescente) != "s")
                    this.checkBoxReservadaSaldoRemanescente.Visibility = Visibility.Hidden;
            }
        }

        private void buttonGerar_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are passed on only when the host has subscribed; otherwise they do nothing.
            if (GerarClick != null)
                GerarClick(sender, e);
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        private void checkBoxReservadaSaldoRemanescente_Checked(object sender, RoutedEventArgs e)
        {
            acertarDisponibilidadeCheckBoxesFichaReservada();
        }

        private void checkBoxReservadaSaldoRemanescente_Unchecked(object sender, RoutedEventArgs e)
        {
            acertarDisponibilidadeCheckBoxesFichaReservada();
        }

        private void acertarDisponibilidadeCheckBoxesFichaReservada()
        {
            // Enables the checkbox only while it is visible and never disables it, so a hidden box
            // keeps the state it already had.
            if (checkBoxReservadaSaldoRemanescente.Visibility == Visibility.Visible)
                checkBoxReservadaSaldoRemanescente.IsEnabled = true;
        }
    }
}
