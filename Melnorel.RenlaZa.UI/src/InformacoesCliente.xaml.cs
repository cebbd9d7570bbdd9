/*
 * Shows the details of one customer: the constructor loads them synchronously by id while a
 * processing status is displayed. The window closes through the screen's close event or Escape,
 * always with DialogResult false.
 */
#region Importações de Bibliotecas/Pacotes

#region Melnorel

using Melnorel.RenlaZa.Data;
using static Melnorel.RenlaZa.Data.CacheDados;
using System.Windows;
using System.Windows.Input;

#endregion Melnorel

#endregion Importações de Bibliotecas/Pacotes

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Janela que apresenta o relatório contendo os informações acerca do cliente selecionado
    /// </summary>
    public partial class InformacoesCliente : BaseWindow
    {
        #region Construtor

        /// <summary>
        /// Inicializa uma nova instância da classe.
        /// </summary>
        public InformacoesCliente(int clienteId)
        {
            InitializeComponent();

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo informações do cliente");
            // Loading runs inside the constructor on the UI thread, so the window is built only
            // after the data for clienteId has been read.
            telaInformacoesCliente.SetCamposCliente(clienteId);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            telaInformacoesCliente.EventoFechar += telaInformacoesCliente_EventoFechar;
        }

        #endregion Construtor

        #region Métodos Privados

        private void telaInformacoesCliente_EventoFechar()
        {
            // The result is always false, so the caller cannot tell how the window was closed.
            DialogResult = false;
            Close();
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Escape without modifiers closes the window, and the key is not marked as
            // handled.
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                telaInformacoesCliente_EventoFechar();
            }
        }

        #endregion Métodos Privados
    }
}
