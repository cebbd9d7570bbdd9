/*
 * Runs the cheque payment-term register by switching the inner screen between search mode and edit
 * mode, filling its fields from a stored term and writing them back on save. Toolbar clicks, the
 * F4/F6/F7/Escape gestures and the Escape handling in PreviewKeyDown all lead into the same
 * *_Executed handlers. CommandBinding_CanExecute gates those handlers with the screen's Pode*
 * flags. The field condicaoPagamento holds the term being edited: a search pick or Incluir sets
 * it, and save or cancel sets it back to null. Gravar reads the radio buttons and text boxes,
 * checks their ranges, and saves through DAO either the loaded term or a new one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using CondicaoPagamento = Melnorel.RenlaZa.Data.CondicaoPagamento;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    public partial class CadastroCondicoesPagamentoCheque : UserControl
    {
        /// <summary>
        /// Term under edit; null while no term is loaded. Gravar creates a new entity when it is
        /// null, and Excluir expects it to be set.
        /// </summary>
        private CondicaoPagamento condicaoPagamento = null;
        private RoutedCommand commandIncluir;
        private RoutedCommand commandExcluir;
        private RoutedCommand commandGravar;
        private RoutedCommand commandCancelar;
        private RoutedCommand commandFechar;

        public CadastroCondicoesPagamentoCheque()
        {
            InitializeComponent();

            commandIncluir = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(commandIncluir, Incluir_Executed, CommandBinding_CanExecute));
            InputBindings.Add(new InputBinding(commandIncluir, new KeyGesture(Key.F6)));

            commandExcluir = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(commandExcluir, Excluir_Executed, CommandBinding_CanExecute));
            InputBindings.Add(new InputBinding(commandExcluir, new KeyGesture(Key.F7)));

            commandGravar = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(commandGravar, Gravar_Executed, CommandBinding_CanExecute));
            InputBindings.Add(new InputBinding(commandGravar, new KeyGesture(Key.F4)));

            // Cancelar gets no key gesture; Escape reaches it only through
            // UserControl_PreviewKeyDown.
            commandCancelar = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(commandCancelar, Cancelar_Executed, CommandBinding_CanExecute));

            commandFechar = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(commandFechar, Fechar_Executed, CommandBinding_CanExecute));
            InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));
            
            //Ajustando largura máxima do textbox de descrição da condição de pagamento para a largura da coluna do banco de dados
            telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.TextBox.MaxLength = 20;

            // The description box works as both the search field and the edit field; its Search
            // event drives the whole lookup flow.
            telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Search += SearchTextBox_Search;
            telaCadastroCondicoesPagamentoCheque.ModoPesquisa();
        }

        #region Pesquisa

        private void SearchTextBox_Search(object sender, RoutedEventArgs e)
        {
            Pesquisa pesquisa = null;
            string filtroPesquisa = telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text;

            // The alias at the top makes the bare name CondicaoPagamento mean the Data entity, so
            // the Business class with the same name has to be fully qualified here.
            List<CondicaoPagamento> listaCondicoesPagamentoEncontrados = Melnorel.RenlaZa.Business.CondicaoPagamento.RecuperarListaCondicoesPagamentoPorDescricao(TiposCondicaoPagamento.Cheque, filtroPesquisa);

            // pesquisa stays null when nothing matches, which is how the branches below tell
            // "nothing found" apart from "dialog cancelled".
            if (!listaCondicoesPagamentoEncontrados.IsNullOrEmpty())
            {
                IList<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();
                colunas.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 150));
                // The *OuNulo properties are shown in place of the raw numbers.
                colunas.Add(new ColunaResultadoPesquisa("DiasPreDatadoOuNulo", "Dias pré-datado", 95, TiposCampoPesquisa.Inteiro, null, true, true, HorizontalAlignment.Right));
                colunas.Add(new ColunaResultadoPesquisa("NumeroParcelasOuNulo", "Parcelas", 50, TiposCampoPesquisa.Inteiro, null, true, true, HorizontalAlignment.Right));
                colunas.Add(new ColunaResultadoPesquisa("IntervaloDiasEntreParcelasOuNulo", "Intervalo entre parcelas", 130, TiposCampoPesquisa.Inteiro, null, true, true, HorizontalAlignment.Right));
                colunas.Add(new ColunaResultadoPesquisa("PrimeiraParcelaAVista", "Primeira parcela à vista", 130, TiposCampoPesquisa.Booleano, null, true, true, HorizontalAlignment.Center));

                pesquisa = new Pesquisa("Condições de Pagamento", colunas, listaCondicoesPagamentoEncontrados, "Descricao");                
            }

            // A result comes back only when Executar returns true; a false result with a non-null
            // pesquisa falls through to the final else.
            if (pesquisa != null && pesquisa.Executar(telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text))
            {
                // The chosen row is fetched again by its Id through DAO, and that copy becomes the
                // term under edit.
                condicaoPagamento = DAO.RecuperarUnico<CondicaoPagamento>((pesquisa.ItemSelecionado as CondicaoPagamento).Id);
                carregarCondicaoPagamento();

                // carregarCondicaoPagamento clears Alterado before it toggles the radio buttons
                // and group boxes, so the flag is cleared again here, after the whole load.
                telaCadastroCondicoesPagamentoCheque.Alterado = false;                
                telaCadastroCondicoesPagamentoCheque.ModoCadastro();
            }
            else if (pesquisa == null)
            {
                // With text typed, the user is offered a new term. With a blank box, an
                // information message is shown instead.
                if (!Util.IsNullOrTrimEmpty(telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text))
                {
                    if (MessageBox.Show("Atenção! Condição de pagamento não encontrada, deseja cadastrar uma nova?", this.headerTitulo.Header as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // The typed text is saved and written back after Incluir, so the new term
                        // starts out named after the search. Incluir accepts this call because the
                        // text is known to be non-blank.
                        string texto = telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text;

                        telaCadastroCondicoesPagamentoCheque_IncluirClick(null, null);

                        telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text = texto;
                    }
                    else
                        FocusHelper.Focus(telaCadastroCondicoesPagamentoCheque.TextBoxDescricao);
                }
                else
                {
                    MessageBox.Show("Não exitem condições de pagamento cadastradas.", this.headerTitulo.Header as string, MessageBoxButton.OK, MessageBoxImage.Information);
                    FocusHelper.Focus(telaCadastroCondicoesPagamentoCheque.TextBoxDescricao);
                }
            }
            else
            {
                // Reached when matches existed but the search dialog returned false.
                FocusHelper.Focus(telaCadastroCondicoesPagamentoCheque.TextBoxDescricao);
            }

            // Runs after every search outcome, including a cancelled dialog.
            Util.CarregarTemaAntigo();
        }

        private void carregarCondicaoPagamento()
        {
            telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text = condicaoPagamento.Descricao;
            telaCadastroCondicoesPagamentoCheque.TextBoxDiasPreDatado.Text = condicaoPagamento.DiasPreDatado.ToString();
            telaCadastroCondicoesPagamentoCheque.TextBoxIntervaloDias.Text = condicaoPagamento.IntervaloDiasEntreParcelas.ToString();
            telaCadastroCondicoesPagamentoCheque.TextBoxNumeroParcelas.Text = condicaoPagamento.NumeroParcelas.ToString();
            telaCadastroCondicoesPagamentoCheque.CheckBoxPrimeiraParcelaAVista.IsChecked = condicaoPagamento.PrimeiraParcelaAVista;
            telaCadastroCondicoesPagamentoCheque.Alterado = false;

            // The mode is inferred from the stored numbers. With 3 instalments the term shows as
            // instalments whatever DiasPreDatado holds. With 1 instalment and 30 days it shows as
            // post-dated. With 1 instalment and 0 days, or 0 instalments, it shows as paid now.
            if (condicaoPagamento.NumeroParcelas > 1)
            {
                telaCadastroCondicoesPagamentoCheque.RadioButtonParcelado.IsChecked = true;
                telaCadastroCondicoesPagamentoCheque.GroupBoxDadosParcelado.Visibility = Visibility.Visible;
                telaCadastroCondicoesPagamentoCheque.GroupBoxDadosPreDatado.Visibility = Visibility.Collapsed;
            }
            else if (condicaoPagamento.NumeroParcelas == 1 && condicaoPagamento.DiasPreDatado > 0)
            {
                telaCadastroCondicoesPagamentoCheque.RadioButtonPreDatado.IsChecked = true;
                telaCadastroCondicoesPagamentoCheque.GroupBoxDadosParcelado.Visibility = Visibility.Collapsed;
                telaCadastroCondicoesPagamentoCheque.GroupBoxDadosPreDatado.Visibility = Visibility.Visible;
            }
            else
            {
                telaCadastroCondicoesPagamentoCheque.RadioButtonAVista.IsChecked = true;
                telaCadastroCondicoesPagamentoCheque.GroupBoxDadosParcelado.Visibility = Visibility.Collapsed;
                telaCadastroCondicoesPagamentoCheque.GroupBoxDadosPreDatado.Visibility = Visibility.Collapsed;
            }
        }

        #endregion Pesquisa

        #region CRUD

        /// <summary>
        /// Only Excluir, Incluir, Gravar and Fechar are gated by flags; Cancelar can always
        /// execute.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if ((e.Command == commandExcluir && !telaCadastroCondicoesPagamentoCheque.PodeExcluir) ||
              (e.Command == commandIncluir && !telaCadastroCondicoesPagamentoCheque.PodeIncluir) ||
              (e.Command == commandGravar && !telaCadastroCondicoesPagamentoCheque.PodeGravar) ||
              (e.Command == commandFechar && !telaCadastroCondicoesPagamentoCheque.PodeFechar))
            {
                e.CanExecute = false;
            }
            else
                e.CanExecute = true;
        }

        private void Incluir_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // A description must be typed before Incluir, since Incluir normally follows a search
            // that found nothing.
            if (Util.IsNullOrTrimEmpty(telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text))
            {
                MessageBox.Show("Informe uma descrição antes de incluir", this.headerTitulo.Header as string, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // limparCampos(false) resets the mode controls but leaves the description box as
                // typed.
                condicaoPagamento = new CondicaoPagamento();                
                telaCadastroCondicoesPagamentoCheque.ModoCadastro();
                limparCampos(false);
            }
        }

        private void Excluir_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Reads condicaoPagamento.Descricao, so a term must be loaded before this runs.
            if (MessageBox.Show(string.Format("Deseja excluir a condição de pagamento '{0}'?", condicaoPagamento.Descricao), this.headerTitulo.Header as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    // The screen returns to search mode and clears only after DAO.Excluir
                    // succeeds. If it throws, the message is shown and the screen stays in edit
                    // mode with the term still loaded.
                    DAO.Excluir(condicaoPagamento);
                    telaCadastroCondicoesPagamentoCheque.ModoPesquisa();
                    limparCampos(true);                    
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(string.Format("Atenção! Não foi possível excluir o Usuário selecionado devido ao erro abaixo:\r\n{0}", ex.Message), this.headerTitulo.Header as string, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// In search mode Cancelar does nothing. In edit mode it reuses Fechar's edit-mode branch,
        /// which drops the term and returns to search.
        /// </summary>
        private void Cancelar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!telaCadastroCondicoesPagamentoCheque.EmModoPesquisa)
                Fechar_Executed(sender, null);
        }

        /// <summary>
        /// Toolbar clicks call the command handlers directly, passing null event args; none of the
        /// handlers read them.
        /// </summary>
        private void telaCadastroCondicoesPagamentoCheque_GravarClick(object sender, RoutedEventArgs e)
        {
            Gravar_Executed(sender, null);
        }

        private void telaCadastroCondicoesPagamentoCheque_FecharClick(object sender, RoutedEventArgs e)
        {
            Fechar_Executed(sender, null);
        }

        private void telaCadastroCondicoesPagamentoCheque_IncluirClick(object sender, RoutedEventArgs e)
        {
            Incluir_Executed(sender, null);
        }

        private void telaCadastroCondicoesPagamentoCheque_ExcluirClick(object sender, RoutedEventArgs e)
        {
            Excluir_Executed(sender, null);
        }

        private void telaCadastroCondicoesPagamentoCheque_CancelarClick(object sender, RoutedEventArgs e)
        {
            Cancelar_Executed(sender, null);
        }

        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!telaCadastroCondicoesPagamentoCheque.EmModoPesquisa)
            {
                // The question appears only when Alterado is set, and its default button is No.
                // Answering No keeps the edits and stays in edit mode.
                if (telaCadastroCondicoesPagamentoCheque.Alterado && MessageBox.Show("Deseja cancelar a alteração?", this.headerTitulo.Header as string, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                    return;

                condicaoPagamento = null;
                telaCadastroCondicoesPagamentoCheque.ModoPesquisa();
                limparCampos(true);                
            }
            else
            {
                // In search mode this asks before closing the whole tab, and a No answer leaves
                // the register open.
                if ((!telaCadastroCondicoesPagamentoCheque.EmModoPesquisa && telaCadastroCondicoesPagamentoCheque.Alterado && MessageBox.Show("Deseja realmente cancelar as alterações e sair?", this.headerTitulo.Header as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) ||
                    (telaCadastroCondicoesPagamentoCheque.EmModoPesquisa && MessageBox.Show("Deseja fechar o cadastro e retornar ao menu principal?", this.headerTitulo.Header as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No))
                    return;

                condicaoPagamento = null;

                //Fecha o cadastro e volta para o menu inicial
                UIFunctions.CloseTabItem(this);
            }
        }

        private void Gravar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            List<string> camposNaoInformados = new List<string>();
            string descricao = telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text;            
            // The defaults describe a paid-now term: no post-dating, a single instalment, no
            // interval and the first instalment paid now. They are saved as-is when neither the
            // post-dated nor the instalment option is checked.
            short diasPreDatado = 0, numeroParcelas = 1, intervaloDias = 0;
            bool primeiraParcelaAVista = true;

            if (telaCadastroCondicoesPagamentoCheque.RadioButtonPreDatado.IsChecked.GetValueOrDefault())
            {
                primeiraParcelaAVista = false;

                // The range check runs right after conversion and returns before the description
                // check. For example, 0 and 400 are both refused, while 30 passes.
                diasPreDatado = Util.ToInt16(telaCadastroCondicoesPagamentoCheque.TextBoxDiasPreDatado.Text);

                if (diasPreDatado < 1 || diasPreDatado > 365)
                {
                    MessageBox.Show(string.Format("O número de dias para depósito de cheque pré-datado deve ser entre {0} e {1}", 1, 365), this.headerTitulo.Header as string, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (telaCadastroCondicoesPagamentoCheque.RadioButtonParcelado.IsChecked.GetValueOrDefault())
            {
                // In instalment mode both numbers come from the text boxes, and the
                // first-instalment choice comes from the check box instead of the default.
                numeroParcelas = Util.ToInt16(telaCadastroCondicoesPagamentoCheque.TextBoxNumeroParcelas.Text);
                intervaloDias = Util.ToInt16(telaCadastroCondicoesPagamentoCheque.TextBoxIntervaloDias.Text);
                primeiraParcelaAVista = telaCadastroCondicoesPagamentoCheque.CheckBoxPrimeiraParcelaAVista.IsChecked.GetValueOrDefault();

                if (numeroParcelas < 2)
                {
                    MessageBox.Show(string.Format("O número de parcelas deve ser maior que {0}", 1), this.headerTitulo.Header as string, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (Util.IsNullOrTrimEmpty(descricao))
            {
                MessageBox.Show("Preencha a descrição da condição de pagamento", this.headerTitulo.Header as string, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // The interval is checked only when more than one instalment is set. For example,
                // 4 instalments with interval 0 or 31 are refused, and 15 passes.
                if (numeroParcelas > 1)
                {
                    if (intervaloDias < 1 || intervaloDias > 30)
                    {
                        MessageBox.Show(string.Format("O intervalo entre as parcelas deve ser entre {0} e {1} dias", 1, 30), this.headerTitulo.Header as string, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                if (MessageBox.Show("Deseja gravar essa condição de pagamento?", this.headerTitulo.Header as string, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Edits the loaded term in place, or builds a new one if none is loaded. Every
                    // field is overwritten, including the values of modes not selected.
                    CondicaoPagamento c = condicaoPagamento ?? new CondicaoPagamento();                                        
                    c.Descricao = descricao;
                    c.DiasPreDatado = diasPreDatado;
                    c.NumeroParcelas = numeroParcelas;
                    c.IntervaloDiasEntreParcelas = intervaloDias;
                    c.PrimeiraParcelaAVista = primeiraParcelaAVista;                    
                    // The type is always set to Cheque, which is the type SearchTextBox_Search
                    // filters on.
                    c.TipoCondicaoPagamento = TiposCondicaoPagamento.Cheque;

                    DAO.Salvar(c);

                    // After a save, the register always returns to an empty search state.
                    condicaoPagamento = null;                    
                    limparCampos(true);
                    telaCadastroCondicoesPagamentoCheque.ModoPesquisa();
                }
            }
        }

        #endregion CRUD

        /// <summary>
        /// limparSearch is false only from Incluir, which keeps the typed description.
        /// </summary>
        private void limparCampos(bool limparSearch)
        {
            if (limparSearch)
                telaCadastroCondicoesPagamentoCheque.TextBoxDescricao.Text = string.Empty;

            telaCadastroCondicoesPagamentoCheque.RadioButtonAVista.IsChecked = false;
            telaCadastroCondicoesPagamentoCheque.RadioButtonPreDatado.IsChecked = false;
            telaCadastroCondicoesPagamentoCheque.RadioButtonParcelado.IsChecked = false;
            telaCadastroCondicoesPagamentoCheque.TextBoxDiasPreDatado.Clear();
            telaCadastroCondicoesPagamentoCheque.TextBoxIntervaloDias.Clear();
            telaCadastroCondicoesPagamentoCheque.TextBoxNumeroParcelas.Clear();
            telaCadastroCondicoesPagamentoCheque.CheckBoxPrimeiraParcelaAVista.IsChecked = false;

            telaCadastroCondicoesPagamentoCheque.GroupBoxDadosPreDatado.Visibility = Visibility.Collapsed;
            telaCadastroCondicoesPagamentoCheque.GroupBoxDadosParcelado.Visibility = Visibility.Collapsed;

            // Reset last, after every field has been cleared.
            telaCadastroCondicoesPagamentoCheque.Alterado = false;
        }

        void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a bare Escape, and only when PodeCancelar is set, is handled here. Marking it
            // handled keeps the Escape gesture bound to Fechar from also running for the same key
            // press.
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None && telaCadastroCondicoesPagamentoCheque.PodeCancelar)
            {
                Cancelar_Executed(sender, null);
                e.Handled = true;
            }
        }
    }
}
