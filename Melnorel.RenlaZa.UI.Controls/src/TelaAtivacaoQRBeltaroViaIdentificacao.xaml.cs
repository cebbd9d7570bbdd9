/*
 * Hosts an activation screen with a text box exposed as TextBoxNumeroRG and two buttons, and
 * re-raises each button's click as this control's own AtivarClick or FecharClick event, so the
 * hosting code decides what each press does.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAtivacaoQRBeltaroViaIdentificacao : UserControl
    {
        public event RoutedEventHandler AtivarClick;
        public event RoutedEventHandler FecharClick;

        /// <summary>
        /// True only while buttonAtivar is both enabled and visible; in WPF, IsVisible is also
        /// false when an ancestor is hidden.
        /// </summary>
        public Boolean PodeAtivar 
        {
            get { return buttonAtivar.IsEnabled && buttonAtivar.IsVisible; }
        }

        public Boolean PodeFechar
        {
            get { return buttonFechar.IsEnabled && buttonFechar.IsVisible; }
        }

        public TextBox TextBoxNumeroRG
        {
            get { return textBoxNumeroRG; }
            set { textBoxNumeroRG = value; }
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the click is ignored; the button itself is passed on as sender.
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        private void buttonAtivar_Click(object sender, RoutedEventArgs e)
        {

            if (AtivarClick != null)
                AtivarClick(sender, e);
        }

        public TelaAtivacaoQRBeltaroViaIdentificacao()
        {
            InitializeComponent();
        }
    }
}
