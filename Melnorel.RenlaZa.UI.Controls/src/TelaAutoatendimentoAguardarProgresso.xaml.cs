/*
 * Shows a wait screen whose title and message can be set from any thread. Each setter marshals the
 * change onto the control's dispatcher, then forces a render pass through EfetivarAtualizacaoTela
 * so the new text is drawn right away.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAutoatendimentoAguardarProgresso : UserControl
    {

        public String Titulo {
            set {
                lock (textTitulo)
                    textTitulo.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            textTitulo.Text = value ?? "Aguarde...";
                            EfetivarAtualizacaoTela();
                        })
                    );
            }
        }

        public String Mensagem
        {
            set {
                lock (textMensagem)
                    textMensagem.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            // Empty input clears the text; otherwise, for example, "SOLICITE O
                            // cartao" becomes "DIGITE O cartão".
                            textMensagem.Text = value.IsNullOrEmpty() ? String.Empty : value.Replace("SOLICITE", "DIGITE").Replace("cartao", "cartão");
                            EfetivarAtualizacaoTela();
                        })
                    );
            }
        }

        private readonly object lockObject = new object();

        public TelaAutoatendimentoAguardarProgresso(String titulo, String mensagem)
        {
            InitializeComponent();
            tbRazaoSocial.Text = Sistema.Empresa.RazaoSocialOuNomeFantasia;
            Titulo = titulo ?? "Aguarde...";
            Mensagem = mensagem;                      
        }

        private void EfetivarAtualizacaoTela()
        {
            // Invoke waits for this Render-priority work, so invalidation and layout have finished
            // before the setter returns.
            this.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        this.InvalidateVisual();
                        this.UpdateLayout();
                    }),
                    System.Windows.Threading.DispatcherPriority.Render
                );
        }
    }
}
