/*
 * Entry form with client and conveniado search fields, value, document number, plate, driver and
 * authorized-by boxes, plus a cash or check choice kept in tipoDocumentoHaver. The host calls
 * setTipoHaverAdiantamento after construction. For Adiantamento it forces cash and hides the
 * conveniado, plate, driver, document and authorized-by fields; for other types it hides the
 * payment choice. Keyboard handlers send Escape to the cancel button and Enter to the OK button of
 * barraBotoesOKCancelar. The driver box refuses to lose focus while it is empty and a profile
 * setting makes it required.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;

using TiposDocumentoHaver = Melnorel.RenlaZa.Data.Enum.TiposDocumentoHaver;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaHaverAdiantamento.xaml
    /// </summary>
    public partial class TelaHaverAdiantamento : UserControl
    {
        private TiposHaverAdiantamento tiposHaverAdiantamento = new TiposHaverAdiantamento();

        public BotoesOKCancelar BarraBotoes
        {
            get { return barraBotoesOKCancelar; }
        }

        public CampoPesquisa CamposPesquisaCliente
        {
            get { return campoPesquisaCliente; }
        }
        
        public CampoPesquisa CamposPesquisaConveniado
        {
            get { return campoPesquisaConveniado; }
        }

        public TextBox TextBoxNumeroDocumento
        {
            get { return textBoxNumeroDocumento; }
        }

        public TextBox TextBoxValor
        {
            get { return textBoxValor; }
        }

        public TextBox TextBoxAutorizadoPor
        {
            get { return textBoxAutorizadoPor; }
        }

        public MaskedInfoTextbox TextBoxPlaca
        {
            get { return textBoxPlacaVeiculo; }
        }

        public TextBox TextBoxMotorista
        {
            get { return textBoxMotorista; }
        }
        /// <summary>
        /// Set to EM_DINHEIRO or EM_CHEQUE by the radio handlers and by setTipoHaverAdiantamento;
        /// public so the host can read the chosen document type.
        /// </summary>
        public TiposDocumentoHaver tipoDocumentoHaver {get; set; }

        public TelaHaverAdiantamento()
        {   
            InitializeComponent();

            // With the airport flag on, the driver box's info text becomes "Piloto", matching the
            // word used in validarNomeCondutor's message.
            if (Util.HabilitarParticularidadesAeroporto)
            {
                textBoxMotorista.TextBoxInfo = "Piloto";
            }
            
            campoPesquisaCliente.SetFocus();
        }

        public void setTipoHaverAdiantamento(TiposHaverAdiantamento tipoHaverAdiantamento)
        {
            tiposHaverAdiantamento = tipoHaverAdiantamento;


            // The type is set to cash before the cash radio is checked, so it holds even if no
            // Checked handler runs. For other types tipoDocumentoHaver is left as the radio
            // handlers set it.
            if (tipoHaverAdiantamento == TiposHaverAdiantamento.Adiantamento)
            {
                tipoDocumentoHaver = TiposDocumentoHaver.EM_DINHEIRO;
                RadioButtonDinheiro.IsChecked = true;
                campoPesquisaConveniado.Visibility = Visibility.Hidden;
                textBoxPlacaVeiculo.Visibility = Visibility.Hidden;
                textBoxMotorista.Visibility = Visibility.Hidden;
                textBoxNumeroDocumento.Visibility = Visibility.Hidden;
                textBoxAutorizadoPor.Visibility = Visibility.Hidden;
            }
            else
            {
                StackPanelFormasPagamento.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Runs in the tunneling phase on the whole control, so Escape with no modifier cancels
        /// from any child. Setting Handled keeps the child controls from also acting on it.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (   e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None )
            {
                e.Handled = true;
                
                barraBotoesOKCancelar.buttonCancelar_Click(this, null);
            }
        }

        private void textBoxValor_PreviewKeyDown(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// Marking PreviewLostKeyboardFocus as handled cancels the focus move in WPF, so the user
        /// cannot leave the driver box until validarNomeCondutor passes.
        /// </summary>
        private void textBoxCondutorVeiculo_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {   
            // Caso o catão seja obrigatório, a textbox de motorista\piloto não poderá estar vazia
            if (!validarNomeCondutor())
                e.Handled = true;
        }

        /// <summary>
        /// Fails only when Util.IsNullOrTrimEmpty is true for the driver text and the generic
        /// profile value for PerfisLogicos.DependencyFor_Cartao is exactly "s". The comparison is
        /// case-sensitive, so "S" does not make the field required.
        /// </summary>
        private bool validarNomeCondutor()
        {
            if (Util.IsNullOrTrimEmpty(textBoxMotorista.Text)
                && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DependencyFor_Cartao) == "s")
            {
                var nomeDriver = "motorista";
                if(Util.HabilitarParticularidadesAeroporto)
                    nomeDriver = "piloto";

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A informação do nome do " + nomeDriver + " é obrigatória.", TiposMensagem.Error);
                return false;
            }

            return true;
        }

        private void textBoxAutorizadoPor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None )
                barraBotoesOKCancelar.buttonOK_Click(this, null);
        }

        private void textBoxPlacaVeiculo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                barraBotoesOKCancelar.buttonCancelar_Click(this, null);  
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            tipoDocumentoHaver = TiposDocumentoHaver.EM_DINHEIRO;
        }

        private void RadioButtonCheque_Checked(object sender, RoutedEventArgs e)
        {
            tipoDocumentoHaver = TiposDocumentoHaver.EM_CHEQUE;
        }

        /// <summary>
        /// Enter confirms. Right and Left check the check or cash radio and move focus with it.
        /// Setting Handled stops the default arrow navigation between controls.
        /// </summary>
        private void RadioButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Return) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                barraBotoesOKCancelar.buttonOK_Click(this, null);
            }
            else if (e.Key == Key.Right && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                RadioButtonCheque.IsChecked = true;
                FocusHelper.Focus(RadioButtonCheque);
            }
            else if (e.Key == Key.Left && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                RadioButtonDinheiro.IsChecked = true;
                FocusHelper.Focus(RadioButtonDinheiro);
            }
        }
    }
}
