/*
 * Drives the pre-account slip registration screen: it wires keyboard shortcuts and the embedded
 * TelaCadastroFichaPreConta control's button events to one set of handlers, loads a slip by number
 * or from a search grid, validates and saves it through DAO, and deletes it through
 * Business.FichaPreConta. Shared state lives in three fields: Ficha holds the loaded record, while
 * novaFicha and editandoFicha tell the handlers whether the screen is creating, editing or only
 * searching. A typical flow is Search or Incluir to enter edit mode, then either Gravar, which
 * runs validarCampos before writing, or Fechar/Cancelar, which asks before discarding changes
 * flagged by Alterado. Every path that finishes an operation clears the fields and returns the
 * control to ModoPesquisa.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;
using Veiculo = Melnorel.RenlaZa.Data.Veiculo;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Interaction logic for CadastroFichaPreConta.xaml
    /// </summary>
    public partial class CadastroFichaPreConta : UserControl
    {
        #region Atributos
        /// <summary>
        ///Objeto Ficha que está sendo criado, editado ou consultado.
        /// </summary>
        private Data.FichaPreConta Ficha;
        /// <summary>
        ///Variável para controlar se a tela está sendo utilizada para a criação de uma nova ficha.
        /// </summary>
        private bool novaFicha = false;
        /// <summary>
        ///Variável para controlar se a tela está sendo utilizada para a edição de uma ficha.
        /// </summary>
        private bool editandoFicha = false;

        #region Comandos de Atalho da Tela
        /// <summary>
        /// Caso pressionado a tecla de atalho exceuta o botão Incluir.
        /// </summary>
        private RoutedCommand commandIncluir;
        /// <summary>
        /// Caso pressionado a tecla de atalho exceuta o botão Excluir.
        /// </summary>
        private RoutedCommand commandExcluir;
        /// <summary>
        /// Caso pressionado a tecla de atalho exceuta o botão Gravar.
        /// </summary>		
        private RoutedCommand commandGravar;
        /// <summary>
        /// Caso pressionado a tecla de atalho exceuta o botão Cancelar.
        /// </summary>
        private RoutedCommand commandCancelar;
        /// <summary>
        /// Caso pressionado a tecla de atalho exceuta o botão Fechar.
        /// </summary>
        private RoutedCommand commandFechar;
        #endregion

        #endregion

        #region Construtor
        /// <summary>
        /// Builds one RoutedCommand per action and binds each to its handler with the shared
        /// CanExecute check, then maps keys: F6 include, F7 delete, F4 save, Escape close. Cancel
        /// has no key gesture here and is reached through UserControl_PreviewKeyDown instead.
        /// </summary>
        public CadastroFichaPreConta()
        {
            // Must run first, because the bindings and event hookups below use
            // telaCadastroFichaPreConta, which exists only after the XAML has loaded.
            InitializeComponent();

            #region Comandos

            //Inclusão
            commandIncluir = new RoutedCommand();
            // The bindings are added to this UserControl, so the shortcut keys act only while
            // keyboard focus is inside this screen.
            this.CommandBindings.Add(new CommandBinding(commandIncluir, Incluir_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandIncluir, new KeyGesture(Key.F6)));

            //Exclusão
            commandExcluir = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandExcluir, Excluir_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandExcluir, new KeyGesture(Key.F7)));

            //Gravar
            commandGravar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandGravar, Gravar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandGravar, new KeyGesture(Key.F4)));

            //Cancelar
            commandCancelar = new RoutedCommand();
            // Cancel gets a command binding but no InputBinding, and CommandBinding_CanExecute
            // never disables it because commandCancelar is not among the commands it tests.
            this.CommandBindings.Add(new CommandBinding(commandCancelar, Cancelar_Executed, CommandBinding_CanExecute));

            //Fechar
            commandFechar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandFechar, Fechar_Executed, CommandBinding_CanExecute));
            // Escape is mapped to close, but when the embedded control reports PodeCancelar,
            // UserControl_PreviewKeyDown takes Escape first and marks it handled.
            this.InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));
            #endregion

            #region Eventos JTouch
            // The embedded control's buttons raise these events, and each handler calls the
            // matching *_Executed method directly with null args, so the Pode* checks of
            // CommandBinding_CanExecute are not consulted on these paths.
            telaCadastroFichaPreConta.GravarClick += new RoutedEventHandler(telaCadastroFichaPreConta_GravarClick);
            telaCadastroFichaPreConta.IncluirClick += new RoutedEventHandler(telaCadastroFichaPreConta_IncluirClick);
            telaCadastroFichaPreConta.ExcluirClick += new RoutedEventHandler(telaCadastroFichaPreConta_ExcluirClick);
            telaCadastroFichaPreConta.CancelarClick += new RoutedEventHandler(telaCadastroFichaPreConta_CancelarClick);
            telaCadastroFichaPreConta.FecharClick += new RoutedEventHandler(telaCadastroFichaPreConta_FecharClick);
            telaCadastroFichaPreConta.Search += new RoutedEventHandler(telaCadastroFichaPreConta_Search);

            // Enter or Return in the number box searches by the typed number, while F2 opens the
            // list search.
            telaCadastroFichaPreConta.TextBoxNumero.PreviewKeyDown += new KeyEventHandler(TextBoxNumero_PreviewKeyDown);
            #endregion
        }
        #endregion

        #region Eventos
        #region Comandos
        /// <summary>
        /// Verifica se a tecla de atalho pode ser executada.
        /// </summary>
        /// <param name="sender">Defalt WPF Component.</param>
        /// <param name="e">Default WPF Event.</param>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A command is disabled only when it is the one whose matching Pode* flag on the
            // embedded control is false; every other command is allowed. For example, pressing F7
            // while PodeExcluir is false leaves the delete command unable to execute, so
            // Excluir_Executed does not run.
            if (((e.Command == commandExcluir) && (!telaCadastroFichaPreConta.PodeExcluir)) ||
                ((e.Command == commandIncluir) && (!telaCadastroFichaPreConta.PodeIncluir)) ||
                ((e.Command == commandGravar) && (!telaCadastroFichaPreConta.PodeGravar)) ||
                ((e.Command == commandFechar) && (!telaCadastroFichaPreConta.PodeFechar)))
            {
                e.CanExecute = false;
            }
            else
                e.CanExecute = true;
        }

        /// <summary>
        /// Executa a inclusão do registro.
        /// </summary>
        /// <param name="sender">Defalt WPF Component.</param>
        /// <param name="e">Default WPF Event.</param>
        private void Incluir_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Inclusion only starts a new record, and nothing is saved until Gravar. The number
            // must be non-blank and not yet in use.
            if (Util.IsNullOrTrimEmpty(telaCadastroFichaPreConta.TextBoxNumero.Text))
            {
                MessageBox.Show("Informe o Número da Ficha antes de incluir.", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // The number is looked up once, and a non-null result means a slip with that Id
            // already exists, so inclusion is refused.
            bool existeFicha = Business.FichaPreConta.RecuperarFichaPorId(Util.ToInt32(telaCadastroFichaPreConta.TextBoxNumero.Text)) != null;
            if (existeFicha)
            {
                MessageBox.Show("Atenção! A Ficha informada já existe.", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // Both flags become true: novaFicha marks creation, and editandoFicha marks edit mode,
            // which Fechar and Excluir rely on.
            novaFicha = true;
            editandoFicha = true;
            telaCadastroFichaPreConta.ModoCadastro(true);
            // Alterado is reset after ModoCadastro so that closing right away discards the new
            // record without asking.
            telaCadastroFichaPreConta.Alterado = false;
        }

        /// <summary>
        /// Executa a gravação do registro.
        /// </summary>
        /// <param name="sender">Defalt WPF Component.</param>
        /// <param name="e">Default WPF Event.</param>
        private void Gravar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Validation shows its own message and sets focus on failure, so this only leaves.
            // CarregarTemaAntigo is called on every exit path of this method.
            if (!validarCampos())
            {
                Util.CarregarTemaAntigo();
                return;
            }

            if (MessageBox.Show("Deseja gravar as informações preenchidas?", this.headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.No)
            {
                Util.CarregarTemaAntigo();
                return;
            }

            // Reuses the record loaded by a search, so saving updates it; otherwise a new object
            // is created. The Id is always taken from the number box.
            Data.FichaPreConta ficha = this.Ficha == null ? new Data.FichaPreConta() : this.Ficha;
            ficha.Id = Util.ToInt32(telaCadastroFichaPreConta.TextBoxNumero.Text);
            ficha.CodigoBarras = telaCadastroFichaPreConta.TextBoxCodigoBarras.Text;

            // If no radio button is checked, Situacao keeps its previous value, which for a new
            // object is its default.
            if (telaCadastroFichaPreConta.RadioButtonLivre.IsChecked == true)
                ficha.Situacao = SituacoesFichaPreConta.Livre;
            else if (telaCadastroFichaPreConta.RadioButtonEmEdicaoPDA.IsChecked == true)
                ficha.Situacao = SituacoesFichaPreConta.EMEDICAOPDA;
            else if (telaCadastroFichaPreConta.RadioButtonEmBaixaPDV.IsChecked == true)
                ficha.Situacao = SituacoesFichaPreConta.EMBAIXAPDV;
            else if (telaCadastroFichaPreConta.RadioButtonConsumoAberto.IsChecked == true)
                ficha.Situacao = SituacoesFichaPreConta.ConsumoAberto;

            // When VersaoClientePadraoNacional is true, the remaining-balance reservation is
            // always stored as false, whatever the checkbox shows.
            if (Sistema.VersaoClientePadraoNacional == true)
                ficha.ReservadaParaSaldoRemanescente = false;
            else
                ficha.ReservadaParaSaldoRemanescente = telaCadastroFichaPreConta.CheckBoxReservadaSaldoRemanescente.IsChecked == true;
            ficha.Ativa = telaCadastroFichaPreConta.CheckBoxAtiva.IsChecked == true ? true : false;
            // The inactivation reason is written only for inactive slips; for an active slip,
            // MotivoInativacao keeps whatever value the object already held.
            if (ficha.Ativa == false)
                ficha.MotivoInativacao = telaCadastroFichaPreConta.TextBoxMotivoInativacao.Text;
            // The same call handles both new and loaded objects, because this method does not
            // distinguish the two cases itself.
            DAO.Salvar(ficha);

            // After saving, both flags and the fields are reset and the screen returns to search
            // mode, ready for the next number.
            this.novaFicha = false;
            this.editandoFicha = false;
            this.limparCamposTela();
            telaCadastroFichaPreConta.ModoPesquisa();
            Util.CarregarTemaAntigo();
        }

        /// <summary>
        /// Atalho para cancelar.
        /// </summary>
        /// <param name="sender">Default WPF Component.</param>
        /// <param name="e">Default WPF Event.</param>
        private void Cancelar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Cancel has no logic of its own and runs the close logic. That logic discards an edit
            // in progress or, when nothing is being edited, offers to close the tab.
            Fechar_Executed(sender, null);
        }

        /// <summary>
        /// Executa a exclusão do registro.
        /// </summary>
        /// <param name="sender">Defalt WPF Component.</param>
        /// <param name="e">Default WPF Event.</param>
        private void Excluir_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // During creation there is no stored record to delete, so delete behaves like cancel.
            if (novaFicha)
            {
                Cancelar_Executed(sender, null);
            }
            else if (!novaFicha && editandoFicha && Ficha != null)
            {
                // Deletion is blocked while the slip is reserved for remaining balance and still
                // linked to a pre-account; the message asks for that pre-account to be closed
                // first.
                if (this.Ficha.ReservadaParaSaldoRemanescente && this.Ficha.PreConta != null)
                {
                    MessageBox.Show("Atenção! Essa ficha está vinculada a uma pré conta aberta, referente a saldo remanescente de produtos da prateleira/cobertura.\r\n\r\nA pré conta deve ser encerrada antes de excluir a ficha.", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else if (MessageBox.Show(String.Format("Deseja excluir a ficha {0} ?", this.Ficha.Id), this.headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Excluir reports failure through its bool result. The screen is cleared and
                    // returned to search mode whether or not the deletion succeeded.
                    if (!Business.FichaPreConta.Excluir(this.Ficha))
                    {
                        MessageBox.Show("Atenção! Não foi possível excluir a Ficha selecionada.", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    limparCamposTela();
                    telaCadastroFichaPreConta.ModoPesquisa();
                }
            }
        }

        /// <summary>
        /// Executa a saída da tela.
        /// </summary>
        /// <param name="sender">Defalt WPF Component.</param>
        /// <param name="e">Default WPF Event.</param>
        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Three cases are handled. Editing with no changes discards silently, and editing with
            // changes asks first, staying on the screen if the answer is No. When nothing is being
            // edited, the user is asked whether to close the tab. For example, after loading slip
            // 5 and changing its barcode, Alterado is true, so the second branch asks before
            // discarding.
            if ((novaFicha || editandoFicha) && !telaCadastroFichaPreConta.Alterado)
            {
                novaFicha = false;
                editandoFicha = false;
                this.Ficha = null;
                limparCamposTela();
                telaCadastroFichaPreConta.ModoPesquisa();
            }
            else if ((novaFicha || editandoFicha) && telaCadastroFichaPreConta.Alterado)
            {
                if (MessageBox.Show("Deseja realmente cancelar as alterações?", this.headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    novaFicha = false;
                    editandoFicha = false;
                    this.Ficha = null;
                    limparCamposTela();
                    telaCadastroFichaPreConta.ModoPesquisa();
                }
            }
            else
            {
                // This branch is reached only when neither flag is set, since the two branches
                // above cover every editing case, so the user is always asked before the tab is
                // closed.
                if (!novaFicha && !editandoFicha)
                {
                    if (MessageBox.Show("Deseja fechar o cadastro e retornar ao menu principal?", this.headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        return;
                }
                UIFunctions.CloseTabItem(this);
            }
        }
        #endregion

        #region Campos
        /// <summary>
        /// Recupera o objeto a partir do número digitado.
        /// </summary>
        /// <param name="sender">Default WPF Component.</param>
        /// <param name="e">Default WPF Event.</param>
        private void TextBoxNumero_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 passes ButtonPesquisa as sender, so telaCadastroFichaPreConta_Search takes the
            // list path; Enter passes null, so the search uses the typed number.
            if (e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.F2)
            {
                telaCadastroFichaPreConta_Search(e.Key == Key.F2 ? telaCadastroFichaPreConta.ButtonPesquisa : null, null);
            }
        }
        #endregion

        #region JTouch
        /// <summary>
        /// The sender chooses the kind of search. ButtonPesquisa opens a grid of the slips not
        /// reserved for external use, while any other sender, including null, reads the typed
        /// number. Both paths end by loading Ficha into the fields when a slip was chosen.
        /// </summary>
        private void telaCadastroFichaPreConta_Search(object sender, RoutedEventArgs e)
        {
            // Ficha is cleared first so that a failed or cancelled search never leaves the
            // previous record loaded for a later Gravar or Excluir.
            this.Ficha = null;
            if (sender != telaCadastroFichaPreConta.ButtonPesquisa)
            {
                string numeroPesquisa = telaCadastroFichaPreConta.TextBoxNumero.Text;
                // Numbers that convert to zero or less are rejected before any lookup.
                if (Util.ToInt32(numeroPesquisa) <= 0)
                {
                    MessageBox.Show("O número da ficha deve ser maior que zero.", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                Data.FichaPreConta fichaPesquisa = Business.FichaPreConta.RecuperarFichaPorId(Util.ToInt32(numeroPesquisa));
                if (fichaPesquisa == null)
                {
                    // Answering Yes puts the screen into the same creation state that Incluir
                    // sets, and keeps the typed number for Gravar.
                    if (MessageBox.Show(string.Format("Ficha não encontrada, deseja cadastrar uma nova?"), this.headerTitulo.Header.ToString(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        novaFicha = true;
                        editandoFicha = true;
                        telaCadastroFichaPreConta.ModoCadastro(true);
                        telaCadastroFichaPreConta.Alterado = false;
                    }
                }
                else
                {
                    // A slip reserved for an external order system only triggers a message and is
                    // not loaded, so it cannot be edited here.
                    if (fichaPesquisa.ReservadaParaIntegradorExterno)
                        MessageBox.Show("Essa ficha está reservada para sistema de pedidos externo.", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    else
                        this.Ficha = fichaPesquisa;
                }
            }
            else
            {
                // This status display is hidden both on the empty-list return and before the grid
                // opens, so it never stays visible while a dialog waits for input.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando fichas");
                var fichas = Business.FichaPreConta.RecuperarFichasSemUsoExterno();
                if (Util.IsNullOrEmpty(fichas))
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    MessageBox.Show("Não existem fichas cadastradas.");
                    return;
                }

                List<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();

                colunas.Add(new ColunaResultadoPesquisa("Id",
                    "Número", 20, TiposCampoPesquisa.Inteiro, null, true, true, HorizontalAlignment.Right));
                colunas.Add(new ColunaResultadoPesquisa("CodigoBarras",
                   "Código de barras", 100, TiposCampoPesquisa.Inteiro, null, true, true, HorizontalAlignment.Right));
                colunas.Add(new ColunaResultadoPesquisa("DescricaoSituacao",
                    "Situação", 120, TiposCampoPesquisa.String, null, true, true, HorizontalAlignment.Left));
                // The remaining-balance column is added only when both profile values equal
                // lowercase "s", as compared here.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITE_FICHA_PARA_SALDO_REMANESCENTE) == "s" &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MOSTRAR_INFORMACAO_SALDO_REMANESCENTE_GRID_FICHAS) == "s")
                    colunas.Add(new ColunaResultadoPesquisa("ReservadaParaSaldoRemanescente", "Saldo Rem.", 25, TiposCampoPesquisa.Booleano, null, true, true, HorizontalAlignment.Left));
                colunas.Add(new ColunaResultadoPesquisa("Ativa",
                    "Ativa", 25, TiposCampoPesquisa.Booleano, null, true, true, HorizontalAlignment.Left));

                Pesquisa pesquisa = new Pesquisa("Fichas", colunas, fichas, null);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // The chosen item is taken only when Executar returns true. The as cast yields
                // null for anything that is not a Data.FichaPreConta, and then nothing is loaded.
                if (pesquisa.Executar(null))
                {
                    this.Ficha = pesquisa.ItemSelecionado as Data.FichaPreConta;
                }
            }

            // A found slip enters edit mode through ModoCadastro(false) with editandoFicha set to
            // true; novaFicha is not changed here.
            if (this.Ficha != null)
            {
                carregarFicha();
                telaCadastroFichaPreConta.ModoCadastro(false);
                editandoFicha = true;
            }
            Util.CarregarTemaAntigo();
        }

        /// <summary>
        /// Enables the barcode, status, active and reason fields, then moves focus to the barcode
        /// box.
        /// </summary>
        public void habilitarEdicao()
        {
            telaCadastroFichaPreConta.TextBoxCodigoBarras.IsEnabled = true;
            telaCadastroFichaPreConta.RadioButtonLivre.IsEnabled = true;
            telaCadastroFichaPreConta.RadioButtonEmEdicaoPDA.IsEnabled = true;
            telaCadastroFichaPreConta.RadioButtonEmBaixaPDV.IsEnabled = true;
            telaCadastroFichaPreConta.RadioButtonConsumoAberto.IsEnabled = true;
            telaCadastroFichaPreConta.CheckBoxAtiva.IsEnabled = true;
            telaCadastroFichaPreConta.TextBoxMotivoInativacao.IsEnabled = true;
            FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxCodigoBarras);
        }

        /// <summary>
        /// Copies Ficha into the fields and does nothing when no slip is loaded.
        /// </summary>
        private void carregarFicha()
        {
            if (this.Ficha == null)
                return;

            telaCadastroFichaPreConta.TextBoxNumero.Text = this.Ficha.Id.ToString();
            telaCadastroFichaPreConta.TextBoxCodigoBarras.Text = this.Ficha.CodigoBarras;
            telaCadastroFichaPreConta.CheckBoxReservadaSaldoRemanescente.IsChecked = Ficha.ReservadaParaSaldoRemanescente;

            // A Situacao that matches none of the four values leaves the radio buttons as they
            // were.
            if (Ficha.Situacao == SituacoesFichaPreConta.Livre)
                telaCadastroFichaPreConta.RadioButtonLivre.IsChecked = true;
            else if (Ficha.Situacao == SituacoesFichaPreConta.EMEDICAOPDA)
                telaCadastroFichaPreConta.RadioButtonEmEdicaoPDA.IsChecked = true;
            else if (Ficha.Situacao == SituacoesFichaPreConta.EMBAIXAPDV)
                telaCadastroFichaPreConta.RadioButtonEmBaixaPDV.IsChecked = true;
            else if (Ficha.Situacao == SituacoesFichaPreConta.ConsumoAberto)
                telaCadastroFichaPreConta.RadioButtonConsumoAberto.IsChecked = true;


            if (Ficha.Ativa)
                telaCadastroFichaPreConta.CheckBoxAtiva.IsChecked = true;
            else
            {
                telaCadastroFichaPreConta.CheckBoxAtiva.IsChecked = false;
                // The reason box is filled only for inactive slips; for an active slip it keeps
                // its current text.
                telaCadastroFichaPreConta.TextBoxMotivoInativacao.Text = Ficha.MotivoInativacao;
            }

            // Resetting Alterado last means the field changes made while loading do not count as
            // user edits, so Fechar closes a freshly loaded slip without asking.
            telaCadastroFichaPreConta.Alterado = false;
        }

        /// <summary>
        /// Resets the record and the main fields to their defaults: empty number and barcode,
        /// status Livre, active checked. The reason box and the remaining-balance checkbox are left
        /// unchanged.
        /// </summary>
        private void limparCamposTela()
        {
            this.Ficha = null;
            telaCadastroFichaPreConta.TextBoxNumero.Text = string.Empty;
            telaCadastroFichaPreConta.TextBoxCodigoBarras.Text = string.Empty;
            telaCadastroFichaPreConta.RadioButtonLivre.IsChecked = true;
            telaCadastroFichaPreConta.CheckBoxAtiva.IsChecked = true;
        }

        /// <summary>
        /// These five handlers forward the embedded control's buttons to the same logic as the
        /// keyboard commands. They pass null for the command args, which none of the *_Executed
        /// methods read.
        /// </summary>
        private void telaCadastroFichaPreConta_FecharClick(object sender, RoutedEventArgs e)
        {
            Fechar_Executed(sender, null);
        }

        private void telaCadastroFichaPreConta_CancelarClick(object sender, RoutedEventArgs e)
        {
            Cancelar_Executed(sender, null);
        }

        private void telaCadastroFichaPreConta_ExcluirClick(object sender, RoutedEventArgs e)
        {
            Excluir_Executed(sender, null);
        }

        private void telaCadastroFichaPreConta_IncluirClick(object sender, RoutedEventArgs e)
        {
            Incluir_Executed(sender, null);
        }

        private void telaCadastroFichaPreConta_GravarClick(object sender, RoutedEventArgs e)
        {
            Gravar_Executed(sender, null);
        }
        #endregion

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, which shows a message,
        /// focuses the related box and returns false. The order is: number present, barcode
        /// present, barcode length, barcode not used elsewhere, reason present for an inactive
        /// slip.
        /// </summary>
        private bool validarCampos()
        {
            //Zera a sessão antes das validações
            Sistema.Sessao.Clear();

            // The required barcode length comes from the system profile and is read again on every
            // validation.
            int tamanhoCodBarrasPerfil = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TAMANHO_CODIGO_BARRAS));
            if (Util.IsNullOrEmpty(telaCadastroFichaPreConta.TextBoxNumero.Text))
            {
                MessageBox.Show("Preencha o Número da Ficha", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxNumero);
                return false;
            }
            else if (Util.IsNullOrEmpty(telaCadastroFichaPreConta.TextBoxCodigoBarras.Text))
            {
                MessageBox.Show("Preencha o Código de barras", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxCodigoBarras);
                return false;
            }
            else if(telaCadastroFichaPreConta.TextBoxCodigoBarras.Text.Trim().Length != tamanhoCodBarrasPerfil && !(Sistema.UtilizaLeitorRFID && telaCadastroFichaPreConta.TextBoxCodigoBarras.Text.Trim().Length == 16))
            {
                // The trimmed barcode must match the profile length, with one exception: a
                // 16-character code is accepted when an RFID reader is in use. For example, with a
                // profile length of 13, a 13-character code passes, a 16-character code passes
                // only if UtilizaLeitorRFID is true, and a 12-character code fails.
                MessageBox.Show(string.Format("De acordo com a parametrização do sistema, o código de barras da ficha deve ter {0} dígitos", tamanhoCodBarrasPerfil), this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxCodigoBarras);
                return false;
            }

            // The uniqueness checks are skipped only when editing a loaded slip whose trimmed
            // barcode is unchanged, so saving an existing slip does not collide with itself.
            if (!(this.editandoFicha && this.Ficha != null && this.Ficha.CodigoBarras != null && this.Ficha.CodigoBarras.Trim() == telaCadastroFichaPreConta.TextBoxCodigoBarras.Text.Trim()))
            {
                // The barcode must not belong to another slip, a person, a vehicle or a product.
                // Each is queried in turn, and the first match stops validation with its owner
                // named in the message.
                Data.FichaPreConta fichaTemp = Business.FichaPreConta.RecuperarFichaPorCodigoBarras(telaCadastroFichaPreConta.TextBoxCodigoBarras.Text);
                if (fichaTemp != null)
                {
                    MessageBox.Show(string.Format("A Ficha com o Número '{0}' já possui o Código de barras informado", fichaTemp.Id), this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxCodigoBarras);
                    return false;
                }

                // The result's type varies, and only Pessoa and Veiculo results are treated as
                // conflicts here.
                object pessoaOuVeiculoTemp = Business.CodigoBarras.RecuperarObjetoPorCodigoBarras(telaCadastroFichaPreConta.TextBoxCodigoBarras.Text);
                if (pessoaOuVeiculoTemp != null && pessoaOuVeiculoTemp is Pessoa)
                {
                    Pessoa pessoa = pessoaOuVeiculoTemp as Pessoa;
                    MessageBox.Show(string.Format("A Pessoa abaixo já possui o Código de barras informado:\n{0} - {1}", pessoa.Codigo, pessoa.Nome), this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxCodigoBarras);
                    return false;
                }
                else if (pessoaOuVeiculoTemp != null && pessoaOuVeiculoTemp is Veiculo)
                {
                    Veiculo veiculo = pessoaOuVeiculoTemp as Veiculo;
                    MessageBox.Show(string.Format("O Veículo abaixo já possui o Código de barras informado:\nPlaca: {0}", veiculo.Placa), this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxCodigoBarras);
                    return false;
                }

                CodigoBarraProduto codigoBarrasProduto = Business.Produto.RecuperarCodigoBarrasProduto(telaCadastroFichaPreConta.TextBoxCodigoBarras.Text);
                if (codigoBarrasProduto != null)
                {
                    MessageBox.Show(string.Format("O Produto abaixo já possui o Código de barras informado:\n{0} - {1}", codigoBarrasProduto.Produto.Id, codigoBarrasProduto.Produto.Descricao), this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxCodigoBarras);
                    return false;
                }
            }

            // An inactive slip needs a reason. An unset checkbox also counts as inactive, because
            // the test is IsChecked != true.
            if (telaCadastroFichaPreConta.CheckBoxAtiva.IsChecked != true && Util.IsNullOrEmpty(telaCadastroFichaPreConta.TextBoxMotivoInativacao.Text))
            {
                MessageBox.Show("Preencha o motivo da inativação", this.headerTitulo.Header.ToString(), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                FocusHelper.Focus(telaCadastroFichaPreConta.TextBoxMotivoInativacao);
                return false;
            }

            return true;
        }
      
        /// <summary>
        /// Focuses the number box when the screen loads, so the user can type a number and press
        /// Enter right away.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            telaCadastroFichaPreConta.TextBoxNumero.Focus();
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape without modifiers cancels only when the control reports PodeCancelar. Marking
            // the event handled stops the key from reaching the close command's Escape binding;
            // otherwise Escape falls through to that binding.
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None && telaCadastroFichaPreConta.PodeCancelar)
            {
                Cancelar_Executed(sender, null);
                e.Handled = true;
            }
        }
        #endregion
    }
}
