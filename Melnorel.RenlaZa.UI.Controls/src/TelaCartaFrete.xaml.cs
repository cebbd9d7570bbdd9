/*
 * A data-entry panel where the user lists freight letters in an editable grid bound to a
 * ListaCartasFretes, and sees their running total compared with an expected payment amount. The
 * host sets that amount with AtribuirValorTotalEsperado, then listens for EventoOK or
 * EventoCancelar and reads the entries through ListaCartasFretesInformadas. On OK, the entries
 * pass three checks in order: a business-layer validation of the fields, a search for duplicates
 * within the list and against earlier records, and a check that the balance is zero. The flags
 * processandoBotaoOK and fechandoTela are shared by the grid event handlers, which skip or relax
 * their per-cell validation while confirming or closing.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for TelaCartaFrete.xaml
	/// </summary>
	public partial class TelaCartaFrete : UserControl
	{
        #region Atributos

        /// <summary>
        /// Both events carry no data, so after EventoOK the host reads the result through
        /// ListaCartasFretesInformadas.
        /// </summary>
        public delegate void DelegateEventoOK();
        public delegate void DelegateEventoCancelar();

        /// <summary>
        /// This list is the grid's ItemsSource and is replaced by the list that business validation
        /// returns on a successful OK, so every handler reads it through this field.
        /// </summary>
        private ListaCartasFretes listaCartasFretes;

        /// <summary>
        /// Holds the ids of clients that already passed validarClienteSelecionado. It is created on
        /// first use and never cleared here, so each client is checked and warned about at most
        /// once per control instance.
        /// </summary>
        private List<int> idsClientesValidados = null;

        #endregion // Atributos


        #region Propriedades

        /// <summary>
        /// Obtém uma Lista de Cartas Fretes informadas
        /// </summary>
        public List<CartaFrete> ListaCartasFretesInformadas
        {
            // ToList returns a new List each time, so adding or removing items in the result does
            // not change the grid's rows, though the CartaFrete objects are shared.
            get { return listaCartasFretes.ToList<CartaFrete>(); }
        }

        #endregion // Propriedades


        #region Construtores
        public TelaCartaFrete()
		{
			this.InitializeComponent();

            // The collection must exist before it is bound, and binding it directly means grid
            // edits and additions land in this list.
            this.listaCartasFretes = new ListaCartasFretes();
            this.gridCartaFrete.ItemsSource = this.listaCartasFretes;
		}
        #endregion // Construtores

        #region Eventos

        public event DelegateEventoOK EventoOK;
        public event DelegateEventoCancelar EventoCancelar;

        #endregion // Eventos

        #region Métodos - Públicos

        /// <summary>
        /// valorTotalPgtoCartasFretes is the expected total. saldoValorTotalEsperado is the
        /// absolute difference from the entered sum and is recomputed only by atualizarValoresTela,
        /// so that method must run before the balance check reads it.
        /// </summary>
        private double valorTotalPgtoCartasFretes = 0d;
        private double saldoValorTotalEsperado = 0d;

        /// <summary>
        /// Set for the whole OK flow so colCodCliente_Validate and
        /// tableViewCartaFrete_FocusedColumnChanged stand aside; the latter calls the OK handler
        /// itself and would otherwise re-enter it when validation moves the focused column.
        /// </summary>
        private bool processandoBotaoOK = false;

        /// <summary>
        /// The expected total starts at 0, so before this is called any entry with a value leaves a
        /// non-zero balance and OK fails. Calling it also refreshes every total label.
        /// </summary>
        public void AtribuirValorTotalEsperado(double valorTotalEsperado)
        {
            this.valorTotalPgtoCartasFretes = valorTotalEsperado;
            this.atualizarValoresTela();
        }

        #endregion // Métodos - Públicos

        #region Métodos - Privados

        private void barraBotoesOkCancelar_eventoOKClick()
        {
            // The flag is raised before PostEditor, because committing the editor and moving focus
            // during validation fire the cell and column handlers it suppresses.
            this.processandoBotaoOK = true;

            // PostEditor commits the cell being typed so the list holds it. Totals are then
            // recomputed so saldoValorTotalEsperado reflects that value before validation reads
            // it.
            this.tableViewCartaFrete.PostEditor();
            this.atualizarValoresTela();

            if (!this.validarDadosCartasFretes())
            {
                // Validation has already focused the offending row and column, so reopening the
                // editor puts the cursor on the problem. The flag is cleared on this path and on
                // the success path.
                this.tableViewCartaFrete.ShowEditor();
                this.processandoBotaoOK = false;
                return;
            }

            // EventoOK is raised only after every check passed, and by then listaCartasFretes is
            // the list returned by the business validation.
            this.EventoOK();

            this.processandoBotaoOK = false;
        }

        /// <summary>
        /// Runs three checks and stops at the first failure, focusing a row and column that point
        /// at the problem and returning false. The checks are field validation in the business
        /// layer, then duplicates, then the balance.
        /// </summary>
        private bool validarDadosCartasFretes()
        {
            int codigoRowHandle;
            CamposCartaFrete campoPosicao;

            ListaCartasFretes cartasFretes;
            // On failure the business call reports the row handle and field of the problem; on
            // success it yields the list to use from now on.
            if (!Business.CartaFrete.ValidarCartasFretesInformadas(this.listaCartasFretes, out codigoRowHandle, out campoPosicao, out cartasFretes))
            {
                // Each reported field maps to its grid column; any other value falls back to the
                // client code column.
                switch (campoPosicao)
                {
                    case CamposCartaFrete.CodigoCliente:
                        this.tableViewCartaFrete.FocusedColumn = this.colCodCliente;
                        break;
                    case CamposCartaFrete.Numero:
                        this.tableViewCartaFrete.FocusedColumn = this.colNumero;
                        break;
                    case CamposCartaFrete.Peso:
                        this.tableViewCartaFrete.FocusedColumn = this.colPeso;
                        break;
                    case CamposCartaFrete.Valor:
                        this.tableViewCartaFrete.FocusedColumn = this.colValor;
                        break;
                    default:
                        this.tableViewCartaFrete.FocusedColumn = this.colCodCliente;
                        break;
                }
                this.tableViewCartaFrete.FocusedRowHandle = codigoRowHandle;
                return false;
            }
            else
            {
                // The grid is rebound and refreshed so it shows the business-returned list, and
                // the duplicate check below runs against that list.
                this.listaCartasFretes = cartasFretes;
                this.gridCartaFrete.ItemsSource = this.listaCartasFretes;

                this.gridCartaFrete.RefreshData();

                if (!this.validarInexistenciaDuplicidadeCartasFretes())
                {
                    // The guard avoids focusing handle -1 on an empty list; otherwise the last row
                    // gets focus because the failing row is not known.
                    if (!Util.IsNullOrEmpty(this.listaCartasFretes))
                        this.tableViewCartaFrete.FocusedRowHandle = this.listaCartasFretes.Count - 1;

                    this.tableViewCartaFrete.FocusedColumn = this.colNumero;
                    return false;
                }

                // The balance is stored as an absolute value, so a shortfall and an excess both
                // fail. For example, with an expected 100.00, entries of 60.00 and 40.00 give 0
                // and pass, while 60.00 and 50.00 give -10.00, stored as 10.00, and fail.
                if (this.saldoValorTotalEsperado != 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A soma das Cartas Fretes não confere com o valor do pagamento informado anteriormente", TiposMensagem.Atencao);

                    if (!Util.IsNullOrEmpty(this.listaCartasFretes))
                        this.tableViewCartaFrete.FocusedRowHandle = this.listaCartasFretes.Count - 1;

                    this.tableViewCartaFrete.FocusedColumn = this.colValor;
                    return false;
                }

                return true;
            }
        }
        private void barraBotoesOkCancelar_eventoCancelarClick()
        {
            // Declining clears fechandoTela, which the focus-loss handlers may have set when focus
            // moved to the cancel button, so cell and row validation resume. Confirming keeps it
            // set while EventoCancelar is raised.
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a entrada dos dados das Cartas Fretes?", TiposMensagem.Pergunta))
            {
                this.fechandoTela = false;
                return;
            }

            this.fechandoTela = true;
            this.EventoCancelar();
        }

        /// <summary>
        /// Acts only when no data row is focused, meaning a negative handle. It then moves to the
        /// new-item row and, if no column is focused, to the first visible column, and opens the
        /// editor with its text selected so typing starts a new entry.
        /// </summary>
        public void AcertarFocoGrid()
        {
            if (this.tableViewCartaFrete.FocusedRowHandle < 0)
            {
                if (this.tableViewCartaFrete.FocusedRowHandle != GridControl.NewItemRowHandle)
                    this.tableViewCartaFrete.FocusedRowHandle = GridControl.NewItemRowHandle;
                if (this.tableViewCartaFrete.FocusedColumn == null)
                    this.tableViewCartaFrete.FocusedColumn = this.tableViewCartaFrete.VisibleColumns[0];

                this.tableViewCartaFrete.ShowEditor();
                this.tableViewCartaFrete.ActiveEditor.SelectAll();
            }
        }

        /// <summary>
        /// Opens the dropdown as soon as the editor of the column named colTipo appears, so the
        /// type can be picked without another click.
        /// </summary>
        private void tableViewCartaFrete_ShownEditor(object sender, EditorEventArgs e)
        {
            if (e.Column.Name == "colTipo")
            {
                ComboBoxEdit comboBoxEdit = e.Editor as ComboBoxEdit;
                
                comboBoxEdit.ShowPopup();
            }
        }

        /// <summary>
        /// F7 deletes the current entry from anywhere in the control. In the DescricaoTipo column,
        /// A or S picks a type and Tab or Enter confirms the highlighted item. F2 in the client
        /// code column opens the client search. Keys not consumed here go to the button bar's
        /// shortcut handling.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.F7) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                e.Handled = true;
                this.buttonExcluirCartaFrete_Click(this, null);
                return;
            }

            // The cell gets the Content text of the combo item, so the stored description matches
            // the text shown in the list.
            if ((this.tableViewCartaFrete.FocusedColumn != null) && (this.tableViewCartaFrete.FocusedColumn.FieldName == "DescricaoTipo"))
            {
                String tipoInformado = String.Empty;
                if ((e.KeyboardDevice.Modifiers == ModifierKeys.None) && (e.Key == Key.A))
                    tipoInformado = this.comboBoxItemAdiantamento.Content.ToString();
                else if ((e.KeyboardDevice.Modifiers == ModifierKeys.None) && (e.Key == Key.S))
                    tipoInformado = this.comboBoxItemSaldo.Content.ToString();
                else if ((e.KeyboardDevice.Modifiers == ModifierKeys.None) && ((e.Key == Key.Tab) || (e.Key == Key.Return) || (e.Key == Key.Return)))
                {
                    if (this.comboBoxItemAdiantamento.IsSelected)
                        tipoInformado = this.comboBoxItemAdiantamento.Content.ToString();
                    else if (this.comboBoxItemSaldo.IsSelected)
                        tipoInformado = this.comboBoxItemSaldo.Content.ToString();
                }

                // Only when a type was resolved does the handler write the cell, advance to the
                // next cell and mark the key handled, so the key is not also typed into the editor
                // or processed again by the button bar.
                if (!Util.IsNullOrTrimEmpty(tipoInformado))
                {
                    this.gridCartaFrete.SetCellValue(this.tableViewCartaFrete.FocusedRowHandle, "DescricaoTipo", tipoInformado);
                    this.tableViewCartaFrete.MoveNextCell();
                    this.tableViewCartaFrete.ShowEditor();
                    this.tableViewCartaFrete.ActiveEditor.SelectAll();
                    e.Handled = true;
                }
            }
            else if ((this.tableViewCartaFrete.FocusedColumn != null) && (this.tableViewCartaFrete.FocusedColumn.FieldName == "CodigoCliente") && (e.Key == Key.F2) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                e.Handled = true;
                this.ButtonPesquisaCliente_Click(this, null);
            }

            if (!e.Handled)
                this.barraBotoesOkCancelar.TratarTeclaAtalho(e);
        }

        #region Métodos - Validar/Pesquisar - Colunas Grid Cartas Fretes

        /// <summary>
        /// Returns true at once for cached ids. Otherwise the client must allow freight letters,
        /// pass the business client validation and not be temporarily blocked. The business
        /// validation fails without a message here, while the other two show one. Only passing
        /// clients are cached, so a rejected client is checked again, with its message, on every
        /// attempt.
        /// </summary>
        private bool validarClienteSelecionado(Cliente cliente)
        {
            if ((this.idsClientesValidados != null) && (this.idsClientesValidados.Contains(cliente.Id)))
                return true;

            if (!cliente.ParametroCartaFrete)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1}\r\n\r\nEsse cliente não está autorizado a utilizar Carta Frete", cliente.Codigo, cliente.Nome), TiposMensagem.Erro);
                return false;
            }

            #region Validação cliente selecionado

            bool clienteBloqueadoTemporariamente;
            bool clienteBloqueadoPorTentativaImportarArquivo;
            bool clienteBloqueadoPorReplicacao;
            if (!Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(cliente, null, null, TiposEntidadePesquisada.Cliente, false, out clienteBloqueadoTemporariamente, out clienteBloqueadoPorTentativaImportarArquivo, out clienteBloqueadoPorReplicacao, FinalidadesValidacaoCliente.LancamentoTelaCartaFrete))
                return false;

            if (clienteBloqueadoTemporariamente)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1}\r\n\r\nEsse cliente não está autorizado a realizar compras a prazo", cliente.Codigo, cliente.Nome), TiposMensagem.Erro);

                return false;
            }

            #endregion // Validação cliente selecionado

            // The Contains check above returns early for known ids, so each id is added at most
            // once.
            if (this.idsClientesValidados == null)
                this.idsClientesValidados = new List<int>();
            idsClientesValidados.Add(cliente.Id);

            return true;
        }

        /// <summary>
        /// Resolves the typed client code into a Cliente on the matching list item and writes
        /// NomeCliente, or marks the cell in error. It does nothing during OK processing, and while
        /// closing it forces the cell valid so focus can leave the grid.
        /// </summary>
        private void colCodCliente_Validate(object sender, GridCellValidationEventArgs e)
        {
            if (this.processandoBotaoOK)
                return;
            else if (this.fechandoTela)
            {
                e.IsValid = true;
                e.SetError(null);
                e.ErrorContent = null;
                e.ErrorType = DevExpress.XtraEditors.DXErrorProvider.ErrorType.None;
                return;

            }

            // With no items there is no row to attach a client to.
            if (Util.IsNullOrEmpty(this.listaCartasFretes))
                return;

            // A negative handle is the uncommitted new-item row, taken to be the last list
            // element; other handles are converted to list positions. For example, with 3 items,
            // the new-item row maps to index 2.
            int rowHandle = e.RowHandle;
            if (rowHandle < 0)
            {
                rowHandle = this.listaCartasFretes.Count - 1;
            }
            else
            {
                rowHandle = this.gridCartaFrete.GetRowListIndex(rowHandle);
            }

            // A null value becomes empty text, which converts to code 0 for the checks below.
            String codClienteInformado = (e.Value ?? String.Empty).ToString();
            int codigoCliente = Util.ToInt32(codClienteInformado);
            
            // A blank cell on a row that has no client yet is accepted without a message.
            if (Util.IsNullOrTrimEmpty(codClienteInformado) &&
                (Util.IsNullOrEmpty(this.listaCartasFretes) || this.listaCartasFretes[rowHandle].Cliente == null))
                return;

            // Leaving the code unchanged skips the lookup, so no repeated validation or messages;
            // ButtonPesquisaCliente_Click relies on this after it assigns the client itself.
            if (this.listaCartasFretes[rowHandle].Cliente != null
                && this.listaCartasFretes[rowHandle].Cliente.Codigo == codigoCliente)

                return;

            Cliente cliente = null;
            Boolean clienteInvalido = false;
            // A code of 0 or less skips the lookup and is reported as not found. For example,
            // clearing the code of a row that had client 15 gives code 0, removes the client and
            // shows the not-found text.
            if (codigoCliente > 0)
            {
                cliente = Business.Cliente.RecuperarPorCodigo(codigoCliente);

                if (cliente != null)
                {
                    if (!this.validarClienteSelecionado(cliente))
                    {
                        cliente = null;
                        clienteInvalido = true;
                    }
                }
            }

            // The client is assigned, or cleared to null, before the error is set, so a rejected
            // or unknown code never leaves the earlier client on the item.
            this.listaCartasFretes[rowHandle].Cliente = cliente;
            if (cliente != null)
            {
                // SetCellValue takes the grid handle in e.RowHandle, not the list index used
                // above.
                this.gridCartaFrete.SetCellValue(e.RowHandle, "NomeCliente", cliente.Nome);
            }
            else
            {
                // A client that exists but failed validation gets an empty name and "Cliente
                // inválido". A code that matched nothing gets a visible placeholder name.
                if (clienteInvalido)
                {
                    this.gridCartaFrete.SetCellValue(e.RowHandle, "NomeCliente", String.Empty);
                    e.SetError("Cliente inválido", DevExpress.XtraEditors.DXErrorProvider.ErrorType.Critical);
                }
                else
                {
                    this.gridCartaFrete.SetCellValue(e.RowHandle, "NomeCliente", "*** Cliente não encontrado ***");
                    e.SetError("Cliente não encontrado", DevExpress.XtraEditors.DXErrorProvider.ErrorType.Critical);
                }
                this.tableViewCartaFrete.ActiveEditor.SelectAll();
            }
        }

        /// <summary>
        /// Any value that converts to zero or less is rejected and its text selected for retyping;
        /// this is what keeps each letter's value positive in the running total.
        /// </summary>
        private void colValor_Validate(object sender, GridCellValidationEventArgs e)
        {
            double valorInformado = Util.ToDouble((e.Value ?? String.Empty).ToString());
            if (valorInformado <= 0)
            {
                e.SetError("Valor inválido", DevExpress.XtraEditors.DXErrorProvider.ErrorType.Critical);
                this.tableViewCartaFrete.ActiveEditor.SelectAll();
            }
        }

        /// <summary>
        /// Opens a search grid over clients linked to a payment term. The chosen client is
        /// reloaded, validated and written into the focused row, and focus then moves to the Numero
        /// column.
        /// </summary>
        private void ButtonPesquisaCliente_Click(object sender, RoutedEventArgs e)
        {
            #region Seta foco coluna codigo cliente

            // The editor is opened on the client column first, so the value written at the end
            // goes into that column's editor.
            if (this.tableViewCartaFrete.FocusedColumn != this.colCodCliente)
            {
                this.tableViewCartaFrete.FocusedColumn = this.colCodCliente;
                this.tableViewCartaFrete.ShowEditor();
            }

            #endregion // Seta foco coluna codigo cliente

            var exibirAviso = false;
            var mensagemErro = String.Empty;
            List <Cliente> clientes = Business.Cliente.RecuperarTodosComPrazoAssociado(CacheDados.IDsParametrosClientePesquisa, true, out exibirAviso, out mensagemErro);

            // When the search call asks for a warning, this handler returns without showing any
            // message of its own.
            if (exibirAviso)
                return;
            else if (Util.IsNullOrEmpty(clientes))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cliente vinculado a um Prazo foi encontrado", TiposMensagem.Erro);
                return;
            }

            var colunasCliente = new List<ColunaGridSelecao>();
            colunasCliente.Add(new ColunaGridSelecao { Propriedade = "Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Numero });
            colunasCliente.Add(new ColunaGridSelecao { Propriedade = "Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Texto });
            colunasCliente.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.Nome", Descricao = "Cidade", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
            colunasCliente.Add(new ColunaGridSelecao { Propriedade = "EnderecoPrincipal.Cidade.UF", Descricao = "UF", LarguraMinima = 23, TipoCampo = TiposCampoPesquisa.Texto });
            colunasCliente.Add(new ColunaGridSelecao { Propriedade = "Prazo.Descricao", Descricao = "Prazo", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
            colunasCliente.Add(new ColunaGridSelecao { Propriedade = "ValorMenorLimiteCredito", Descricao = "Limite", LarguraMinima = 70, TipoCampo = TiposCampoPesquisa.Moeda });
            colunasCliente.Add(new ColunaGridSelecao { Propriedade = "ParametroCartaFrete", Descricao = "Frete", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.CheckBox });
            var estiloRow = "dataGridRowStyleClientes";
            // mensagemErro is used as the search term in the result caption; when it is empty
            // there is no caption.
            var descrProcessamento = Util.IsNullOrTrimEmpty(mensagemErro) ? String.Empty : "Clientes encontrados (pesquisa pelo termo '" + mensagemErro + "')";
            RetornoComunicacaoUsuario retornoTelaPesquisa = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Clientes", colunasCliente, clientes, descrProcessamento, (int)NivelCamadaPadrao.Todos, false, null, true, estiloRow);

            if (retornoTelaPesquisa.Resultado != TiposRetornoComunicacaoUsuario.EntidadeSelecionada)
                return;

           var cliente = (retornoTelaPesquisa.Conteudo as Cliente);
            // The client is fetched again by code, so validation and the row use that record
            // rather than the object from the search grid.
            cliente = Business.Cliente.RecuperarPorCodigo(cliente.Codigo);

            if (!this.validarClienteSelecionado(cliente))
                return;

            // On the new-item row with no row object yet, AddNewRow creates the element to attach
            // the client to; the handle-to-index mapping then matches colCodCliente_Validate.
            if (this.tableViewCartaFrete.FocusedRowHandle == GridControl.NewItemRowHandle && this.tableViewCartaFrete.FocusedRowData.Row == null)
                this.tableViewCartaFrete.AddNewRow();
            var rowHandle = this.tableViewCartaFrete.FocusedRowHandle;

            if (rowHandle < 0)
                rowHandle = this.listaCartasFretes.Count - 1;
            else
                rowHandle = this.gridCartaFrete.GetRowListIndex(rowHandle);

            this.listaCartasFretes[rowHandle].Cliente = cliente;
            this.gridCartaFrete.SetFocusedRowCellValue("CodigoCliente", cliente.Codigo.ToString());
            this.gridCartaFrete.SetFocusedRowCellValue("NomeCliente", cliente.Nome);
            this.tableViewCartaFrete.ShowEditor();
            // The client is already set on the item with this same code, so when the editor value
            // is posted colCodCliente_Validate takes its unchanged-code early return and does not
            // look the client up again.
            this.tableViewCartaFrete.ActiveEditor.EditValue = cliente.Codigo.ToString();

            this.tableViewCartaFrete.FocusedColumn = this.colNumero;
            this.tableViewCartaFrete.ShowEditor();
            this.tableViewCartaFrete.ActiveEditor.SelectAll();
        }

        #endregion // Métodos - Validar/Pesquisar - Colunas Grid Cartas Fretes

        #region Métodos - TestarFocoCancelar

        /// <summary>
        /// Set by the focus-loss handlers when focus moves to buttonCancelar, and by a confirmed
        /// cancel. Only a declined cancel clears it, and while it is set colCodCliente_Validate
        /// accepts anything and tableViewCartaFrete_ValidateRow does nothing.
        /// </summary>
        private bool fechandoTela = false; // Utilizado para os métodos não funcionarem indevidamente em alguns momentos devido a perda de foco, ao fechar a tela

        #endregion // Métodos - TestarFocoCancelar

        /// <summary>
        /// The flag is raised in the preview phase, before keyboard focus actually leaves the grid,
        /// when the new focus target is the button named buttonCancelar.
        /// </summary>
        private void tableViewCartaFrete_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is Button)
            {
                if (e.NewFocus is Button)
                {
                    if ((e.NewFocus as Button).Name == "buttonCancelar")
                    {
                        this.fechandoTela = true;
                    }
                }
            }
        }


        #region Métodos - TestarRow (Validate)

        /// <summary>
        /// After a valid row is committed, the totals are refreshed; while closing, this is
        /// skipped.
        /// </summary>
        private void tableViewCartaFrete_ValidateRow(object sender, GridRowValidationEventArgs e)
        {
            if (this.fechandoTela)
                return;

            if (e.IsValid)
                this.atualizarValoresTela();
        }

        /// <summary>
        /// Checks for duplicates in two steps. First it compares the list against itself: for each
        /// item it counts items with the same client Id, the same number once trimmed and
        /// lowercased, and the same Tipo. A count above 1 is a duplicate because the item matches
        /// itself. For example, "ab1 " and "AB1" for client 10 with the same type collide. Items
        /// with no client or number never match. The second step checks against earlier letters.
        /// </summary>
        private bool validarInexistenciaDuplicidadeCartasFretes()
        {
            Boolean existeLancamentoDuplicado = false;

            foreach (CartaFrete cfLista in this.listaCartasFretes)
            {
                if ((this.listaCartasFretes.Where(cf => (cfLista.Cliente != null && cf.Cliente != null && cfLista.Cliente.Id == cf.Cliente.Id && cfLista.NumeroDocumento != null && cf.NumeroDocumento != null && cfLista.NumeroDocumento.Trim().ToLower() == cf.NumeroDocumento.Trim().ToLower() && cfLista.Tipo == cf.Tipo)).Count() > 1))
                {
                    existeLancamentoDuplicado = true;
                    break;
                }
            }
            if (existeLancamentoDuplicado)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não pode haver duas ou mais Cartas Fretes do mesmo cliente com o mesmo número e mesmo tipo." + "\r\n" + "Por favor, revise os dados informados.", TiposMensagem.Atencao);
                return false;
            }

            // The business layer returns the letters that already exist in the stored history;
            // when it returns none, the check passes.
            List<CartaFrete> cartasFretesRepetidas = Business.CartaFrete.VerificarDuplicidadeHistoricoCartasFretes(this.listaCartasFretes.ToList<CartaFrete>());
            if (Util.IsNullOrEmpty(cartasFretesRepetidas))
                return true;


            var listaMsgsCFRepetidas = new List<string>();
            // Each repeated letter adds a block with code and name, number and type, date as
            // dd/MM/yyyy, and value in currency format; blocks after the first are preceded by an
            // empty line.
            foreach (var cfRepetida in cartasFretesRepetidas)
            {
                if (listaMsgsCFRepetidas.Count > 0)
                    listaMsgsCFRepetidas.Add("");


                listaMsgsCFRepetidas.Add(String.Format("{0} - {1}\r\nNúm: {2} ({3}) - Data: {4:dd/MM/yyyy} - {5:c}",
                                                        cfRepetida.Cliente.Codigo, cfRepetida.Cliente.Nome,
                                                        cfRepetida.NumeroDocumento.Trim(), cfRepetida.DescricaoTipo,
                                                        cfRepetida.DataMovimento,
                                                        cfRepetida.Valor)
                                        );
            }


            // The suffixes follow the count: one letter gives the singular sentence, "A Carta
            // Frete ... foi lançada ... pode", and more give "As Cartas Fretes ... foram lançadas
            // ... podem".
            var plural = listaMsgsCFRepetidas.Count > 1;
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("ATENÇÃO: A{0} Carta{0} Frete{0} abaixo já fo{1} lançada{0} anteriormente, portanto não pode{2} ser lançada{0} em duplicidade.\r\nPor favor, revise os dados informados.", plural ? "s" : String.Empty, plural ? "ram" : "i", plural ? "m" : String.Empty),
                                                                                                                                                                                                                            TiposMensagem.Atencao, 
                                                                                                                                                                                                                            "Cartas Fretes Repetidas", 
                                                                                                                                                                                                                            null, 
                                                                                                                                                                                                                            String.Join("\r\n", listaMsgsCFRepetidas)
                                                                                                                                                                                                                            );
            return false;
        }

        /// <summary>
        /// NoAction stops the grid from showing its own error prompt for an invalid row, leaving
        /// cell errors and the OK validation to inform the user.
        /// </summary>
        private void tableViewCartaFrete_InvalidRowException(object sender, InvalidRowExceptionEventArgs e)
        {
            e.ExceptionMode = ExceptionMode.NoAction;
        }

        #endregion // Métodos - TestarRow (Validate)

        #endregion // Métodos - Privados

        #region Grid - TestarFoco

        /// <summary>
        /// Same as the table view's handler, covering focus that leaves from the grid control
        /// itself.
        /// </summary>
        private void gridCartaFrete_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is Button)
            {
                if (e.NewFocus is Button)
                {
                    if ((e.NewFocus as Button).Name == "buttonCancelar")
                    {
                        this.fechandoTela = true;
                    }
                }
            }
        }

        #endregion // Grid - TestarFoco


        #region Grid - Valores

        /// <summary>
        /// Shows the expected total and the sum of all values, then the balance between them. Each
        /// addition is rounded to 2 decimals so floating-point residue cannot turn an exact match
        /// into a tiny non-zero balance. A negative difference is stored as positive and shown in
        /// red as "Ultrapassou:", otherwise in blue as "Falta:". For example, expected 100.00 and
        /// entered 120.50 give 20.50 in red.
        /// </summary>
        private void atualizarValoresTela()
        {
            textBlockValorPgtoCartasFretes.Text = valorTotalPgtoCartasFretes.ToString("0.00");

            double valorTotalCartasFretesInformadas = 0d;
            foreach (CartaFrete cf in this.listaCartasFretes)
                valorTotalCartasFretesInformadas = Math.Round(valorTotalCartasFretesInformadas + cf.Valor, 2);

            textBlockSomaCartasFretesInformadas.Text = valorTotalCartasFretesInformadas.ToString("0.00");

            this.saldoValorTotalEsperado = Math.Round(this.valorTotalPgtoCartasFretes - valorTotalCartasFretesInformadas, 2);
            Brush corLabels = Brushes.Blue;
            string textoLabel = "Falta:";

            if (this.saldoValorTotalEsperado < 0)
            {
                this.saldoValorTotalEsperado = this.saldoValorTotalEsperado * -1;
                corLabels = Brushes.Red;
                textoLabel = "Ultrapassou:";
            }

            textBlockSaldo.Text = this.saldoValorTotalEsperado.ToString("0.00");
            textBlockTituloSaldo.Text = textoLabel;
            textBlockTituloSaldo.Foreground = corLabels;
            textBlockMoedaSaldo.Foreground = corLabels;
            textBlockSaldo.Foreground = corLabels;
        }

        /// <summary>
        /// Leaving the client code column while it holds code 0 pulls focus back to that column and
        /// runs the full OK flow, which raises EventoOK if all checks pass. The processandoBotaoOK
        /// guard stops the focus moves made by that flow from triggering this again.
        /// </summary>
        private void tableViewCartaFrete_FocusedColumnChanged(object sender, DevExpress.Xpf.Grid.FocusedColumnChangedEventArgs e)
        {
            if (this.processandoBotaoOK)
                return;

            if (e.OldColumn != null && e.OldColumn.FieldName == "CodigoCliente" && Util.ToInt32((this.gridCartaFrete.GetFocusedRowCellValue(this.colCodCliente) ?? String.Empty).ToString()) == 0)
            {
                this.tableViewCartaFrete.FocusedColumn = this.colCodCliente;
                e.Handled = true;
                this.barraBotoesOkCancelar_eventoOKClick();
            }
        }

        /// <summary>
        /// Refreshing on each Valor change keeps the balance labels current while entries are
        /// typed, not only when a row is committed.
        /// </summary>
        private void tableViewCartaFrete_CellValueChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            if (e.Column.FieldName == "Valor")
                this.atualizarValoresTela();
        }

        /// <summary>
        /// Removes the focused entry after mapping its handle to a list index, where the new-item
        /// row counts as the last element. Any pending edit is cancelled first, and failures are
        /// logged instead of thrown. The early returns inside skip the final AcertarFocoGrid; the
        /// other paths end with it.
        /// </summary>
        private void buttonExcluirCartaFrete_Click(object sender, RoutedEventArgs e)
        {
            if (Util.IsNullOrEmpty(this.listaCartasFretes))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem Cartas Fretes na lista para serem excluídas", TiposMensagem.Erro);
            }
            else if (this.tableViewCartaFrete.FocusedRowHandle < 0 && this.tableViewCartaFrete.FocusedRowHandle != GridControl.NewItemRowHandle)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione uma Carta Frete para removê-la da lista", TiposMensagem.Erro);
            else
            {
                var rowHandle = this.tableViewCartaFrete.FocusedRowHandle;
                if (rowHandle == GridControl.NewItemRowHandle)
                    rowHandle = this.listaCartasFretes.Count - 1;
                else
                    rowHandle = this.gridCartaFrete.GetRowListIndex(rowHandle);


                // A focused row with no data object is not tied to any list element, so nothing is
                // removed.
                if (this.tableViewCartaFrete.FocusedRowData == null || this.tableViewCartaFrete.FocusedRowData.Row == null)
                    return;

                if (rowHandle < 0 || rowHandle >= this.listaCartasFretes.Count)
                    return;

                try
                {
                    this.tableViewCartaFrete.CancelRowEdit();
                    // The index is checked again because cancelling the edit runs before removal
                    // and works on the same bound list.
                    if (rowHandle < 0 || rowHandle >= this.listaCartasFretes.Count)
                        return;

                    this.listaCartasFretes.RemoveAt(rowHandle);

                    this.gridCartaFrete.RefreshData();
                    this.tableViewCartaFrete.FocusedColumn = this.tableViewCartaFrete.VisibleColumns[0];
                    this.atualizarValoresTela();
                }
                catch (Exception ex) { Util.GerarLog(TiposLog.Erro, "ERRO ao tentar remover carta frete do grid: " + Util.GetExceptionDetails(ex)); }
            }

            this.AcertarFocoGrid();
        }

        #endregion // Grid - Valores
    }
}
