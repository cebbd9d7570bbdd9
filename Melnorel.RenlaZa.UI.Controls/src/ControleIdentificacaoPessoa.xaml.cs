using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;

namespace Melnorel.RenlaZa.UI
{
    // ==================================================
    // === Controle de identificação de pessoa utilizado pelos diversos fluxos de aplicação das telas de caixa, checkout, etc.
    // === Obs: Este controle implementa uma tela onde se digita um número para identificar a pessoa, ou pode-se simplesmente passar
    // ===      o cartão magnético no leitor para fazer este mesmo papel.
    // ==================================================
    public partial class ControleIdentificacaoPessoa : UserControl
    {
        /// <summary>
        /// The instruction row starts collapsed and only appears once FraseInstrucao receives
        /// non-blank text.
        /// </summary>
        public ControleIdentificacaoPessoa()
        {
            this.InitializeComponent();
            this.textBlockInstrucao.Text = string.Empty;
            this.textBlockInstrucao.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Change this through ClassePessoa, whose setter also refreshes the class name used in
        /// messages. Until that setter runs, the name used in messages stays empty.
        /// </summary>
        private Data.Enum.ClassesPessoa classePessoaDesejada = Data.Enum.ClassesPessoa.Pessoa; 

        // ===
        // === Variáveis de instância para a situação de identificar funcionários enquanto empregados
        // ===
        public List<int> IdsParametrosDesejados;

        // ===
        // === Diversos delegates fornecidos pelo envolvedor que faz essa implementação
        // ===
        public delegate Pessoa DelegateMetodoPesquisa(string titulo, string instrucao);

        // ===
        // === Variáveis de instância delegate
        // ===

        // delegate para disparar um evento quando for selecionado uma pessoa
        public delegate void DelegateEventoPessoaSelecionada(Pessoa pessoa);
        public event DelegateEventoPessoaSelecionada EventoPessoaSelecionada;


        // ===
        // === Variáveis de Instância e Propriedades
        // ===
        private string nomeClasseDesejada = string.Empty;

        // ##################   Escopo de Negócio  ################################################
        // ==================================================
        // === Propriedade para determinar a classe de pessoa a ser identificada
        // === (ex. tela de venda será um cliente OU AINDA UM FUNCIONÁRIO NA FESTA DO CHURRASCO)
        // ==================================================
        public ClassesPessoa ClassePessoa
        {
            get { return classePessoaDesejada; }
            // Recomputes the display name so that later "not found", "wrong class" and "inactive"
            // messages name the current class.
            set
            {
                classePessoaDesejada = value; 
                nomeClasseDesejada = Melnorel.RenlaZa.Business.Pessoa.ObterNomeClassePessoa(classePessoaDesejada, true);
            }
        }

        public bool PermitirPesquisa
        {
            set
            {
                this.tecladoNumerico.PermitirPesquisa = value;
            }
        }

        public DelegateMetodoPesquisa MetodoPesquisa { get; set; }
        public string TituloTelaPesquisa { get; set; }
        public string TextoInstrucaoTelaPesquisa { get; set; }
        public bool MostrarListaSugestoesSelecoesAnteriores { get; set; }
        public TiposRegistroSelecao TipoRegistroSelecao { get; set; }

        private bool digitacaoSenha = false; // se for verdadeiro, a pessoa será identificada através da digitação de sua senha
        /// <summary>
        /// Set this before the control loads and keep it unchanged until it unloads. Loaded uses it
        /// to pick the digit limit and whether to attach the card reader handler, and Unloaded
        /// reads it again to decide whether to detach that handler.
        /// </summary>
        public bool DigitacaoSenha
        {
            get
            {
                return this.digitacaoSenha;
            }
            set
            {
                digitacaoSenha = value;
                this.tecladoNumerico.DigitacaoSenha = value;
            }
        }

        // ==================================================
        // === Frase que será utilizada como instrução na tela, informando ao operador o que
        // === ele pode fazer naquela tela
        // ==================================================
        public string FraseInstrucao
        {
            set
            {
                this.textBlockInstrucao.Text = value;
                // Whitespace-only text also collapses the row, so no empty margin is left above
                // the keypad.
                if (Util.IsNullOrTrimEmpty(this.textBlockInstrucao.Text))
                    this.textBlockInstrucao.Visibility = Visibility.Collapsed;
                else
                    this.textBlockInstrucao.Visibility = Visibility.Visible;
            }
        }
        // ###################   FIM Escopo de Negócio  ############################################

        // ===
        // === Métodos privados
        // ===
        private void buttonPesquisa_Click(object sender, RoutedEventArgs e)
        {
            // Diálogo para pesquisa já instanciado na lista do nosso teclado

        }

        /// <summary>
        /// The return value says whether this control used the key. The handled flag is only set
        /// for Enter, F2 and Backspace, so other keys it uses are still reported as unhandled to
        /// the caller.
        /// </summary>
        public bool TratarTeclaPressionada(KeyEventArgs keyEventArgs, PresentationSource presentationSource, ref bool handled)
        {
            handled = false;

            Key key = keyEventArgs.Key;
            ModifierKeys modifierKeys = keyEventArgs.KeyboardDevice.Modifiers;

            // Arrow and paging keys with no row selected move into the suggestion list. The typed
            // value is cleared first so it cannot compete with the chosen row.
            if (stackPanelListaSelecao.IsVisible && dataGridListaSelecao.SelectedItem == null &&
               (key == Key.Down || key == Key.Up || key == Key.PageDown || key == Key.PageUp || key == Key.Home || key == Key.End) &&
               modifierKeys == ModifierKeys.None)
            {
                tecladoNumerico.Limpar();
                if (dataGridListaSelecao.SelectedIndex < 0)
                    dataGridListaSelecao.SelectedIndex = 0;
                FocusHelper.Focus(
                    UIFunctions.GetCell(dataGridListaSelecao, dataGridListaSelecao.SelectedIndex, 0));
                // Returns true but leaves handled false, so the caller does not mark the
                // navigation key as handled.
                return true;
            }
            else if (modifierKeys == ModifierKeys.None && key == Key.Enter)
            {
                handled = true;
                // A highlighted suggestion takes priority over whatever was typed.
                if (MostrarListaSugestoesSelecoesAnteriores && dataGridListaSelecao.SelectedItem != null)
                {
                    selecionarLinhaGrid();
                }
                else
                {
                    pesquisarPessoa();
                }
                return true;
            }
            else if (tecladoNumerico.TratarTeclaTecladoNumerico(key, modifierKeys, presentationSource) || key == Key.Back || key == Key.Delete)
            {
                // Caso o dataGrid tenha algum elemento selecionado e o operador está digitando algo no
                // teclado, temos que deselecionar a seleção corrente ...
                dataGridListaSelecao.UnselectAllCells();
                if (key == Key.F2 || key == Key.Back)
                    handled = true;
                if (!tecladoNumerico.IsFocused())
                {
                    tecladoNumerico.HabilitarDigitacao();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Realiza a pesquisa de funcionário por código ou senha e seleciona
        /// caso exista o funcionário referente ao código informado
        /// </summary>
        private void pesquisarPessoa()
        {
            // Checks run in this order: not found, wrong class, inactive, and only then confirm.
            // In password mode the employee found still goes through the class check, so
            // ClassePessoa must match the class of that employee.
            Pessoa pessoa = null;
            // Caso seja digitação de senha, pesquisamos o funcionário através da senha
            if (this.digitacaoSenha)
                pessoa = Business.Funcionario.RecuperarPorSenha(tecladoNumerico.ValorInformado, IdsParametrosDesejados);
            else
                pessoa = Melnorel.RenlaZa.Business.Pessoa.Recuperar(tecladoNumerico.ValorInformado, classePessoaDesejada);

            if (pessoa == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Util.ToPascalCase(nomeClasseDesejada)  + " não encontrado.", TiposMensagem.Alerta);
            }
            else
            {
                ClassesPessoa classePessoaSelecionada = Melnorel.RenlaZa.Business.Pessoa.ObterClassePessoa(pessoa);
                if (classePessoaDesejada != classePessoaSelecionada)
                {
                    String nomeClassePessoaSelecionada = Melnorel.RenlaZa.Business.Pessoa.ObterNomeClassePessoa(classePessoaSelecionada, true);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nVocê selecionou um {2}.\r\nPor favor, selecione um {3}.", pessoa.Codigo, pessoa.Nome, nomeClassePessoaSelecionada, nomeClasseDesejada), TiposMensagem.Alerta);
                }
                else                
                {
                    if (!pessoa.Ativo)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + nomeClasseDesejada + " está inativo.", TiposMensagem.Alerta);
                    else
                        confirmarSelecaoPessoa(pessoa);
                }
            }
        }


        // ===
        // === Métodos públicos
        // ===
        public void LiberarBotaoTecladoNumerico(Key key, ModifierKeys modifierKeys)
        {
            this.tecladoNumerico.LiberarBotaoTecladoNumerico(key, modifierKeys);
        }

        /// <summary>
        /// Always looks up the typed value, even when a suggestion row is highlighted, unlike a
        /// real Enter key.
        /// </summary>
        internal void SimularTeclaEnter()
        {
            this.pesquisarPessoa();
        }

        internal void SetFocus()
        {
            this.tecladoNumerico.HabilitarDigitacao();
        }

        internal void SugerirCodigo(Int32 codigo)
        {
            this.tecladoNumerico.SugerirValor(codigo);
        }

        // ===
        // === Event Handlers
        // ===
        private void tecladoNumerico_EventoPesquisaAcionada()
        {
            // Chamamos o método passado pelo envolvedor para realizar a pesquisa ...
            Pessoa pessoa = this.MetodoPesquisa(this.TituloTelaPesquisa, this.TextoInstrucaoTelaPesquisa);
            if (pessoa == null)
            {
                // Cliente da venda não selecionado, re-habilita a digitação
                this.tecladoNumerico.HabilitarDigitacao();
            }
            else
                confirmarSelecaoPessoa(pessoa);
        }
        // ===
        // === Event Handlers
        // ===
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Caso seja digitação de senha, não apresentaremos a lista de seleções anteriores, já que no caso do funcionário
            // a operação é repetida em todas as vendas
            if (this.DigitacaoSenha)
            {
                // Password mode allows 10 digits, never shows suggestions and never listens to the
                // card reader.
                this.tecladoNumerico.NumeroMaximoDigitos = 10;
                this.stackPanelListaSelecao.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (MostrarListaSugestoesSelecoesAnteriores)
                {
                    // Shows up to 5 recent selections of TipoRegistroSelecao. A null result leaves
                    // the list hidden.
                    var ultimasSelecoes = Business.RegistroSelecoes.RecuperarUltimasSelecoes<Data.Pessoa>(TipoRegistroSelecao, 5);
                    if (ultimasSelecoes != null)
                    {
                        dataGridListaSelecao.ItemsSource = ultimasSelecoes;
                        stackPanelListaSelecao.Visibility = Visibility.Visible;
                    }
                }

                this.tecladoNumerico.NumeroMaximoDigitos = 15;
                // The event is reached through the TelaPDV type and holds a reference to this
                // control until the handler is removed in Unloaded. Loaded and Unloaded can fire
                // more than once, so the two must stay paired.
                TelaPDV.EventoInformarLeituraCartaoMagnetico += new TelaPDV.DelegateEventoInformarLeituraCartaoMagnetico(TelaPDV_EventoInformarLeituraCartaoMagnetico);
            }
        }

        // ===
        // === EventHandler utilizado para receber a notificação no momento que um cartão magnético é lido
        // ===
        private void TelaPDV_EventoInformarLeituraCartaoMagnetico(String cartao)
        {
            // Card reads only check that the person exists and is active. No class check is
            // applied here, unlike typed codes.
            Pessoa pessoa = Business.CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(cartao);
            if (pessoa == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Util.ToPascalCase(nomeClasseDesejada) + " não encontrado.", TiposMensagem.Alerta);
            }
            else if (!pessoa.Ativo)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + nomeClasseDesejada + " está inativo.", TiposMensagem.Alerta);
            else
                confirmarSelecaoPessoa(pessoa);
        }
      
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!DigitacaoSenha)
                TelaPDV.EventoInformarLeituraCartaoMagnetico -= new TelaPDV.DelegateEventoInformarLeituraCartaoMagnetico(TelaPDV_EventoInformarLeituraCartaoMagnetico);
        }
        
        private void confirmarSelecaoPessoa(Pessoa pessoa)
        {
            // Only the employee class records the selection, under filialFuncionario. Other
            // classes record nothing, even though TipoRegistroSelecao may read a list for them.
            TiposRegistroSelecao tipoRegistroSelecao = TiposRegistroSelecao.nenhum;
            switch (classePessoaDesejada)
            {
                case ClassesPessoa.Funcionario:
                    tipoRegistroSelecao = TiposRegistroSelecao.filialFuncionario;
                    break;
            }
            if (tipoRegistroSelecao != TiposRegistroSelecao.nenhum)
                Business.RegistroSelecoes.RegistrarSelecao(tipoRegistroSelecao, pessoa.Id);

            // Informamos o envolvedor que a pessoa foi selecionada atravéz do evento
            EventoPessoaSelecionada(pessoa);
        }

        private void selecionarLinhaGrid()
        {
            if (this.dataGridListaSelecao.SelectedItem == null)
                return;
            // Reloads the person by Id so that current data is used instead of the row stored in
            // the list. If the record no longer exists, nothing happens.
            var selecionado = Business.Pessoa.RecuperarPorId((this.dataGridListaSelecao.SelectedItem as Pessoa).Id);
            if (selecionado == null)
                return;
            confirmarSelecaoPessoa(selecionado);
        }

        /// <summary>
        /// Fires on any mouse-up inside the grid. It only acts when a row is selected.
        /// </summary>
        private void dataGridListaSelecao_MouseUp(object sender, MouseButtonEventArgs e)
        {
            selecionarLinhaGrid();
        }
      
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

    }
}
