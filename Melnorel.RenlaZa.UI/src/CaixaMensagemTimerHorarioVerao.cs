/*
 * Countdown box for the seasonal time-change (horário de verão) block: the ECF command may only be
 * sent after the given minutes. The box counts down once a second and closes with DialogResult
 * true when the time is over; Cancelar (or Esc) closes it with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    public class CaixaMensagemTimerHorarioVerao : Window
    {
        /// <summary>
        /// The one-second interval sets how often the remaining time is redrawn and how late, by up
        /// to a second, the box closes after the deadline.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly TextBlock textBlockTempoRestante = new TextBlock { FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(10) };
        /// <summary>
        /// This is set only by IniciarContagem, which is also what starts the timer, so without
        /// that call the box shows no time and closes only through Cancelar.
        /// </summary>
        private DateTime fimEspera;
        private readonly int minutosEspera;

        public CaixaMensagemTimerHorarioVerao(int minutosEsperaNecessarios)
        {
            minutosEspera = minutosEsperaNecessarios;
            Title = "Horário de verão";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            Button botaoCancelar = new Button { Content = "Cancelar", IsCancel = true, Margin = new Thickness(10), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Center };
            // Setting DialogResult closes a window shown with ShowDialog, which then returns
            // false.
            botaoCancelar.Click += (s, e) => { timer.Stop(); DialogResult = false; };

            StackPanel painel = new StackPanel { Margin = new Thickness(10) };
            painel.Children.Add(new TextBlock
            {
                Text = "O comando ao ECF referente ao horário de verão só pode ser executado após o tempo de espera abaixo. Aguarde.",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                FontSize = 16
            });
            painel.Children.Add(textBlockTempoRestante);
            painel.Children.Add(botaoCancelar);
            Content = painel;

            timer.Tick += timer_Tick;
            // Stopping on Closing means no tick runs after the window is closed by any route,
            // including the title bar.
            Closing += (s, e) => timer.Stop();
        }

        public void IniciarContagem()
        {
            fimEspera = DateTime.Now.AddMinutes(minutosEspera);
            atualizarTempoRestante();
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // The deadline is checked before the text is redrawn, so the tick that reaches it
            // closes the box with true instead of showing the time.
            if (DateTime.Now >= fimEspera)
            {
                timer.Stop();
                DialogResult = true;
                return;
            }
            atualizarTempoRestante();
        }

        private void atualizarTempoRestante()
        {
            TimeSpan restante = fimEspera - DateTime.Now;
            // A deadline already passed is shown as zero rather than as a negative time.
            if (restante < TimeSpan.Zero)
                restante = TimeSpan.Zero;
            // The minutes are the truncated TotalMinutes and the seconds the 0 to 59 part: 4
            // minutes 7.8 seconds left shows 04:07, and 120 minutes shows 120:00.
            textBlockTempoRestante.Text = string.Format("{0:00}:{1:00}", (int)restante.TotalMinutes, restante.Seconds);
        }
    }
}
