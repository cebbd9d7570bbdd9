/*
 * Lets a user configure three coupon promotions, Vale Pontos, Vale Brinde and Vale Lavagem, each
 * on its own tab, and saves them through the Business layer. On first load it fetches the stored
 * promotions and copies their fields into the controls. It also copies each promotion's tiers into
 * a screen-side list that a grid is bound to. On save it validates, asks for confirmation, copies
 * the controls back into the three Promocao objects, rebuilds their tier sets from those lists and
 * saves each one in turn. Vale Pontos and Vale Brinde tiers are added, changed and removed through
 * a host-handled event, while the Vale Lavagem grid holds one row per fuel in Combustiveis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Combustivel = Melnorel.RenlaZa.Data.Combustivel;
using Promocao = Melnorel.RenlaZa.Data.Promocao;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaConfiguracaoPromocoes.xaml
    /// </summary>
    public partial class TelaConfiguracaoPromocoes : UserControl
    {
        #region propriedades
        /// <summary>
        /// Raised by the close button with that button's own sender and args. It is checked for
        /// null before use, so the host may leave it unsubscribed.
        /// </summary>
        public event RoutedEventHandler FecharClick;

        /// <summary>
        /// Raised once at the end of a successful save, with this control as sender and null event
        /// args.
        /// </summary>
        public event RoutedEventHandler FecharTela;
        /// <summary>
        /// Fuels that define the Vale Lavagem rows, one row each. It is read only during the first
        /// UserControl_Loaded, so a list assigned after that never reaches the grid.
        /// </summary>
        public List<Combustivel> Combustiveis { get; set; }
        /// <summary>
        /// The Vale Pontos promotion being edited. It is set in UserControl_Loaded, either from the
        /// stored promotions or as a new object, and save overwrites its fields from the controls.
        /// </summary>
        private Promocao PromocaoValePontos;
        /// <summary>
        /// Screen-side Vale Pontos tiers and the grid's ItemsSource. Every refresh replaces it with
        /// a new sorted list, so a reference kept elsewhere goes stale after the next include,
        /// change or removal.
        /// </summary>
        private List<ItemPromocao> itensPromocaoValePontos;
        /// <summary>
        /// Vale Pontos tiers removed during this session. It stays null until the first confirmed
        /// removal on that tab, and its contents are handed to the Vale Brinde save, not the Vale
        /// Pontos one.
        /// </summary>
        private List<ItemPromocao> itensPromocaoValePontosExcluidos = null;

        /// <summary>
        /// The Vale Brinde promotion being edited, set in UserControl_Loaded in the same way as the
        /// Vale Pontos one.
        /// </summary>
        private Promocao PromocaoValeBrinde;
        /// <summary>
        /// Screen-side Vale Brinde tiers and the grid's ItemsSource. Like the Vale Pontos list, it
        /// is replaced by a sorted copy on every refresh.
        /// </summary>
        private List<ItemPromocao> itensPromocaoValeBrinde;
        /// <summary>
        /// Vale Brinde tiers removed during this session. It is null until the first confirmed
        /// removal and is merged with the Vale Pontos removals at save.
        /// </summary>
        private List<ItemPromocao> itensPromocaoValeBrindeExcluidos = null;

        /// <summary>
        /// The Vale Lavagem promotion being edited, set in UserControl_Loaded.
        /// </summary>
        private Promocao PromocaoValeLavagem;
        /// <summary>
        /// One row per fuel, built at load. No handler adds or removes rows afterwards, so only the
        /// cell values change while the screen is open.
        /// </summary>
        private List<ItemPromocao> itensPromocaoValeLavagem;

        /// <summary>
        /// Set to true only as the last step of UserControl_Loaded. If an earlier step throws, the
        /// next Loaded runs the whole load again.
        /// </summary>
        private Boolean carregouTela = false;

        /// <summary>
        /// The column that the Vale Brinde key handler opens next. It alternates between 2 and 3
        /// and is reset to 2 at the end of the first load.
        /// </summary>
        private int indexColunaDatagridValeBrinde;
        #endregion

        #region Construtor

        /// <summary>
        /// Only builds the XAML tree. Promotions, lists and grid bindings are filled in
        /// UserControl_Loaded, so none of the private fields are usable before the control has
        /// loaded.
        /// </summary>
        public TelaConfiguracaoPromocoes()
        {
            InitializeComponent();
        }
        #endregion

        #region métodos

        /// <summary>
        /// Lets the host trigger a save, for example from a shortcut. It runs the same validation
        /// and confirmation as the button.
        /// </summary>
        public void Gravar()
        {
            // A null RoutedEventArgs is passed, which is acceptable because buttonGravar_Click
            // never reads its sender or args.
            buttonGravar_Click(buttonGravar, null);
        }

        /// <summary>
        /// Checks the required fields of each enabled promotion and the Vale Brinde percentage cap.
        /// It shows every failure in one warning, then moves focus and the tab to the first
        /// failure, and returns true only when nothing failed. A promotion whose checkbox is
        /// unchecked is not checked at all, so its fields may be empty when saved.
        /// </summary>
        private bool validarConfiguracoes()
        {
            // Holds one message per failing check, in the order the checks run, which is the order
            // the lines appear in the warning.
            List<String> alerta = new List<String>(); ;
            // Only the first failing check sets the focus target and the tab to show. Later
            // failures add to the message but do not move the focus.
            UIElement elementoPosicionarAoCancelar = null;
            // Stays -1 when nothing failed, which leaves the selected tab unchanged.
            int indiceElementoPosicionarAoCancelar = -1;

            #region ValePontos

            // The checks are grouped by kind of field, not by tab: all three titles first, then
            // all descriptions, then all print formats, then the cap. Example: a missing Vale
            // Brinde title and a missing Vale Pontos description put focus on the Vale Brinde
            // title and select tab 1, because the title checks run first.
            if ((checkBoxHabilitaEmissaValePontos.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textboxTituloValePontos.Text)))
            {
                alerta.Add("O título do Vale Pontos (Fidelidade) deve ser informado");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textboxTituloValePontos;
                    indiceElementoPosicionarAoCancelar = 0;
                }
            }

            // An unchecked or indeterminate checkbox reads as false through GetValueOrDefault, so
            // the check is skipped.
            if ((checkBoxHabilitaEmissaValeBrinde.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textboxTituloValeBrinde.Text)))
            {
                alerta.Add("O título do Vale Brinde deve ser informado");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textboxTituloValeBrinde;
                    indiceElementoPosicionarAoCancelar = 1;
                }
            }

            if ((checkBoxHabilitaEmissaValeLavagem.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textboxTituloValeLavagem.Text)))
            {
                alerta.Add("O título do Vale Lavagem deve ser informado");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textboxTituloValeLavagem;
                    indiceElementoPosicionarAoCancelar = 2;
                }
            }

            // The description checks only take focus when every enabled title is filled in, since
            // any title failure has already set the focus target.
            if ((checkBoxHabilitaEmissaValePontos.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textboxDescricaoPontuacao.Text)))
            {
                alerta.Add("A descrição do Vale Pontos (Fidelidade) deve ser informada");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textboxDescricaoPontuacao;
                    indiceElementoPosicionarAoCancelar = 0;
                }
            }

            if ((checkBoxHabilitaEmissaValeBrinde.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textboxDescricaoValeBrinde.Text)))
            {
                alerta.Add("A descrição do Vale Brinde deve ser informada");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textboxDescricaoValeBrinde;
                    indiceElementoPosicionarAoCancelar = 1;
                }
            }

            if ((checkBoxHabilitaEmissaValeLavagem.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textboxDescricaoValeLavagem.Text)))
            {
                alerta.Add("A descrição do Vale Lavagem deve ser informada");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textboxDescricaoValeLavagem;
                    indiceElementoPosicionarAoCancelar = 2;
                }
            }

            // The print-format checks come last among the text fields, so they take focus only
            // when all enabled titles and descriptions are present.
            if ((checkBoxHabilitaEmissaValePontos.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textBoxFormatoImpressaoPontos.Text)))
            {
                alerta.Add("O formato de impressão dos pontos do Vale Pontos (Fidelidade) deve ser informado");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textBoxFormatoImpressaoPontos;
                    indiceElementoPosicionarAoCancelar = 0;
                }
            }

            if ((checkBoxHabilitaEmissaValeBrinde.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textBoxFormatoImpressaoPontosValeBrinde.Text)))
            {
                alerta.Add("O formato de impressão do valor do Vale Brinde deve ser informado");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textBoxFormatoImpressaoPontosValeBrinde;
                    indiceElementoPosicionarAoCancelar = 1;
                }
            }

            if ((checkBoxHabilitaEmissaValeLavagem.IsChecked.GetValueOrDefault()) &&
                (Util.IsNullOrTrimEmpty(textBoxFormatoImpressaoPontosValeLavagem.Text)))
            {
                alerta.Add("O formato de impressão da quantidade abastecida (Vale Lavagem) deve ser informado");
                if (elementoPosicionarAoCancelar == null)
                {
                    elementoPosicionarAoCancelar = textBoxFormatoImpressaoPontosValeLavagem;
                    indiceElementoPosicionarAoCancelar = 2;
                }
            }
            // The 5% cap is checked only when the calculation base is the sale value (R$). With
            // litres, any percentage is accepted.
            if ((checkBoxHabilitaEmissaValeBrinde.IsChecked.GetValueOrDefault()) &&
                (RadioButtonValor.IsChecked.GetValueOrDefault()))
            {
                bool percentualMaiorQueLimite = false;
                // An empty grid skips the scan and passes the cap check.
                if (!Util.IsNullOrEmpty(DataGridCombustiveisValeBrinde.Items))
                {
                    foreach (ItemPromocao itemPromocao in DataGridCombustiveisValeBrinde.Items)
                    {
                        // The check reads the rows bound to the grid, so it sees the FatorCalculo
                        // value last committed from each cell.
                        if (itemPromocao.FatorCalculo > 5)
                        {
                            // Example: a factor of 5 passes and 5.01 fails. The first row above 5
                            // ends the scan, since one offending row is enough for the message.
                            percentualMaiorQueLimite = true;
                            break;
                        }
                    }
                }
                // Only one message is added, however many rows exceed the cap.
                if (percentualMaiorQueLimite)
                {
                    alerta.Add("Quanto a base de cálculo do Vale Brinde é o valor da venda (R$), o percentual de cálculo é limitado a 5%");
                    if (elementoPosicionarAoCancelar == null)
                    {
                        elementoPosicionarAoCancelar = DataGridCombustiveisValeBrinde;
                        indiceElementoPosicionarAoCancelar = 1;
                    }
                }
            }
            #endregion


            if (!alerta.IsNullOrEmpty())
            {
                // The title and all messages appear in one modal box, each message on its own line
                // below a fixed header.
                MessageBox.Show("Para gravar as configurações, corrija a(s) inconsistência(s) abaixo:\r\n\r\n" + String.Join("\r\n", alerta),
                   "Configuração das Promoções", MessageBoxButton.OK, MessageBoxImage.Warning);

                // This runs after the modal box has returned, so the focus lands on the failing
                // control instead of going back to the button.
                if (elementoPosicionarAoCancelar != null)
                    FocusHelper.Focus(elementoPosicionarAoCancelar);
                // Tab indexes are 0 for Vale Pontos, 1 for Vale Brinde and 2 for Vale Lavagem,
                // matching the TabItem order in the XAML.
                if (indiceElementoPosicionarAoCancelar > -1)
                    tabControlPromocoes.SelectedIndex = indiceElementoPosicionarAoCancelar;
                return false;
            }
            else
                return true;
        }

        #endregion
        /// <summary>
        /// Salva as configurações
        /// </summary>
        private void buttonGravar_Click(object sender, RoutedEventArgs e)
        {
            // Focus moves to the tab's enable checkbox before reading values. This takes focus off
            // any cell or textbox still being edited, so a pending edit is committed first.
            if (tabControlPromocoes.SelectedIndex == 0)
                FocusHelper.Focus(checkBoxHabilitaEmissaValePontos);
            else if (tabControlPromocoes.SelectedIndex == 1)
                FocusHelper.Focus(checkBoxHabilitaEmissaValeBrinde);
            else if (tabControlPromocoes.SelectedIndex == 2)
                FocusHelper.Focus(checkBoxHabilitaEmissaValeLavagem);

            // Flushes pending layout and binding work so the values read below include the edit
            // just committed.
            UIFunctions.ForcarAtualizacaoTela(this);

            // Validation comes before the confirmation prompt, so the user is only asked once the
            // data passes. Either path returns before any promotion object is changed.
            if (!validarConfiguracoes())
                return;

            if (MessageBox.Show("Deseja realmente salvar as alterações?", "Configuração de Promoções", MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // The type is set again on every save, so both a loaded promotion and a new one leave
            // with the type of their own tab.
            PromocaoValePontos.TipoPromocao = TiposValePromocao.ValePontos;
            // An indeterminate checkbox (null IsChecked) is stored as false. The same pattern is
            // used for every checkbox read below.
            PromocaoValePontos.Ativo = checkBoxHabilitaEmissaValePontos.IsChecked.HasValue ? checkBoxHabilitaEmissaValePontos.IsChecked.Value : false;
            PromocaoValePontos.TituloValeImpresso = textboxTituloValePontos.Text;
            // The number of days comes from the text through the ToInt32 extension. No range or
            // format is checked here, because validarConfiguracoes only looks at titles,
            // descriptions, formats and the Vale Brinde cap.
            PromocaoValePontos.DiasValidade = textboxDiasValidade.Text.ToInt32();
            PromocaoValePontos.DescricaoPontuacao = textboxDescricaoPontuacao.Text;
            PromocaoValePontos.MensagemImpressao1 = editorTextoMensagemPadrao.ObterTextoFormatadoInterpretado();
            // The message is cut to 600 characters. Example: a 650-character text keeps characters
            // 0 to 599, and a text of 600 or fewer is stored as it is.
            if (PromocaoValePontos.MensagemImpressao1.Length > 600)
                PromocaoValePontos.MensagemImpressao1 = PromocaoValePontos.MensagemImpressao1.Substring(0, 600);
            PromocaoValePontos.FormatoImpressaoPontos = textBoxFormatoImpressaoPontos.Text;
            PromocaoValePontos.ImprimirQtdTotalCombustivelCupomFiscal = checkBoxImprimirQtdTotalAbastecimentos.IsChecked.HasValue ? checkBoxImprimirQtdTotalAbastecimentos.IsChecked.Value : false;
            PromocaoValePontos.ApenasClientesCadastrados = checkBoxEmitirValePontosApenasClienteCasdastrado.IsChecked.HasValue ? checkBoxEmitirValePontosApenasClienteCasdastrado.IsChecked.Value : false;
            // The tier set is rebuilt from the screen's list on every save. Each item is pointed
            // back at its promotion before it is added, so the parent link and the set agree when
            // the promotion is persisted.
            PromocaoValePontos.ItensPromocao = new Iesi.Collections.Generic.OrderedSet<ItemPromocao>();

            // Items keep the Sequencia they got at load or insertion. They are added in the list's
            // current sorted order, which can differ from their sequence numbers.
            foreach (ItemPromocao item in itensPromocaoValePontos)
            {
                item.Promocao = PromocaoValePontos;
                PromocaoValePontos.ItensPromocao.Add(item);
            }
            // The three saves are separate calls, made in order: Vale Pontos, Vale Brinde, then
            // Vale Lavagem. An exception in one stops the later calls, and the success message and
            // FecharTela are then not reached.
            Melnorel.RenlaZa.Business.Promocao.Salvar(PromocaoValePontos);

            PromocaoValeBrinde.TipoPromocao = TiposValePromocao.ValeBrinde;
            PromocaoValeBrinde.Ativo = checkBoxHabilitaEmissaValeBrinde.IsChecked.HasValue ? checkBoxHabilitaEmissaValeBrinde.IsChecked.Value : false;
            PromocaoValeBrinde.EmitirViasDistintas = checkBoxEmitirViasDistintas.IsChecked.HasValue ? checkBoxEmitirViasDistintas.IsChecked.Value : false;
            PromocaoValeBrinde.TituloValeImpresso = textboxTituloValeBrinde.Text;
            PromocaoValeBrinde.DiasValidade = textboxDiasValidadeValeBrinde.Text.ToInt32();
            PromocaoValeBrinde.DescricaoPontuacao = textboxDescricaoValeBrinde.Text;
            PromocaoValeBrinde.MensagemImpressao1 = editorTextoMensagemPadraoValeBrinde.ObterTextoFormatadoInterpretado();
            if (PromocaoValeBrinde.MensagemImpressao1.Length > 600)
                PromocaoValeBrinde.MensagemImpressao1 = PromocaoValeBrinde.MensagemImpressao1.Substring(0, 600);
            PromocaoValeBrinde.FormatoImpressaoPontos = textBoxFormatoImpressaoPontosValeBrinde.Text;
            PromocaoValeBrinde.ImprimirQtdTotalCombustivelCupomFiscal = checkBoxImprimirQtdTotalAbastecimentosValeBrinde.IsChecked.HasValue ? checkBoxImprimirQtdTotalAbastecimentosValeBrinde.IsChecked.Value : false;
            // Litros is stored only when that radio button is checked. Any other state, including
            // neither button checked, stores Valor.
            if (RadioButtonLitros.IsChecked.HasValue && RadioButtonLitros.IsChecked.Value)
                PromocaoValeBrinde.TipoBaseCalculo = TiposBaseCalculoValePromocao.Litros;
            else
                PromocaoValeBrinde.TipoBaseCalculo = TiposBaseCalculoValePromocao.Valor;
            PromocaoValeBrinde.ApenasClientesCadastrados = checkBoxEmitirValeBrindeApenasClienteCasdastrado.IsChecked.HasValue ? checkBoxEmitirValeBrindeApenasClienteCasdastrado.IsChecked.Value : false;
            // The old tier set is replaced, not cleared, so items left out of
            // itensPromocaoValeBrinde are no longer in the promotion's set.
            PromocaoValeBrinde.ItensPromocao = new Iesi.Collections.Generic.OrderedSet<ItemPromocao>();

            foreach (ItemPromocao item in itensPromocaoValeBrinde)
            {
                item.Promocao = PromocaoValeBrinde;
                PromocaoValeBrinde.ItensPromocao.Add(item);
            }

            // Removed tiers from both Vale Pontos and Vale Brinde are handed over together in this
            // one save. The Vale Pontos save above passes no removed list.
            List<ItemPromocao> itensPromocaoExcluidos = new List<ItemPromocao>();
            // Each removed list is null until a removal on its own tab is confirmed, so both lists
            // are checked before they are added.
            if (itensPromocaoValePontosExcluidos != null)
                itensPromocaoExcluidos.AddRange(itensPromocaoValePontosExcluidos);
            if (itensPromocaoValeBrindeExcluidos != null)
                itensPromocaoExcluidos.AddRange(itensPromocaoValeBrindeExcluidos);
            // The merged list is always passed, even when it is empty because nothing was removed.
            Melnorel.RenlaZa.Business.Promocao.Salvar(PromocaoValeBrinde, itensPromocaoExcluidos);

            // Vale Lavagem is filled and saved last, after both other promotions have already been
            // saved.
            PromocaoValeLavagem.TipoPromocao = TiposValePromocao.ValeLavagem;
            PromocaoValeLavagem.Ativo = checkBoxHabilitaEmissaValeLavagem.IsChecked.HasValue ? checkBoxHabilitaEmissaValeLavagem.IsChecked.Value : false;
            PromocaoValeLavagem.TituloValeImpresso = textboxTituloValeLavagem.Text;
            PromocaoValeLavagem.DiasValidade = textboxDiasValidadeValeLavagem.Text.ToInt32();
            PromocaoValeLavagem.DescricaoPontuacao = textboxDescricaoValeLavagem.Text;
            PromocaoValeLavagem.MensagemImpressao1 = editorTextoMensagemPadraoValeLavagemLeves.ObterTextoFormatadoInterpretado();
            // Each printed message is cut to its first 600 characters before it is stored. This is
            // done after the editor has built the formatted text, so a formatting sequence can be
            // cut in the middle.
            if (PromocaoValeLavagem.MensagemImpressao1.Length > 600)
                PromocaoValeLavagem.MensagemImpressao1 = PromocaoValeLavagem.MensagemImpressao1.Substring(0, 600);
            // The Pesados editor's text goes to MensagemImpressao2, while the Leves editor's text
            // went to MensagemImpressao1 above.
            PromocaoValeLavagem.MensagemImpressao2 = editorTextoMensagemPadraoValeLavagemPesados.ObterTextoFormatadoInterpretado();
            if (PromocaoValeLavagem.MensagemImpressao2.Length > 600)
                PromocaoValeLavagem.MensagemImpressao2 = PromocaoValeLavagem.MensagemImpressao2.Substring(0, 600);
            PromocaoValeLavagem.FormatoImpressaoPontos = textBoxFormatoImpressaoPontosValeLavagem.Text;
            PromocaoValeLavagem.QtdMinimaAbastecimentoVeiculosLeves = textboxQtdMinimaAbastecimentoLeves.Text.ToDouble();
            PromocaoValeLavagem.QtdMinimaAbastecimentoVeiculosPesados = textboxQtdMinimaAbastecimentoPesados.Text.ToDouble();
            PromocaoValeLavagem.ApenasClientesCadastrados = checkBoxEmitirValeLavagemApenasClienteCasdastrado.IsChecked.HasValue ? checkBoxEmitirValeLavagemApenasClienteCasdastrado.IsChecked.Value : false;
            PromocaoValeLavagem.ItensPromocao = new Iesi.Collections.Generic.OrderedSet<ItemPromocao>();
            // Every row built at load is saved, including rows whose factor was never filled in.
            foreach (ItemPromocao item in itensPromocaoValeLavagem)
            {
                item.Promocao = PromocaoValeLavagem;
                PromocaoValeLavagem.ItensPromocao.Add(item);
            }
            // No removed list is passed here, because the screen has no way to remove a Vale
            // Lavagem row.
            Melnorel.RenlaZa.Business.Promocao.Salvar(PromocaoValeLavagem);

            // The success message is shown only after all three saves have returned.
            MessageBox.Show("As promoções foram configuradas com sucesso", "Promoções", MessageBoxButton.OK, MessageBoxImage.Information);
            // FecharTela is invoked without a null check, so a subscriber must be attached before
            // saving.
            FecharTela(this, null);
        }
        /// <summary>
        /// Forwards the close button's sender and args to FecharClick. Nothing is saved or
        /// validated here, so pending edits are simply left to whatever the host does on close.
        /// </summary>
        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        /// <summary>
        /// Builds the three promotions and their row lists, fills the controls, binds the grids and
        /// sets each tab's enabled state from its checkbox. It runs its body only once per control
        /// instance.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            // Loaded can fire again, for example when the control is re-parented. This guard keeps
            // a second load from overwriting unsaved edits and adding the items a second time.
            if (carregouTela)
                return;

            // Focusing the tab item brings the Vale Pontos tab forward, so its enable checkbox can
            // take focus on the next line.
            tabItemValePontos.Focus();
            checkBoxHabilitaEmissaValePontos.Focus();

            // The stored promotions are fetched once per load, and everything below works on that
            // snapshot.
            List<Promocao> promocoesBanco = Melnorel.RenlaZa.Business.Promocao.RecuperarPromocoes(false);

            // The three lists are created before the branch, so they are non-null on both paths,
            // even when a stored promotion is skipped.
            itensPromocaoValePontos = new List<ItemPromocao>();
            itensPromocaoValeBrinde = new List<ItemPromocao>();
            itensPromocaoValeLavagem = new List<ItemPromocao>();   
                 
            // The stored promotions are used only when at least three come back. With fewer, all
            // three promotions start as new objects and any stored ones are not loaded into the
            // screen.
            if (promocoesBanco != null && promocoesBanco.Count >= 3)
            {

                // If a type is stored more than once, the first one returned is used. If a type is
                // missing, that field is left null.
                PromocaoValePontos = promocoesBanco.Where(p => p.TipoPromocao == TiposValePromocao.ValePontos).FirstOrDefault();
                PromocaoValeBrinde = promocoesBanco.Where(p => p.TipoPromocao == TiposValePromocao.ValeBrinde).FirstOrDefault();
                PromocaoValeLavagem = promocoesBanco.Where(p => p.TipoPromocao == TiposValePromocao.ValeLavagem).FirstOrDefault();

                // A promotion found with Id zero or less is treated as unsaved, and its fields
                // stay at the control defaults.
                if(PromocaoValePontos != null && PromocaoValePontos.Id > 0)
                {
                    checkBoxHabilitaEmissaValePontos.IsChecked = PromocaoValePontos.Ativo;
                    textboxTituloValePontos.Text = PromocaoValePontos.TituloValeImpresso;
                    textboxDiasValidade.Text = PromocaoValePontos.DiasValidade.ToString();
                    textboxDescricaoPontuacao.Text = PromocaoValePontos.DescricaoPontuacao;
                    editorTextoMensagemPadrao.AtribuirTextoFormatado(PromocaoValePontos.MensagemImpressao1);
                    textBoxFormatoImpressaoPontos.Text = PromocaoValePontos.FormatoImpressaoPontos;
                    checkBoxImprimirQtdTotalAbastecimentos.IsChecked = PromocaoValePontos.ImprimirQtdTotalCombustivelCupomFiscal;
                    checkBoxEmitirValePontosApenasClienteCasdastrado.IsChecked = PromocaoValePontos.ApenasClientesCadastrados;
                   
                    int sequenciaItem = 0;
                    // Tiers are numbered 1, 2, 3 and so on in the stored set's order, which closes
                    // any gaps in Sequencia. Numbering happens before the sort, so a row's
                    // Sequencia can differ from its position in the grid.
                    foreach (ItemPromocao item in PromocaoValePontos.ItensPromocao)
                    {
                        item.Sequencia = ++sequenciaItem;
                        itensPromocaoValePontos.Add(item);
                    }
                    // Passing false sorts and binds the list without Items.Refresh and without
                    // scrolling to the bottom.
                    atualizarGridItensPromocaoValePontos(false);
                }



                if (PromocaoValeBrinde != null && PromocaoValeBrinde.Id > 0)
                {
                    checkBoxHabilitaEmissaValeBrinde.IsChecked = PromocaoValeBrinde.Ativo;
                    checkBoxEmitirViasDistintas.IsChecked = PromocaoValeBrinde.EmitirViasDistintas;
                    textboxTituloValeBrinde.Text = PromocaoValeBrinde.TituloValeImpresso;
                    textboxDiasValidadeValeBrinde.Text = PromocaoValeBrinde.DiasValidade.ToString();
                    textboxDescricaoValeBrinde.Text = PromocaoValeBrinde.DescricaoPontuacao;
                    editorTextoMensagemPadraoValeBrinde.AtribuirTextoFormatado(PromocaoValeBrinde.MensagemImpressao1);
                    textBoxFormatoImpressaoPontosValeBrinde.Text = PromocaoValeBrinde.FormatoImpressaoPontos;
                    checkBoxImprimirQtdTotalAbastecimentosValeBrinde.IsChecked = PromocaoValeBrinde.ImprimirQtdTotalCombustivelCupomFiscal;
                    checkBoxEmitirValeBrindeApenasClienteCasdastrado.IsChecked = PromocaoValeBrinde.ApenasClientesCadastrados;

                    // Any stored base other than Litros checks the Valor radio button.
                    if (PromocaoValeBrinde.TipoBaseCalculo == TiposBaseCalculoValePromocao.Litros)
                        RadioButtonLitros.IsChecked = true;
                    else
                        RadioButtonValor.IsChecked = true;

                    int sequenciaItem = 0;
                    // Numbering works in the same way as for Vale Pontos, starting at 1 in the
                    // stored set's order.
                    foreach (ItemPromocao item in PromocaoValeBrinde.ItensPromocao)
                    {
                        item.Sequencia = ++sequenciaItem;
                        itensPromocaoValeBrinde.Add(item);
                    }
                    atualizarGridItensPromocaoValeBrinde(false);
                }

                if (PromocaoValeLavagem != null && PromocaoValeLavagem.Id > 0)
                {
                    checkBoxHabilitaEmissaValeLavagem.IsChecked = PromocaoValeLavagem.Ativo;
                    textboxTituloValeLavagem.Text = PromocaoValeLavagem.TituloValeImpresso;
                    textboxDiasValidadeValeLavagem.Text = PromocaoValeLavagem.DiasValidade.ToString();
                    textboxDescricaoValeLavagem.Text = PromocaoValeLavagem.DescricaoPontuacao;
                    editorTextoMensagemPadraoValeLavagemLeves.AtribuirTextoFormatado(PromocaoValeLavagem.MensagemImpressao1);
                    editorTextoMensagemPadraoValeLavagemPesados.AtribuirTextoFormatado(PromocaoValeLavagem.MensagemImpressao2);
                    textBoxFormatoImpressaoPontosValeLavagem.Text = PromocaoValeLavagem.FormatoImpressaoPontos;
                    textboxQtdMinimaAbastecimentoLeves.Text = PromocaoValeLavagem.QtdMinimaAbastecimentoVeiculosLeves.ToString();
                    textboxQtdMinimaAbastecimentoPesados.Text = PromocaoValeLavagem.QtdMinimaAbastecimentoVeiculosPesados.ToString();
                    checkBoxEmitirValeLavagemApenasClienteCasdastrado.IsChecked = PromocaoValeLavagem.ApenasClientesCadastrados;

                    // Vale Lavagem always shows one row per fuel in Combustiveis. A fuel with a
                    // stored tier reuses that item, keeping its factor and sequence. Any other
                    // fuel gets a new item with factor unset. Stored tiers whose fuel is not in
                    // Combustiveis are left out of the list and are dropped on the next save.
                    if (Combustiveis != null)
                    {
                        int sequenciaItem = 0;
                        foreach (Combustivel combustivel in Combustiveis)
                        {
                            // Creating an empty set lets the lookup below run for a stored
                            // promotion that has no tiers yet.
                            if (PromocaoValeLavagem.ItensPromocao == null)
                                PromocaoValeLavagem.ItensPromocao = new Iesi.Collections.Generic.OrderedSet<ItemPromocao>();
                            // Stored tiers are matched by fuel Id, and a tier with no fuel never
                            // matches. If two stored tiers share a fuel, the first one found is
                            // reused and the other is left out.
                            ItemPromocao item = PromocaoValeLavagem.ItensPromocao.Where(i => i.Combustivel != null && i.Combustivel.Id == combustivel.Id).FirstOrDefault();
                            sequenciaItem++;
                            if (item == null)
                            {
                                item = new ItemPromocao();
                                item.Promocao = PromocaoValeLavagem;
                                item.Combustivel = combustivel;
                                // The counter moves for every row. Example: fuel 1 is stored
                                // and fuel 2 is new, so fuel 2 gets sequence 2 as the second
                                // row.
                                item.Sequencia = sequenciaItem;
                            }

                            // Rows follow the order of Combustiveis, not the order of the stored
                            // set.
                            itensPromocaoValeLavagem.Add(item);
                        }
                    }

                    // On this path the Vale Lavagem grid is bound only inside this block, that is,
                    // when the stored promotion was found with an Id above zero.
                    DataGridCombustiveisValeLavagem.ItemsSource = itensPromocaoValeLavagem;
                }
            }
            else
            {
                // A new promotion has only its type set here. All other values come from the
                // controls when it is saved.
                PromocaoValePontos = new Promocao();
                PromocaoValePontos.TipoPromocao = TiposValePromocao.ValePontos;

                PromocaoValeBrinde = new Promocao();
                PromocaoValeBrinde.TipoPromocao = TiposValePromocao.ValeBrinde;

                PromocaoValeLavagem = new Promocao();
                PromocaoValeLavagem.TipoPromocao = TiposValePromocao.ValeLavagem;
                // The empty lists are bound at once, so the include buttons can add rows to them
                // and the grids show the rows after each refresh.
                DataGridCombustiveisValePontos.ItemsSource = itensPromocaoValePontos;
                DataGridCombustiveisValeBrinde.ItemsSource = itensPromocaoValeBrinde;

               
               
                if (Combustiveis != null)
                {
                    int sequenciaItem = 0;
                    foreach (Combustivel combustivel in Combustiveis)
                    {
                        ItemPromocao item = new ItemPromocao();
                        item.Promocao = PromocaoValeLavagem;
                        item.Combustivel = combustivel;
                        // Sequences start at 1 and follow the order of Combustiveis. A null
                        // Combustiveis leaves the Vale Lavagem grid bound to an empty list.
                        item.Sequencia = ++sequenciaItem;
                        itensPromocaoValeLavagem.Add(item);
                    }
                }
                DataGridCombustiveisValeLavagem.ItemsSource = itensPromocaoValeLavagem;
            }
            // Each tab is enabled from its checkbox, which by now holds the stored Ativo flag or
            // the value set in XAML. This keeps the controls in line even if no Checked or
            // Unchecked event fired.
            habilitarEdicaoAbaFidelidade(checkBoxHabilitaEmissaValePontos.IsChecked.GetValueOrDefault());
            habilitaEdicaoAbaValeBrinde(checkBoxHabilitaEmissaValeBrinde.IsChecked.GetValueOrDefault());
            habilitarEdicaoAbaLavagem(checkBoxHabilitaEmissaValeLavagem.IsChecked.GetValueOrDefault());

            // Column 2 is the Qtd. referência column. Keyboard navigation in the Vale Brinde grid
            // starts on it.
            indexColunaDatagridValeBrinde = 2;
            carregouTela = true;
        }
    #region DataGridCombustiveisValePontos
        /// <summary>
        /// Puts the given cell of the grid into edit mode. It focuses and selects the cell, or its
        /// row when the grid selects whole rows, then calls BeginEdit. A negative row does nothing.
        /// BeginEdit still runs when the cell has not been generated yet.
        /// </summary>
        private void habilitarEdicaoValor(int linhaGrid, DataGrid dataGrid, int indexColuna)
        {
            if (linhaGrid < 0) return;
            // If the cell is not found, the selection steps are skipped, but the grid is still
            // asked to begin editing below.
            var cell = UIFunctions.GetCell(dataGrid, linhaGrid, indexColuna);
            if (cell != null)
            {
                if (!cell.IsEditing)
                {
                    if (!cell.IsFocused)
                    {
                        // Focusing the cell makes it the grid's current cell, which is the cell
                        // that BeginEdit opens.
                        cell.Focus();
                    }
                    if (dataGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
                    {
                        if (!cell.IsSelected)
                            cell.IsSelected = true;
                    }
                    else
                    {
                        var row = UIFunctions.GetRow(dataGrid, linhaGrid);
                        if (row != null && !row.IsSelected)
                        {
                            row.IsSelected = true;
                        }
                    }
                }
            }
            // A cell that is already editing skips the steps above, and BeginEdit is still called
            // on it.
            dataGrid.BeginEdit();
        }

        /// <summary>
        /// Moves the selection only and does not call habilitarEdicaoValor itself, unlike the Vale
        /// Brinde handler.
        /// </summary>
        private void DataGridCombustiveisValePontos_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Tab)
                return;

            // The index is -1 when nothing is selected. With no selection, Up and Down both select
            // row 0. In an empty grid, Down gives Count - 1, which is -1 and leaves nothing
            // selected.
            int indexLinha = DataGridCombustiveisValePontos.SelectedIndex;
            
            // Up stops at row 0. Enter, Down and Tab move down and stop at the last row. The key
            // is marked handled, so the grid's own navigation does not also run.
            if (e.Key == Key.Up)
                if (indexLinha > 0)
                    indexLinha--;
                else
                    indexLinha = 0;
            else
                if (indexLinha < DataGridCombustiveisValePontos.Items.Count - 1)
                    indexLinha++;
                else
                    indexLinha = DataGridCombustiveisValePontos.Items.Count - 1;
            // Setting SelectedIndex raises SelectionChanged whenever the index actually changes.
            DataGridCombustiveisValePontos.SelectedIndex = indexLinha;

            
            e.Handled = true;
        }
        #endregion
        #region DataGridCombustiveisValeBrinde
        /// <summary>
        /// Walks the cells two per row. Enter, Down or Tab moves from column 2 to column 3 on the
        /// same row, then from column 3 to column 2 on the next row, and wraps from the last row to
        /// row 0. Up moves one row up and keeps the current column. Example with 3 rows: row 2
        /// column 3 followed by Enter goes to row 0 column 2.
        /// </summary>
        private void DataGridCombustiveisValeBrinde_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Tab )
                return;

           
            // With no selection (-1), the first press from column 2 only changes the column and
            // edits nothing, because habilitarEdicaoValor ignores a negative row. The next press
            // then reaches row 0.
            int indexLinha = DataGridCombustiveisValeBrinde.SelectedIndex;
            
            if (e.Key == Key.Up)
                if (indexLinha > 0)
                    indexLinha--;
                else
                    indexLinha = 0;
            else
                if (indexColunaDatagridValeBrinde == 2)                                    
                    indexColunaDatagridValeBrinde = 3;                 

                else
                {
                    // Reaching the last row wraps to row 0, while a selection past the end is
                    // pulled back to the last row.
                    if (indexLinha == DataGridCombustiveisValeBrinde.Items.Count - 1)
                        indexLinha = 0;
                    else if (indexLinha > DataGridCombustiveisValeBrinde.Items.Count - 1)
                        indexLinha = DataGridCombustiveisValeBrinde.Items.Count - 1;
                    else
                        indexLinha++;

                    // Each move to a new row starts again at column 2.
                    indexColunaDatagridValeBrinde = 2;
                }
            
            DataGridCombustiveisValeBrinde.SelectedIndex = indexLinha;
            // Editing starts on the chosen cell so typing goes straight into the value.
            habilitarEdicaoValor(DataGridCombustiveisValeBrinde.SelectedIndex ,DataGridCombustiveisValeBrinde, indexColunaDatagridValeBrinde);
            e.Handled = true;
        }
            #endregion
        #region DataGridCombustiveisValeLavagem
        /// <summary>
        /// Walks the Vale Lavagem rows in the same way as the Vale Pontos grid: Up stops at row 0,
        /// the other keys stop at the last row, and only the selection moves.
        /// </summary>
        private void DataGridCombustiveisValeLavagem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Tab)
                return;

            int indexLinha = DataGridCombustiveisValeLavagem.SelectedIndex;
            
            if (e.Key == Key.Up)
                if (indexLinha > 0)
                    indexLinha--;
                else
                    indexLinha = 0;
            else
                if (indexLinha < DataGridCombustiveisValeLavagem.Items.Count - 1)
                    indexLinha++;
                else
                    indexLinha = DataGridCombustiveisValeLavagem.Items.Count - 1;
            DataGridCombustiveisValeLavagem.SelectedIndex = indexLinha;
            e.Handled = true;
        }
        #endregion
        /// <summary>
        /// Enables the Vale Brinde fields and moves focus to the next control, so typing continues
        /// into the field that was just enabled. Unchecking disables the fields and leaves the
        /// focus where it is.
        /// </summary>
        private void checkBoxHabilitaEmissaValeBrinde_Checked(object sender, RoutedEventArgs e)
        {
            habilitaEdicaoAbaValeBrinde(true);
            // With a sender that is not a CheckBox, only the enabling step runs.
            if (sender is CheckBox)
                (sender as CheckBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void checkBoxHabilitaEmissaValeBrinde_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitaEdicaoAbaValeBrinde(false);
        }

        /// <summary>
        /// Sets every Vale Brinde input, the grid and the three tier buttons to one enabled state.
        /// The enable checkbox itself is never touched, so the tab can always be switched back on.
        /// Because the buttons are disabled, TratarTeclaPressionada ignores F1 to F3 here.
        /// </summary>
        private void habilitaEdicaoAbaValeBrinde(bool habilitar)
        {
            checkBoxEmitirViasDistintas.IsEnabled = habilitar;
            textboxDescricaoValeBrinde.IsEnabled = habilitar;
            textboxDiasValidadeValeBrinde.IsEnabled = habilitar;
            RadioButtonLitros.IsEnabled = habilitar;
            RadioButtonValor.IsEnabled = habilitar;
            textboxTituloValeBrinde.IsEnabled = habilitar;
            textBoxFormatoImpressaoPontosValeBrinde.IsEnabled = habilitar;
            editorTextoMensagemPadraoValeBrinde.IsEnabled = habilitar;
            checkBoxImprimirQtdTotalAbastecimentosValeBrinde.IsEnabled = habilitar;
            DataGridCombustiveisValeBrinde.IsEnabled = habilitar;
            checkBoxEmitirValeBrindeApenasClienteCasdastrado.IsEnabled = habilitar;
            botaoIncluirFaixaValeBrinde.IsEnabled = habilitar;
            botaoAlterarFaixaValeBrinde.IsEnabled = habilitar;
            botaoExcluirFaixaValeBrinde.IsEnabled = habilitar;
        }

        /// <summary>
        /// Vale Pontos counterpart of the Vale Brinde Checked handler: it enables the fields and
        /// then moves focus to the next control.
        /// </summary>
        private void checkBoxHabilitaEmissaValePontos_Checked(object sender, RoutedEventArgs e)
        {
            habilitarEdicaoAbaFidelidade(true);
            if (sender is CheckBox)
                (sender as CheckBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void checkBoxHabilitaEmissaValePontos_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitarEdicaoAbaFidelidade(false);
        }

        /// <summary>
        /// Toggles the Vale Pontos inputs, grid and tier buttons together. This tab has no radio
        /// pair and no separate-copies option to toggle.
        /// </summary>
        private void habilitarEdicaoAbaFidelidade(bool habilitar)
        {
            textboxTituloValePontos.IsEnabled = habilitar;
            textboxDiasValidade.IsEnabled = habilitar;
            textboxDescricaoPontuacao.IsEnabled = habilitar;            
            textBoxFormatoImpressaoPontos.IsEnabled = habilitar;
            editorTextoMensagemPadrao.IsEnabled = habilitar;
            checkBoxImprimirQtdTotalAbastecimentos.IsEnabled = habilitar;            
            DataGridCombustiveisValePontos.IsEnabled = habilitar;
            checkBoxEmitirValePontosApenasClienteCasdastrado.IsEnabled = habilitar;
            botaoIncluirFaixaValePontos.IsEnabled = habilitar;
            botaoAlterarFaixaValePontos.IsEnabled = habilitar;
            botaoExcluirFaixaValePontos.IsEnabled = habilitar;
        }

        /// <summary>
        /// Vale Lavagem counterpart: it enables the fields and moves focus forward.
        /// </summary>
        private void checkBoxHabilitaEmissaValeLavagem_Checked(object sender, RoutedEventArgs e)
        {
            habilitarEdicaoAbaLavagem(true);
            if (sender is CheckBox)
                (sender as CheckBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void checkBoxHabilitaEmissaValeLavagem_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitarEdicaoAbaLavagem(false);
        }

        /// <summary>
        /// Vale Lavagem has no tier buttons, so only the inputs, both message editors and the grid
        /// are toggled.
        /// </summary>
        private void habilitarEdicaoAbaLavagem(bool habilitar)
        {
            textboxTituloValeLavagem.IsEnabled = habilitar;
            textboxDiasValidadeValeLavagem.IsEnabled = habilitar;
            textboxDescricaoValeLavagem.IsEnabled = habilitar;
            textBoxFormatoImpressaoPontosValeLavagem.IsEnabled = habilitar;
            editorTextoMensagemPadraoValeLavagemLeves.IsEnabled = habilitar;
            editorTextoMensagemPadraoValeLavagemPesados.IsEnabled = habilitar;
            textboxQtdMinimaAbastecimentoLeves.IsEnabled = habilitar;
            textboxQtdMinimaAbastecimentoPesados.IsEnabled = habilitar;
            DataGridCombustiveisValeLavagem.IsEnabled = habilitar;
            checkBoxEmitirValeLavagemApenasClienteCasdastrado.IsEnabled = habilitar;
        }
     

        #region Datagrid

        /// <summary>
        /// Selecting a row opens column 2 for editing at once.
        /// </summary>
        private void DataGridCombustiveisValeBrinde_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection (-1) is skipped, as happens when a refresh sets ItemsSource to
            // null.
            if (DataGridCombustiveisValeBrinde.SelectedIndex >= 0)
                habilitarEdicaoValor(DataGridCombustiveisValeBrinde.SelectedIndex, DataGridCombustiveisValeBrinde, 2);
        }
        /// <summary>
        /// The Vale Pontos grid also opens column 2 on each new selection.
        /// </summary>
        private void DataGridCombustiveisValePontos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataGridCombustiveisValePontos.SelectedIndex >= 0)
                habilitarEdicaoValor(DataGridCombustiveisValePontos.SelectedIndex, DataGridCombustiveisValePontos, 2);
        }

        /// <summary>
        /// In the Vale Lavagem grid, column 2 is Fator de cálculo, the only editable column there.
        /// </summary>
        private void DataGridCombustiveisValeLavagem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is skipped here too.
            if (DataGridCombustiveisValeLavagem.SelectedIndex >= 0)
                habilitarEdicaoValor(DataGridCombustiveisValeLavagem.SelectedIndex, DataGridCombustiveisValeLavagem, 2);
        }
        #endregion Datagrid

        #region geral
        private void textboxDescricaoValeLavagem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Limits the description to two lines. A plain Enter is ignored once there are two
            // lines, while Enter with a modifier still gets through.
            if ((e.Key == Key.Return || e.Key == Key.Enter) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // LineCount counts wrapped lines as well, so a single long line that wraps onto a
                // second line also blocks a further plain Enter.
                if (textboxDescricaoValeLavagem.LineCount >= 2)
                    e.Handled = true;
            }
        }
            #endregion

        #region formatacaoImpressao
            /// <summary>
            /// Shared by the print-format boxes. Only the key press is blocked, and no other
            /// characters are filtered here.
            /// </summary>
            private void textBoxFormatoPontos_PreviewKeyDown(object sender, KeyEventArgs e)
            {
                // Blocks the minus key in the print-format fields, so a format with a negative
                // sign cannot be typed, though it can still be pasted.
                if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
                    e.Handled = true;

            }

            private void textBoxFormato_GotFocus(object sender, RoutedEventArgs e)
            {
                // Relies on each format textbox declaring a ToolTip element in XAML. The cast
                // fails on any other sender.
                ToolTip toolTip = (ToolTip)((FrameworkElement)sender).ToolTip;
                // The content is rebuilt on every focus, so any content set in XAML is replaced
                // the first time the box gets focus.
                toolTip.Content = new TextBlock
                {
                    TextAlignment = TextAlignment.Left,
                    Text = "Exemplos de configuração:\r\n                9999 ou 0 (sem casas decimais)\r\n                0,00 (com duas casas decimais obrigatórias)\r\n                0,999 (com três casas decimais que só aparecerão quando forem necessárias)"
                };
                // StaysOpen and IsOpen keep the format examples shown while the field has focus.
                // LostFocus closes them.
                toolTip.StaysOpen = true;
                // The tip is anchored to the box that received focus and placed directly below it.
                toolTip.PlacementTarget = sender as UIElement;
                toolTip.Placement = PlacementMode.Bottom;
                toolTip.IsOpen = true;
            }

            /// <summary>
            /// Only IsOpen is reset. The content and StaysOpen stay as they were and are set again
            /// on the next focus.
            /// </summary>
            private void textBoxFormato_LostFocus(object sender, RoutedEventArgs e)
            {
                ToolTip toolTip = (ToolTip)((FrameworkElement)sender).ToolTip;
                toolTip.IsOpen = false;
            }
        #endregion

        #region Botões Faixas

            #region "evento"Faixa

                /// <summary>
                /// The host shows the tier dialog. It fills ItemPromocao and sets
                /// OperacaoConfirmada.
                /// </summary>
                public delegate void DelegateExecutarManutencaoFaixaPontuacao(ArgumentosExecutarManutencaoFaixaPontuacao args);
                /// <summary>
                /// Raised synchronously by all six tier handlers, which read the args only after it
                /// returns. The host's dialog must therefore finish before the handler returns, or
                /// the result is read too early.
                /// </summary>
                public event DelegateExecutarManutencaoFaixaPontuacao EventoExecutarManutencaoFaixaPontuacao;

            #endregion

            #region ValeBrinde

        /// <summary>
        /// Include: when confirming, the host must supply ItemPromocao, because its Sequencia is
        /// written as soon as the event returns.
        /// </summary>
        private void botaoIncluirFaixaValeBrinde_Click(object sender, RoutedEventArgs e)
        {
            ArgumentosExecutarManutencaoFaixaPontuacao args = new ArgumentosExecutarManutencaoFaixaPontuacao(
                TiposValePromocao.ValeBrinde, TiposOperacaoManutencaoDados.Incluir);

            // The event is raised without a null check, so the host must subscribe before F1, F2
            // or F3 are used.
            EventoExecutarManutencaoFaixaPontuacao(args);

            // Example: with 4 tiers listed, the new one gets Sequencia 5. If its fuel has the
            // lowest Id, the sort shows it as row 0.
            if (args.OperacaoConfirmada)
            {
                // A new tier gets the next sequence after the current count. The re-sort below can
                // place it at a different row than its sequence number.
                args.ItemPromocao.Sequencia = itensPromocaoValeBrinde.Count + 1;
                itensPromocaoValeBrinde.Add(args.ItemPromocao);
                atualizarGridItensPromocaoValeBrinde(true);
            }

            // Focus goes back to the grid whether the dialog was confirmed or not.
            FocusHelper.Focus(DataGridCombustiveisValeBrinde);
        }

        /// <summary>
        /// Change: the selected tier object is handed to the host, and any change it makes is made
        /// directly on the item that is in the list.
        /// </summary>
        private void botaoAlterarFaixaValeBrinde_Click(object sender, RoutedEventArgs e)
        {
            ArgumentosExecutarManutencaoFaixaPontuacao args = new ArgumentosExecutarManutencaoFaixaPontuacao(
               TiposValePromocao.ValeBrinde, TiposOperacaoManutencaoDados.Alterar);
          
            // The grid index is used directly against the list. This matches because the grid is
            // bound to this same sorted list after every refresh.
            int linhaSelecionada = DataGridCombustiveisValeBrinde.SelectedIndex;           

            // A selection outside the list is passed as a null item. The handler must then refuse,
            // or return OperacaoConfirmada false.
            if (linhaSelecionada >= 0 && linhaSelecionada <= itensPromocaoValeBrinde.Count - 1)
                args.ItemPromocao = itensPromocaoValeBrinde[linhaSelecionada];
            else
                args.ItemPromocao = null;

            EventoExecutarManutencaoFaixaPontuacao(args);

            // Only a confirmed edit re-sorts and rebinds the grid. The item is edited in place
            // through the handler, so a cancelled dialog leaves the list untouched.
            if (args.OperacaoConfirmada)
                atualizarGridItensPromocaoValeBrinde(true);

            FocusHelper.Focus(DataGridCombustiveisValeBrinde);
        }

        /// <summary>
        /// Removal: the row is taken out of the screen list and kept in
        /// itensPromocaoValeBrindeExcluidos for the save.
        /// </summary>
        private void botaoExcluirFaixaValeBrinde_Click(object sender, RoutedEventArgs e)
        {
            ArgumentosExecutarManutencaoFaixaPontuacao args = new ArgumentosExecutarManutencaoFaixaPontuacao(
               TiposValePromocao.ValeBrinde, TiposOperacaoManutencaoDados.Excluir);

            int linhaSelecionada = DataGridCombustiveisValeBrinde.SelectedIndex;
          
            // As with Alterar, a selection outside the list is passed to the host as a null item.
            if (linhaSelecionada >= 0 && linhaSelecionada <= itensPromocaoValeBrinde.Count - 1)
                args.ItemPromocao = itensPromocaoValeBrinde[linhaSelecionada];
            else
                args.ItemPromocao = null;

            EventoExecutarManutencaoFaixaPontuacao(args);

            if (args.OperacaoConfirmada)
            {
                if (itensPromocaoValeBrindeExcluidos == null)
                    itensPromocaoValeBrindeExcluidos = new List<ItemPromocao>();
                // Finds the row to remove by reference, falling back to Id. First throws when no
                // row matches either way.
                ItemPromocao itemExcluido = itensPromocaoValeBrinde.FirstOrDefault(i => ReferenceEquals(i, args.ItemPromocao)) ?? itensPromocaoValeBrinde.First(i => i.Id == args.ItemPromocao.Id);
                // The removed row is recorded before it leaves the list, so it reaches the Vale
                // Brinde save as a removed item.
                itensPromocaoValeBrindeExcluidos.Add(itemExcluido);

                itensPromocaoValeBrinde.Remove(itemExcluido);
                atualizarGridItensPromocaoValeBrinde(true);
            }
            FocusHelper.Focus(DataGridCombustiveisValeBrinde);
        }

        /// <summary>
        /// Sorts by fuel Id, then reference amount, then factor, all ascending. Example: rows (fuel
        /// 2, 100, 3), (fuel 1, 200, 1) and (fuel 1, 100, 2) are shown as fuel 1/100, fuel 1/200,
        /// fuel 2/100. Passing true also refreshes the items and scrolls scrollViewerValeBrinde to
        /// the bottom.
        /// </summary>
        private void atualizarGridItensPromocaoValeBrinde(Boolean recarregarGrid)
        {
            // Rows are sorted by fuel, then reference amount, then factor ascending. The list is
            // rebound through null so the grid picks up the new instance.
            itensPromocaoValeBrinde = itensPromocaoValeBrinde.OrderBy(i => i.Combustivel.Id).ThenBy(i => i.QtdReferencia).ThenBy(i => i.FatorCalculo).ToList();
            DataGridCombustiveisValeBrinde.ItemsSource = null;
            DataGridCombustiveisValeBrinde.ItemsSource = itensPromocaoValeBrinde;
            if (recarregarGrid)
            {
                DataGridCombustiveisValeBrinde.Items.Refresh();
                scrollViewerValeBrinde.ScrollToBottom();
            }
        }
            #endregion
            #region ValePontos
            /// <summary>
            /// Include for Vale Pontos, which follows the same steps as the Vale Brinde include.
            /// </summary>
            private void botaoIncluirFaixaValePontos_Click(object sender, RoutedEventArgs e)
            {
                ArgumentosExecutarManutencaoFaixaPontuacao args = new ArgumentosExecutarManutencaoFaixaPontuacao(
                    TiposValePromocao.ValePontos, TiposOperacaoManutencaoDados.Incluir);

                EventoExecutarManutencaoFaixaPontuacao(args);

                if (args.OperacaoConfirmada)
                {
                    // Example: with 3 tiers listed, the new one gets Sequencia 4, whatever row the
                    // sort then places it in.
                    args.ItemPromocao.Sequencia = itensPromocaoValePontos.Count + 1;
                    itensPromocaoValePontos.Add(args.ItemPromocao);
                    atualizarGridItensPromocaoValePontos(true);
                }


                FocusHelper.Focus(DataGridCombustiveisValePontos);
            }

            /// <summary>
            /// Change for Vale Pontos: the selected item is edited in place by the host.
            /// </summary>
            private void botaoAlterarFaixaValePontos_Click(object sender, RoutedEventArgs e)
            {
                ArgumentosExecutarManutencaoFaixaPontuacao args = new ArgumentosExecutarManutencaoFaixaPontuacao(
                   TiposValePromocao.ValePontos, TiposOperacaoManutencaoDados.Alterar);

                int linhaSelecionada = DataGridCombustiveisValePontos.SelectedIndex;

                // A selection outside the list is passed as a null item.
                if (linhaSelecionada >= 0 && linhaSelecionada <= itensPromocaoValePontos.Count - 1)
                    args.ItemPromocao = itensPromocaoValePontos[linhaSelecionada];
                else
                    args.ItemPromocao = null;

                EventoExecutarManutencaoFaixaPontuacao(args);

                // A cancelled dialog leaves the list and the grid exactly as they were.
                if (args.OperacaoConfirmada)
                    atualizarGridItensPromocaoValePontos(true);

                FocusHelper.Focus(DataGridCombustiveisValePontos);
            }

            /// <summary>
            /// Removal for Vale Pontos. Its removed rows are saved together with the Vale Brinde
            /// promotion, because the Vale Pontos save passes no removed list.
            /// </summary>
            private void botaoExcluirFaixaValePontos_Click(object sender, RoutedEventArgs e)
            {
                ArgumentosExecutarManutencaoFaixaPontuacao args = new ArgumentosExecutarManutencaoFaixaPontuacao(
                   TiposValePromocao.ValePontos, TiposOperacaoManutencaoDados.Excluir);

                int linhaSelecionada = DataGridCombustiveisValePontos.SelectedIndex;

                if (linhaSelecionada >= 0 && linhaSelecionada <= itensPromocaoValePontos.Count - 1)
                    args.ItemPromocao = itensPromocaoValePontos[linhaSelecionada];
                else
                    args.ItemPromocao = null;

                EventoExecutarManutencaoFaixaPontuacao(args);

                if (args.OperacaoConfirmada)
                {
                    if (itensPromocaoValePontosExcluidos == null)
                        itensPromocaoValePontosExcluidos = new List<ItemPromocao>();
                    // Finds the row to remove by reference, falling back to Id. First throws when
                    // no row matches either way.
                    ItemPromocao itemExcluido = itensPromocaoValePontos.FirstOrDefault(i => ReferenceEquals(i, args.ItemPromocao)) ?? itensPromocaoValePontos.First(i => i.Id == args.ItemPromocao.Id);
                    // The row is recorded as removed before it is taken out of the screen list.
                    itensPromocaoValePontosExcluidos.Add(itemExcluido);

                    itensPromocaoValePontos.Remove(itemExcluido);
                    atualizarGridItensPromocaoValePontos(true);
                }
                FocusHelper.Focus(DataGridCombustiveisValePontos);
            }

            /// <summary>
            /// Example: two fuel 1 rows at reference 100 with factors 2 and 5 are shown with 5
            /// first. Passing true also refreshes the items and scrolls scrollViewerValePontos to
            /// the bottom.
            /// </summary>
            private void atualizarGridItensPromocaoValePontos(Boolean recarregarGrid)
            {
                // Here the factor sorts descending, unlike Vale Brinde. The grid is rebound
                // through null so it shows the new sorted list.
                itensPromocaoValePontos = itensPromocaoValePontos.OrderBy(i => i.Combustivel.Id).ThenBy(i => i.QtdReferencia).ThenByDescending(i => i.FatorCalculo).ToList();
                DataGridCombustiveisValePontos.ItemsSource = null;
                DataGridCombustiveisValePontos.ItemsSource = itensPromocaoValePontos;
                if (recarregarGrid)
                {
                    DataGridCombustiveisValePontos.Items.Refresh();
                    scrollViewerValePontos.ScrollToBottom();
                }
            }
            #endregion

            /// <summary>
            /// F1, F2 and F3 without modifiers reach the buttons only on the tab that is open and
            /// only while the button is enabled. Vale Lavagem has no tier buttons, so no keys are
            /// handled there.
            /// </summary>
            public void TratarTeclaPressionada(KeyEventArgs e)
            {                
                // Only one tab's keys are checked per call, and the Vale Brinde tab is tested
                // first.
                if (tabItemValeBrinde.IsSelected)
                {
                    if (e.Key == Key.F1 && e.KeyboardDevice.Modifiers == ModifierKeys.None && botaoIncluirFaixaValeBrinde.IsEnabled)
                    {
                        // This is passed as sender and null as args. That works because the button
                        // handlers read neither of them.
                        botaoIncluirFaixaValeBrinde_Click(this, null);
                        // Handled is set only when a key triggered an action, so all other keys go
                        // on to the host.
                        e.Handled = true;
                    }
                    //Alterar
                    else if (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None && botaoAlterarFaixaValeBrinde.IsEnabled)
                    {                        
                        botaoAlterarFaixaValeBrinde_Click(this, null);
                        e.Handled = true;
                    }
                    //Excluir
                    else if (e.Key == Key.F3 && e.KeyboardDevice.Modifiers == ModifierKeys.None && botaoExcluirFaixaValeBrinde.IsEnabled)
                    {                        
                         botaoExcluirFaixaValeBrinde_Click(this, null);
                         e.Handled = true;
                    }
                }
                else if (tabItemValePontos.IsSelected)
                {
                    if (e.Key == Key.F1 && e.KeyboardDevice.Modifiers == ModifierKeys.None && botaoIncluirFaixaValePontos.IsEnabled)
                    {
                        // On the Vale Pontos tab, F1, F2 and F3 call the Vale Pontos include,
                        // change and remove handlers in the same way.
                        botaoIncluirFaixaValePontos_Click(this, null);
                        e.Handled = true;
                    }
                    //Alterar
                    else if (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None && botaoAlterarFaixaValePontos.IsEnabled)
                    {                        
                        botaoAlterarFaixaValePontos_Click(this, null);
                        e.Handled = true;
                    }
                    //Excluir
                    else if (e.Key == Key.F3 && e.KeyboardDevice.Modifiers == ModifierKeys.None && botaoExcluirFaixaValePontos.IsEnabled)
                    {                       
                        // A disabled remove button turns F3 into a no-op that leaves the key
                        // unhandled.
                        botaoExcluirFaixaValePontos_Click(this, null);
                        e.Handled = true;
                    }
                }
            }
        #endregion
    }
}
