/*
 * Shows a list of string options with an optional instruction line and reports the user's choice
 * as an index through OpcaoSelecionada. Options are loaded with CarregarOpcoes, and
 * SelecionarOpcao can preselect one. OK (double-click or acionarBotaoOK) or Cancel
 * (acionarBotaoCancelar) ends the choice, and Cancel reports -1.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaListaOpcoes : UserControl
    {
        public delegate void EventoOpcaoSelecionada(int indiceOpcao);
        public event EventoOpcaoSelecionada OpcaoSelecionada;

        public ListBox ListBox { get { return listBoxOpcoes; } }
        public String TextoInstrucao { get; set; }

        public TelaListaOpcoes()
        {
            InitializeComponent();
        }

        public void CarregarOpcoes(List<string> opcoes)
        {
            // Blank or whitespace-only text collapses the instruction so it takes no space.
            if (Util.IsNullOrTrimEmpty(this.TextoInstrucao)) textBlockInstrucao.Visibility = Visibility.Collapsed;
            else
            {
                textBlockInstrucao.Text = this.TextoInstrucao;
                textBlockInstrucao.Visibility = Visibility.Visible;
            }

            // Items are appended, so a second call adds to the options already listed.
            foreach (string opcao in opcoes) listBoxOpcoes.Items.Add(new ListBoxItem() {Content = opcao });
        }

        public void SelecionarOpcao(int indiceOpcao)
        {
            // An empty list is ignored; otherwise the index is used as given.
            if (listBoxOpcoes.Items.Count > 0)
            {
                ListBoxItem itemFocus = (ListBoxItem)listBoxOpcoes.Items[indiceOpcao];

                listBoxOpcoes.SelectedIndex = indiceOpcao;
                listBoxOpcoes.SelectedItem = itemFocus;
                itemFocus.IsSelected = true;

                FocusHelper.Focus(itemFocus);
            }
        }

        private void listBoxOpcoes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            barraBotoes_eventoOKClick();
        }

        private void listBoxOpcoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        private void barraBotoes_eventoOKClick()
        {
            // With nothing selected the user is asked to pick and no event fires; otherwise the
            // zero-based index is sent, e.g. the third option gives 2.
            if (listBoxOpcoes.SelectedIndex < 0) MessageBox.Show("Selecione uma opção da lista.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            else if (OpcaoSelecionada != null) OpcaoSelecionada(listBoxOpcoes.SelectedIndex);
        }

        private void barraBotoes_eventoCancelarClick()
        {
            if (OpcaoSelecionada != null) OpcaoSelecionada(-1);
        }


        public void acionarBotaoOK()
        {
            barraBotoes_eventoOKClick();
        }

        public void acionarBotaoCancelar ()
        {
            barraBotoes_eventoCancelarClick();
        }
    }
}
