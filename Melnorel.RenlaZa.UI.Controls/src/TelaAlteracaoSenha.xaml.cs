/*
 * Collects a new password typed twice and raises EventoOKClick only when both entries match and
 * the trimmed text has at least four characters. Otherwise it shows a warning and puts focus back
 * in the first box. The host reads NovaSenha after the event. Enter moves from the first box to
 * the second, then runs the same check as the OK button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaAlteracaoSenha.xaml
    /// </summary>
    public partial class TelaAlteracaoSenha : UserControl
    {
        /// <summary>
        /// Write-only, so the instruction shown can be set but not read back.
        /// </summary>
        public string Instrucao
        {
            set { textBlockInstrucao.Text = value; }
        }             

        public TelaAlteracaoSenha()
        {
            InitializeComponent();
            FocusHelper.Focus(passwordBox1);
        }

        public string NovaSenha
        {
            get { return passwordBox1.Password; }
        }

        public delegate void DelegateEventoOKClick();

        public event DelegateEventoOKClick EventoOKClick;

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // Mismatch is checked before length. "ab" against "abc" gives the mismatch warning.
            // "ab  " typed twice passes the match, then fails the length check because trimming
            // leaves two characters.
            if (passwordBox1.Password != passwordBox2.Password)
            {
                MessageBox.Show("As senhas digitadas não conferem.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                
                FocusHelper.Focus(passwordBox1);
            }
            else if (passwordBox1.Password.Trim().Length < 4)
            {                
                MessageBox.Show("A senha deve ter no mínimo 4 dígitos.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                
                FocusHelper.Focus(passwordBox1);
            }
            else
                EventoOKClick();
        }

        private void passwordBox1_KeyDown(object sender, KeyEventArgs e)
        {  
            if (e.Key == Key.Return)           
                FocusHelper.Focus(passwordBox2);   
        }

        private void passwordBox2_KeyDown(object sender, KeyEventArgs e)
        {  
            if (e.Key == Key.Return)           
                buttonOK_Click(sender, null);   
        }

    }
}
