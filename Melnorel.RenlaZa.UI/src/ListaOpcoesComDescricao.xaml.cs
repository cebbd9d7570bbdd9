/*
 * Shows a modal list of described options and returns the chosen option's Id, or null when the
 * user cancels. SelecionarOpcao fills the title and the list, blocks on ShowDialog, then reads the
 * Id that the OK handler stored in Tag. The cancel handler clears Tag, so only an accepted item
 * yields a value. Enter is mapped to the OK button, and every other key goes to the embedded list
 * control.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;


using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Janela de seleção de opção.
    /// </summary>
    public partial class ListaOpcoesComDescricao : BaseWindow
    {
        public ListaOpcoesComDescricao()
        {
            InitializeComponent();

            telaListaOpcoesDescricao.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_eventoCancelarClick);
            telaListaOpcoesDescricao.OKClick += new RoutedEventHandler(telaListaOpcoesDescricao_OKClick);
        }

        /// <summary>
        /// Owner is the currently active window and the dialog is topmost, so it opens above the
        /// caller. The call returns only after one of the handlers sets DialogResult.
        /// </summary>
        public int? SelecionarOpcao(string titulo, List<ItemListaOpcoes> opcoes)
        {
            this.headerTitulo.Header = titulo;
            this.telaListaOpcoesDescricao.Opcoes = opcoes;

            this.Owner = UIFunctions.ObterJanelaAtiva();
            this.ShowActivated = true;
            this.Topmost = true;

            this.ShowDialog();

            return this.Tag as int?;
        }

        private void telaListaOpcoesDescricao_OKClick(object sender, RoutedEventArgs e)
        {
            // Only a source of exactly type ItemListaOpcoes counts as a choice; anything else
            // closes the dialog without a value.
            if (e.OriginalSource.GetType() != typeof(ItemListaOpcoes))
            {
                this.DialogResult = false;
                return;
            }

            this.Tag = ((ItemListaOpcoes)e.OriginalSource).Id;
            this.DialogResult = true;

        }

        private void BarraBotoesOKCancelar_eventoCancelarClick()
        {
            this.Tag = null;
            this.DialogResult = false;
        }

        #region Métodos Protegidos

        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Return) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Enter without modifiers is handled here and marked handled, so it does not also
                // reach the list control.
                this.telaListaOpcoesDescricao.BarraBotoesOKCancelar.buttonOK_Click(this, null);
                e.Handled = true;
            }
            else
                this.telaListaOpcoesDescricao.TratarTeclaPressionada(e);
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.telaListaOpcoesDescricao.FocusDataGrid(); 
        }

    }
}
