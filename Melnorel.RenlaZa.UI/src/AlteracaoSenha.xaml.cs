/*
 * Wraps the password-entry screen in a window that can only close after that screen raises its OK
 * event. The Closing handler refuses every close while DialogResult is not true. The OK handler
 * sets DialogResult to true before closing. Callers then read the entered value through NovaSenha.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.UI
{
    public partial class AlteracaoSenha : BaseWindow
    {
        public AlteracaoSenha(string instrucao)
        {
            InitializeComponent();

            telaAlteracaoSenha.Instrucao = instrucao;

            Closing += new System.ComponentModel.CancelEventHandler(AlteracaoSenha_Closing);
            telaAlteracaoSenha.EventoOKClick += new TelaAlteracaoSenha.DelegateEventoOKClick(telaAlteracaoSenha_EventoOKClick);
        }

        void AlteracaoSenha_Closing(object sender, CancelEventArgs e)
        {
            // GetValueOrDefault treats an unset (null) DialogResult as false, so the title-bar
            // close button is refused too.
            if (!this.DialogResult.GetValueOrDefault())
                e.Cancel = true;
        }

        void telaAlteracaoSenha_EventoOKClick()
        {
            this.DialogResult = true;
            this.Close();
        }

        public string NovaSenha
        {
            get
            {
                return telaAlteracaoSenha.NovaSenha;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
