/*
 * Runs a fingerprint capture window around a Biometria reader that the caller assigns through
 * Leitor, after setting Operacao and MaxTemplates. On each finger-down, enrolment adds valid
 * templates to Leitor.Templates and calls finaliza once MaxTemplates is reached. Verification
 * calls finaliza on the first valid template. Losing focus calls finaliza and starts sc when it is
 * set.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for CapturaDigital.xaml
    /// </summary>
    public partial class CapturaDigital : Window
    {
        private Biometria leitor;

        public Biometria Leitor
        {
            get
            {
                return leitor;
            }
            set
            {
                leitor = value;
                // Assigning null just stores it and skips the image hookup.
                if (leitor != null && ImgDigital != null)
                    leitor.Imagem = (stdole.IPictureDisp)ImgDigital;
            }
        }

        public enum TipoOperacao
        {
            CadastrarDigital,
            VerificarDigital,
        }
        public TipoOperacao Operacao { get; set; }
        public int MaxTemplates { get; set; }

        public CapturaDigital()
        {
            InitializeComponent();
            // Verification is the default, so enrolment needs Operacao set to CadastrarDigital.
            Operacao = TipoOperacao.VerificarDigital;
        }

        private void ButtonCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        void GrFinger_FingerDown(string idSensor)
        {
            switch (Operacao)
            {
                case TipoOperacao.CadastrarDigital:
                    // With MaxTemplates 3, the touch that adds the third template calls finaliza;
                    // MaxTemplates 0 finalizes on the first touch.
                    if (Leitor.Templates.Count < MaxTemplates)
                    {
                        if (Leitor.Template.IsValid())
                        {
                            Leitor.Templates.Add(Leitor.Template);
                            if (Leitor.Templates.Count >= MaxTemplates)
                                Leitor.finaliza();
                        }
                    }
                    else
                        Leitor.finaliza();
                    
                    // Cleared after every enrolment touch so each capture starts empty.
                    Leitor.Template.Clear();
                    break;
                case TipoOperacao.VerificarDigital:
                    if (Leitor.Template.IsValid())
                        Leitor.finaliza();
                    break;
            }

            // Only a valid verification template survives this step.
            if (!Leitor.Template.IsValid())
                Leitor.Template.Clear();
            
        }
        private ServiceController sc;

        private void Window_Activated(object sender, EventArgs e)
        {
            // Counterpart of Window_Deactivated: the reader is started while the window has focus.
            if (Leitor != null)
            {
                int retorno = Leitor.Inicializa();
                lblMensagem.Content = retorno < 0 ? "Falha ao iniciar o leitor biométrico (" + retorno + ")" : "Posicione o dedo no leitor";
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            if( Leitor != null)
            {
                // Skipped entirely when no reader was assigned.
                Leitor.finaliza();
                lblMensagem.Content = "Iniciando serviço de ponto...";
                if (sc != null)
                    sc.Start();
            }
        }
    }
}
