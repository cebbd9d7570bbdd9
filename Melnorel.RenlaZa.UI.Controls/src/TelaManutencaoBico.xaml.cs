/*
 * Holds the form for recording a fuel-nozzle maintenance or replacement, and exposes its inputs to
 * the host through read-only properties. Sistema.VersaoClientePadraoNacional, read in the
 * constructor, chooses between a pump search field and a plain pump/nozzle text block. The same
 * flag also makes the intervention number mandatory. The CNPJ and CPF fields are checked as the
 * user leaves them, and the host calls ValidarCampos before saving. Deleting asks for confirmation
 * and then raises EventoExcluir so the host can act on it.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaManutencaoBico.xaml
    /// </summary>
    public partial class TelaManutencaoBico : UserControl
    {
        public delegate void DelegateEventoExcluir();

        /// <summary>
        /// This is raised only after the user answers yes in buttonExcluir_Click.
        /// </summary>
        public event DelegateEventoExcluir EventoExcluir;

        public Button BotaoExcluir
        {
            get { return this.buttonExcluir; }
        }

        public BotoesOKCancelar BotoesOKCancelar
        {
            get { return barraBotoesOKCancelar; }
        }

        public CampoPesquisa CampoPesquisaBico
        {
            get { return this.campoPesquisaBico; }
        }

        public CampoPesquisa CampoPesquisaBomba
        {
            get { return this.campoPesquisaBomba; }
        }

        public TextBlock TextBlockBombaBicoPAF
        {
            get { return this.textBlockBombaBicoPAF; }
        }

        public DatePicker DatePickerSubstituicao
        {
            get { return this.datePickerSubstituicao; }
        }

        public TextBox TextBoxHoraSubstituicao
        {
            get { return this.textBoxHoraSubstituicao; }
        }

        public TextBox TextBoxMotivo
        {
            get { return this.textBoxMotivoSubstituicao; }
        }

        public MaskedTextBox TextBoxCNPJEmpresa
        {
            get { return this.textBoxCNPJEmpresa; }
        }

        public MaskedTextBox TextBoxCPFTecnico
        {
            get { return this.textBoxCPFTecnico; }
        }

        public TextBox TextBoxNomeTecnico
        {
            get { return this.textBoxNomeTecnico; }
        }

        public TextBox TextBoxNumLacreRemovido
        {
            get { return this.textBoxLacreRemovido; }
        }

        public TextBox TextBoxNumLacreAdicionado
        {
            get { return this.textBoxLacreAplicado; }
        }

        public TextBox TextBoxEncerranteAnterior
        {
            get { return this.textBoxEncerranteAnterior; }
        }

        public TextBox TextBoxEncerrantePosterior
        {
            get { return this.textBoxEncerrantePosterior; }
        }

        public TextBox TextBoxNumeroIntervencao
        {
            get { return this.textBoxNumeroIntervencao; }
        }

        public TextBox TextBoxJustificativaOcorrencia
        {
            get { return this.textBoxJustificativaOcorrencia; }
        }

        public TextBox TextBoxMedidasAdotadas
        {
            get { return this.textBoxMedidasAdotadas; }
        }

        /// <summary>
        /// The constructor starts both values at -1 rather than the default 0.
        /// </summary>
        public double EncerranteFinalTurnoBico { get; set; }

        public double EncerranteInicialTurnoBico { get; set; }


        public TelaManutencaoBico()
        {
            InitializeComponent();

            this.EncerranteFinalTurnoBico = -1;

            this.EncerranteInicialTurnoBico = -1;
            
            // The flag is read only once, at construction, so a later change does not alter which
            // pump control is visible.
            if (Sistema.VersaoClientePadraoNacional)
            {
                this.campoPesquisaBomba.Visibility = Visibility.Collapsed;

                // The PAF text block is cleared here, and the host is left to fill it once a
                // nozzle is known.
                this.textBlockBombaBicoPAF.Text = string.Empty;
                
                this.textBlockBombaBicoPAF.Visibility = Visibility.Visible;
            }
            else
            {
                this.campoPesquisaBomba.Visibility = Visibility.Visible;

                this.textBlockBombaBicoPAF.Visibility = Visibility.Collapsed;
            }
        }

        //-------------------------------------------------------------------------------------
        private void textBoxCNPJEmpresa_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the field toward the button named buttonCancelar skips validation, so an
            // invalid CNPJ does not block cancelling. This depends on the exact button name in the
            // XAML.
            if (e.NewFocus is Button)
                if (((Button)e.NewFocus).Name == "buttonCancelar")
                    return;

            // Marking the preview event as handled cancels the focus change, so the cursor stays
            // in the CNPJ field until it is valid or emptied.
            if (!ValidarCampoCNPJ())
                e.Handled = true;
        }

        //-------------------------------------------------------------------------------------
        private void textBoxCPFTecnico_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is Button)
                if (((Button)e.NewFocus).Name == "buttonCancelar")
                    return;

            if (!ValidarCampoCPF())
                e.Handled = true;
        }

        //-------------------------------------------------------------------------------------
        private bool ValidarCampoCNPJ()
        {
            //CNPJ nao eh obrigatorio
            if (Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(textBoxCNPJEmpresa.Text)))
                return true;

            // The emptiness check above strips everything except digits, so a mask with no digits
            // counts as blank. Here the full text, mask characters included, goes to the
            // validator.
            if (!Util.CNPJValido(textBoxCNPJEmpresa.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("CNPJ inválido.");
                FocusHelper.Focus(textBoxCNPJEmpresa);
                return false;
            }

            return true;
        }

        //-------------------------------------------------------------------------------------
        private bool ValidarCampoCPF()
        {
            //CPF nao eh obrigatorio
            if (Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(textBoxCPFTecnico.Text)))
                return true;

            // The CPF field follows the same rule as the CNPJ field: a blank field passes, and
            // anything else must be a valid CPF.
            if (!Util.CPFValido(textBoxCPFTecnico.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("CPF inválido.");
                FocusHelper.Focus(textBoxCPFTecnico);
                return false;
            }

            return true;
        }

        //-------------------------------------------------------------------------------------
        public bool ValidarCampos()
        {
            // The checks run in a fixed order: intervention number, CNPJ, CPF, nozzle, previous
            // reading, new reading. The first failure shows its message, focuses the field and
            // returns false.
            if (Sistema.VersaoClientePadraoNacional)
            {
                if (Util.IsNullOrTrimEmpty(textBoxNumeroIntervencao.Text))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É obrigatório o preenchimento do número da intervenção.", TiposMensagem.Advertencia);
                    FocusHelper.Focus(textBoxNumeroIntervencao);
                    return false;
                }
            }

            // This re-runs the optional-field rule, so a CNPJ the user never left is still checked
            // before saving.
            if (!ValidarCampoCNPJ())
            {
                FocusHelper.Focus(textBoxCNPJEmpresa);
                return false;
            }

            if (!ValidarCampoCPF())
            {
                FocusHelper.Focus(textBoxCPFTecnico);
                return false;
            }

            // A nozzle chosen in the search field is required in both versions, unlike the pump,
            // which is hidden in the national version.
            if (CampoPesquisaBico.ObjetoSelecionado == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum bico foi selecionado.", TiposMensagem.Informacao);
                campoPesquisaBico.SetFocus();
                return false;
            }

            // Only emptiness is checked for both meter readings. Whether the text is numeric, or
            // how the two readings compare, is not tested here.
            if (Util.IsNullOrEmpty(textBoxEncerranteAnterior.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha o valor do Encerrante Final", TiposMensagem.Informacao);
                FocusHelper.Focus(textBoxEncerranteAnterior);
                return false;
            }

            if (Util.IsNullOrEmpty(textBoxEncerrantePosterior.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha o valor do Encerrante Novo.", TiposMensagem.Informacao);
                FocusHelper.Focus(textBoxEncerrantePosterior);
                return false;
            }

            return true;
        }

        //-------------------------------------------------------------
        private void textBoxHoraSubstituicao_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The parsed time is shown again through ToShortTimeString, which uses the current
            // culture's short time pattern. This rewrite happens on every focus loss, not only
            // when the text changed.
            DateTime hora = Util.TryParseTime(textBoxHoraSubstituicao.Text);

            // Exibe com o formato padrão (hora:minuto).
            textBoxHoraSubstituicao.Text = hora.ToShortTimeString();
        }

        //-------------------------------------------------------------
        private void textBoxHoraSubstituicao_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            int isNumber;

            bool isDigitOrColon = true;

            // Input that parses as an integer, such as "7", returns at once and is allowed. "a"
            // fails to parse and is not ":", so it is marked handled and dropped, while ":" gets
            // through.
            if (!Int32.TryParse(e.Text, out isNumber))
                isDigitOrColon = false;
            else
                return;

            if (isDigitOrColon == false && e.Text != ":") e.Handled = true;
        }

        //-------------------------------------------------------------
        private void buttonExcluir_Click(object sender, RoutedEventArgs e)
        {
            // Answering no returns without raising the event, so nothing is deleted.
            bool exclui = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente excluir esse registro de manutenção de bico?", TiposMensagem.Pergunta);

            if (!exclui)
                return;
            
            this.EventoExcluir();
        }
    }
}
