/*
 * Prompt collecting a user name and password under a settable caption (NomeFuncao), with focus
 * starting on the user name box. The host reads NomeUsuario and SenhaUsuario and reacts through
 * the exposed OK/Cancel bar. Enter in the password box stands in for clicking OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaLiberacaoSenha : UserControl
    {
        public BotoesOKCancelar BarraBotoesOKCancelar { get { return barraBotoes; } }

        public string NomeUsuario { get { return textBoxUsuario.Text; } }
        public string SenhaUsuario { get { return passwordBoxSenha.Password; } }

        public string NomeFuncao
        {
            get { return textBlockNomeFuncao.Text; }
            set { textBlockNomeFuncao.Text = value; }
        }

        public void NomeUsuarioSetFocus()
        {
            FocusHelper.Focus(textBoxUsuario);
        }

        public void SenhaUsuarioSetFocus()
        {
            FocusHelper.Focus(passwordBoxSenha);
        }

        public TelaLiberacaoSenha()
        {
            InitializeComponent();
            NomeUsuarioSetFocus();
        }

        private void passwordBoxSenha_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                barraBotoes.buttonOK_Click(this, null);
                // Marking the key handled once OK has run keeps the password box and outer
                // handlers from also acting on this Enter.
                e.Handled = true;
            }
        }
    }
}
