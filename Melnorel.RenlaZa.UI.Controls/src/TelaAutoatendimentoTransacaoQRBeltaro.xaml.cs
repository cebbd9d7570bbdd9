/*
 * Shows a kiosk screen with a QR code image, the company name and a seconds counter while a QR
 * payment is awaited, and lets the customer cancel. The constructor converts the bitmap, starts a
 * one-second System.Timers.Timer and unlocks keyboard and mouse. Each tick moves to the UI thread
 * and either shows the timeout held in CacheDados or, when no payment is pending, reloads that
 * timeout from the profile. Loaded restarts the timer and Unloaded stops it, so the same instance
 * can be shown again.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Timers;


using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAutoatendimentoTransacaoQRBeltaro : UserControl
    {
        /// <summary>
        /// Signature of the host callback run by the cancel button; it takes no arguments, so the
        /// host must keep whatever context it needs.
        /// </summary>
        public delegate void EventoCancelarQRBeltaro();
        public event EventoCancelarQRBeltaro CancelarQRBeltaro;

        /// <summary>
        /// Created once by ConfiguraTimer and reused on every Loaded; Unloaded stops it but nothing
        /// here disposes it.
        /// </summary>
        private Timer timerAtualizaTempo;

        public TelaAutoatendimentoTransacaoQRBeltaro(System.Drawing.Bitmap imagem, EventoCancelarQRBeltaro cancelarQRBeltaro)
        {
            InitializeComponent();
            tbRazaoSocial.Text = Sistema.Empresa.RazaoSocialOuNomeFantasia;

            ImageQRCode.Source = Util.ImageToBitmapSource(imagem);

            // The timer starts before the cancel handler is stored, so ticks can begin while
            // CancelarQRBeltaro is still unassigned; ticks never call it, so this order is harmless.
            this.ConfiguraTimer();
            // The first Loaded only calls Start again on the timer the constructor already
            // started, and Unloaded stops it, so ticks run from construction until the screen
            // leaves the tree.
            this.Loaded += (s, e) => this.ConfiguraTimer();
            this.Unloaded += (s, e) => this.timerAtualizaTempo.Stop();
            this.CancelarQRBeltaro = cancelarQRBeltaro;

            // Input is unlocked here and locked again in BtnCancelar_Click, so the screen takes
            // touches only between construction and cancel.
            Sistema.TravarTecladoMouse(false);
        }

        /// <summary>
        /// The null check keeps a single timer with a single Elapsed subscription however often
        /// this runs; without it each Loaded would add another timer doing the same work every
        /// second.
        /// </summary>
        private void ConfiguraTimer()
        {
            if (this.timerAtualizaTempo == null)
            {
                this.timerAtualizaTempo = new Timer();
                this.timerAtualizaTempo.Interval = 1000;
                this.timerAtualizaTempo.Elapsed += TimerAtualizaTempo_Elapsed;
            }

            this.timerAtualizaTempo.Start();
        }

        private void TimerAtualizaTempo_Elapsed(object sender, ElapsedEventArgs e)
        {
            //Invocar a Thread da UI, pois esse metodo continua sendo chamado enquanto o timer executa
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // While payment is pending the text only mirrors
                    // CacheDados.TimeOutPagamentoQrBeltaro; this handler never decrements it, so
                    // the number shown changes only when the cached value changes.
                    if (CacheDados.AguardandoPagamentoQrBeltaro)
                        tbSegundos.Text = CacheDados.TimeOutPagamentoQrBeltaro.ToString();
                    else
                    {
                        // With no payment pending, the cached timeout is reset from the profile
                        // every second so the next wait starts from the configured value;
                        // tbSegundos is not touched in this branch.
                        CacheDados.TimeOutPagamentoQrBeltaro = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoEsperaRespostaQRBeltaro));
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the timer keeps running and the next tick tries
                    // again.
                    CacheDados.gravaLogPaa("Problemas ao atualizar timer do QRBeltaro. " + ex.Message);
                }
                finally
                {
                    // Runs after either branch or a failure, forcing a layout pass and pumping
                    // pending messages so the new value is drawn.
                    this.UpdateLayout();
                    Util.DoEvents();
                }
            }
            ));
        }

        public void ApresentarLogotipos(List<string> logotipos)
        {
            // A null or empty list returns before Clear, so the logos already shown stay.
            if (Util.IsNullOrEmpty(logotipos)) return;

            this.backgroundLogotipos.Children.Clear();

            foreach (string caminhoImagem in logotipos)
            {
                // new Uri(string) throws for a relative string, so each entry must be an absolute
                // path or URI; a throw here leaves the panel partly filled.
                BitmapImage bitmap = new BitmapImage(new Uri(caminhoImagem));
                Image image = new Image();
                image.Source = bitmap;
                // Each logo takes a fixed 120x70 box plus 5 units of margin on each side, so four
                // logos need 4 x 130 = 520 units of width.
                image.Margin = new Thickness(5, 0, 5, 0);
                image.Width = 120;
                image.Height = 70;
                image.HorizontalAlignment = HorizontalAlignment.Center;
                image.VerticalAlignment = VerticalAlignment.Center;
                this.backgroundLogotipos.Children.Add(image);
            }

            UIFunctions.ForcarAtualizacaoTela(this);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Locks keyboard and mouse before handing control to the host, undoing the unlock done
            // in the constructor.
            Sistema.TravarTecladoMouse(true);
            this.CancelarQRBeltaro();
        }
    }
}
