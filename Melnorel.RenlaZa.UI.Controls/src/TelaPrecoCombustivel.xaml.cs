/*
 * Lets the user enter new fuel prices in a DevExpress grid and saves them to take effect from the
 * shift after the last Caixa record. The constructor works out that target date and shift. The
 * Loaded handler closes the screen when any Caixa is open, when no fuel exists, or when the
 * connection test returns empty text. Otherwise it fills two parallel lists: one bound to the grid
 * and one an untouched JSON copy. Saving, by button or F4, validates and writes only rows that
 * differ from that copy, asks for confirmation and then raises FecharTela, while cell edits get
 * immediate warnings.
 */
#region Usings

using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

#endregion Usings

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaPrecoCombustivel : UserControl
    {
        #region Variáveis

        /// <summary>
        /// Set once the Loaded handler has finished, on every early-close path as well as on
        /// success, so a later Loaded event does not repeat the checks and dialogs.
        /// </summary>
        private bool carregouTela = false;

        /// <summary>
        /// Shift from which the new prices take effect, derived in the constructor from the last
        /// Caixa. It is 0 when no Caixa exists, and Loaded replaces that 0 with 1 after using it
        /// for the price lookup.
        /// </summary>
        private short turnoNovoPrecoCombustivel = 1;

        /// <summary>
        /// Movement date paired with the target shift; it stays today when no Caixa exists and
        /// moves one day forward when the last shift was 10.
        /// </summary>
        private DateTime dataMovimentoNovoPrecoCombustivel = DateTime.Today;

        /// <summary>
        /// Rows bound to the grid and edited in place by it; they are compared against the snapshot
        /// list when saving.
        /// </summary>
        private IList<PrecoCombustivel> listaPrecoCombustivel;

        /// <summary>
        /// One independent copy per fuel, made by a JSON round trip in Loaded, so edits to the
        /// bound rows never reach it. Save and validation look each row up here by Combustivel.Id
        /// with Single, which throws unless exactly one copy has that Id.
        /// </summary>
        private IList<PrecoCombustivel> listaPrecoCombustivelOriginal;

        /// <summary>
        /// Decimal places for price display, fetched in Loaded and turned into the "N" format mask
        /// of every row.
        /// </summary>
        private Int32 numeroCasasDecimais;

        /// <summary>
        /// Last Caixa as read in the constructor, the only source for the target date and shift.
        /// </summary>
        private Data.Caixa ultimoCaixaCobertura;

        #endregion Variáveis

        #region Construtores

        /// <summary>
        /// Computes the target date and shift before the control is shown; all later loading
        /// happens in the Loaded handler.
        /// </summary>
        public TelaPrecoCombustivel()
        {
            InitializeComponent();

            // A null result means no Caixa exists, which leads to shift 0 below.
            ultimoCaixaCobertura = Business.Caixa.RecuperarUltimoCaixa(Sistema.Sessao, true, true);

            if (ultimoCaixaCobertura != null)
            {
                // The next shift normally follows on the same date, for example shift 3 on a date
                // gives shift 4 on that same date.
                turnoNovoPrecoCombustivel = (Int16)(ultimoCaixaCobertura.Turno + 1);
                dataMovimentoNovoPrecoCombustivel = ultimoCaixaCobertura.DataMovimento;

                // Shift 10 wraps to shift 1 of the following day, for example shift 10 on the 5th
                // gives shift 1 on the 6th.
                if (ultimoCaixaCobertura.Turno == 10)
                {
                    turnoNovoPrecoCombustivel = 1;
                    dataMovimentoNovoPrecoCombustivel = dataMovimentoNovoPrecoCombustivel.AddDays(1);
                }
            }
            else
                turnoNovoPrecoCombustivel = 0;
        }

        #endregion Construtores

        #region Eventos

        #region Eventos criados

        //
        // Summary:
        //     Gerado quando o usuário clica no botão fechar..
        public event RoutedEventHandler FecharClick;

        //
        // Summary:
        //     Gerado quando a tela é requisitada a ser fechada.
        public event RoutedEventHandler FecharTela;

        #endregion Eventos criados

        #region Eventos dos controles

        /// <summary>
        /// Saves the edited prices, and also runs for F4 through TratarTeclaPressionada with null
        /// event args. It closes the screen unless validation fails or the user declines the
        /// confirmation. When nothing changed it shows a message and still closes.
        /// </summary>
        private void buttonGravar_Click(object sender, RoutedEventArgs e)
        {
            // Moves keyboard focus out of the grid first, so a cell still being edited hands its
            // value to the bound row before the rows are compared and validated.
            DataGridCombustiveis.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            bool fecharTela = true;

            if (!validarPrecoCombustivel()) return;

            IList<PrecoCombustivel> listaPrecoCombustivelNovo = new List<PrecoCombustivel>();
            PrecoCombustivel precoCombustivelNovo;

            foreach (PrecoCombustivel precoCombustivel in listaPrecoCombustivel)
            {
                // A row counts as changed only when one of five fields differs from its snapshot:
                // cash, term, promotional and cost prices, or the ICMS percentage. Commission
                // fields are copied below but a change to them alone is not detected.
                Boolean alterou = precoCombustivel.PrecoVendaVista != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoVendaVista ||
                    precoCombustivel.PrecoVendaPrazo != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoVendaPrazo ||
                    precoCombustivel.PrecoVendaPromocao != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoVendaPromocao ||
                    precoCombustivel.PrecoCusto != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoCusto ||
                    precoCombustivel.PercentualICMS != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PercentualICMS;

                if (!alterou)
                {
                    continue;
                }

                // Reuses the price already stored for this fuel at the exact target date and
                // shift, so saving twice for the same shift updates that record rather than adding
                // another one.
                precoCombustivelNovo = Business.Combustivel.RecuperarPrecoCombustivel(precoCombustivel.Combustivel, dataMovimentoNovoPrecoCombustivel, turnoNovoPrecoCombustivel);

                if (precoCombustivelNovo == null)
                    precoCombustivelNovo = new PrecoCombustivel();

                precoCombustivelNovo.Combustivel = precoCombustivel.Combustivel;
                precoCombustivelNovo.DataMovimento = dataMovimentoNovoPrecoCombustivel;
                precoCombustivelNovo.Turno = turnoNovoPrecoCombustivel;
                precoCombustivelNovo.PrecoCusto = precoCombustivel.PrecoCusto;
                precoCombustivelNovo.PrecoVendaPrazo = precoCombustivel.PrecoVendaPrazo;
                precoCombustivelNovo.PrecoVendaPromocao = precoCombustivel.PrecoVendaPromocao;
                precoCombustivelNovo.PrecoVendaVista = precoCombustivel.PrecoVendaVista;
                precoCombustivelNovo.PercentualComissao = precoCombustivel.PercentualComissao;
                precoCombustivelNovo.PercentualICMS = precoCombustivel.PercentualICMS;
                precoCombustivelNovo.ValorComissao = precoCombustivel.ValorComissao;
                // Both flags are set on every saved row, whether it was reused or created.
                precoCombustivelNovo.CadastradoPDV = true;
                precoCombustivelNovo.ImpedirReplicacao = false;

                listaPrecoCombustivelNovo.Add(precoCombustivelNovo);
            }

            if (Util.IsNullOrEmpty(listaPrecoCombustivelNovo))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum preço alterado.");
            }
            else
            {
                // Declining keeps the screen open with the edits intact, so the user can keep
                // editing and save again.
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Confirma o cadastro de novo preço de combustível para vigorar a partir de {0}, turno {1}?", dataMovimentoNovoPrecoCombustivel.ToString("dd/MM/yyyy"), turnoNovoPrecoCombustivel), Data.Enum.TiposMensagem.Pergunta))
                {
                    Business.Combustivel.SalvarPrecoCombustivel(listaPrecoCombustivelNovo);
                }
                else
                {
                    fecharTela = false;
                }
            }

            // Called after each dialog shown by this save path.
            Util.CarregarTemaAntigo();

            if (fecharTela)
                FecharTela(sender, e);
        }

        /// <summary>
        /// Checks only changed rows, with the same change test as the save. It stops at the first
        /// broken rule, shows its message and returns false. The rules are: cost, ICMS, cash and
        /// term price each above zero; term price not below cash price; and none of the three sale
        /// prices above 20. The promotional price may be zero.
        /// </summary>
        private bool validarPrecoCombustivel()
        {
            foreach (PrecoCombustivel precoCombustivel in listaPrecoCombustivel)
            {
                Boolean alterou = precoCombustivel.PrecoVendaVista != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoVendaVista ||
                    precoCombustivel.PrecoVendaPrazo != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoVendaPrazo ||
                    precoCombustivel.PrecoVendaPromocao != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoVendaPromocao ||
                    precoCombustivel.PrecoCusto != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PrecoCusto ||
                    precoCombustivel.PercentualICMS != listaPrecoCombustivelOriginal.Single(p => p.Combustivel.Id == precoCombustivel.Combustivel.Id).PercentualICMS;

                if (!alterou)
                {
                    continue;
                }

                if (precoCombustivel.PrecoCusto <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preço de custo deve ser maior que zero.");

                    Util.CarregarTemaAntigo();

                    return false;
                }

                if (precoCombustivel.PercentualICMS <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Percentual ICMS deve ser maior que zero.");

                    Util.CarregarTemaAntigo();

                    return false;
                }

                if (precoCombustivel.PrecoVendaVista <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preço à vista deve ser maior que zero.");

                    Util.CarregarTemaAntigo();

                    return false;
                }

                if (precoCombustivel.PrecoVendaPrazo <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preço a prazo deve ser maior que zero.");

                    Util.CarregarTemaAntigo();

                    return false;
                }

                // For example, a cash price of 5.49 with a term price of 5.39 fails here, while
                // equal prices pass.
                if (precoCombustivel.PrecoVendaPrazo < precoCombustivel.PrecoVendaVista)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preço a prazo não pode ser menor que o preço à vista.");

                    Util.CarregarTemaAntigo();

                    return false;
                }

                if (precoCombustivel.PrecoVendaVista > 20 || precoCombustivel.PrecoVendaPrazo > 20 || precoCombustivel.PrecoVendaPromocao > 20)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum preço pode ser maior que R$ 20,00.");

                    Util.CarregarTemaAntigo();

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Raises FecharClick only when a handler is attached; Escape reaches this method too, with
        /// null event args.
        /// </summary>
        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        #endregion Eventos dos controles

        #endregion Eventos

        #region CodeBehind

        /// <summary>
        /// Builds a .NET standard numeric format string, for example 3 gives "N3", which shows
        /// 5.499 with culture group separators and three decimals.
        /// </summary>
        private String MascaraCasasDecimais(Int32 numeroCasas)
        {
            return "N" + numeroCasas.ToString();
        }

        /// <summary>
        /// Runs its setup once, guarded by carregouTela, and aborts by showing a message and
        /// raising FecharTela in three cases. The grid is filled only when no Caixa is open, at
        /// least one fuel exists and the connection test returns non-empty text.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (carregouTela) return;

            IList<Data.Caixa> listaCaixas = Business.Caixa.RecuperarCaixasAbertos();

            if (!Util.IsNullOrEmpty(listaCaixas))
            {
                String mensagemCaixa = String.Empty;

                foreach (Data.Caixa p in listaCaixas)
                {
                    // Collects one line per open Caixa; the trailing line break is trimmed before
                    // the list is shown.
                    mensagemCaixa += String.Format("PDV: {0} - Data: {1} - Turno: {2}\r\n", p.NumeroPDV, p.DataMovimento.ToString("dd/MM/yyyy"), p.Turno);
                }

                carregouTela = true;

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Existem caixas abertos.\r\n\r\nPara realizar essa operação é necessário que todos os caixas, em todos os PDV's, estejam fechados.\r\n\r\n" + mensagemCaixa.TrimEnd(new Char[] { '\r', '\n' }));

                Util.CarregarTemaAntigo();

                FecharTela(sender, e);

                return;
            }

            IList<Data.Combustivel> listaCombustiveis = Business.Combustivel.RecuperarCombustiveisVigentes();

            if (Util.IsNullOrEmpty(listaCombustiveis))
            {
                carregouTela = true;

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum combustível cadastrado.\r\n\r\nRegularize o cadastro pelo PFWin.");

                Util.CarregarTemaAntigo();

                FecharTela(sender, e);

                return;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando conexão com PFWin...");

            // An empty or whitespace result leads to the message below and closes the screen, so
            // local editing is offered only when this call returns some text.
            String retorno = Business.PDV.ComunicacaoRetaguarda.Testar(false);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (Util.IsNullOrTrimEmpty(retorno))
            {
                carregouTela = true;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A comunicação com o PFWin está funcionando corretamente. Acesse o cadastro de preço de combustível no PFWin para fazer as alterações.");
                Util.CarregarTemaAntigo();
                FecharTela(sender, e);

                return;
            }

            Util.CarregarTemaAntigo();
            listaPrecoCombustivel = new List<PrecoCombustivel>();
            listaPrecoCombustivelOriginal = new List<PrecoCombustivel>();

            // Keeps the computed shift, possibly 0, for the price lookup below, while the display,
            // any new rows and the save all use shift 1 in that case.
            Int16 turnoNovoPrecoCombustivelParaPesquisa = turnoNovoPrecoCombustivel;

            if (turnoNovoPrecoCombustivel == 0)
            {
                turnoNovoPrecoCombustivel = 1;
            }

            // Uses the current clock time, not the target date, to pick the number of decimals.
            numeroCasasDecimais = Business.Combustivel.NumeroCasasDecimaisPrecoCombustivel(DateTime.Now);

            foreach (Data.Combustivel p in listaCombustiveis)
            {
                // Finds the price in force at the target date and shift or the nearest earlier
                // one, so the grid starts from the current prices.
                PrecoCombustivel precoCombustivel = Business.Combustivel.RecuperarPrecoCombustivelPorDataTurnoIgualOuAnterior(p, dataMovimentoNovoPrecoCombustivel, turnoNovoPrecoCombustivelParaPesquisa);
                PrecoCombustivel precoCombustivelOriginal;

                if (precoCombustivel != null)
                {
                    // The JSON round trip gives a separate object, so later grid edits to the row
                    // leave this snapshot unchanged.
                    precoCombustivelOriginal = precoCombustivel.ToJson().ToObjectFromJson<PrecoCombustivel>();
                }
                else
                {
                    // A fuel without any price gets a zero-priced row; any value typed into it
                    // then differs from the snapshot and counts as a change.
                    precoCombustivel = new PrecoCombustivel();
                    precoCombustivel.Combustivel = p;
                    precoCombustivel.DataMovimento = dataMovimentoNovoPrecoCombustivel;
                    precoCombustivel.Turno = turnoNovoPrecoCombustivel;
                    precoCombustivel.PrecoCusto = Convert.ToDouble("0");
                    precoCombustivel.PrecoVendaPrazo = Convert.ToDouble("0");
                    precoCombustivel.PrecoVendaPromocao = Convert.ToDouble("0");
                    precoCombustivel.PrecoVendaVista = Convert.ToDouble("0");

                    precoCombustivelOriginal = precoCombustivel.ToJson().ToObjectFromJson<PrecoCombustivel>();
                }

                // Every row gets the same mask, built from the decimal count read above.
                precoCombustivel.Mascara = MascaraCasasDecimais(numeroCasasDecimais);

                listaPrecoCombustivel.Add(precoCombustivel);
                listaPrecoCombustivelOriginal.Add(precoCombustivelOriginal);
            }

            atualizarGridPrecoCombustivel(true);

            textBlockVigencia.Text = String.Format("Preços vigentes à partir de {0}, turno {1}", dataMovimentoNovoPrecoCombustivel.ToString("dd/MM/yyyy"), turnoNovoPrecoCombustivel);
            colPrecoVendaVista.Focus();

            carregouTela = true;
        }

        private void atualizarGridPrecoCombustivel(Boolean recarregarGrid)
        {
            // Orders rows by fuel Id, then description, then cash price descending. Setting
            // ItemsSource to null before assigning the new list makes the grid rebind to it.
            listaPrecoCombustivel = listaPrecoCombustivel.OrderBy(i => i.Combustivel.Id).ThenBy(i => i.Combustivel.Descricao).ThenByDescending(i => i.PrecoVendaVista).ToList();
            DataGridCombustiveis.ItemsSource = null;
            DataGridCombustiveis.ItemsSource = listaPrecoCombustivel;
        }

        /// <summary>
        /// Entry point for keys forwarded by the host: F4 saves and Escape closes, each only
        /// without modifier keys. A handled key is marked so it is not processed further.
        /// </summary>
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            if ((e.Key == Key.F4) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                buttonGravar_Click(this, null);

                e.Handled = true;
            }
            else if ((e.Key == Key.Escape) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                buttonFechar_Click(this, null);

                e.Handled = true;
            }
        }

        private void tableViewPrecoCombustivel_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void tableViewPrecoCombustivel_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {

        }

        private void tableViewPrecoCombustivel_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {

        }

        private void tableViewPrecoCombustivel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Warns right after a cell value changes, before saving. A term or promotional price below
        /// the cash price, or any sale price below cost, asks Yes/No, and a No sends focus back. A
        /// cost or ICMS value of zero or less gets an OK message and always sends focus back. The
        /// value is cast to double, so these columns must hold doubles.
        /// </summary>
        private void tableViewPrecoCombustivel_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            bool alterouFoco = false;
            bool exibeMensagem = false;
            PrecoCombustivel precoCombustivel = (PrecoCombustivel)DataGridCombustiveis.GetRow(e.RowHandle);

            if (e.Value == null) return;

            if (e.Column == colPrecoVendaVista || e.Column == colPrecoVendaPrazo || e.Column == colPrecoVendaPromocao)
            {
                string descTipoPreco = "à vista";

                if (e.Column == colPrecoVendaPrazo)
                    descTipoPreco = "a prazo";
                else if (e.Column == colPrecoVendaPromocao)
                    descTipoPreco = "promocional";

                if (e.Column == colPrecoVendaPrazo || e.Column == colPrecoVendaPromocao)
                {
                    // For example, with a cash price of 5.00, typing 4.90 as the term price asks
                    // whether to proceed. If that value is also below cost, a second question
                    // follows.
                    if ((double)e.Value < precoCombustivel.PrecoVendaVista)
                    {
                        exibeMensagem = true;

                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Preço {0} menor que preço à vista. Prosseguir?", descTipoPreco), Data.Enum.TiposMensagem.Pergunta))
                        {
                            alterouFoco = true;
                        }
                    }
                }

                if ((double)e.Value < precoCombustivel.PrecoCusto)
                {
                    exibeMensagem = true;

                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format("Preço {0} menor que preço de custo. Prosseguir?", descTipoPreco), Data.Enum.TiposMensagem.Pergunta))
                    {
                        alterouFoco = true;
                    }
                }
            }
            else if (e.Column == colPrecoCusto || e.Column == colPercentualICMS)
            {
                if ((double)e.Value <= 0)
                {
                    exibeMensagem = true;
                    alterouFoco = true;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Valor deve ser maior que zero.");
                }
            }

            // After any dialog the theme is restored, the event is marked handled and the grid
            // takes focus again.
            if (exibeMensagem)
            {
                Util.CarregarTemaAntigo();
                e.Handled = true;
                FocusHelper.Focus(this.DataGridCombustiveis);
            }

            // Steps the focused cell back by one and selects all text in the active editor, so the
            // user can retype the rejected value.
            if (alterouFoco)
            {
                tableViewPrecoCombustivel.MovePrevCell();
                tableViewPrecoCombustivel.ActiveEditor.IsEnabled = true;
                tableViewPrecoCombustivel.ActiveEditor.SelectAll();
            }
        }

        #endregion CodeBehind
    }
}
