/*
 * Shows a modal password prompt over the active window and returns true only when the typed
 * password equals what Sistema.GerarSenhaDia returns at the moment OK is pressed. A
 * System.Timers.Timer started in the constructor refreshes a clock text every 300 ms through the
 * WPF dispatcher, and the Closing handler stops it. Enter without modifiers goes to the same OK
 * handler as the button. Each wrong entry increments a counter; at three it logs an event with the
 * disk serial number and closes the dialog with false.
 */
using Melnorel.RenlaZa.Business;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para SenhaConfiguracao.xaml
    /// </summary>
    public partial class SenhaConfiguracao : BaseWindow
    {
        /// <summary>
        /// Elapsed is raised on a thread-pool thread, not the UI thread, which is why timer_Elapsed
        /// has to go through Dispatcher.Invoke.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Wrong-password count for this window instance; it starts at zero and is only compared
        /// against exactly 3.
        /// </summary>
        private int tentativas;

        public System.Windows.Controls.GroupBox GroupBoxSenhaConfiguracao
        {
            get { return groupBoxSenhaConfiguracao; }
            set { groupBoxSenhaConfiguracao = value; }
        }

        public SenhaConfiguracao()
        {
            InitializeComponent();

            //inicializa o timer que monitora a data e hora do sistema
            timer = new System.Timers.Timer();
            timer.Interval = 300;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Start();

            tentativas = 0;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the timer thread until the UI thread has written the text,
        /// because WPF controls may only be touched from their own thread.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            //INVOCA PARA ATUALIZAR OS CONTROLES WPF
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
                                                                                delegate ()
                                                                                {
                                                                                    // atualiza os controles da UI
                                                                                    textDataHora.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                                                                                }
                                                                            )
                                    );
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Without this the timer would keep firing and invoking on the dispatcher after the
            // window has closed.
            timer.Stop();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FocusHelper.Focus(passwordSenha);
        }

        /// <summary>
        /// A null DialogResult, as when the window is closed without either button, is returned as
        /// false.
        /// </summary>
        public bool SolicitarSenha()
        {
            this.Owner = UIFunctions.ObterJanelaAtiva();
            return this.ShowDialog() ?? false;
        }

        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            this.DialogResult = false;
        }

        private void barraBotoesOKCancelar_eventoOKClick()
        {
            // The expected password is requested anew on every attempt rather than kept in the
            // window.
            if (passwordSenha.Password == Sistema.GerarSenhaDia())
                this.DialogResult = true;
            else
            {
                MessageBox.Show("Senha inválida.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                tentativas += 1;
                // Equality is enough because setting DialogResult closes a modal window, so no
                // fourth attempt reaches this check. For example, attempts 1 and 2 only show the
                // message, while attempt 3 also logs, closes and warns.
                if (tentativas == 3)
                {
                    // The wait cursor covers only the logging and closing and is reset before the
                    // warning box appears.
                    this.Cursor = Cursors.Wait;
                    Sistema.RegistrarEvento("Excedeu 3 tentativas de informação de senha. Número de série do HD: " + Sistema.NumeroSerieHD);
                    this.DialogResult = false;
                    this.Cursor = Cursors.Arrow;
                    MessageBox.Show("Atenção! O limite de 3 tentativas foi excedido.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter
                    && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                // Marking Enter as handled keeps the PasswordBox from also processing it. Other
                // keys are passed to TratarTeclaAtalho.
                barraBotoesOKCancelar.buttonOK_Click(this, null);
                e.Handled = true;
            }
            else
                barraBotoesOKCancelar.TratarTeclaAtalho(e);

            // Focus returns to the password box after every key, so typing lands there even after
            // a message box has taken it.
            FocusHelper.Focus(passwordSenha);
        }
    }
}
