/*
 * Records a nozzle meter discontinuity or maintenance for the cashier's current shift, either
 * creating a new record or editing one already stored for that nozzle. Picking a nozzle runs
 * tratarSelecaoBico, whether the nozzle is chosen in the search field or preset in BicoSelecionado
 * before the first activation. That method looks for an existing shift record or a suggestion,
 * fills the pump field and sets the meter masks from the nozzle's precision. OK copies the form
 * into ManutencaoBicoCriada, and delete moves a loaded record to ManutencaoBicoExcluida. After
 * DialogResult true, the caller tells the outcome by which of the two fields is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for ManutencaoBico.xaml
    /// </summary>
    public partial class ManutencaoBico : BaseWindow
    {
        #region Propriedades Públicas

        /// <summary>
        /// Holds the record being edited or the one built on OK. A loaded record is reused, so OK
        /// updates it instead of creating a second one.
        /// </summary>
        public Data.ManutencaoBico ManutencaoBicoCriada;
        public Data.ManutencaoBico ManutencaoBicoExcluida;
        /// <summary>
        /// Callers may set this before the window is activated. The first activation then locks the
        /// nozzle field and runs the selection logic for this nozzle.
        /// </summary>
        public Data.Bico BicoSelecionado = null;

        public double EncerranteFinalTurnoBico = -1;
        public double EncerranteInicialTurnoBico = -1;

        /// <summary>
        /// Values above -1 prefill the meter fields of a new record. -1 means no value was
        /// supplied, and the field gets "0".
        /// </summary>
        public double EncerranteAnteriorOcorrencia = -1;
        public double EncerrantePosteriorOcorrencia = -1;

        /// <summary>
        /// When true, the nozzle field and a new record's meter fields are locked, so the prefilled
        /// meter values cannot be changed.
        /// </summary>
        public bool BloquearEncerrantesInclusao = false;

        #endregion

        #region Propriedades Privadas

        /// <summary>
        /// Read once in the constructor. Its negation is passed to the nozzle lookup by Id and to
        /// the full nozzle list.
        /// </summary>
        private bool pdvResponsavelEncerrantes = false;

        #endregion
        
        public ManutencaoBico()
        {
            InitializeComponent();

            telaManutencaoBico.BotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BotoesOKCancelar_eventoOKClick);
            telaManutencaoBico.BotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BotoesOKCancelar_eventoCancelarClick);
            telaManutencaoBico.CampoPesquisaBico.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaBico_eventoPesquisaAcionada);
            telaManutencaoBico.CampoPesquisaBico.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaBico_eventoObjetoSelecionado);
            telaManutencaoBico.CampoPesquisaBomba.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaBomba_eventoObjetoSelecionado);
            telaManutencaoBico.CampoPesquisaBico.MetodoPesquisa = recuperarBicoPorId;
            telaManutencaoBico.CampoPesquisaBico.NomePropriedadeCodigo = "Id";
            telaManutencaoBico.CampoPesquisaBico.NomePropriedadeDescricao = "DescricaoCombustivel";
            telaManutencaoBico.CampoPesquisaBico.MensagemObjetoNaoEncontrado = "Bico não encontrado.";
            telaManutencaoBico.CampoPesquisaBomba.MetodoPesquisa = Melnorel.RenlaZa.Business.Bomba.RecuperarPorId;

            telaManutencaoBico.CampoPesquisaBomba.NomePropriedadeCodigo = "Id";
            telaManutencaoBico.CampoPesquisaBomba.NomePropriedadeDescricao = "Modelo";

            // The pump field is read-only and is filled only from the selected nozzle's pump.
            telaManutencaoBico.CampoPesquisaBomba.AlterarPermissaoAlteracao(false);

            telaManutencaoBico.EventoExcluir += telaManutencaoBico_EventoExcluir;
            // The delete button starts collapsed. The delete handler below acts only when a record
            // is loaded.
            telaManutencaoBico.BotaoExcluir.Visibility = Visibility.Collapsed;
            pdvResponsavelEncerrantes = Business.PDV.VerificarPDVResponsavelFechamentoEncerrantes();
        }

        private Melnorel.RenlaZa.Data.Bico recuperarBicoPorId(int id)
        {
            // Used by the search field as its lookup, so a typed Id goes through this method with
            // the negated PDV flag.
            return Business.Bico.RecuperarPorId(id, !this.pdvResponsavelEncerrantes);
        }

        private void telaManutencaoBico_EventoExcluir()
        {
            if (ManutencaoBicoCriada == null) return;

            // The record moves from the created field to the deleted one, so after the dialog
            // returns true the caller sees only ManutencaoBicoExcluida.
            ManutencaoBicoExcluida = ManutencaoBicoCriada;
            ManutencaoBicoCriada = null;
            this.DialogResult = true;
            this.Close();
        }

        // Implementação de eventos
        private void CampoPesquisaBomba_eventoObjetoSelecionado(object objetoSelecionado)
        {

        }

        #region Métodos Privados

        private void CampoPesquisaBico_eventoObjetoSelecionado(object objetoSelecionado)
        {
            // A null selection still runs the rest of the logic, which clears the pump field and
            // resets the meter masks to the defaults.
            BicoSelecionado = (Melnorel.RenlaZa.Data.Bico)objetoSelecionado;
            tratarSelecaoBico();
        }

        private void tratarSelecaoBico()
        {
            // The existing-record check comes first. It may load a record into the form, or end
            // the dialog with DialogResult false.
            if (BicoSelecionado != null) verificarManutencoesBico(BicoSelecionado.Id);

            // A pump whose Id is 0 or less is treated as no pump, and the pump field is cleared.
            if (BicoSelecionado != null && BicoSelecionado.Bomba != null && BicoSelecionado.Bomba.Id > 0)
            {
                telaManutencaoBico.CampoPesquisaBomba.AtribuirObjeto(BicoSelecionado.Bomba);
                telaManutencaoBico.CampoPesquisaBomba.ObjetoSelecionado = BicoSelecionado.Bomba;
            }
            else
            {
                telaManutencaoBico.CampoPesquisaBomba.AtribuirObjeto(null);
                telaManutencaoBico.CampoPesquisaBomba.ObjetoSelecionado = null;
            }

            // In this version the label shows the nozzle's AutomacaoPonto as the pump and its Id
            // as the nozzle. The label is cleared when no nozzle is selected.
            if (Melnorel.RenlaZa.Business.Sistema.VersaoClientePadraoNacional)
            {
                if (BicoSelecionado == null) telaManutencaoBico.TextBlockBombaBicoPAF.Text = string.Empty;
                else telaManutencaoBico.TextBlockBombaBicoPAF.Text = string.Format("Bomba {0} / Bico {1}", BicoSelecionado.AutomacaoPonto ?? string.Empty, BicoSelecionado.Id);
            }

            // Configura o campo de encerrante de acordo com a precisão do bico
            int encerranteInteiros = 0;
            int encerranteDecimais = 0;

            // define defaults do encerrante
            int deFaultEncerranteInteiros = 6;
            int defaultEncerranteDecimais = 3;

            // Buscar informação do parâmetro que indica o tamanho dos encerrantes do sistema
            if (BicoSelecionado != null && BicoSelecionado.PrecisaoEncerrante != null)
            {
                // The first character holds the integer digit count and the second holds the
                // decimal count. Characters after the second are ignored, and a shorter string
                // leaves both counts at zero.
                if (BicoSelecionado.PrecisaoEncerrante.Length >= 2)
                {
                    encerranteInteiros = Util.ToInt32(BicoSelecionado.PrecisaoEncerrante.Substring(0, 1));
                    encerranteDecimais = Util.ToInt32(BicoSelecionado.PrecisaoEncerrante.Substring(1, 1));
                }
            }

            // Counts outside 1–9 integer digits or 1–5 decimal digits fall back to 6 and 3. For
            // example, "40" gives 4 integer digits, and because zero decimals is out of range it
            // gives 3 decimals.
            if (encerranteInteiros <= 0 || encerranteInteiros > 9) encerranteInteiros = deFaultEncerranteInteiros;
            if (encerranteDecimais <= 0 || encerranteDecimais > 5) encerranteDecimais = defaultEncerranteDecimais;

            // jogar no encerrante inicial
            TextBoxMask.SetMinimumValue(telaManutencaoBico.TextBoxEncerranteAnterior, 0);
            TextBoxMask.SetMaximumValue(telaManutencaoBico.TextBoxEncerranteAnterior, Util.ToDouble(new string('9', encerranteInteiros) + "," + new string('9', encerranteDecimais)));
            TextBoxMask.SetMaxDecimalDigits(telaManutencaoBico.TextBoxEncerranteAnterior, encerranteDecimais);

            TextBoxMask.SetMinimumValue(telaManutencaoBico.TextBoxEncerrantePosterior, 0);
            TextBoxMask.SetMaximumValue(telaManutencaoBico.TextBoxEncerrantePosterior, Util.ToDouble(new string('9', encerranteInteiros) + "," + new string('9', encerranteDecimais)));
            TextBoxMask.SetMaxDecimalDigits(telaManutencaoBico.TextBoxEncerrantePosterior, encerranteDecimais);
        }

        private void verificarManutencoesBico(int bicoId)
        {
            // Verificar se já existe uma "ocorrência/descontinuidade" registrada para este bico no turno atual do caixa
            List<Melnorel.RenlaZa.Data.ManutencaoBico> manutencoesBico = Melnorel.RenlaZa.Business.Bico.RecuperarManutencoesBicoTurno(Sistema.Sessao, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, bicoId);

            // The lookup is limited to the last cash register's movement date and shift. When
            // records exist, only the first is offered for editing, and declining closes the
            // dialog with DialogResult false.
            if (manutencoesBico != null && manutencoesBico.Count > 0)
            {
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Já existe um registro de descontinuidade de encerrante para esse bico nesse turno.\r\n\r\nDeseja alterá-lo?", TiposMensagem.Confirmacao))
                {
                    EditarManutencaoBico(manutencoesBico[0]);
                }
                else this.DialogResult = false;
            }
            else
            {
                if (!Melnorel.RenlaZa.Business.Sistema.VersaoClientePadraoNacional)
                {
                    // Verificar se existe uma sugestão de manutenção bico para sugerir encerrante inicial
                    List<Melnorel.RenlaZa.Data.ManutencaoBico> manutencoesBicosSugeridos = Melnorel.RenlaZa.Business.Bico.RecuperarSugestoesManutencaoBico(Sistema.Sessao, bicoId);
                    // Outside the national-standard version, a stored suggestion, when present, is
                    // loaded like an existing record. The early return skips the locking and the
                    // default meter values below.
                    if (!Util.IsNullOrEmpty(manutencoesBicosSugeridos))
                    {
                        EditarManutencaoBico(manutencoesBicosSugeridos[0]);
                        return;
                    }
                }

                // caso não exista nenhum registro de manutenção.
                if (BloquearEncerrantesInclusao)
                {
                    telaManutencaoBico.CampoPesquisaBico.AlterarPermissaoAlteracao(false);

                    telaManutencaoBico.TextBoxEncerranteAnterior.IsReadOnly = true;
                    telaManutencaoBico.TextBoxEncerranteAnterior.IsTabStop = false;
                    telaManutencaoBico.TextBoxEncerranteAnterior.Focusable = false;
                    telaManutencaoBico.TextBoxEncerranteAnterior.IsEnabled = false;

                    telaManutencaoBico.TextBoxEncerrantePosterior.IsReadOnly = true;
                    telaManutencaoBico.TextBoxEncerrantePosterior.IsTabStop = false;
                    telaManutencaoBico.TextBoxEncerrantePosterior.Focusable = false;
                    telaManutencaoBico.TextBoxEncerrantePosterior.IsEnabled = false;
                }

                // These values are written with the default double ToString, so they follow the
                // current culture and are not padded to the nozzle's decimal count.
                if (EncerranteAnteriorOcorrencia > -1) telaManutencaoBico.TextBoxEncerranteAnterior.Text = EncerranteAnteriorOcorrencia.ToString();
                else telaManutencaoBico.TextBoxEncerranteAnterior.Text = "0";

                if (EncerrantePosteriorOcorrencia > -1) telaManutencaoBico.TextBoxEncerrantePosterior.Text = EncerrantePosteriorOcorrencia.ToString();
                else telaManutencaoBico.TextBoxEncerrantePosterior.Text = "0";
            }
        }

        private void EditarManutencaoBico(Data.ManutencaoBico manutencaoBicoSelecionada)
        {
            // Keeping the loaded record here makes OK update it in place and lets the delete
            // handler act. The nozzle field is locked so the record cannot be moved to another
            // nozzle.
            this.ManutencaoBicoCriada = manutencaoBicoSelecionada;
            telaManutencaoBico.BotaoExcluir.Visibility = Visibility.Visible;
            telaManutencaoBico.CampoPesquisaBico.AlterarPermissaoAlteracao(false);
            // The stored date-time is split into the date picker and an HH:mm text field. Seconds
            // are not shown, and they are dropped when OK rebuilds the time.
            telaManutencaoBico.DatePickerSubstituicao.SelectedDate = manutencaoBicoSelecionada.DataHora.Date;
            telaManutencaoBico.TextBoxHoraSubstituicao.Text = manutencaoBicoSelecionada.DataHora.ToString("HH:mm");
            telaManutencaoBico.TextBoxNumeroIntervencao.Text = manutencaoBicoSelecionada.NumeroIntervencao.ToString();
            telaManutencaoBico.TextBoxMotivo.Text = manutencaoBicoSelecionada.Motivo;
            telaManutencaoBico.TextBoxCNPJEmpresa.Text = manutencaoBicoSelecionada.CNPJ_Empresa;
            telaManutencaoBico.TextBoxCPFTecnico.Text = manutencaoBicoSelecionada.CPF_Tecnico;
            telaManutencaoBico.TextBoxNomeTecnico.Text = manutencaoBicoSelecionada.NomeTecnico;
            telaManutencaoBico.TextBoxNumLacreAdicionado.Text = manutencaoBicoSelecionada.NumeroLacreAplicado;
            telaManutencaoBico.TextBoxNumLacreRemovido.Text = manutencaoBicoSelecionada.NumeroLacreRemovido;
            // Meter values are formatted with as many decimals as the record's nozzle declares.
            // For example, 3 decimals turn 1234.5 into 1234.500, with the current culture's
            // decimal separator.
            telaManutencaoBico.TextBoxEncerranteAnterior.Text = manutencaoBicoSelecionada.EncerranteAnterior.ToString("0." + new string('0', manutencaoBicoSelecionada.Bico.NumeroCasasDecimaisEncerrante));
            telaManutencaoBico.TextBoxEncerrantePosterior.Text = manutencaoBicoSelecionada.EncerrantePosterior.ToString("0." + new string('0', manutencaoBicoSelecionada.Bico.NumeroCasasDecimaisEncerrante));
            telaManutencaoBico.TextBoxJustificativaOcorrencia.Text = manutencaoBicoSelecionada.JustificativaOcorrencia;
            telaManutencaoBico.TextBoxMedidasAdotadas.Text = manutencaoBicoSelecionada.MedidasAdotadas;
        }


        void CampoPesquisaBico_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            List<Melnorel.RenlaZa.Data.Bico> bicos = Melnorel.RenlaZa.Business.Bico.RecuperarTodos(false, !this.pdvResponsavelEncerrantes);

            // Verificar se o PDV possui Bicos cadastrados
            if (Util.IsNullOrEmpty(bicos))
            {
                // With no nozzles nothing can be recorded, so the message is shown and the dialog
                // closes with DialogResult false.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem bicos cadastrados.\r\nNão será possível registrar a descontinuidade dos encerrantes.");
                DialogResult = false;
                Close();
                return;
            }

            List<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();

            colunas.Clear();
            colunas.Add(new ColunaResultadoPesquisa("BicoFormatado", "Bico", 50, TiposCampoPesquisa.DropDownList, alinhamento: System.Windows.HorizontalAlignment.Left));
            colunas.Add(new ColunaResultadoPesquisa("Tanque.Combustivel.Descricao", "Combustível", 300, TiposCampoPesquisa.DropDownList, alinhamento: System.Windows.HorizontalAlignment.Left));
            // The list shows each nozzle's formatted code and the fuel description reached through
            // its tank.
            Pesquisa pesquisar = new Pesquisa("Bicos", colunas, bicos, null, 1);
            // Executar exibição resultado pesquisa baseado nas colunas e no primeiro filtro.
            if (pesquisar.Executar(String.Empty))
            {
                // Only a confirmed choice is written back to the event arguments; otherwise they
                // are left untouched.
                pesquisaEventArgs.ObjetoSelecionado = pesquisar.ItemSelecionado;
            }
        }

        private void BotoesOKCancelar_eventoCancelarClick()
        {
            // Declining the confirmation keeps the dialog open with the form unchanged.
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Confirmacao)) return;
            DialogResult = false;
        }

        void BotoesOKCancelar_eventoOKClick()
        {
            // para validar o registro e avisa o usuario
            if (!telaManutencaoBico.ValidarCampos()) return;
            // A record loaded by EditarManutencaoBico is updated in place; only a fresh entry gets
            // a new object.
            if (ManutencaoBicoCriada == null)
            {
                ManutencaoBicoCriada = new Data.ManutencaoBico();
            }
            
            ManutencaoBicoCriada.Bico = BicoSelecionado;
            // Movement date, shift and PDV number always come from the last cash register, not
            // from the form.
            ManutencaoBicoCriada.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
            ManutencaoBicoCriada.Turno = Sistema.UltimoCaixa.Turno;
            ManutencaoBicoCriada.NumeroPDV = Sistema.UltimoCaixa.NumeroPDV;            
            ManutencaoBicoCriada.Motivo = telaManutencaoBico.TextBoxMotivo.Text;

            //obtem a hora e minuto
            DateTime dataHora = Util.TryParseTime(telaManutencaoBico.TextBoxHoraSubstituicao.Text);
            var hour = dataHora.Hour;
            var Minute = dataHora.Minute;

            // A date must be selected, since .Value throws InvalidOperationException when
            // SelectedDate is empty. The parsed hour and minute are added to that date, so a
            // midnight date plus "14:35" gives 14:35 on that day with no seconds.
            ManutencaoBicoCriada.DataHora = (DateTime)telaManutencaoBico.DatePickerSubstituicao.SelectedDate.Value.AddHours(hour).AddMinutes(Minute);
            // The CNPJ loses dots, slashes and hyphens, and the CPF loses dots and hyphens, with
            // surrounding spaces trimmed. A masked entry is therefore stored without its
            // punctuation.
            ManutencaoBicoCriada.CNPJ_Empresa = telaManutencaoBico.TextBoxCNPJEmpresa.Text.Replace(".", "").Replace("/", "").Trim().Replace("-", "").Trim();
            ManutencaoBicoCriada.CPF_Tecnico = telaManutencaoBico.TextBoxCPFTecnico.Text.Replace(".", "").Replace("-", "").Trim();
            ManutencaoBicoCriada.NomeTecnico = telaManutencaoBico.TextBoxNomeTecnico.Text;
            ManutencaoBicoCriada.NumeroLacreAplicado = telaManutencaoBico.TextBoxNumLacreAdicionado.Text;
            ManutencaoBicoCriada.NumeroLacreRemovido = telaManutencaoBico.TextBoxNumLacreRemovido.Text;
            // double.Parse uses the current culture, which matches the culture-formatted text
            // these fields were filled with. Text it cannot parse throws.
            ManutencaoBicoCriada.EncerranteAnterior = double.Parse(telaManutencaoBico.TextBoxEncerranteAnterior.Text);
            ManutencaoBicoCriada.EncerrantePosterior = double.Parse(telaManutencaoBico.TextBoxEncerrantePosterior.Text);
            ManutencaoBicoCriada.TipoRegistroManutencaoBico = TiposRegistroManutencaoBico.OutraManutencao;
            ManutencaoBicoCriada.JustificativaOcorrencia = telaManutencaoBico.TextBoxJustificativaOcorrencia.Text;
            ManutencaoBicoCriada.MedidasAdotadas = telaManutencaoBico.TextBoxMedidasAdotadas.Text;
            // An empty intervention number leaves the previous value in place, so an edited record
            // keeps its stored number.
            if(!Util.IsNullOrEmpty(telaManutencaoBico.TextBoxNumeroIntervencao.Text)) ManutencaoBicoCriada.NumeroIntervencao = Util.ToInt32(telaManutencaoBico.TextBoxNumeroIntervencao.Text);
            DialogResult = true;
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #region Métodos Protegidos

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape and F4 without modifiers act as cancel and OK. Cancel still asks for
            // confirmation.
            if (e.Key == System.Windows.Input.Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                this.BotoesOKCancelar_eventoCancelarClick();
            }
            else if (e.Key == System.Windows.Input.Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                this.BotoesOKCancelar_eventoOKClick();            
            }
        }

        #endregion

        /// <summary>
        /// Guards BaseWindow_Activated so the defaults and the nozzle preselection run only on the
        /// first activation, not each time the window regains focus.
        /// </summary>
        bool jaExecutouActivate = false;

        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            if (jaExecutouActivate)
                return;

            jaExecutouActivate = true;
            // Defaults are set before tratarSelecaoBico, so an existing record that it loads
            // overwrites this date and the current clock time.
            telaManutencaoBico.DatePickerSubstituicao.SelectedDate = Sistema.UltimoCaixa.DataMovimento;
            telaManutencaoBico.TextBoxHoraSubstituicao.Text = DateTime.Now.ToString("HH:mm");
            if (BicoSelecionado != null)
            {
                telaManutencaoBico.CampoPesquisaBico.AtribuirObjeto(BicoSelecionado);
                telaManutencaoBico.CampoPesquisaBico.AlterarPermissaoAlteracao(false);
                tratarSelecaoBico();
                Melnorel.RenlaZa.FocusHelper.Focus(telaManutencaoBico.TextBoxHoraSubstituicao);
            }
            else
            {
                telaManutencaoBico.CampoPesquisaBico.SetFocus();
            }                        
        }

    }
}
