/*
 * Shows a tab page that prints a QR code text together with a list of wallet names, both given to
 * the constructor. F6 or the screen's print button runs Imprimir_Executed, and Escape or the close
 * button closes the tab. The key commands go through CommandBinding_CanExecute, which follows the
 * screen's PodeImprimir and PodeFechar flags; button clicks call the same methods directly,
 * without that check.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for ImpressaoQRCodeQRBeltaro.xaml
    /// </summary>
    public partial class ImpressaoQRCodeQRBeltaro : UserControl
    {
        #region Definições de comandos

        /// <summary>
        /// Both commands are created per instance and are reached only through this control's own
        /// bindings.
        /// </summary>
        private RoutedCommand commandImprimir;
        private RoutedCommand commandFechar;
        
        #endregion


        #region Propriedades públicas

        /// <summary>
        /// Retorna a janela de apresentação da mensagem
        /// </summary>
        public TelaImpressaoQRCodeQRBeltaro TelaImpressaoQRCodeQRBeltaro
        {
            get { return telaImpressaoQRCodeQRlinx; }
        }

        /// <summary>
        /// QR text and wallet names, stored once by the constructor and passed unchanged to the
        /// print call; the list stays null until assigned.
        /// </summary>
        private string _qrCode = string.Empty;
        private List<string> _nomesWallets = null;

        #endregion

        /// <summary>
        /// Método construtor da classe
        /// </summary>
        public ImpressaoQRCodeQRBeltaro(string qrCode,List<string> nomesWallets)
        {
            // This must come first, because the TelaImpressaoQRCodeQRBeltaro property returns the
            // named XAML element that InitializeComponent creates.
            InitializeComponent();

        
            commandFechar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandFechar, Fechar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));

            commandImprimir = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandImprimir, Imprimir_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandImprimir, new KeyGesture(Key.F6)));

            TelaImpressaoQRCodeQRBeltaro.FecharClick += new RoutedEventHandler(telaImpressaoTerminalQRBeltaro_FecharClick);
            TelaImpressaoQRCodeQRBeltaro.ImprimirClick += new RoutedEventHandler(telaImpressaoTerminalQRBeltaro_ImprimirClick);
            _qrCode = qrCode;
            _nomesWallets = nomesWallets;
        }

        #region Métodos privados

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // WPF asks again whenever it requeries commands, so a key works only while the screen
            // allows that action.
            if ((e.Command == commandImprimir && !telaImpressaoQRCodeQRlinx.PodeImprimir) ||
                (e.Command == commandFechar && !telaImpressaoQRCodeQRlinx.PodeFechar))
            {
                e.CanExecute = false;
            }
            else
                e.CanExecute = true;
        } 
        #endregion

        
        private void telaImpressaoTerminalQRBeltaro_FecharClick(object sender, RoutedEventArgs e)
        {
            // A null argument is passed because Fechar_Executed does not read it.
            this.Fechar_Executed(sender, null);
        }

        private void telaImpressaoTerminalQRBeltaro_ImprimirClick(object sender, RoutedEventArgs e)
        {
            this.Imprimir_Executed(sender, null);
        }

       

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the cursor in the scan field as soon as the tab appears.
            telaImpressaoQRCodeQRlinx.TxtEscaneieAqui.Focus();
        }


        private void Imprimir_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The status is shown for the whole print call and hidden whatever the result.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo QR Code QR Beltaro.");
            bool resultadoImpressao = QrBeltaro.ImprimirQRCodeBeltaro(_qrCode, _nomesWallets);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            // On failure the progress indicator is hidden and focus comes back here before the
            // message; on success the tab stays open with no message.
            if (resultadoImpressao == false)
            {
                AguardarProgresso.Ocultar();
                this.Focus();
                MessageBox.Show("Não foi possível realizar a impressão QR Code QR Beltaro", Melnorel.RenlaZa.Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Closing goes through UIFunctions.CloseTabItem, which is given this control.
            UIFunctions.CloseTabItem(this);
        }
    }
}
