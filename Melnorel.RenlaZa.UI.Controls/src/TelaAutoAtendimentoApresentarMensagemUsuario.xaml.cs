/*
 * Shows a message on a self-service screen and blocks the caller until the user answers. The
 * constructor picks either a yes/no layout or a single OK layout, and AguardarClick then polls,
 * calling Util.DoEvents, until a button click clears manterTravado. Each button stores the answer
 * in respostaPergunta and runs fecharTela, which releases the loop and raises EventoOKClickFechar
 * for the host.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using System.Threading;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAutoAtendimentoApresentarMensagemUsuario : UserControl
    {
        public event EventoOKClick EventoOKClickFechar;

        private Boolean manterTravado = false;
        private Boolean respostaPergunta = false;

        public TelaAutoAtendimentoApresentarMensagemUsuario(string mensagem, EventoOKClick eventoOKClick, Boolean aguardarRespostaPergunta)
        {
            InitializeComponent();

            if (aguardarRespostaPergunta)
            {
                btnCancelar.Visibility = Visibility.Visible;
                btnCancelar.Content = "✗   NÃO";
                btnOk.Content = "✓   SIM";
            }
            else
            {
                btnCancelarBorda.Visibility = Visibility.Collapsed;
                btnCancelar.Visibility = Visibility.Collapsed; ;
                btnOk.Margin = new Thickness(0, 0, 0, 40);
                btnOk.Content = "✓   OK";
            }

            // Long texts get font size 36: a 300-character message is switched, while one of 270
            // characters or fewer keeps the size set in XAML.
            if (mensagem.Length > 270)
            {
                textMensagem.FontSize = 36;
            }

            tbRazaoSocial.Text = Sistema.Empresa.RazaoSocialOuNomeFantasia;
            // Every "operador" becomes "cliente"; the replacement is case-sensitive, so "Operador"
            // is left unchanged.
            textMensagem.Text = mensagem.Replace("operador", "cliente");
            this.EventoOKClickFechar += eventoOKClick;
            // Set here so that AguardarClick keeps waiting until one of the buttons clears it.
            manterTravado = true;
        }

        private void GridPrincipal_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public Boolean AguardarClick()
        {
            Sistema.TravarTecladoMouse(false);
            while (manterTravado)
            {
                Thread.Sleep(20);
                Util.DoEvents();
            }
            // True after SIM or OK, false after NÃO.
            return this.respostaPergunta;
        }

        public delegate void EventoOKClick();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            respostaPergunta = true;
            fecharTela();
        }

        private void fecharTela()
        {
            manterTravado = false;
            Thread.Sleep(25);
            this.EventoOKClickFechar();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            respostaPergunta = false;
            fecharTela();
        }
    }
}
