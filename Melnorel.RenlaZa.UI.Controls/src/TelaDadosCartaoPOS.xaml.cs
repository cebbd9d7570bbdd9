/*
 * Collects the details of a card payment made on a POS terminal (NSU, authorization code, card
 * brand and acquirer network) and hands them to the host through the OkClick and CancelarClick
 * events. The host fills the two combos with PrepararTela. The OK button or F4 then validates the
 * four fields and builds DetalhePgtoCartao before raising OkClick, so the handler can read that
 * property. Escape or the Cancel button asks for confirmation before raising CancelarClick. Moving
 * keyboard focus into a combo from another control opens its dropdown and focuses an item.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaDadosCartaoPOS : UserControl
    {
        public event RoutedEventHandler OkClick;

        public event RoutedEventHandler CancelarClick;

        public BotoesOKCancelar BarraBotoesOkCancelar 
        {
            get { return botoesOKCancelar; }
            set { botoesOKCancelar = value; }
        }

        /// <summary>
        /// Each valid confirmation assigns a new object here, and it is filled before OkClick is
        /// raised.
        /// </summary>
        public DetalhePagamentoCartao DetalhePgtoCartao { get; set; }

        public TelaDadosCartaoPOS()
        {
            InitializeComponent();
            botoesOKCancelar.EventoOKClick += BarraBotoesOKCancelar_eventoOKClick;
            botoesOKCancelar.EventoCancelarClick += BarraBotoesOKCancelar_eventoCancelarClick;
            // The NSU box takes the initial focus because it is the first field the operator
            // types.
            FocusHelper.Focus(textBoxNSU);
        }
        
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Escape with no modifier always cancels, while F4 confirms only when the button bar is
        /// set to show its shortcut keys. Marking the key handled keeps it from also reaching the
        /// focused child control.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // tecla de atalho do botão Cancelar/Voltar
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                BarraBotoesOKCancelar_eventoCancelarClick();
            }
            // tecla de atalho do botão OK/Confirmar
            else if (BarraBotoesOkCancelar.ApresentarTeclasAtalho &&
                e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                BarraBotoesOKCancelar_eventoOKClick();
            }
        }

        private void BarraBotoesOKCancelar_eventoCancelarClick()
        {
            // If the operator answers no, the method returns and the screen stays open with its
            // data.
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente desistir do pagamento?", Data.Enum.TiposMensagem.Informacao, true))
                return;

            CancelarClick(null, null);
        }

        /// <summary>
        /// Each entity is wrapped in a ComboBoxItem whose Content is the object itself, so the OK
        /// handler can cast it back. Items are sorted by Descricao. Existing items are not cleared,
        /// so a second call appends a second copy of each list.
        /// </summary>
        public void PrepararTela(IList<BandeiraCartao> listaBandeiraCartao, IList<RedeAdministradoraCartao> listaRede)
        {
            foreach(BandeiraCartao bandeiraCartao in listaBandeiraCartao.OrderBy(b => b.Descricao))
            {
                this.comboBandeira.Items.Add(new ComboBoxItem { Content = bandeiraCartao });
            }
            foreach (RedeAdministradoraCartao rede in listaRede.OrderBy(r => r.Descricao))
            {
                this.comboAdquirente.Items.Add(new ComboBoxItem { Content = rede });
            }
        }

        private void BarraBotoesOKCancelar_eventoOKClick()
        {
            // All four fields are required, and text made only of spaces counts as empty.
            if (Util.IsNullOrTrimEmpty(textBoxCodigoAutorizacao.Text) || Util.IsNullOrTrimEmpty(textBoxNSU.Text) ||
                comboBandeira.SelectedItem == null || comboAdquirente.SelectedItem == null)
            {                
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os campos não foram preenchidos corretamente");
            }
            else
            {
                DetalhePgtoCartao = new DetalhePagamentoCartao();
                DetalhePgtoCartao.NSUHost = this.textBoxNSU.Text.Trim();
                DetalhePgtoCartao.CodigoAutorizacao = this.textBoxCodigoAutorizacao.Text.Trim();
                // Only the Descricao strings of the chosen network and brand are kept in the
                // payment detail, not the objects.
                DetalhePgtoCartao.NomeRede = ((this.comboAdquirente.SelectedItem as ComboBoxItem).Content as RedeAdministradoraCartao).Descricao;
                DetalhePgtoCartao.TipoBandeiraMFE = ((this.comboBandeira.SelectedItem as ComboBoxItem).Content as BandeiraCartao).Descricao;
                OkClick(null, null);
            }
        }
        private bool moveFocusHandled = false;
        /// <summary>
        /// Skips focus that comes from nowhere or from another ComboBox or ComboBoxItem, so moving
        /// inside an open dropdown does not restart this logic. The exact-type test also lets
        /// derived types through. Read-only or empty combos are left alone. Otherwise the dropdown
        /// opens, the current item is selected, and focus moves to that item so the arrow keys walk
        /// the list.
        /// </summary>
        private void combo_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus == null || e.OldFocus.GetType() == typeof(ComboBox) || e.OldFocus.GetType() == typeof(ComboBoxItem))
            {
                return;
            }
            if (sender.GetType() != typeof(ComboBox))
            {
                return;
            }
            ComboBox combo = (ComboBox)sender;
            if (combo.IsReadOnly)
            {
                return;
            }
            if (combo.Items.Count == 0)
            {
                return;
            }
            int i = combo.SelectedIndex;
            // With nothing selected (SelectedIndex -1), the first item, index 0, is selected and
            // focused.
            if (i < 0)
            {
                i = 0;
            }
            combo.IsDropDownOpen = true;
            ComboBoxItem cbItem = (ComboBoxItem)combo.Items[i];
            combo.SelectedItem = cbItem;
            cbItem.IsSelected = true;
            combo.SelectedIndex = i;
            moveFocusHandled = false;
            FocusHelper.Focus(cbItem);
        }
    }
}
