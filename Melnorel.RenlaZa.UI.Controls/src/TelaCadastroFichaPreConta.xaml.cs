/*
 * Edits one pre-account card record and switches between a search mode, where only the number box
 * and search button are usable, and a registration mode, where the card fields can be edited and
 * saved. Each button click is passed to the host through the matching public event. The host
 * drives the screen by calling ModoPesquisa and ModoCadastro and by reading or filling the exposed
 * controls. Any field edit sets Alterado, whose first change from false to true enables save and
 * disables delete. When an RFID reader is in use, a card read is copied into the barcode box while
 * that box has focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Editors.Settings;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaCadastroFichaPreConta : UserControl
    {
        /// <summary>
        /// Raised by the search button with buttonPesquisa as sender and null event args, whichever
        /// element was clicked.
        /// </summary>
        public event RoutedEventHandler Search;
        public event RoutedEventHandler IncluirClick;
        public event RoutedEventHandler GravarClick;
        public event RoutedEventHandler ExcluirClick;
        public event RoutedEventHandler FecharClick;
        public event RoutedEventHandler CancelarClick;

        /// <summary>
        /// Each Pode property is true only if its button is both enabled and IsVisible; IsVisible
        /// is also false when this control or any ancestor is not shown, so a check made while the
        /// screen is hidden returns false.
        /// </summary>
        public bool PodeGravar
        {
            get { return this.buttonGravar.IsEnabled && this.buttonGravar.IsVisible; }
        }

        public bool PodeIncluir
        {
            get { return this.buttonIncluir.IsEnabled && this.buttonIncluir.IsVisible; }
        }

        public bool PodeCancelar
        {
            get { return this.buttonCancelar.IsEnabled && this.buttonCancelar.IsVisible; }
        }

        public bool PodeFechar
        {
            get { return this.buttonFechar.IsEnabled && this.buttonFechar.IsVisible; }
        }

        public bool PodeExcluir
        {
            get { return this.buttonExcluir.IsEnabled && this.buttonExcluir.IsVisible; }
        }

        public TextBox TextBoxNumero
        {
            get { return this.textBoxNumeroFicha; }
            // These setters only replace the field this class works with; the control already
            // placed on screen stays there, so later mode changes would act on the new object and
            // not on the visible one.
            set { this.textBoxNumeroFicha = value; }
        }

        public TextBox TextBoxCodigoBarras
        {
            get { return this.textBoxCodigoBarras; }
            set { this.textBoxCodigoBarras = value; }
        }

        public TextBox TextBoxMotivoInativacao
        {
            get { return this.textBoxMotivoInativacao; }
            set { this.textBoxMotivoInativacao = value; }
        }

        public CheckBox CheckBoxAtiva
        {
            get { return this.checkBoxAtiva; }
            set { this.checkBoxAtiva = value; }
        }

        public CheckBox CheckBoxReservadaSaldoRemanescente
        {
            get { return this.checkBoxReservadaSaldoRemanescente; }
            set { this.checkBoxReservadaSaldoRemanescente = value; }
        }

        public RadioButton RadioButtonLivre
        {
            get { return this.radioButtonLivre; }
            set { this.radioButtonLivre = value; }
        }

        public RadioButton RadioButtonConsumoAberto
        {
            get { return this.radioButtonConsumoAberto; }
            set { this.radioButtonConsumoAberto = value; }
        }

        public RadioButton RadioButtonEmEdicaoPDA
        {
            get { return this.radioButtonEmEdicaoPDA; }
            set { this.radioButtonEmEdicaoPDA = value; }
        }

        public RadioButton RadioButtonEmBaixaPDV
        {
            get { return this.radioButtonEmBaixaPDV; }
            set { this.radioButtonEmBaixaPDV = value; }
        }

        public Button ButtonPesquisa
        {
            get { return buttonPesquisa; }
            set { buttonPesquisa = value; }
        }

        /// <summary>
        /// Setting false only clears the flag and leaves the buttons as they are; ModoCadastro and
        /// ModoPesquisa set button states themselves.
        /// </summary>
        public bool Alterado
        {
            get { return this.alterado; }
            set
            {
                // Tem alteração na caixa
                if (!alterado && value)
                {
                    this.buttonExcluir.IsEnabled = (false);
                    this.buttonGravar.IsEnabled = (true);
                }
                this.alterado = value;
            }
        }

        private bool alterado = false;

        public TelaCadastroFichaPreConta()
        {
            InitializeComponent();

            // The remaining-balance checkbox stays visible only outside the national client
            // version and only when both profiles read exactly "s"; for example, "S" or "n" in
            // either one hides it.
            if (Sistema.VersaoClientePadraoNacional)
                this.checkBoxReservadaSaldoRemanescente.Visibility = Visibility.Hidden;
            else
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsaCartaoPreContaNoAutoServicoPosto) != "s"
                    || LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirUtilizarCartaoPreContaSaldoRemanescente) != "s")
                    this.checkBoxReservadaSaldoRemanescente.Visibility = Visibility.Hidden;
            }

            if (Sistema.UtilizaLeitorRFID)
            {
                // Each instance subscribes to the reader event while it is loaded and releases it
                // when unloaded, so every screen receives card reads and none stays referenced.
                this.Loaded += (s, e) =>
                {
                    TelaPDV.EventoInformarLeituraCartaoMagnetico -= TelaPDV_EventoInformarLeituraCartaoMagnetico;
                    TelaPDV.EventoInformarLeituraCartaoMagnetico += TelaPDV_EventoInformarLeituraCartaoMagnetico;
                };
                this.Unloaded += (s, e) =>
                {
                    TelaPDV.EventoInformarLeituraCartaoMagnetico -= TelaPDV_EventoInformarLeituraCartaoMagnetico;
                };
            }

            // Limits typing in the barcode box to the configured card code length; a value of 0
            // means no length limit for a WPF TextBox.
            int tamanhoCodigo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CodigoCartao));
            this.textBoxCodigoBarras.MaxLength = tamanhoCodigo;
        }

        private void TelaPDV_EventoInformarLeituraCartaoMagnetico(String codigoCartao)
        {
            // Reads that arrive while the box is disabled or unfocused are dropped, so a card read
            // in search mode changes nothing.
            if (textBoxCodigoBarras.IsEnabled && textBoxCodigoBarras.IsFocused)
            {
                // Raises the limit to the card's length when needed, e.g. a limit of 10 and a
                // 16-character card gives 16; the limit is never lowered here. Assigning Text then
                // raises TextChanged, which marks the form as changed.
                if (textBoxCodigoBarras.MaxLength < codigoCartao.Length)
                    textBoxCodigoBarras.MaxLength = codigoCartao.Length;

                textBoxCodigoBarras.Text = codigoCartao;
            }
        }

        private void buttonIncluir_Click(object sender, RoutedEventArgs e)
        {
            // Each click handler passes on the original sender and args only when the host has
            // subscribed; otherwise the click does nothing.
            if (IncluirClick != null)
                IncluirClick(sender, e);
        }

        private void buttonGravar_Click(object sender, RoutedEventArgs e)
        {
            if (GravarClick != null)
                GravarClick(sender, e);
        }

        private void buttonExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (ExcluirClick != null)
                ExcluirClick(sender, e);
        }

        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (CancelarClick != null)
                CancelarClick(sender, e);
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        /// <summary>
        /// With novo true there is no saved record yet, so delete stays disabled; for an existing
        /// record it is enabled. Save starts disabled in both cases and is turned on by the first
        /// change through Alterado.
        /// </summary>
        public void ModoCadastro(bool novo)
        {
            buttonPesquisa.IsEnabled = false;

            this.buttonIncluir.Visibility = Visibility.Hidden;
            this.buttonGravar.Visibility = Visibility.Visible;
            this.buttonCancelar.Visibility = Visibility.Visible;
            this.buttonExcluir.Visibility = Visibility.Visible;
            this.buttonFechar.Visibility = Visibility.Hidden;

            if (novo)
                this.buttonExcluir.IsEnabled = false;
            else
                this.buttonExcluir.IsEnabled = true;
            this.buttonGravar.IsEnabled = false;

            // The number is the key chosen in search mode, so it is locked while the other fields
            // open for editing.
            this.textBoxNumeroFicha.IsEnabled = false;
            this.TextBoxCodigoBarras.IsEnabled = true;
            this.RadioButtonLivre.IsEnabled = true;
            this.RadioButtonEmEdicaoPDA.IsEnabled = true;
            this.radioButtonEmBaixaPDV.IsEnabled = true;
            this.radioButtonConsumoAberto.IsEnabled = true;
            // checkBoxAtiva is enabled before it is checked below, because checkBoxAtiva_Checked
            // ignores changes while the box is disabled; after ModoPesquisa left it unchecked,
            // checking it for a new record hides the reason panel and sets Alterado, which enables
            // save at once.
            this.CheckBoxAtiva.IsEnabled = true;
            this.TextBoxMotivoInativacao.IsEnabled = true;
            acertarDisponibilidadeCheckBoxesFichaReservada();

            if (novo) { this.checkBoxAtiva.IsChecked = true; }

            // Focus is queued on the dispatcher and not set directly, so it runs after this method
            // returns and after the barcode box has just been enabled.
            this.Dispatcher.BeginInvoke(new Action(() => focarCampoCodigoBarras()));
        }

        private void focarCampoCodigoBarras()
        {
            FocusHelper.Focus(textBoxCodigoBarras);
        }

        public void ModoPesquisa()
        {
            // Clears Alterado and locks every card field, leaving only the number box and search
            // enabled; delete stays disabled until the host switches to registration mode.
            this.Alterado = false;

            buttonPesquisa.IsEnabled = true;

            this.buttonIncluir.Visibility = Visibility.Visible;
            this.buttonGravar.Visibility = Visibility.Hidden;
            this.buttonCancelar.Visibility = System.Windows.Visibility.Hidden;
            this.buttonExcluir.Visibility = Visibility.Visible;
            this.buttonFechar.Visibility = System.Windows.Visibility.Visible;
            this.buttonExcluir.IsEnabled = false;

            this.textBoxNumeroFicha.IsEnabled = true;
            this.TextBoxCodigoBarras.IsEnabled = false;
            this.RadioButtonLivre.IsEnabled = false;
            this.RadioButtonEmEdicaoPDA.IsEnabled = false;
            this.radioButtonEmBaixaPDV.IsEnabled = false;
            this.radioButtonConsumoAberto.IsEnabled = false;
            this.CheckBoxAtiva.IsEnabled = false;
            this.TextBoxMotivoInativacao.IsEnabled = false;
            // Unchecking checkBoxAtiva while it is disabled skips its handler, but the
            // remaining-balance handlers set Alterado without checking IsEnabled, so the flag is
            // cleared again at the end.
            this.checkBoxAtiva.IsChecked = false;
            this.checkBoxReservadaSaldoRemanescente.IsChecked = false;
            this.checkBoxReservadaSaldoRemanescente.IsEnabled = false;
            this.Alterado = false;

            FocusHelper.Focus(textBoxNumeroFicha);
        }

        private void checkBoxAtiva_Checked(object sender, RoutedEventArgs e)
        {
            // The null checks cover Checked events raised while InitializeComponent is still
            // building the tree, before these fields are assigned; the IsEnabled test stops
            // changes made while the box is locked from marking the form as changed.
            if (stackPanelMotivo != null && checkBoxAtiva != null && checkBoxAtiva.IsEnabled)
            {
                stackPanelMotivo.Visibility = System.Windows.Visibility.Hidden;
                // When the reason box held text, clearing it also raises its TextChanged, another
                // path that sets Alterado.
                textBoxMotivoInativacao.Text = String.Empty;
                Alterado = true;
            }
        }

        private void checkBoxAtiva_Unchecked(object sender, RoutedEventArgs e)
        {
            if (stackPanelMotivo != null && checkBoxAtiva != null && checkBoxAtiva.IsEnabled)
            {
                stackPanelMotivo.Visibility = System.Windows.Visibility.Visible;
                Alterado = true;
            }

        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (Search != null)
                Search(buttonPesquisa, null);
        }

        private void textBoxNumeroFicha_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {

        }

        /// <summary>
        /// Each field handler below only marks the form as changed; the save and delete states
        /// follow from the Alterado setter.
        /// </summary>
        private void textBoxCodigoBarras_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.Alterado = true;
        }

        private void radioButtonEmEdicaoPDA_Checked(object sender, RoutedEventArgs e)
        {
            this.Alterado = true;
        }

        private void radioButtonDisponivel_Checked(object sender, RoutedEventArgs e)
        {
            this.Alterado = true;
        }

        private void radioButtonEmEdicao_Checked(object sender, RoutedEventArgs e)
        {
            this.Alterado = true;
        }

        private void textBoxMotivoInativacao_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.Alterado = true;
        }

        private void radioButtonConsumoAberto_Checked(object sender, RoutedEventArgs e)
        {
            this.Alterado = true;
        }

        private void radioButtonEmBaixaPDV_Checked(object sender, RoutedEventArgs e)
        {
            this.Alterado = true;
        }

        private void checkBoxReservada_Checked(object sender, RoutedEventArgs e)
        {
            Alterado = true;
            acertarDisponibilidadeCheckBoxesFichaReservada();
        }

        private void checkBoxReservada_Unchecked(object sender, RoutedEventArgs e)
        {
            Alterado = true;
            acertarDisponibilidadeCheckBoxesFichaReservada();
        }

        private void checkBoxReservadaSaldoRemanescente_Checked(object sender, RoutedEventArgs e)
        {
            Alterado = true;
            acertarDisponibilidadeCheckBoxesFichaReservada();
        }

        private void checkBoxReservadaSaldoRemanescente_Unchecked(object sender, RoutedEventArgs e)
        {
            Alterado = true;
            acertarDisponibilidadeCheckBoxesFichaReservada();
        }

        /// <summary>
        /// Enables the remaining-balance box only while it is visible and never disables it; only
        /// ModoPesquisa disables it, so a hidden box keeps whatever enabled state it had.
        /// </summary>
        private void acertarDisponibilidadeCheckBoxesFichaReservada()
        {
            if (checkBoxReservadaSaldoRemanescente.Visibility == Visibility.Visible)
                checkBoxReservadaSaldoRemanescente.IsEnabled = true;
        }

    }
}
