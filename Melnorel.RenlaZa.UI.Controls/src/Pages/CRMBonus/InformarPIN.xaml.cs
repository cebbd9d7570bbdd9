/*
 * Page for entering a PIN, with Voltar, Validar and a Reenviar button guarded by a countdown, each
 * forwarding its action to an OnClick event. A WinForms timer ticking once a second counts
 * contador down from 30 while Reenviar is disabled. When the count reaches zero, pararContador
 * stops the timer, resets the count and re-enables the button. Loading the page starts the
 * countdown and unloading stops it. Resending restarts the count only when its handler returns
 * true, and a failed validation resumes a count that was running. TratarTeclaAtalho maps Esc, F4
 * and F5 onto these buttons.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using WinForms = System.Windows.Forms;

namespace Melnorel.RenlaZa.UI.Pages.CRMBonus
{
    public partial class InformarPIN : Page
    {
        #region [ Delegates e eventos ]

        public delegate void DelegateOnClickVoltar();
        public delegate bool DelegateOnClickReenviarPin();
        public delegate bool DelegateOnClickValidarPin();
        
        public event DelegateOnClickVoltar      OnClickVoltar;
        public event DelegateOnClickReenviarPin OnClickReenviarPin;
        public event DelegateOnClickValidarPin OnClickValidarPin;

        #endregion

        #region [ Campos internos ]

        /// <summary>
        /// A WinForms timer raises Tick through the creating thread's message loop, here the UI
        /// thread, so Timer_Tick can change the buttons directly.
        /// </summary>
        readonly WinForms.Timer timer;
        private const int contadorTempoMaximo = 30;
        /// <summary>
        /// Seconds left in the resend countdown; it is reset to contadorTempoMaximo whenever the
        /// countdown starts or stops.
        /// </summary>
        private int contador = contadorTempoMaximo;
        private const string textoBotao3 = "Reenviar";

        #endregion

        #region [ Propriedades ]

        /// <summary>
        /// Obtém ou define o pin
        /// </summary>
        public string Pin
        {
            // The getter and setter use different properties of the keypad control, ValorInformado
            // and ValorSugerido.
            get => tecladoNumericoComCaixaTexto.ValorInformado;
            set => tecladoNumericoComCaixaTexto.ValorSugerido = value;
        }

        #endregion

        #region [ Construtores ]

        /// <summary>
        /// Construtor padrão da tela "Informar PIN"
        /// </summary>
        public InformarPIN()
        {
            InitializeComponent();

            #region " Botões inferiores "

            botoes.ButtonTop3.Background = botoes.ButtonTop1.Background;

            botoes.ButtonTop1.Height = 50;
            botoes.ButtonTop2.Height = 50;
            botoes.ButtonTop3.Height = 50;

            botoes.ButtonTop1.Width = 55;
            botoes.ButtonTop2.Width = 55;
            botoes.ButtonTop3.Width = 55;

            botoes.TextBlockCaption1.FontSize = 12;
            botoes.TextBlockCaption2.FontSize = 12;
            // While the countdown is shown, the resend caption is 11 points with no top padding;
            // pararContador switches it to 12 points with top padding 10 for the plain text.
            botoes.TextBlockCaption3.FontSize = 11;

            botoes.TextBlockCaption1.FontWeight = FontWeights.Normal;
            botoes.TextBlockCaption2.FontWeight = FontWeights.Normal;
            botoes.TextBlockCaption3.FontWeight = FontWeights.Normal;

            botoes.TextBlockCaption1.Padding = new Thickness(0, 10, 0, 0);
            botoes.TextBlockCaption2.Padding = new Thickness(0, 10, 0, 0);
            botoes.TextBlockCaption3.Padding = new Thickness(0, 0, 0, 0);

            botoes.ButtonTop1.HorizontalAlignment = HorizontalAlignment.Left;
            botoes.ButtonTop1.Margin = new Thickness(0, 0, 175, 0);
            botoes.setButtonBotaoUsado1(new ControleMenu("Voltar", "ESC"));
            botoes.ButtonTop1.Click += ButtonTop1_Click;

            botoes.ButtonTop2.HorizontalAlignment = HorizontalAlignment.Right;
            botoes.setButtonBotaoUsado2(new ControleMenu("Validar", "F4"));
            botoes.ButtonTop2.Click += ButtonTop2_Click;

            botoes.ButtonTop3.HorizontalAlignment = HorizontalAlignment.Right;
            botoes.ButtonTop3.Margin = new Thickness(5, 0, 0, 0);
            // The initial caption shows the full 30; Timer_Tick rewrites it with two digits.
            botoes.setButtonBotaoUsado3(new ControleMenu($"Reenviar ({contadorTempoMaximo})", "F5"));
            botoes.ButtonTop3.Click += ButtonTop3_Click;

            #endregion

            tecladoNumericoComCaixaTexto.Focus();

            // An interval of 1000 ms gives one tick per second; only iniciarContador starts the
            // timer.
            timer = new WinForms.Timer { Interval = 1000 };
            timer.Tick += Timer_Tick;

            Loaded += new RoutedEventHandler(InformarPIN_Loaded);
            Unloaded += new RoutedEventHandler(InformarPIN_Unloaded);
        }

        #endregion

        #region [ Eventos dos botões ]

        private void Timer_Tick(object sender, EventArgs e)
        {
            // contador equals the maximum only on the first tick after a start, because every
            // later tick has decremented it.
            if (contador == contadorTempoMaximo)
            {
                // Desabilita o botão "Reenviar", no primeiro tick do timer
                botoes.ButtonTop3.IsEnabled = false;

                botoes.TextBlockCaption3.Padding = new Thickness(0, 0, 0, 0);
                botoes.TextBlockCaption3.FontSize = 11;
            }

            botoes.TextBlockCaption3.Text = $"Reenviar ({contador:D2})";

            // Trace from 30: ticks display 30, 29, …, 01, decrementing each time; the 31st tick
            // writes 00, finds contador at 0 and calls pararContador, which replaces the caption
            // with Reenviar at once, so the button returns after about 31 seconds.
            if (contador > 0)
                contador--;
            else
                pararContador();
        }

        private void pararContador()
        {
            try
            {
                // Unloaded also calls this, so the reset and re-enabling happen even when the
                // count had not finished.
                timer.Stop();
                contador = contadorTempoMaximo;

                botoes.ButtonTop3.IsEnabled = true;
                botoes.TextBlockCaption3.Padding = new Thickness(0, 10, 0, 0);
                botoes.TextBlockCaption3.FontSize = 12;
                botoes.TextBlockCaption3.Text = textoBotao3;
            }
            catch (Exception ex )
            {
                // A failure here is only logged, not rethrown, so the page keeps running.
                Util.GerarLog(TiposLog.Pdv, "Timer de reenviar código PIN CRMBonus. " + ex.Message);
            }
        }

        private void iniciarContador()
        {
            // Resetting before Start makes each start a fresh 30-second count, which also makes
            // its first tick disable the resend button.
            contador = contadorTempoMaximo;
            timer.Start();
        }

        private void pausarContador()
        {
            // Setting Enabled to false stops the timer but keeps contador, so continuarContador
            // resumes from the same count.
            timer.Enabled = false;
        }

        private void continuarContador()
        {
            timer.Enabled = true;
        }


        private void InformarPIN_Loaded(object sender, RoutedEventArgs e)
        {
            tecladoNumericoComCaixaTexto.textBoxNumero.Focus();
            
            // Disabled at once so the button cannot be used during the up to one second before the
            // first tick disables it.
            botoes.ButtonTop3.IsEnabled
                = false;

            iniciarContador();
        }

        private void InformarPIN_Unloaded(object sender, RoutedEventArgs e)
        {
            pararContador();
        }


        private void ButtonTop1_Click(object sender, RoutedEventArgs e)
        {
            OnClickVoltar?.Invoke();
        }

        private void ButtonTop3_Click(object sender, RoutedEventArgs e)
        {
            pausarContador();

            // The button is enabled only while the countdown is stopped, so the pause usually has
            // no effect here; true restarts the 30-second count, while false or no handler leaves
            // the button available for another try.
            if (OnClickReenviarPin?.Invoke() ?? false)
            {
                iniciarContador();
            }
        }

        private void ButtonTop2_Click(object sender, RoutedEventArgs e)
        {
            // Read before pausing, because pausing clears Enabled; this value decides whether a
            // failed validation resumes the count.
            bool contadorAtivo = timer.Enabled;
            pausarContador();

            // Success, or a failure with no countdown running, leaves the timer paused; for
            // example, failing with 12 seconds left resumes from 12.
            if (!(OnClickValidarPin?.Invoke() ?? false) && contadorAtivo)
            {
                continuarContador();
            }
        }

        #endregion

        #region " Eventos teclado "

        public void TratarTeclaAtalho(KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)    
                {
                    case Key.Escape:
                        // Passing null as the event arguments works because the click handlers
                        // never read them.
                        ButtonTop1_Click(botoes.ButtonTop1, null);
                        e.Handled = true;
                        break;
                    case Key.F5:
                        // Only F5 checks the button's enabled state, so the shortcut cannot resend
                        // during the countdown; Esc and F4 act at any time.
                        if (!botoes.ButtonTop3.IsEnabled) break;
                        ButtonTop3_Click(botoes.ButtonTop3, null);
                        e.Handled = true;
                        break;
                    case Key.F4:
                        ButtonTop2_Click(botoes.ButtonTop2, null);
                        e.Handled = true;
                        break;
                }
            }

        }
        #endregion  
    }
}
