using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Botės "OK" e "Cancelar", normalmente encontrados na parte inferior das telas de manutenēćo.
    /// Apresenta os atalhos "<F4>" e <Esc>", caso exista
    /// </summary>
    public partial class BotoesOKCancelar : UserControl
    {
        /// <summary>
        /// Delegate do evento de clique do botćo "Cancelar"
        /// </summary>
        public delegate void DelegateEventoCancelarClick();

        /// <summary>
        /// Delegate do evento de clique do botćo "OK"
        /// </summary>
        public delegate void DelegateEventoOKClick();

        /// <summary>
        /// Evento acionado no clique do botćo "OK"
        /// </summary>
        public event DelegateEventoOKClick EventoOKClick;

        /// <summary>
        /// Evento acionado no clique do botćo "Cancelar"
        /// </summary>
        public event DelegateEventoCancelarClick EventoCancelarClick;

        /// <summary>
        /// Exibe ou nćo as teclas de atalho aos botões.
        /// </summary>
        private bool apresentarTeclasAtalho = true;

        /// <summary>
        /// Determina se os botões podem, ou não, receber foco
        /// </summary>
        private bool botoesPodemReceberFoco = true;

        /// <summary>
        /// Construtor padrão
        /// </summary>
        public BotoesOKCancelar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Determina se esse componente apresentará as teclas de atalho que ele exerce.
        /// Devido ao fato do botão Cancelar poder ser desabilitando, o valor desta propriedade deve ser alterado também de acordo com a habilitção deste botăo.
        /// </summary>
        public bool ApresentarTeclasAtalho
        {
            get
            {
                return apresentarTeclasAtalho;
            }
            set
            {
                apresentarTeclasAtalho = value;

                // Hidden rather than Collapsed keeps the space of the shortcut line, so hiding the
                // hints does not change the size of the buttons.
                if (apresentarTeclasAtalho)
                {
                    textAtalhoOK.Visibility = Visibility.Visible;
                    textAtalhoCanc.Visibility = Visibility.Visible;
                }
                else
                {
                    textAtalhoOK.Visibility = Visibility.Hidden;
                    textAtalhoCanc.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Determina se os botões podem, ou não, receber foco
        /// </summary>
        public bool BotoesPodemReceberFoco
        {
            get
            {
                return botoesPodemReceberFoco;
            }
            set
            {
                // With Focusable false as well as IsTabStop false, a mouse click on either button
                // leaves keyboard focus on the control that had it.
                botoesPodemReceberFoco = value;
                buttonOK.IsTabStop = botoesPodemReceberFoco;
                buttonOK.Focusable = botoesPodemReceberFoco;
                buttonCancelar.IsTabStop = botoesPodemReceberFoco;
                buttonCancelar.Focusable = botoesPodemReceberFoco;
            }
        }

        /// <summary>
        /// Evento acionado sempre que o botćo "Cancelar" for clicado.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (EventoCancelarClick != null) EventoCancelarClick();
        }

        /// <summary>
        /// Evento acionado sempre que o botćo "OK" for clicado.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            if (EventoOKClick != null) EventoOKClick();
        }

        /// <summary>
        /// Atribui o foco ao botćo [OK]
        /// </summary>
        public void ButtonOKSetFocus()
        {
            FocusHelper.Focus(buttonOK);
        }

        /// <summary>
        /// Atribui o foco ao botćo [Cancelar]
        /// </summary>
        public void ButtonCancelarSetFocus()
        {
            FocusHelper.Focus(buttonCancelar);
        }

        /// <summary>
        /// Método para alterar a habilitēćo do botćo "OK".<br/>
        /// Este método deve ser utilizado ao invés de simplesmente alterar o valor de <see cref="System.Windows.Controls.Button.IsEnabled"/>
        /// na Tela, pois o formulário poderá possuir necessidades de execuēćo de determinados procedimentos que dependam deste recurso.<br/>
        /// Esse método apenas altera o valor de <see cref="System.Windows.Controls.Button.IsEnabled"/>, e năo deve executar nenhum outro tipo de procedimento.
        /// </summary>
        /// <param name="habilitar">Indica se o botćo deverá ser habilitado [true] ou desabilitado [false]</param>
        public void HabilitarBotaoOK(bool habilitar)
        {
            // TratarTeclaAtalho checks IsEnabled, so disabling OK here also stops F4 from
            // triggering it.
            buttonOK.IsEnabled = habilitar;
        }

        private void buttonCancelar_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Trata teclas de atalho. Esse método pode ser redefinido em formulários filhos.
        /// </summary>
        /// <param name="e">Informaēões e estados da tecla pressionada.</param>
        /// <returns>Retorna true caso a tecla de atalho tenha sido atendida.</returns>
        public bool TratarTeclaAtalho(KeyEventArgs e)
        {
            // Only an unmodified F4 or Esc counts. Shift+F4, Alt+F4 or Ctrl+Esc fall through and
            // return false.
            if ((e.Key == Key.F4) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                // A disabled button leaves the key unhandled and the method returns false, so the
                // caller may still use F4 or Esc for something else.
                if (buttonOK.IsEnabled)
                {
                    // The click handler is called directly with null event args, so it must not
                    // read its arguments.
                    buttonOK_Click(this, null);
                    e.Handled = true;
                    return true;
                }
            }
            else if ((e.Key == Key.Escape) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                // Same rule as F4. Esc is consumed only while Cancelar is enabled.
                if (buttonCancelar.IsEnabled)
                {
                    buttonCancelar_Click(this, null);
                    e.Handled = true;
                    return true;
                }
            }

            // false tells the caller the key was not consumed and e.Handled was left as it was.
            return false;

        }
        /// <summary>
        /// Altera o texto do Botăo "Cancelar"
        /// </summary>
        /// <param name="texto">Texto a ser definido</param>
        public void AlterarTextoBotaoCancelar(string texto)
        {
            // Only the upper text line changes. The "<Esc>" hint below it stays unless
            // ApresentarTeclasAtalho hides it.
            textCanc.Text = texto;
        }
        /// <summary>
        /// Altera o texto do Botăo "Ok"
        /// </summary>
        /// <param name="texto">Texto a ser definido</param>
        public void AlterarTextoBotaoOk(string texto)
        {
            textOK.Text = texto;
        }
    }
}
