/*
 * Shows the result of a cheque credit check in the hosted control, which receives the check
 * result, the responsible person and the CPF/CNPJ in the constructor while a processing status
 * message is displayed. The window closes from the control's close button or from Enter or Escape
 * pressed with no modifier keys.
 */
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for DetalhesConsultaCheque.xaml
    /// </summary>
    public partial class DetalhesConsultaCheque : BaseWindow
    {
        public DetalhesConsultaCheque(RetornoConsultaCheque detalhesConsulta, Pessoa responsavelCheque, string cpf_cnpj_responsavel)
        {
            InitializeComponent();
            // The control's close button and the Enter/Escape keys share one handler, so every way
            // out ends in Close.
            telaDetalhesConsultaCheque.EventoBotaoFecharClick += new TelaDetalhesConsultaCheque.DelegateEventoBotaoFecharClick(telaDetalhesConsultaCheque_EventoBotaoFecharClick);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Carregando detalhes da consulta de cheque");
            telaDetalhesConsultaCheque.AtribuirDetalhesConsulta(detalhesConsulta, responsavelCheque, cpf_cnpj_responsavel);
            // Hiding is reached only if AtribuirDetalhesConsulta returns normally, so an exception
            // there leaves the status message showing.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        void telaDetalhesConsultaCheque_EventoBotaoFecharClick()
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded, after the details were assigned in the constructor.
            telaDetalhesConsultaCheque.RemoverBarraRolagem();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return || e.Key == Key.Escape) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Marking the key handled keeps it from reaching the control, so Enter does not
                // also trigger a focused button; Shift+Enter fails the modifier test and passes
                // through.
                e.Handled = true;
                this.telaDetalhesConsultaCheque_EventoBotaoFecharClick();
            }
        }

    }
}
