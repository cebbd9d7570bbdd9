/*
 * Form for a check payment condition that switches between a search mode and an edit mode. It
 * leaves saving, deleting and closing to the host: each button click is only forwarded to the
 * matching public event. Edits to the description, radio buttons, text boxes or check box set
 * Alterado, and its first change from false to true enables Gravar and disables Excluir. The radio
 * buttons choose which detail group is visible, and the inner controls are exposed so the host can
 * fill and read them. The host drives the cycle by calling ModoPesquisa or ModoCadastro and by
 * resetting Alterado to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaCadastroCondicoesPagamentoCheque.xaml
    /// </summary>
    public partial class TelaCadastroCondicoesPagamentoCheque : UserControl
    {
        public event RoutedEventHandler IncluirClick;
        public event RoutedEventHandler GravarClick;
        public event RoutedEventHandler ExcluirClick;
        public event RoutedEventHandler FecharClick;
        public event RoutedEventHandler CancelarClick;
        
        private bool alterado = false;
        private bool modoPesquisa = true;

        /// <summary>
        /// Each Pode property is true only when its button is both enabled and visible. In search
        /// mode Gravar and Cancelar are Hidden, so PodeGravar and PodeCancelar are false whatever
        /// IsEnabled holds.
        /// </summary>
        public bool PodeGravar
        {
            get { return buttonGravar.IsEnabled && buttonGravar.IsVisible; }
        }

        public bool PodeIncluir
        {
            get { return buttonIncluir.IsEnabled && buttonIncluir.IsVisible; }
        }

        public bool PodeCancelar
        {
            get { return buttonCancelar.IsEnabled && buttonCancelar.IsVisible; }
        }

        public bool PodeFechar
        {
            get { return buttonFechar.IsEnabled && buttonFechar.IsVisible; }
        }

        public bool PodeExcluir
        {
            get { return buttonExcluir.IsEnabled && buttonExcluir.IsVisible; }
        }

        public RadioButton RadioButtonAVista
        {
            get { return radioButtonAVista; }
        }

        public RadioButton RadioButtonPreDatado
        {
            get { return radioButtonPreDatado; }
        }

        public RadioButton RadioButtonParcelado
        {
            get { return radioButtonParcelado; }
        }

        public SearchTextBox TextBoxDescricao
        {
            get { return searchBoxDescricao; }
        }

        public TextBox TextBoxNumeroParcelas
        {
            get { return textBoxNumeroParcelas; }
        }

        public TextBox TextBoxDiasPreDatado
        {
            get { return textBoxDiasPreDatado; }
        }

        public TextBox TextBoxIntervaloDias
        {
            get { return textBoxIntervaloDias; }
        }

        public CheckBox CheckBoxPrimeiraParcelaAVista
        {
            get { return chechBoxPrimeiraParcelaAVista; }
        }

        public GroupBox GroupBoxDadosPreDatado
        {
            get { return groupBoxDadosPreDatado; }
        }

        public GroupBox GroupBoxDadosParcelado
        {
            get { return groupBoxDadosParcelado; }
        }

        public TelaCadastroCondicoesPagamentoCheque()
        {
            InitializeComponent();
        }

        private void buttonGravar_Click(object sender, RoutedEventArgs e)
        {
            // Each click handler raises its event with the button as sender, and does nothing when
            // there are no subscribers.
            if (GravarClick != null)
                GravarClick(sender, e);
        }

        private void buttonExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (ExcluirClick != null)
                ExcluirClick(sender, e);
        }

        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (CancelarClick != null)
                CancelarClick(sender, e);
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        private void buttonIncluir_Click(object sender, RoutedEventArgs e)
        {
            if (IncluirClick != null)
                IncluirClick(sender, e);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            FocusHelper.Focus(searchBoxDescricao);
        }

        /// <summary>
        /// Search mode: only the identification group is usable, and Excluir stays visible but
        /// disabled. Gravar keeps whatever IsEnabled it had, since it is hidden.
        /// </summary>
        public void ModoPesquisa()
        {
            modoPesquisa = true;
            searchBoxDescricao.IsSearchButtonEnabled = true;
            buttonIncluir.Visibility = Visibility.Visible;
            buttonGravar.Visibility = Visibility.Hidden;
            buttonCancelar.Visibility = Visibility.Hidden;
            buttonExcluir.Visibility = Visibility.Visible;
            buttonFechar.Visibility = Visibility.Visible;            
            groupBoxIdentificacao.IsEnabled = true;
            groupBoxTipoCondicao.IsEnabled = false;          
            buttonExcluir.IsEnabled = false;

            FocusHelper.Focus(searchBoxDescricao.TextBox);
        }

        /// <summary>
        /// Edit mode: the identification group is locked and the type group opens. Gravar starts
        /// disabled and Excluir enabled until the first edit flips them through Alterado.
        /// </summary>
        public void ModoCadastro()
        {
            modoPesquisa = false;
            searchBoxDescricao.IsSearchButtonEnabled = false;
            buttonIncluir.Visibility = Visibility.Hidden;
            buttonGravar.Visibility = Visibility.Visible;
            buttonCancelar.Visibility = Visibility.Visible;
            buttonExcluir.Visibility = Visibility.Visible;
            buttonFechar.Visibility = Visibility.Hidden;            
            groupBoxIdentificacao.IsEnabled = false;
            groupBoxTipoCondicao.IsEnabled = true;
            buttonExcluir.IsEnabled = true;
            buttonGravar.IsEnabled = false;

            FocusHelper.Focus(RadioButtonAVista);
        }

        /// <summary>
        /// Typing in the description counts as an edit in either mode.
        /// </summary>
        private void searchBoxDescricao_TextChanged(object sender, RoutedEventArgs e)
        {
            Alterado = true;
        }

        public bool Alterado
        {
            get { return alterado; }
            // Buttons change only when the flag goes from false to true. Example: false then true
            // disables Excluir and enables Gravar; a second true changes nothing; false clears the
            // flag but leaves the buttons as they are. ModoCadastro does not reset the flag, so
            // the host must set it to false for a later edit to enable Gravar again.
            set 
            {
                if (!alterado && value)
                {
                    buttonExcluir.IsEnabled = false;
                    buttonGravar.IsEnabled = true;
                }
                
                alterado = value; 
            }
        }



        public bool EmModoPesquisa
        {
            get { return modoPesquisa; }
        }

     
        /// <summary>
        /// Marks the form changed before the IsChecked test, so a radio button losing its check
        /// also counts as an edit. Only the newly checked button changes which groups show.
        /// </summary>
        private void RadioButton_Changed(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton))
                return;

            Alterado = true;

            RadioButton radioButton = sender as RadioButton;

            if (!(radioButton.IsChecked ?? false))
                return;

            // Matches the x:Name values from the XAML; a renamed radio button falls through the
            // switch and leaves both groups as they were.
            switch (radioButton.Name)
            {
                case "radioButtonAVista":
                    groupBoxDadosPreDatado.Visibility = Visibility.Hidden;
                    groupBoxDadosParcelado.Visibility = Visibility.Hidden;
                    break;

                case "radioButtonPreDatado":
                    // Hidden keeps the group's layout space, so the form does not shift when
                    // switching options.
                    groupBoxDadosPreDatado.Visibility = Visibility.Visible;
                    groupBoxDadosParcelado.Visibility = Visibility.Hidden;
                    FocusHelper.Focus(textBoxDiasPreDatado);
                    break;

                case "radioButtonParcelado":
                    groupBoxDadosPreDatado.Visibility = Visibility.Hidden;
                    groupBoxDadosParcelado.Visibility = Visibility.Visible;
                    FocusHelper.Focus(textBoxNumeroParcelas);
                    break;
            }
        }

        private void textBoxDiasPreDatado_TextChanged(object sender, TextChangedEventArgs e)
        {
            Alterado = true;
        }

        private void textBoxNumeroParcelas_TextChanged(object sender, TextChangedEventArgs e)
        {
            Alterado = true;
        }

        private void textBoxIntervaloDias_TextChanged(object sender, TextChangedEventArgs e)
        {
            Alterado = true;
        }

        private void chechBoxPrimeiraParcelaAVista_Changed(object sender, RoutedEventArgs e)
        {
            Alterado = true;
        }
    }
}
