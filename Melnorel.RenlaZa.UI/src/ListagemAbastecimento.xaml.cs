/*
 * Shows pending fuel dispensings in a modal grid and returns the checked ones that pass a
 * sale-permission check. Selecionar sets the visible columns and the title from the list it is
 * given, fills the grid, then blocks in ShowDialog; when OK or Cancel closes the window,
 * abastecimentosSelecionados holds the result. When the list is filtered by nozzle, by pump or not
 * at all, a one-second timer fetches the list again, compares it by Id with the one on screen, and
 * rebuilds the grid only on a change. Each rebuild keeps checked rows and the highlighted
 * position. Ctrl+Enter or the change button runs a chain of privilege, percentage, special-price,
 * password and audit checks before an entry's discount or surcharge is edited and saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Interaction logic for ListagemAbastecimento.xaml
    /// </summary>
    public partial class ListagemAbastecimento : BaseWindow
    {
        /// <summary>
        /// Result handed back by Selecionar: filled by the OK handler, emptied by Cancel, and an
        /// empty list if the window is closed any other way.
        /// </summary>
        private List<AbastecimentoPendente> abastecimentosSelecionados = null;
        /// <summary>
        /// Latest list fetched by the timer, after the nozzle or pump filter; it is compared
        /// against listaAbastecimentos and then replaces it.
        /// </summary>
        private IList<AbastecimentoPendente> novosAbastecimentosSelecionados;
        /// <summary>
        /// Privilege value read once in the constructor: "0" blocks price changes, "2" and "3"
        /// choose the role whose password is asked for.
        /// </summary>
        private string privilegioAlteracaoAbastecimento = String.Empty;
        /// <summary>
        /// Set when Selecionar is told to disable multiple selection; Window_Loaded then focuses
        /// the second cell of the first row instead of the first.
        /// </summary>
        private bool multiplaSelecao = false;
        /// <summary>
        /// Pending list currently shown, used as the baseline for detecting changes on each timer
        /// tick.
        /// </summary>
        private IList<AbastecimentoPendente> listaAbastecimentos = null;
        /// <summary>
        /// Nozzle and pump filters for the timer refresh; the nozzle filter wins when both are
        /// above zero.
        /// </summary>
        private int nBico = 0;
        private int nBomba = 0;
        /// <summary>
        /// True when the list is not filtered by employee or client; only then is the refresh timer
        /// created, and only then is it stopped on close.
        /// </summary>
        private bool selecaoPorBico = true;
        /// <summary>
        /// Static, so it is shared by every instance of this window; Window_Loaded replaces it each
        /// time a nozzle-based listing opens.
        /// </summary>
        private static System.Windows.Forms.Timer TimerAtualizaListaAbastecimentos = null;

        public ListagemAbastecimento()
        {
            // Handlers are attached only after InitializeComponent, because the inner control and
            // its grid exist only after that call.
            InitializeComponent();

            telaListagemAbastecimento.BarraBotoesOkCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOkCancelar_eventoOKClick);
            telaListagemAbastecimento.BarraBotoesOkCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOkCancelar_eventoCancelarClick);
            telaListagemAbastecimento.CheckBoxChanged += new RoutedEventHandler(telaListagemAbastecimento_CheckBoxChanged);
            telaListagemAbastecimento.CheckBoxAllChanged += new RoutedEventHandler(telaListagemAbastecimento_CheckBoxAllChanged);
            telaListagemAbastecimento.CheckBoxAllUnChecked += new RoutedEventHandler(telaListagemAbastecimento_CheckBoxAllUnChecked);
            telaListagemAbastecimento.AtualizarInformacoesGerais += new RoutedEventHandler(telaListagemAbastecimento_AtualizarInformacoesGerais);
            telaListagemAbastecimento.DataGrid.Sorting += new DataGridSortingEventHandler(DataGrid_Sorting);
            telaListagemAbastecimento.DataGrid.PreviewKeyDown += new KeyEventHandler(DataGrid_PreviewKeyDown);
            telaListagemAbastecimento.AlterarAbastecimentoClick += new RoutedEventHandler(telaListagemAbastecimento_AlterarAbastecimentoClick);

            // Starts as an empty list so a window closed without OK or Cancel still returns a
            // non-null result.
            abastecimentosSelecionados = new List<AbastecimentoPendente>();
            // Totals start at zero items and zero value until rows are checked.
            telaListagemAbastecimento.Atualizar(0, 0.0);

            // Read once here, so a profile change while the window is open has no effect until it
            // is opened again.
            privilegioAlteracaoAbastecimento = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AlterarAbastecimento);
        }

        private void telaListagemAbastecimento_AlterarAbastecimentoClick(object sender, RoutedEventArgs e)
        {
            // Focus goes back to the grid afterwards so keyboard navigation keeps working after
            // the edit dialog closes.
            this.alterarAbastecimentoPendente();
            telaListagemAbastecimento.FocusDataGrid();
        }

        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Enter opens the price change for the highlighted row; marking the event handled
            // stops the grid from moving to the next row.
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                this.alterarAbastecimentoPendente();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs a chain of gates in a fixed order: privilege, a highlighted row, the allowed
        /// percentages, a client special price, then a password. Each failed gate returns without
        /// changing anything, so the audit record and the edit dialog come only after all of them
        /// pass.
        /// </summary>
        private void alterarAbastecimentoPendente()
        {
            //
            // Se não tiver privilégio, não vai poder ter acesso a essa opção
            //
            if (privilegioAlteracaoAbastecimento == "0" || Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                return;

            // Acts on the highlighted row, not on the checked rows.
            var itemSelecionado = telaListagemAbastecimento.DataGrid.SelectedItem as ItemAbastecimento;
            if (itemSelecionado == null || itemSelecionado.Abastecimento == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum abastecimento foi selecionado");
                return;
            }

            AbastecimentoPendente abastecimentoPendente = itemSelecionado.Abastecimento;

            // The entry is prepared before its fuel, product and price are read below.
            Abastecimento.PrepararAbastecimentoPendenteParaBaixa(abastecimentoPendente);

            double descontoPerc = 0;
            double acrescimoPerc = 0;
            string descProduto = string.Empty;

            // Fuel entries take their allowed percentages from the profile of their own fuel,
            // looked up by Combustivel.Id; other entries use the generic profile.
            if (Abastecimento.AbastecimentoPendenteContemCombustivel(abastecimentoPendente))
            {
                descontoPerc = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.PerfilCombustivelPercentualDescontoPermitido, abastecimentoPendente.Combustivel.Id));
                acrescimoPerc = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.PerfilCombustivelPercentualAcrescimoPermitido, abastecimentoPendente.Combustivel.Id));

                descProduto = "combustível";
            }
            else
            {
                descontoPerc = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilPercentualDescontoPermitido));
                acrescimoPerc = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilPercentualAcrescimoPermitido));

                descProduto = "produto";
            }

            // When neither a discount nor a surcharge is allowed, the operator is told and no
            // password is asked for.
            if (descontoPerc == 0 && acrescimoPerc == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    String.Format("{0}\r\n\r\nDe acordo com os parâmetros do sistema, nenhum desconto ou acréscimo é permitido para esse {1}.",
                    abastecimentoPendente.Descricao,
                    descProduto));

                return;
            }

            //
            // Se o cliente selecionado for cliente preço especial, não vai deixar alterar o desconto e o acréscimo
            //
            if (Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0)
            {
                // Passed by ref and filled by ValidarPrecoEspecial together with the returned
                // price.
                bool existePrecoEspecifico = false;
                TiposDescontoAcrescimo tipoPrecoEspecial;
                double precoEspecial = Business.PDV.ValidarPrecoEspecial(Business.PDV.VendaAtual.Cliente, abastecimentoPendente.Produto, null,
                    abastecimentoPendente.Combustivel, abastecimentoPendente.PrecoUnitario, out tipoPrecoEspecial, true, ref existePrecoEspecifico);
                // Blocked only when a special price is returned (non-zero) and
                // existePrecoEspecifico stays false; with no client on the current sale this check
                // is skipped.
                if (precoEspecial != 0 && !existePrecoEspecifico)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("{0} - {1}\r\n\r\nO cliente selecionado possui um preço especial para esse combustível, portanto não poderá ser concedido desconto ou acréscimo neste abastecimento",
                        Business.PDV.VendaAtual.Cliente.Codigo,
                        Business.PDV.VendaAtual.Cliente.Nome));
                    return;
                }
            }



            // Any other privilege value, such as "1", leaves the role as NaoDefinido.
            PapeisUsuario papel = PapeisUsuario.NaoDefinido;

            if (privilegioAlteracaoAbastecimento == "2")
                papel = PapeisUsuario.OperadorLaje;
            else if (privilegioAlteracaoAbastecimento == "3")
                papel = PapeisUsuario.Gerente;

            Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Ateração de Preço de Abastecimento", papel);


            // A null user means the password was not given or not accepted; the method ends before
            // anything is audited.
            if (usuario == null)
                return;

            // Recorded under the releasing user's Id as soon as the password is accepted, so a
            // record exists even if the edit dialog is then cancelled.
            Auditoria.Registrar("Alteração de Preço de Abastecimento",
                                OperacoesTrilhaAuditoria.AlteracaoAbastecimentoPendente,
                                usuario.Id);


            AlteracaoAbastecimentoPendente win =
                new AlteracaoAbastecimentoPendente(itemSelecionado);
            win.ShowActivated = true;
            win.Owner = UIFunctions.ObterJanelaAtiva();
            // A false or null dialog result leaves the entry and the row untouched.
            if (!win.ShowDialog().GetValueOrDefault())
                return;

            abastecimentoPendente.ValorDescontoAcrescimo = win.ValorDescontoAcrescimo;
            // The grid row is updated in memory at once, so the new value and total show even if
            // the save below fails.
            itemSelecionado.ValorDescontoAcrescimo = abastecimentoPendente.ValorDescontoAcrescimo;
            itemSelecionado.ValorTotalTexto = abastecimentoPendente.ValorTotalRecalculado;
            itemSelecionado.ValorTotalAbastecimento = abastecimentoPendente.ValorTotalRecalculado;


            // The discount/surcharge column may have been collapsed by Selecionar when no entry
            // had a value; it is shown now that one does.
            if (telaListagemAbastecimento.ColunaDescontoAcrescimo.Visibility != Visibility.Visible)
                telaListagemAbastecimento.ColunaDescontoAcrescimo.Visibility = Visibility.Visible;

            try
            {
                // An Id of 0 marks a related object with no stored record; these references are
                // set to null before saving, so the saved entry points only at records that exist.
                if (abastecimentoPendente.ClienteConveniado != null && abastecimentoPendente.ClienteConveniado.Id == 0)
                    abastecimentoPendente.ClienteConveniado = null;

                if (abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Id == 0)
                    abastecimentoPendente.Funcionario = null;

                if (abastecimentoPendente.AbastecimentoAutomacao != null && abastecimentoPendente.AbastecimentoAutomacao.Id == 0)
                    abastecimentoPendente.AbastecimentoAutomacao = null;

                DAO.Salvar(abastecimentoPendente);
            }
            catch (Exception ex)
            {
                // On a failed save the operator is told and the details are logged; the in-memory
                // values already set above are kept.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível salvar a alteração de abastecimento pendente");
                Util.GerarLog(TiposLog.Erro, "ERRO - Não foi possível salvar a alteração de abastecimento pendente: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// A click on the first column's header toggles the check marks of all rows instead of
        /// sorting.
        /// </summary>
        void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (telaListagemAbastecimento.DataGrid.Columns[0] == e.Column)
            {
                bool existeEsquerda = false;
                bool existeDireita = false;

                foreach (ItemAbastecimento item in telaListagemAbastecimento.DataGrid.Items)
                {
                    if (item.Selecionado)
                        existeDireita = true;
                    else
                        existeEsquerda = true;
                }

                // Both branches reduce to "some row is unchecked". For example, rows
                // checked/unchecked/checked become all checked, while an all-checked or empty grid
                // becomes all unchecked.
                if ((existeEsquerda && existeDireita) ||
                    (existeEsquerda && !existeDireita))
                {
                    foreach (ItemAbastecimento item in telaListagemAbastecimento.DataGrid.Items)
                        item.Selecionado = true;
                }
                else
                {
                    foreach (ItemAbastecimento item in telaListagemAbastecimento.DataGrid.Items)
                        item.Selecionado = false;
                }
                // Handled stops the DataGrid from sorting by this column.
                e.Handled = true;
            }
        }
        void BarraBotoesOkCancelar_eventoCancelarClick()
        {
            // Cancel clears the result so Selecionar returns an empty list.
            abastecimentosSelecionados.Clear();
            base.Close();
        }

        void BarraBotoesOkCancelar_eventoOKClick()
        {
            // Collects the checked rows in the grid's current display order.
            abastecimentosSelecionados =
                ((IEnumerable)telaListagemAbastecimento.DataGrid.Items).Cast<ItemAbastecimento>()
                                                                       .Where(a => a.Selecionado)
                                                                       .Select(b => b.Abastecimento)
                                                                       .ToList();

            // With nothing checked, the highlighted row is used alone; with no row highlighted
            // either, the window stays open.
            if (Util.IsNullOrEmpty(abastecimentosSelecionados))
            {
                if (telaListagemAbastecimento.DataGrid.SelectedItem != null)
                {
                    abastecimentosSelecionados.Clear();
                    abastecimentosSelecionados.Add(((ItemAbastecimento)telaListagemAbastecimento.DataGrid.SelectedItem).Abastecimento);
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione pelo menos um abastecimento, ou clique em 'Cancelar'.");
                    return;
                }
            }

            // Every chosen entry is checked again before sale; the list is then rebuilt only from
            // entries whose sale is allowed.
            var resultado = Abastecimento.VerificarSituacaoAbastecimentosPendentes(abastecimentosSelecionados);

            abastecimentosSelecionados.Clear();

            foreach (var item in resultado)
            {
                // Entries that are denied are dropped; their message is shown only when one is
                // given, so an entry denied with a blank message is dropped silently.
                if (item.VendaPermitida)
                    abastecimentosSelecionados.Add(item.Abastecimento);
                else if (!Util.IsNullOrTrimEmpty(item.MensagemAcessoNegado))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(item.Abastecimento.ObterDescricao() + "\r\n\r\n" + item.MensagemAcessoNegado);
            }

            base.Close();
        }

        void telaListagemAbastecimento_CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            // Totals are recalculated only when a row is highlighted and its Selecionado already
            // matches the sender checkbox; an IsChecked of null counts as false. With no
            // highlighted row, selecionarItemGrid does nothing.
            if (telaListagemAbastecimento.DataGrid.SelectedItem == null || ((ItemAbastecimento)telaListagemAbastecimento.DataGrid.SelectedItem).Selecionado == ((CheckBox)sender).IsChecked.GetValueOrDefault())
            {
                this.selecionarItemGrid();
            }
        }

        /// <summary>
        /// Here the sender is the row item itself, not the checkbox control.
        /// </summary>
        void telaListagemAbastecimento_CheckBoxAllChanged(object sender, RoutedEventArgs e)
        {
            ((ItemAbastecimento)sender).Selecionado = true;
        }

        void telaListagemAbastecimento_CheckBoxAllUnChecked(object sender, RoutedEventArgs e)
        {
            ((ItemAbastecimento)sender).Selecionado = false;
        }

        void telaListagemAbastecimento_AtualizarInformacoesGerais(object sender, RoutedEventArgs e)
        {
            this.atualizarInformacaoTotaisCheckAll();
        }

        private void selecionarItemGrid()
        {
            if (telaListagemAbastecimento.DataGrid.SelectedItem != null)
            {
                this.atualizarInformacaoTotais();
            }
        }

        /// <summary>
        /// Counts and sums only the checked rows; for example, checked rows of 10.00 and 25.50 give
        /// Atualizar(2, 35.50).
        /// </summary>
        void atualizarInformacaoTotais()
        {
            List<ItemAbastecimento> selecionados = ((IEnumerable)telaListagemAbastecimento.DataGrid.Items).Cast<ItemAbastecimento>().Where(a => a.Selecionado).ToList();
            telaListagemAbastecimento.Atualizar(selecionados.Count, selecionados.Sum(i => i.ValorTotalAbastecimento));
        }

        /// <summary>
        /// Counts and sums every row whatever its check mark, so it is only correct right after all
        /// rows have been checked, as in the Ctrl+T handler.
        /// </summary>
        void atualizarInformacaoTotaisCheckAll()
        {
            List<ItemAbastecimento> selecionados = telaListagemAbastecimento.DataGrid.Items.OfType<ItemAbastecimento>().ToList();
            telaListagemAbastecimento.Atualizar(selecionados.Count, selecionados.Sum(i => i.ValorTotalAbastecimento));
        }

        /// <summary>
        /// Finds columns by header text, ignoring case. Headers that are not strings become null
        /// and never match; every column with a matching header is changed.
        /// </summary>
        private void AlterarVisibilidadeColuna(string textoHeaderColuna, Visibility visibilidade)
        {
            textoHeaderColuna = textoHeaderColuna.ToUpper();
            foreach (DataGridColumn col in telaListagemAbastecimento.DataGrid.Columns)
            {
                string headerStr = col.Header as string;
                if (!Util.IsNullOrEmpty(headerStr))
                    headerStr = headerStr.ToUpper();

                if (headerStr == textoHeaderColuna)
                {
                    col.Visibility = visibilidade;
                }
            }
        }

        /// <summary>
        /// Shorthand that keeps multiple selection enabled.
        /// </summary>
        public List<AbastecimentoPendente> Selecionar(IList<AbastecimentoPendente> abastecimentos,
                                                           int numeroBico,
                                                           int numeroBomba,
                                                           Funcionario funcionario, Pessoa clienteConveniado, TiposSelecaoAbastecimento tipoSelecaoAbastecimento)
        {
            return this.Selecionar(abastecimentos, numeroBico, numeroBomba, funcionario, clienteConveniado, tipoSelecaoAbastecimento, false);
        }

        /// <param name="desabilitarMultiplaSelecao">Não permite a seleção de mais de um abastecimento</param>
        public List<AbastecimentoPendente> Selecionar(IList<AbastecimentoPendente> abastecimentos,
            int numeroBico, int numeroBomba, Funcionario funcionario, Pessoa clienteConveniado, TiposSelecaoAbastecimento tipoSelecaoAbastecimento, bool desabilitarMultiplaSelecao)
        {
            // The baseline for the timer's comparison is the list as received, stored before the
            // loss/own-consumption preparation below.
            this.listaAbastecimentos = abastecimentos;

            if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                abastecimentos = Abastecimento.PrepararListaAbastecimentosParaOperacaoPerdaConsumo(abastecimentos);

            // Se tiver algum abastecimento com funcionário >>
            if (abastecimentos.Where(a => a.Funcionario != null && a.Funcionario.Id > 0).FirstOrDefault() != null)
                AlterarVisibilidadeColuna("Funcionário", System.Windows.Visibility.Visible);
            else
                AlterarVisibilidadeColuna("Funcionário", System.Windows.Visibility.Collapsed);

            // Se tiver algum cliente conveniado >>
            if (abastecimentos.Where(a => a.ClienteConveniado != null && a.ClienteConveniado.Id > 0).FirstOrDefault() != null)
                AlterarVisibilidadeColuna("Cliente", System.Windows.Visibility.Visible);
            else
                AlterarVisibilidadeColuna("Cliente", System.Windows.Visibility.Collapsed);

            // Se tiver acréscimo ou desconto >>
            if (abastecimentos.Where(a => a.ValorDescontoAcrescimoCalculado != 0).FirstOrDefault() != null)
                AlterarVisibilidadeColuna("Desc/Acr (R$)", System.Windows.Visibility.Visible);
            else
                AlterarVisibilidadeColuna("Desc/Acr (R$)", System.Windows.Visibility.Collapsed);

            //  !!!!!!!!!
            //  Verifica se tem algum abastecimento da automação que é cartão
            //  !!!!!!!!!
            if (abastecimentos.Where(a => a.CodigoSistemaPagamentoIntegrado != 0).FirstOrDefault() != null)
                AlterarVisibilidadeColuna("Pagamento", System.Windows.Visibility.Visible);
            else
                AlterarVisibilidadeColuna("Pagamento", System.Windows.Visibility.Collapsed);

            // multiplaSelecao is set to true here, and Window_Loaded uses that flag to focus the
            // second cell.
            if (desabilitarMultiplaSelecao)
            {
                multiplaSelecao = true;
                telaListagemAbastecimento.DesabilitarMultiplaSelecao();
            }


            nBico = numeroBico;
            nBomba = numeroBomba;
            // Employee and client listings need funcionario or clienteConveniado to be non-null
            // for their title; they also turn off the timer refresh.
            if (tipoSelecaoAbastecimento == TiposSelecaoAbastecimento.PorFuncionario)
            {
                selecaoPorBico = false;
                headerTitulo.Header = "Abastecimentos pendentes (" + funcionario.Nome + ")";
            }
            else if (tipoSelecaoAbastecimento == TiposSelecaoAbastecimento.PorClienteConveniado)
            {
                selecaoPorBico = false;
                headerTitulo.Header = "Abastecimentos pendentes (" + clienteConveniado.Nome + ")";
            }            
            else
            {
                selecaoPorBico = true;
                // A nozzle number takes precedence over a pump number; with both at zero the title
                // covers all nozzles.
                if (numeroBico > 0)
                    headerTitulo.Header = "Abastecimentos pendentes (bico " + numeroBico.ToString() + ")";
                else if (numeroBomba > 0)
                    headerTitulo.Header = "Abastecimentos pendentes (bomba " + numeroBomba.ToString() + ")";
                else
                    headerTitulo.Header = "Abastecimentos pendentes (todos os bicos)";
            }

            this.PreencherGrid(abastecimentos);
            
            // É necessário fazer isso, para que caso tenha mais de um Forms aberto, este não fique em segundo plano.
            Owner = UIFunctions.ObterJanelaAtiva();
            // Blocks until the window closes; the OK and Cancel handlers set
            // abastecimentosSelecionados before the return below reads it.
            this.ShowDialog();

            return abastecimentosSelecionados;
        }

        /// <summary>
        /// Rebuilds the grid rows from the given list and keeps the check mark of every entry whose
        /// Id was checked before. A null or empty list leaves the grid as it is.
        /// </summary>
        private void PreencherGrid(IList<AbastecimentoPendente> abastecimentos)
        {
            if (abastecimentos != null && abastecimentos.Count > 0)
            {
                // Materialized with ToList before ItemsSource is replaced, because it reads the
                // rows that are about to be discarded.
                List<ItemAbastecimento> abastecimentosAntigos =
                    ((IEnumerable)telaListagemAbastecimento.DataGrid.Items).OfType<ItemAbastecimento>().Where(x => x.Selecionado).ToList();

                IEnumerable lista = from a in abastecimentos
                                    select new ItemAbastecimento()
                                    {
                                        // ValorTotalRecalculado fills both the numeric total used
                                        // by the totals and the displayed total.
                                        ValorTotalAbastecimento = a.ValorTotalRecalculado,
                                        Abastecimento = a,
                                        ValorTotalTexto = a.ValorTotalRecalculado,
                                        PrecoUnitario = a.PrecoUnitario,
                                        ValorDescontoAcrescimo = a.ValorDescontoAcrescimoCalculado,

                                        Selecionado = abastecimentosAntigos != null && abastecimentosAntigos.Count > 0 &&
                                                        abastecimentosAntigos.Where(x => x.Abastecimento.Id == a.Id).Take(1).Select(x => x.Selecionado).SingleOrDefault()
                                    };

                // ItemsSource is set to null before the new list, so the grid drops its old rows
                // and binds to the new ones.
                telaListagemAbastecimento.DataGrid.ItemsSource = null;
                telaListagemAbastecimento.DataGrid.ItemsSource = lista;
                telaListagemAbastecimento.DataGrid.Items.Refresh();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Highlights the first row so that Space, Ctrl+Enter and OK have a row to act on right
            // away.
            if (telaListagemAbastecimento.DataGrid.Items.Count > 0)
            {
                telaListagemAbastecimento.DataGrid.SelectedIndex = 0;

                if (multiplaSelecao)
                    FocusHelper.Focus(UIFunctions.GetCell(telaListagemAbastecimento.DataGrid, 0, 1));
                else
                    FocusHelper.Focus(UIFunctions.GetCell(telaListagemAbastecimento.DataGrid, 0, 0));
            }
            else
                telaListagemAbastecimento.FocusDataGrid();


            // Created only for nozzle, pump or all-nozzle listings; employee and client listings
            // stay fixed while the window is open.
            if (selecaoPorBico)
            {
                TimerAtualizaListaAbastecimentos = new System.Windows.Forms.Timer();
                TimerAtualizaListaAbastecimentos.Tick += new EventHandler(TimerEventProcessor);
                TimerAtualizaListaAbastecimentos.Interval = 1000;  // 1 second
                TimerAtualizaListaAbastecimentos.Start();
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {

        }

        private void Window_Deactivated(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Timer cleanup runs under the same condition that created it in Window_Loaded.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (selecaoPorBico)
            {
                TimerAtualizaListaAbastecimentos.Stop();
                TimerAtualizaListaAbastecimentos.Dispose();

                this.telaListagemAbastecimento.DataGrid.ItemsSource = null;
                this.listaAbastecimentos = null;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space toggles the highlighted row and moves down one row, staying put on the last
            // row; with no highlighted row it does nothing.
            if (e.Key == Key.Space && e.KeyboardDevice.Modifiers == ModifierKeys.None) // Espaco
            {
                if (telaListagemAbastecimento.DataGrid.SelectedItem != null)
                {
                    if (!((ItemAbastecimento)telaListagemAbastecimento.DataGrid.SelectedItem).Selecionado)
                        ((ItemAbastecimento)telaListagemAbastecimento.DataGrid.SelectedItem).Selecionado = true;
                    else
                        ((ItemAbastecimento)telaListagemAbastecimento.DataGrid.SelectedItem).Selecionado = false;

                    if (telaListagemAbastecimento.DataGrid.SelectedIndex > -1 && telaListagemAbastecimento.DataGrid.SelectedIndex < telaListagemAbastecimento.DataGrid.Items.Count - 1)
                    {
                        telaListagemAbastecimento.DataGrid.SelectedIndex++;

                        FocusHelper.Focus(UIFunctions.GetCell(telaListagemAbastecimento.DataGrid, telaListagemAbastecimento.DataGrid.SelectedIndex, 0));
                    }
                }
            }
            else if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                this.BarraBotoesOkCancelar_eventoCancelarClick();
            }
            else if (e.Key == Key.T && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                foreach (ItemAbastecimento item in telaListagemAbastecimento.DataGrid.Items)
                    item.Selecionado = true;

                // Every row is now checked, so the all-rows total matches the selection.
                this.atualizarInformacaoTotaisCheckAll();
            }
            else if (e.Key == Key.L && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                foreach (ItemAbastecimento item in telaListagemAbastecimento.DataGrid.Items)
                    item.Selecionado = false;

                telaListagemAbastecimento.Atualizar(0, 0.0);
            }
            else
            {
                // Any other key goes to the button bar, which handles its own shortcuts.
                telaListagemAbastecimento.BarraBotoesOkCancelar.TratarTeclaAtalho(e);
            }
        }

        /// <summary>
        /// Runs on the UI thread, since a Windows Forms timer raises Tick through the message loop.
        /// The timer is disabled during the refresh so no tick piles up behind it, and finally
        /// turns it back on even if the refresh throws.
        /// </summary>
        private void TimerEventProcessor(Object myObject, EventArgs myEventArgs)
        {
            TimerAtualizaListaAbastecimentos.Enabled = false;

            try
            {
                this.AtualizarListaAbastecimentos();
            }
            finally
            {
                TimerAtualizaListaAbastecimentos.Enabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the grid only when the fetched list differs from the one shown, so an unchanged
        /// list keeps the operator's focus and scroll. An empty fetch also becomes the new
        /// baseline.
        /// </summary>
        public void AtualizarListaAbastecimentos()
        {
            this.novosAbastecimentosSelecionados = this.RecuperarAbastecimentosPendentes();

            if (Util.IsNullOrEmpty(this.novosAbastecimentosSelecionados))                
            {
                this.listaAbastecimentos = this.novosAbastecimentosSelecionados;
                this.PreencherGrid(this.novosAbastecimentosSelecionados);
                telaListagemAbastecimento.DataGrid.ItemsSource = null;
                telaListagemAbastecimento.Atualizar(0, 0.0);
            }
            else if (this.VerificarListas())
            {
                // The position is read before the grid is refilled, while the old rows and their
                // highlight still exist.
                int itemAutalPosicao = this.VerificarPosicaoGrid();

                this.listaAbastecimentos = this.novosAbastecimentosSelecionados;
                this.PreencherGrid(this.novosAbastecimentosSelecionados);

                telaListagemAbastecimento.DataGrid.SelectedIndex = itemAutalPosicao;
                FocusHelper.Focus(UIFunctions.GetCell(telaListagemAbastecimento.DataGrid,
                                                      telaListagemAbastecimento.DataGrid.SelectedIndex, 0));
            }
        }

        /// <summary>
        /// Chooses the row to highlight after a refresh. It starts from the current index, falling
        /// back to 0 for no selection or the last row (five rows with index 4 give 0). A
        /// highlighted entry still in the new list then gives its position there.
        /// </summary>
        private int VerificarPosicaoGrid()
        {
            int itemAutalPosicao = 0;

            if (telaListagemAbastecimento.DataGrid.SelectedIndex > -1 && telaListagemAbastecimento.DataGrid.SelectedIndex < telaListagemAbastecimento.DataGrid.Items.Count - 1)
                itemAutalPosicao = telaListagemAbastecimento.DataGrid.SelectedIndex;

            foreach (var itemSelecionado in telaListagemAbastecimento.DataGrid.SelectedItems)
            {
                if (novosAbastecimentosSelecionados.Any(l => l.Id == ((ItemAbastecimento)itemSelecionado).Abastecimento.Id))
                    itemAutalPosicao = novosAbastecimentosSelecionados.IndexOf(((ItemAbastecimento)itemSelecionado).Abastecimento);
            }

            return itemAutalPosicao;
        }

        private AbastecimentoPendente EncontrarProxItem(AbastecimentoPendente itemSelecionado)
        {
            AbastecimentoPendente proximoItem = itemSelecionado;

            foreach (var ap in this.novosAbastecimentosSelecionados)
            {
                if (proximoItem.Id == ap.Id)
                    return proximoItem;

                proximoItem = this.listaAbastecimentos[this.listaAbastecimentos.IndexOf(proximoItem) + 1];
            }

            return proximoItem;
        }

        /// <summary>
        /// Fetches every pending entry, then keeps only those of the chosen nozzle (Bico.Id equal
        /// to nBico) or, failing that, of the chosen pump (AutomacaoPonto read as a number). Both
        /// filters at zero return the full list.
        /// </summary>
        private IList<AbastecimentoPendente> RecuperarAbastecimentosPendentes()
        {
            // This assignment is temporary; AtualizarListaAbastecimentos overwrites the field with
            // the filtered list returned here.
            this.novosAbastecimentosSelecionados = Abastecimento.RecuperarListaAbastecimentosPendentes(true, 0, 0, false, false, false);

            List<AbastecimentoPendente> listaAux = new List<AbastecimentoPendente>();
            if (nBico > 0)
            {
                foreach (var ap in this.novosAbastecimentosSelecionados)
                {
                    if (ap.Bico.Id == nBico)
                        listaAux.Add(ap);
                }

                return listaAux;
            }
            else if (nBomba > 0)
            {
                foreach (var ap in this.novosAbastecimentosSelecionados)
                {
                    if (Util.ToInt32(ap.Bico.AutomacaoPonto) == nBomba)
                        listaAux.Add(ap);
                }

                return listaAux;
            }

            return this.novosAbastecimentosSelecionados;
        }

        /// <summary>
        /// Returns true when the lists differ in count or the new list has an Id missing from the
        /// old one; order is ignored. For example, old Ids {1,2,3} against {1,2,4} give true, and
        /// against {3,2,1} give false.
        /// </summary>
        private bool VerificarListas()
        {
            if (this.listaAbastecimentos.Count() == this.novosAbastecimentosSelecionados.Count())
            {
                foreach (var ap in this.novosAbastecimentosSelecionados)
                {
                    if (!this.listaAbastecimentos.Any(l => l.Id == ap.Id))
                        return true;
                }

                return false;
            }

            return true;
        }
    }
}
