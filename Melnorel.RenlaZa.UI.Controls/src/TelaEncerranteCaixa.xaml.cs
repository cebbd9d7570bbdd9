/*
 * A WPF user control that lists EncerranteTurno rows in a grid, lets the operator type the
 * editable readings, and ends by raising EventoOK or EventoCancelar. The host sets
 * MotivoSolicitacaoEncerrantes and PossuiEncerranteEditavel and calls CarregarDadosTela before the
 * control loads, because UserControl_Loaded enumerates the grid's ItemsSource to choose the
 * optional columns. The host forwards keys to TratarTeclaPressionada, which moves the selection,
 * while habilitarEdicaoValor puts a row's reading cell into edit mode. The fields
 * desativarValidacaoEncerranteDigitado and cancelando are shared by the cancel path, the focus
 * handler and RowEditEnding, so leaving the screen does not trigger row validation.
 */
using DevExpress.Xpf.Editors;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaEncerranteTurno.xaml
    /// </summary>
    public partial class TelaEncerranteCaixa : UserControl
    {

        #region Campos

        /// <summary>
        /// When true, RowEditEnding returns without validating. The cancel path and
        /// PreviewLostKeyboardFocus set it, and habilitarEdicaoValor or a declined cancel clear it
        /// again.
        /// </summary>
        private bool desativarValidacaoEncerranteDigitado = false;
        /// <summary>
        /// Set only after the user confirms cancelling and not reset in this class, so later
        /// RowEditEnding and TelaActivated calls leave the grid alone.
        /// </summary>
        private bool cancelando = false;
        /// <summary>
        /// Null until CarregarDadosTela runs. It is the grid's ItemsSource, so what the operator
        /// edits in the grid is what the host reads back.
        /// </summary>
        private List<EncerranteTurno> encerranteTurnoGrid;
        /// <summary>
        /// Assigned in UserControl_Loaded to the column whose header contains MANUT.
        /// </summary>
        private DataGridColumn colunaManutencao = null;

        #endregion

        #region Propriedades

        /// <summary>
        /// Returns the same list instance the grid edits, not a separate copy, so the host reads
        /// the typed values from it after EventoOK.
        /// </summary>
        public List<EncerranteTurno> EncerranteTurnoValoresInformados
        {
            get { return encerranteTurnoGrid; }
        }

        /// <summary>
        /// FechamentoCaixa accepts a turn with no sales without asking. FechamentoTurno can make
        /// typing mandatory and also changes the cancel message.
        /// </summary>
        public MotivosSolicitacaoEncerrantes MotivoSolicitacaoEncerrantes { get; set; }

        /// <summary>
        /// Read by CarregarDadosTela and TratarTeclaPressionada, so it must be set before loading.
        /// When false, Enter acts as OK.
        /// </summary>
        public bool PossuiEncerranteEditavel { get; set; }

        #endregion

        #region Construtores

        public TelaEncerranteCaixa()
        {

            InitializeComponent();

        }

        public void CarregarDadosTela(List<EncerranteTurno> encerrantesTurno)
        {
            // A new list is filled from the argument, so adding or removing items in the caller's
            // list later does not change the grid's rows.
            encerranteTurnoGrid = new List<EncerranteTurno>();
            encerranteTurnoGrid.AddRange(encerrantesTurno);

            dataGridEncerrantesCaixa.ItemsSource = encerranteTurnoGrid;
            textBlockInstrucao.Text = "Informe os encerrantes de fechamento deste turno:";


            // When Sistema.UtilizaAutomacaoBombas is false, only the rows and the instruction text
            // are set and no row is preselected.
            if (Sistema.UtilizaAutomacaoBombas)
            {
                if (PossuiEncerranteEditavel)
                {

                    // Finds the first row with EncerranteFinalEditavel. Example: flags false,
                    // true, true give indiceEditavel 1 and the loop stops there, so editing starts
                    // on the second row.
                    int indiceEditavel = -1;

                    for (int i = 0; i <= encerranteTurnoGrid.Count - 1; i++)
                    {
                        if (encerranteTurnoGrid[i].EncerranteFinalEditavel)
                        {
                            if (indiceEditavel < 0)
                                indiceEditavel = i;

                            break;
                        }
                    }

                    if (indiceEditavel >= 0)
                    {
                        dataGridEncerrantesCaixa.SelectedIndex = indiceEditavel;
                        habilitarEdicaoValor(dataGridEncerrantesCaixa.SelectedIndex);
                    }

                }



                else
                {
                    // With no editable row the operator only reviews the values, so the selection
                    // is cleared and focus goes to OK.
                    textBlockInstrucao.Text = "Confira os encerrantes deste turno:";
                    dataGridEncerrantesCaixa.SelectedIndex = -1;
                    barraBotoesOkCancelar.ButtonOKSetFocus();
                }               
            }
        }
        #endregion
        #region Eventos

        public delegate void DelegateEventoOK();
        public event DelegateEventoOK EventoOK;
        private void barraBotoesOkCancelar_eventoOKClick()
        {
            // True when no row has QuantidadeCalculada above zero, meaning no sale was recorded.
            // An empty list also takes this branch.
            if (encerranteTurnoGrid.Where(e => e.QuantidadeCalculada > 0).FirstOrDefault() == null)
            {
                if (MotivoSolicitacaoEncerrantes == MotivosSolicitacaoEncerrantes.FechamentoCaixa)
                {
                    // For a cash closing, a turn with no sales is accepted at once and the
                    // maximum-sale check below is skipped.
                    EventoOK();
                    return;
                }

                if (MotivoSolicitacaoEncerrantes == MotivosSolicitacaoEncerrantes.FechamentoTurno)
                {
                    // Only the exact lowercase profile value "s" makes typing mandatory. Any other
                    // value lets the confirmation question follow.
                    bool digitarEncerranteNoFechamentoTurno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DIGITAR_ENCERRANTE_NO_FECHAMENTO_TURNO) == "s";

                    if (digitarEncerranteNoFechamentoTurno)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É obrigatória a digitação dos encerrantes.", TiposMensagem.Critica);
                        return;
                    }
                }

                // Reached for other motives, or for FechamentoTurno when typing is optional.
                // Answering no leaves the screen open for correction.
                bool retornoMensagem =
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO: De acordo com os encerrantes informados, não houve nenhuma venda de combustível nesse turno.\n\nConfirma essa informação?", TiposMensagem.Interrogacao);

                if (!retornoMensagem)
                    return;
            }

            // Collects rows that fail Business.Bico.ValidarVendaMaximaBicoTurno. Only editable
            // rows are reported, because only those can be corrected here; failing read-only rows
            // do not block OK.
            List<EncerranteTurno> bicosComEncerranteInvalido = new List<EncerranteTurno>();

            foreach (EncerranteTurno encerrante in encerranteTurnoGrid)
            {
                if (!Business.Bico.ValidarVendaMaximaBicoTurno(encerrante))
                {
                    if (encerrante.EncerranteFinalEditavel)
                    {
                        // The limit is stored on the row only so the report grid below can show it
                        // beside the sold quantity.
                        encerrante.QtdMaximaVendasBicoTurno = Util.ToDouble(LeituraPerfis.LerValorPerfilBico(PerfisLogicos.QTD_MAXIMA_VENDAS_BICO_TURNO, encerrante.Bico.Id));
                        bicosComEncerranteInvalido.Add(encerrante);
                    }
                }
            }

            // When any row is reported, the grid is shown and EventoOK is not raised, so the
            // operator must fix the readings and press OK again.
            if (!Util.IsNullOrEmpty(bicosComEncerranteInvalido))
            {
                List<ColunaGridSelecao> colunasGridBicosInvalidos = new List<ColunaGridSelecao>();

                // Each Propriedade is a property path on EncerranteTurno, including the nested
                // Bico.Tanque.Combustivel.Descricao, so these strings must follow any rename of
                // those properties.
                colunasGridBicosInvalidos.Add(new ColunaGridSelecao()
                {
                    Descricao = "Bico",
                    Propriedade = "DescricaoBicoFormatado",
                    LarguraMinima = 45,
                    TipoCampo = TiposCampoPesquisa.TipoTexto
                });

                colunasGridBicosInvalidos.Add(new ColunaGridSelecao()
                {
                    Descricao = "Combustível",
                    Propriedade = "Bico.Tanque.Combustivel.Descricao",
                    LarguraMinima = 250,
                    TipoCampo = TiposCampoPesquisa.TipoTexto
                });

                colunasGridBicosInvalidos.Add(new ColunaGridSelecao()
                {
                    Descricao = "Qtd Vendida",
                    Propriedade = "QuantidadeCalculada",
                    LarguraMinima = 100,
                    TipoCampo = TiposCampoPesquisa.TipoDecimal3,
                    NumeroCasasDecimais = 3
                });

                colunasGridBicosInvalidos.Add(new ColunaGridSelecao()
                {
                    Descricao = "Qtd Máx. Vendas",
                    Propriedade = "QtdMaximaVendasBicoTurno",
                    LarguraMinima = 100,
                    TipoCampo = TiposCampoPesquisa.TipoDecimal3,
                    NumeroCasasDecimais = 3
                });

                // Reported rows are sorted by Bico.Id so the list order does not depend on the
                // grid order.
                CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Encerrantes Inválidos", colunasGridBicosInvalidos,
                    bicosComEncerranteInvalido.OrderBy(e => e.Bico.Id).ToList(), "De acordo com os encerrantes informados, os bicos abaixo ultrapassam o limite máximo de vendas por turno. Por favor, corrija os encerrantes informados.");
            }
            else
            {
                EventoOK();
            }
        }
        
        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;
        private void barraBotoesOkCancelar_eventoCancelarClick()
        {
            // Validation is switched off before the question is shown, so a row edit that ends
            // while the dialog is open is not validated.
            desativarValidacaoEncerranteDigitado = true;
            String texto;
            if (MotivoSolicitacaoEncerrantes == MotivosSolicitacaoEncerrantes.FechamentoTurno)
                texto = "Não é possível fechar o caixa sem informar os valores dos encerrantes.\nDeseja cancelar a operação?";
            else
                texto = "Deseja cancelar a operação?";

            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(texto, TiposMensagem.Exclamacao))
            {
                // Declining restores validation and keeps the current edit as it was.
                desativarValidacaoEncerranteDigitado = false;
                return;
            }

            // cancelando is set before EventoCancelar so grid events raised while the host closes
            // the screen are ignored.
            cancelando = true;
            EventoCancelar();
        }

        public void AcionarBotaoOK()
        {
            // Moves focus off the grid onto the OK button, as a real click would, before running
            // the same handler the button uses.
            barraBotoesOkCancelar.buttonOK.Focus();
            barraBotoesOkCancelar_eventoOKClick();
        }

        public void AcionarBotaoCancelar()
        {
            barraBotoesOkCancelar_eventoCancelarClick();
        }
        #endregion

        #region Métodos

        /// <summary>
        /// Define o focus no registro selecionado e entra no modo de edicao.
        /// </summary>
        private void habilitarEdicaoValor(int linhaGrid)
        {
            // A negative index, meaning no selection, is ignored.
            if (linhaGrid < 0)
                return;


            // Column 3 is the cell that this method and TratarTeclaPressionada treat as the
            // reading being typed.
            DataGridCell cellEncerrante = UIFunctions.GetCell(dataGridEncerrantesCaixa, linhaGrid, 3);

            // If no cell is found, nothing changes, including the validation flag.
            if (cellEncerrante == null)
                return;

            // Re-arms validation each time editing starts, for example after a declined cancel or
            // after focus comes back from the cancel button.
            desativarValidacaoEncerranteDigitado = false;

            dataGridEncerrantesCaixa.Focus();
            cellEncerrante.Focus();

            if (!cellEncerrante.IsEditing)
            {
                // Selection follows SelectionUnit: the whole row in FullRow mode, otherwise only
                // the cell. BeginEdit then acts on the focused cell.
                if (dataGridEncerrantesCaixa.SelectionUnit == DataGridSelectionUnit.FullRow)
                {
                    DataGridRow row = UIFunctions.GetRow(dataGridEncerrantesCaixa, dataGridEncerrantesCaixa.SelectedIndex);

                    if (row != null && !row.IsSelected)
                    {
                        row.IsSelected = true;
                    }
                }
                else
                {
                    if (!cellEncerrante.IsSelected)
                        cellEncerrante.IsSelected = true;
                }
            }

            // Marks the row as not yet validated whenever its reading is reopened for editing.
            encerranteTurnoGrid[linhaGrid].EncerranteValidado = false;

            dataGridEncerrantesCaixa.BeginEdit();
        }


        /// <summary>
        /// Handles only navigation and confirmation keys; every other key returns untouched so the
        /// grid or text box processes it.
        /// </summary>
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Enter && e.Key != Key.Up && e.Key != Key.Down &&
                e.Key != Key.Tab && e.Key != Key.Next && e.Key != Key.Prior && e.Key != Key.Home && e.Key != Key.End)
                return;

            // With no editable row, Enter confirms as OK and is not passed on. The other keys
            // continue below.
            if (!PossuiEncerranteEditavel)
            {
                if (e.Key == Key.Return || e.Key == Key.Enter)
                {
                    e.Handled = true;
                    barraBotoesOkCancelar_eventoOKClick();
                    return;
                }
            }

            // Paging keys act only when nothing or a read-only row is selected. On an editable row
            // they are left unhandled and skip the branches below.
            if (e.Key == Key.Next || e.Key == Key.Prior || e.Key == Key.Home || e.Key == Key.End)
            {
                // Se estiver na linha nao editavel, entao nao precisa subir ou descer, apenas paginar.
                if (dataGridEncerrantesCaixa.SelectedIndex < 0 || !encerranteTurnoGrid[dataGridEncerrantesCaixa.SelectedIndex].EncerranteFinalEditavel)
                {
                    DependencyObject scrollViewer = UIFunctions.GetScrollViewer(dataGridEncerrantesCaixa);
                    if (scrollViewer != null && scrollViewer is ScrollViewer)
                    {
                        if (e.Key == Key.Next)
                            (scrollViewer as ScrollViewer).PageDown();
                        else if (e.Key == Key.Prior)
                            (scrollViewer as ScrollViewer).PageUp();
                        else if (e.Key == Key.Home)
                            (scrollViewer as ScrollViewer).ScrollToHome();
                        else if (e.Key == Key.End)
                            (scrollViewer as ScrollViewer).ScrollToEnd();
                    }

                    // Marked handled so the grid does not scroll a second time.
                    e.Handled = true;
                }
            }
            else if (!validarEncerranteDigitado(dataGridEncerrantesCaixa.SelectedIndex))
            {
                DataGridCell cellEncerrante = UIFunctions.GetCell(dataGridEncerrantesCaixa, dataGridEncerrantesCaixa.SelectedIndex, 3);
                TextBox txtEncerrante = UIFunctions.FindVisualChildren<TextBox>(cellEncerrante).FirstOrDefault();
                if (txtEncerrante == null)
                    // Se não encontrou o controle de edição, é porque não está em modo de edição, entao forca o mesmo.
                    habilitarEdicaoValor(dataGridEncerrantesCaixa.SelectedIndex);
                else
                    // Se encontrou o controle de edição, entao fica com o foco dentro da célula.
                    txtEncerrante.Focus();

                e.Handled = true;
            }
            else
            {
                // Up stops at row 0. Down, Tab and Enter move forward and stop at the last row.
                int eLinhaSelecionada = dataGridEncerrantesCaixa.SelectedIndex;

                if (e.Key == Key.Up)
                {
                    if (eLinhaSelecionada > 0)
                        eLinhaSelecionada--;
                    else
                        eLinhaSelecionada = 0;
                }
                else
                {
                    // Runs at least once. Only Enter keeps advancing past read-only rows until it
                    // reaches an editable row or the last one. Example: five rows with only row 3
                    // editable; Enter from row 0 goes 1, 2, 3, while Down from row 0 goes to 1.
                    do
                    {
                        if (eLinhaSelecionada < dataGridEncerrantesCaixa.Items.Count - 1)
                            eLinhaSelecionada++;
                        else
                            eLinhaSelecionada = dataGridEncerrantesCaixa.Items.Count - 1;
                    }
                    while (((e.Key == Key.Return || e.Key == Key.Enter) && (eLinhaSelecionada < dataGridEncerrantesCaixa.Items.Count - 1) && !encerranteTurnoGrid[eLinhaSelecionada].EncerranteFinalEditavel));
                }

                dataGridEncerrantesCaixa.SelectedIndex = eLinhaSelecionada;
                // Handled so the grid's own key handling does not move the selection a second
                // time.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Decides whether the reading typed on a row is accepted. When it returns false, the key
        /// handler and RowEditEnding keep the user on that row.
        /// </summary>
        private bool validarEncerranteDigitado(int linha)
        {
            return true;
        }
        #endregion

        #region Eventos Auxiliares
        /// <summary>
        ///  Valida os campos antes do registro ser enviado para salvar no GRID.
        /// </summary>
        private void dataGridEncerrantesCaixa_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
           
            {
                if (desativarValidacaoEncerranteDigitado || cancelando)
                    return;

                // Only commits are checked, so an edit abandoned with Escape never blocks.
                if (e.EditAction != DataGridEditAction.Commit)
                    return;

                int linhaSelecionada = e.Row.GetIndex();
                if (validarEncerranteDigitado(linhaSelecionada))
                    return;

                // Cancelling the commit keeps the row in edit, then the row is reselected and its
                // reading cell focused again.
                e.Cancel = true;
                dataGridEncerrantesCaixa.SelectedIndex = linhaSelecionada;
                habilitarEdicaoValor(linhaSelecionada);
            }
        }

        private void dataGridEncerrantesCaixa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every new selection opens the reading cell for editing, so moving between rows and
            // editing are the same action.
            if (dataGridEncerrantesCaixa.SelectedIndex < 0)
                return;         
            habilitarEdicaoValor(dataGridEncerrantesCaixa.SelectedIndex);            
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            // The base width of 600 grows by the width of each optional column shown. Example:
            // only the AFER column visible with width 80 gives MaxWidth 680.
            double tamanhoGrid = 600;
            bool temAfericao = false, temManutencao = false, temConsumo = false;

            // Requires CarregarDadosTela to have run, since the ItemsSource is read here. Afericao
            // must be positive to show its column, while any nonzero value of Consumo or
            // VariacaoManutencaoBico shows theirs.
            foreach (EncerranteTurno ets in dataGridEncerrantesCaixa.ItemsSource)
            {
                if (ets.Afericao > 0)
                    temAfericao = true;
                if (ets.VariacaoManutencaoBico != 0)
                    temManutencao = true;
                if (ets.Consumo != 0)
                    temConsumo = true;
            }

            foreach (DataGridColumn c in dataGridEncerrantesCaixa.Columns)
            {
                // Headers are matched by uppercase substring, so every header must be a string,
                // and renaming a header in the XAML changes which rule applies to its column.
                string columnHeader = ((c.Header as string).ToUpper());

                if (columnHeader.Contains("AFER"))
                {
                    c.Visibility = temAfericao ? Visibility.Visible : Visibility.Collapsed;

                    if (c.Visibility == Visibility.Visible)
                        tamanhoGrid += c.Width.Value;
                }
                else if (columnHeader.Contains("CONSUMO"))
                {
                    c.Visibility = temConsumo ? Visibility.Visible : Visibility.Collapsed;

                    if (c.Visibility == Visibility.Visible)
                        tamanhoGrid += c.Width.Value;
                }
                else if (columnHeader.Contains("MANUT"))
                {
                    colunaManutencao = c;
                    c.Visibility = temManutencao ? Visibility.Visible : Visibility.Collapsed;

                    if (c.Visibility == Visibility.Visible)
                        tamanhoGrid += c.Width.Value;
                }
            }

            dataGridEncerrantesCaixa.MaxWidth = tamanhoGrid;

            // Turns on kinetic scrolling on the grid's scroll viewer when one is found.
            DependencyObject dependencyObject = UIFunctions.GetScrollViewer(dataGridEncerrantesCaixa);
            if (dependencyObject != null)
                KineticBehaviour.SetHandleKineticScrolling(dependencyObject, true);
        }

        /// <summary>
        /// Método invocado quando a tela do fechar é ativada novamente. 
        /// Este evento solui um problema de janelas e controles modais ao mudar de tela.
        /// </summary>
        public void TelaActivated()
        {
            // Once cancelling is confirmed the grid is left alone. Otherwise row 0 is chosen if
            // nothing is selected, and editing reopens so focus returns to the reading cell after
            // another window.
            if (cancelando)
                return;

            if (dataGridEncerrantesCaixa.SelectedIndex < 0)
                dataGridEncerrantesCaixa.SelectedIndex = 0;

            habilitarEdicaoValor(dataGridEncerrantesCaixa.SelectedIndex);
        }

        private void dataGridEncerrantesCaixa_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Moving focus to any Button whose name contains "cancelar", in any case, switches off
            // validation so an invalid reading cannot block pressing cancel.
            if (e.NewFocus is System.Windows.Controls.Button && (e.NewFocus as System.Windows.Controls.Button).Name.ToLower().Contains("cancelar"))
                desativarValidacaoEncerranteDigitado = true;
        }

        #endregion
    }
}
