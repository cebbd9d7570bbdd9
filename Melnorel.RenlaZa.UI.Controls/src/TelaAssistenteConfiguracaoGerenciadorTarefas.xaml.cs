/*
 * A WPF step of a configuration wizard that shows one of four panels at a time: database
 * connections, selection of print queues, printer settings for one queue, or the SAT command
 * queue. Each PrepararTela overload makes its own panel visible, hides the others, fills the
 * controls and sets the wizard buttons. The matching Validar or Efetivar method, or property
 * getter, is then called to read the panel back. Fields such as filaImpressao,
 * roteamentoFilaSATPreConfigurado and FilasImpressaoSelecionadas carry state between those calls.
 * Combo boxes get custom keyboard handling so Enter, arrows and Tab move through the form, with
 * moveFocusHandled linking the key and drop-down handlers.
 */
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAssistenteConfiguracaoGerenciadorTarefas : UserControl
    {
        public BotoesAssistenteConfiguracao BotoesAssistenteConfiguracao { get { return barraBotoesAssistenteConfiguracao; } }

        /// <summary>
        /// Returns a new List built from listaDadosBD on each read, so later edits in the grid do
        /// not show up in a list already taken.
        /// </summary>
        public System.Collections.Generic.List<ConexaoBancoDados> ConexoesBancoDadosConfiguradas { get { return listaDadosBD.ToList(); } }

        /// <summary>
        /// Bound as the grid's ItemsSource; PrepararTela(List&lt;ConexaoBancoDados&gt;) replaces
        /// the instance, so hold no reference to it across calls.
        /// </summary>
        public ListaDadosConexaoBancoDados listaDadosBD = new ListaDadosConexaoBancoDados();

        /// <summary>
        /// Written by EfetivarSelecaoFilasImpressao and read by the queue-selection PrepararTela,
        /// so a selection survives when the user returns to that step.
        /// </summary>
        public List<FilaImpressao> FilasImpressaoSelecionadas { get; set; }

        /// <summary>
        /// Set by the printer PrepararTela; RoteamentoImpressora and ValidarRoteamentoImpressora
        /// read its Id, so that overload must run before either of them.
        /// </summary>
        private FilaImpressao filaImpressao = null;

        private List<SelecaoFilaImpressao> filasImpressaoExistentes = null;

        /// <summary>
        /// Builds a new route from the current printer controls on each read, using the queue
        /// stored by the printer PrepararTela.
        /// </summary>
        public RoteamentoFilaImpressao RoteamentoImpressora
        {
            get
            {
                RoteamentoFilaImpressao roteamento = new RoteamentoFilaImpressao();
                roteamento.IdFila = filaImpressao.Id;
                // The brand combo leaves out "Nenhuma", so index 0 is stored as type 1;
                // preencherCamposRoteamentoImpressora undoes this with minus one.
                roteamento.TipoImpressora = comboBoxMarcaImpressora.SelectedIndex + 1;
                roteamento.EnderecoImpressora = textBoxEnderecoImpressora.Text;
                // The speed is parsed from the text of the selected item, for example "115200"
                // gives 115200.
                roteamento.VelocidadePortaComunicacao = ((comboBoxVelocidadeImpressora.SelectedItem as ComboBoxItem).Content as string).ToInt32();
                roteamento.NumeroColunasImpressao = textBoxNumeroColunas.Text.ToInt32();
                roteamento.NumeroLinhasPuladasParaCorteGuilhotina = textBoxNumeroLinhasPuladas.Text.ToInt32();
                // The cast relies on the items Nenhum, Parcial and Total, added in that order,
                // having index values that match the enum.
                roteamento.TipoCorteGuilhotina = (TiposCorteGuilhotina)comboBoxTipoCorteGuilhotina.SelectedIndex;
                return roteamento;
            }
        }

        /// <summary>
        /// Decides whether the SAT simulator appears in the manufacturer list; it also shifts the
        /// index mapping between combo and enum.
        /// </summary>
        private bool permitirUtilizarSimuladorSATSefaz = false;

        public TelaAssistenteConfiguracaoGerenciadorTarefas()
        {
            InitializeComponent();
            // The simulator is offered only when the cache reports development mode.
            permitirUtilizarSimuladorSATSefaz = CacheDados.ModoDesenvolvimento;

        }

        /// <summary>
        /// Gets a grid ready for typing: if no row has focus it focuses row 0, or InvalidRowHandle
        /// when the list is empty. It then picks the first visible column if none is focused and
        /// opens the editor.
        /// </summary>
        private void acertarFocoGridEditavel(TableView tableView, System.Collections.IList listaDados)
        {
            //Verifica se a grid tem algum registro em edição para acertar o foco, ou entra em edição no registro selecionado (topo da grid, se não tiver nenhum selecionado            
            if (tableView.FocusedRowHandle < 0)
            {
                if (listaDados.Count > 0)
                    tableView.FocusedRowHandle = 0;
                else
                    tableView.FocusedRowHandle = DataControlBase.InvalidRowHandle;
            }
            if (tableView.FocusedColumn == null)
                tableView.FocusedColumn = tableView.VisibleColumns[0];
            tableView.ShowEditor();
            //Para ficar mais amigável, assim que é ativado um editor, então ele altera todo o valor para permitir substituição direta
            if (tableView.ActiveEditor != null)
                tableView.ActiveEditor.SelectAll();
        }

        /// <summary>
        /// Route passed to the SAT PrepararTela. When not null,
        /// chkMonitoramentoFilaSATAtivo_Checked offers no choice of an existing queue, and
        /// obterIdFilaConfigurada uses its IdFila first.
        /// </summary>
        private RoteamentoFilaSAT roteamentoFilaSATPreConfigurado = null;
        /// <summary>
        /// Existing SAT queues the user may choose to manage when monitoring is switched on and
        /// there is no preconfigured route.
        /// </summary>
        private List<FilaSAT> filasComandosSATNaoGerenciadas = null;

        /// <summary>
        /// Shows only the SAT panel and hides and disables the delete-connection button. It
        /// rebuilds the manufacturer list from the enum names, fills the fields from the route and
        /// puts focus on the first control that can take input.
        /// </summary>
        public void PrepararTela(RoteamentoFilaSAT roteamentoFilaSAT, List<FilaSAT> _filasComandosSATNaoGerenciadas,  bool ultimaTela)
        {
            roteamentoFilaSATPreConfigurado = roteamentoFilaSAT;
            filasComandosSATNaoGerenciadas = _filasComandosSATNaoGerenciadas;
            gridSelecaoFilasImpressao.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigBancosDados.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigImpressoras.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigFilaSAT.Visibility = System.Windows.Visibility.Visible;

            buttonExcluirConexaoBD.Visibility = System.Windows.Visibility.Hidden;
            buttonExcluirConexaoBD.IsEnabled = false;

            comboBoxFabricanteSAT.Items.Clear();            
            foreach (string marca in Enum.GetNames(typeof(FabricanteSAT)))
            {
                // The name is compared in lower case, so only the enum name spelled
                // "SimuladorSefaz" in any case is skipped outside development mode.
                if (marca.ToLower() == "simuladorsefaz" && !permitirUtilizarSimuladorSATSefaz) {
                    continue;
                }
                comboBoxFabricanteSAT.Items.Add(new ComboBoxItem() { Content = marca });                
            }

            // Must run after the list is rebuilt, because it selects a manufacturer by index into
            // that list.
            preencherCamposRoteamentoFilaSAT(roteamentoFilaSAT);

            // The last flag chooses IntermediarioUltimo over Intermediario for the button bar.
            barraBotoesAssistenteConfiguracao.ConfigurarBotoes(ultimaTela ? TiposPassosAssistenteConfiguracao.IntermediarioUltimo : TiposPassosAssistenteConfiguracao.Intermediario);

            // When monitoring is off the name box is disabled, so focus goes to the checkbox.
            if (chkMonitoramentoFilaSATAtivo.IsChecked.GetValueOrDefault())
            {
                textBoxNomeFilaSAT.SelectAll();                
                FocusHelper.Focus(textBoxNomeFilaSAT);
            }
            else
            {
                FocusHelper.Focus(chkMonitoramentoFilaSATAtivo);
            }
        }

        /// <summary>
        /// Copies a SAT route into the controls; a null route leaves the values as they are and
        /// only disables the fields.
        /// </summary>
        private void preencherCamposRoteamentoFilaSAT(RoteamentoFilaSAT roteamentoFilaSAT)
        {
            if (roteamentoFilaSAT != null)
            {
                // With the simulator listed, the combo index equals the enum value. Without it
                // every item moves up one place, so value 3 maps to index 2. The RoteamentoFilaSAT
                // getter applies the reverse.
                comboBoxFabricanteSAT.SelectedIndex = permitirUtilizarSimuladorSATSefaz ? (int)roteamentoFilaSAT.FabricanteSAT : ((int)roteamentoFilaSAT.FabricanteSAT) - 1 ;
                textBoxNomeFilaSAT.Text = roteamentoFilaSAT.DescricaoFila;
                passwordBoxCodigoAtivacaoSAT.Password = roteamentoFilaSAT.CodigoAtivacao;
                chkMonitoramentoFilaSATAtivo.IsChecked = roteamentoFilaSAT.MonitoramentoAtivo;
                // Setting IsChecked may already have toggled the fields through the Checked or
                // Unchecked handlers; the call runs only if the enabled state still differs from
                // the checkbox.
                if (textBoxNomeFilaSAT.IsEnabled != chkMonitoramentoFilaSATAtivo.IsChecked.GetValueOrDefault())
                    alternarHabilitacaoCamposConfiguracaoFilaSAT(chkMonitoramentoFilaSATAtivo.IsChecked.GetValueOrDefault());
            }                
            else
                alternarHabilitacaoCamposConfiguracaoFilaSAT(false);                
                
        }
               

        /// <summary>
        /// Shows only the printer panel for one queue. It fills the brand, speed and cut combos,
        /// then loads the given route, or defaults when it is null, and puts focus on the brand
        /// combo.
        /// </summary>
        public void PrepararTela(FilaImpressao fila, RoteamentoFilaImpressao roteamento, bool ultimaTela)
        {
            filaImpressao = fila;
            comboBoxMarcaImpressora.Items.Clear();
            comboBoxVelocidadeImpressora.Items.Clear();           
            comboBoxTipoCorteGuilhotina.Items.Clear();
            
            foreach (string marca in Enum.GetNames(typeof(FabricanteImpressoraNaoFiscal)))
            {
                if (marca.ToLower() != "nenhuma")
                    comboBoxMarcaImpressora.Items.Add(new ComboBoxItem() { Content = marca });
            }

            comboBoxVelocidadeImpressora.Items.Add(new ComboBoxItem() { Content = "9600" });
            comboBoxVelocidadeImpressora.Items.Add(new ComboBoxItem() { Content = "19200" });
            comboBoxVelocidadeImpressora.Items.Add(new ComboBoxItem() { Content = "38400" });
            comboBoxVelocidadeImpressora.Items.Add(new ComboBoxItem() { Content = "57600" });
            comboBoxVelocidadeImpressora.Items.Add(new ComboBoxItem() { Content = "115200" });
            // Preselects the last speed, 115200; the fill step below keeps this choice when the
            // route's speed matches no item.
            comboBoxVelocidadeImpressora.SelectedIndex = comboBoxVelocidadeImpressora.Items.Count - 1;

            comboBoxTipoCorteGuilhotina.Items.Add(new ComboBoxItem() { Content = "Nenhum" });
            comboBoxTipoCorteGuilhotina.Items.Add(new ComboBoxItem() { Content = "Parcial" });
            comboBoxTipoCorteGuilhotina.Items.Add(new ComboBoxItem() { Content = "Total" });
            // Index 1 is "Parcial", the same cut type as the default route below.
            comboBoxTipoCorteGuilhotina.SelectedIndex = 1;

            textBlockFilaImpressao.Text = string.Format("{0} - {1}", fila.Id, fila.Descricao) + "\r\nFaça a configuração da impressora dessa fila";

            gridConfigBancosDados.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigImpressoras.Visibility = System.Windows.Visibility.Visible;
            gridSelecaoFilasImpressao.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigFilaSAT.Visibility = System.Windows.Visibility.Collapsed;

            // Defaults for a queue with no route yet: 48 columns, 1 skipped line, partial cut and
            // 115200 speed, with the route tied to this queue's Id.
            if (roteamento == null)
            {
                roteamento = new RoteamentoFilaImpressao()
                {
                    TipoImpressora = (int)FabricanteImpressoraNaoFiscal.Nenhuma,
                    TipoCorteGuilhotina = TiposCorteGuilhotina.Parcial,
                    NumeroColunasImpressao = 48,
                    NumeroLinhasPuladasParaCorteGuilhotina = 1,
                    IdFila = fila.Id,
                    VelocidadePortaComunicacao = 115200
                };
            }

            preencherCamposRoteamentoImpressora(roteamento);

            barraBotoesAssistenteConfiguracao.ConfigurarBotoes(ultimaTela ? TiposPassosAssistenteConfiguracao.IntermediarioUltimo : TiposPassosAssistenteConfiguracao.Intermediario);
            buttonExcluirConexaoBD.Visibility = System.Windows.Visibility.Hidden;
            buttonExcluirConexaoBD.IsEnabled = false;
            FocusHelper.Focus(comboBoxMarcaImpressora);
        }

        /// <summary>
        /// Shows the database panel as the first wizard step and loads the connections into a new
        /// grid list. The delete button is shown only on this step.
        /// </summary>
        public void PrepararTela(List<ConexaoBancoDados> conexoes)
        {
            listaDadosBD = new ListaDadosConexaoBancoDados();
            if (conexoes != null)
            {
                foreach (ConexaoBancoDados conexao in conexoes)
                {
                    //Porta padrão, caso deixe vazio
                    if (conexao.Porta.IsNullOrTrimEmpty())
                        conexao.Porta = "3050";
                    listaDadosBD.Add(conexao);
                }
            }
            gridBancosDados.ItemsSource = listaDadosBD;

            gridConfigBancosDados.Visibility = System.Windows.Visibility.Visible;
            gridConfigImpressoras.Visibility = System.Windows.Visibility.Collapsed;
            gridSelecaoFilasImpressao.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigFilaSAT.Visibility = System.Windows.Visibility.Collapsed;
            barraBotoesAssistenteConfiguracao.ConfigurarBotoes(TiposPassosAssistenteConfiguracao.Primeiro);
            buttonExcluirConexaoBD.Visibility = System.Windows.Visibility.Visible;
            buttonExcluirConexaoBD.IsEnabled = true;
            // Puts the user straight into editing the first cell, or the empty-grid state when
            // there are no connections.
            acertarFocoGridEditavel(tableViewBancosDados, listaDadosBD);
        }

        /// <summary>
        /// Reverse of RoteamentoImpressora: type 1 selects brand index 0, the speed is found by
        /// parsing each item's text, and the cut enum is used as the index.
        /// </summary>
        private void preencherCamposRoteamentoImpressora(RoteamentoFilaImpressao roteamento)
        {
            comboBoxMarcaImpressora.SelectedIndex = roteamento.TipoImpressora - 1;
            textBoxEnderecoImpressora.Text = roteamento.EnderecoImpressora;
            foreach (ComboBoxItem item in comboBoxVelocidadeImpressora.Items)
            {
                if ((item.Content as string).ToInt32() == roteamento.VelocidadePortaComunicacao)
                {
                    comboBoxVelocidadeImpressora.SelectedItem = item;
                    break;
                }
            }
            textBoxNumeroColunas.Text = roteamento.NumeroColunasImpressao.ToString();
            textBoxNumeroLinhasPuladas.Text = roteamento.NumeroLinhasPuladasParaCorteGuilhotina.ToString();
            comboBoxTipoCorteGuilhotina.SelectedIndex = (int)roteamento.TipoCorteGuilhotina;
        }

        /// <summary>
        /// When focus comes from outside any combo, opens the drop-down and moves focus onto the
        /// selected item, or the first one, so the arrow keys work at once. Arrivals from another
        /// combo or one of its items are ignored so Tab can pass through.
        /// </summary>
        private void comboBox_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            //Se entrou a partir de um outro combo ou de um item desse combo, não faz nada. A intenção é que se o foco esteja indo para lá temporariamente (TAB ou Shift+TAB), deixa seguir ali e depois segue o fluxo ajuda do Enter
            if (e.OldFocus == null || e.OldFocus.GetType() == typeof(ComboBox) || e.OldFocus.GetType() == typeof(ComboBoxItem))
                return;

            //Se não é um combo, sai
            if (sender.GetType() != typeof(ComboBox))
                return;
            
            ComboBox combo = (ComboBox)sender;

            //Se é somente leitura, não faz nada
            if (combo.IsReadOnly)
                return;

            //Pega o índice do item que estava selecionado, mas se não tiver nada selecionado, trata como o primeiro
            int i = combo.SelectedIndex;
            // Nothing selected is treated as the first item; the combo is expected to have items
            // here.
            if (i < 0)
                i = 0;            

            //Deixa o combo aberto                
            combo.IsDropDownOpen = true;

            //De alguma forma, o combo para consertar o foco (mesmo com o e.Handled atribuído lá, direciona para o primeiro item de qualquer forma
            //então, obtém o item e atribui o foco ao mesmo. Fazendo assim, força a ir para o selecionado. E se o foco estiver no selecionado, ao menos movimentar o cursor
            //na caixa de dois já volta a ter o foco logo após a setinha para cima ou para baixo
            ComboBoxItem item = (ComboBoxItem)combo.Items[i];
            // Selecting by item, IsSelected and index together forces the highlight onto the
            // intended item before focus is moved to it.
            combo.SelectedItem = item;
            item.IsSelected = true;
            combo.SelectedIndex = i;
            // Clears any Tab flag left over, so the next drop-down close counts as an Enter-driven
            // close.
            moveFocusHandled = false;
            FocusHelper.Focus(item);
        }

        /// <summary>
        /// Set when Tab or Shift+Tab has already moved focus out of a combo; combo_DropDownClosed
        /// reads it so it does not move focus a second time.
        /// </summary>
        private bool moveFocusHandled = false;

        /// <summary>
        /// Handles Up, Down and Tab for a combo or one of its items; an item's Parent is taken as
        /// its combo.
        /// </summary>
        private void combo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Tab)
                return;

            ComboBox combo;
            if (sender is ComboBox)
                combo = sender as ComboBox;
            else
            {
                ComboBoxItem item = (ComboBoxItem)sender;
                combo = (ComboBox)item.Parent;
            }

            if (e.Key == Key.Tab)
            {
                // Shift+Tab and plain Tab move focus back or forward themselves and set the flag,
                // so the close handler that follows does nothing else.
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
                {
                    moveFocusHandled = true;                    
                    combo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));                    
                    e.Handled = true;
                    return;
                }
                else if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    moveFocusHandled = true;
                    combo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                    return;
                }
            }

            int i = combo.SelectedIndex;
            if (e.Key == Key.Down)
                i++;
            else if (e.Key == Key.Up)
                i--;

            // Only the lower end is clamped: index 0 with Up gives -1, which is reset to 0.
            if (i < 0) { i = 0; }
            combo.SelectedIndex = i;
            e.Handled = true;
        }

        /// <summary>
        /// When the drop-down closes without a Tab, focus moves on to the next control as if Enter
        /// had been pressed. The cut-type combo sends focus to the Next button instead.
        /// </summary>
        private void combo_DropDownClosed(object sender, EventArgs e)
        {
            if (moveFocusHandled) {
                moveFocusHandled = false;
            }
            else
            {
                if ((ComboBox)sender == comboBoxTipoCorteGuilhotina)
                    this.BotoesAssistenteConfiguracao.ButtonProximoSetFocus();
                else
                    ((ComboBox)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Commits the grid's open editor, then checks that there is at least one connection and
        /// that each row has all fields filled. It also checks that every nickname is unique,
        /// ignoring case and outer spaces.
        /// </summary>
        public bool ValidarConexoesBancosDados()
        {
            tableViewBancosDados.PostEditor();
            if (listaDadosBD.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha os dados de acesso ao(s) banco(s) de dados", TiposMensagem.Advertencia, Util.ModuloName);
                return false;
            }

            List<string> apelidosConfigurados = new List<string>();
            bool repetido = false;
            foreach(ConexaoBancoDados conexao in listaDadosBD)
            {
                // Semicolons are removed from nickname, database, server and user before the empty
                // checks, so a value made only of ";" counts as empty.
                if (conexao.Apelido.Contains(';'))
                    conexao.Apelido = conexao.Apelido.Replace(";", "");
                if (conexao.Banco.Contains(';'))
                    conexao.Banco = conexao.Banco.Replace(";", "");
                if (conexao.Servidor.Contains(';'))
                    conexao.Servidor = conexao.Servidor.Replace(";", "");
                if (conexao.Usuario.Contains(';'))
                    conexao.Usuario = conexao.Usuario.Replace(";", "");
                if (conexao.Apelido.IsNullOrTrimEmpty() || conexao.Banco.IsNullOrTrimEmpty() || conexao.Servidor.IsNullOrTrimEmpty() || conexao.Usuario.IsNullOrTrimEmpty() || conexao.Senha.IsNullOrTrimEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha todos os dados de acesso ao(s) banco(s) de dados", TiposMensagem.Advertencia, Util.ModuloName);
                    return false;
                }

                // The comparison uses the upper-cased, trimmed nickname, so " Loja " and "LOJA"
                // clash. A clash does not stop the loop, so missing fields on later rows are
                // reported first.
                if (apelidosConfigurados.Contains(conexao.Apelido.ToUpper().Trim()))
                    repetido = true;
                else
                    apelidosConfigurados.Add(conexao.Apelido.ToUpper().Trim());
            }

            if (repetido)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Defina um apelido diferente para cada conexão", TiposMensagem.Advertencia, Util.ModuloName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the printer controls: required fields, 42 to 56 columns and 0 to 10 skipped
        /// lines. It then makes sure no other confirmed queue uses the same brand and address.
        /// </summary>
        public bool ValidarRoteamentoImpressora(List<RoteamentoFilaImpressao> roteamentos)
        {
            if (comboBoxMarcaImpressora.SelectedIndex < 0 || textBoxEnderecoImpressora.Text.IsNullOrTrimEmpty() || comboBoxVelocidadeImpressora.SelectedIndex < 0 || comboBoxTipoCorteGuilhotina.SelectedIndex < 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha todos os campos de configuração da impressora", TiposMensagem.Advertencia, Util.ModuloName);
                textBoxEnderecoImpressora.SelectAll();
                FocusHelper.Focus(textBoxEnderecoImpressora);
                return false;
            }
            else if (textBoxNumeroColunas.Text.ToInt32() < 42 || textBoxNumeroColunas.Text.ToInt32() > 56)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número de colunas imprimíveis deve estar entre 42 e 56", TiposMensagem.Advertencia, Util.ModuloName);
                textBoxNumeroColunas.SelectAll();
                FocusHelper.Focus(textBoxNumeroColunas);
                return false;
            }
            else if (textBoxNumeroLinhasPuladas.Text.ToInt32() < 0 || textBoxNumeroLinhasPuladas.Text.ToInt32() > 10)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número de linhas puladas ao final de cada documento deve estar entre 0 e 10", TiposMensagem.Advertencia, Util.ModuloName);
                textBoxNumeroLinhasPuladas.SelectAll();
                FocusHelper.Focus(textBoxNumeroLinhasPuladas);
                return false;
            }
            else
            {
                List<string> linhasImpressoraConfiguradas = new List<string>();
                
                // A printer is identified by "type|address", for example "2|COM3" for brand index
                // 1. The current screen's key is added first so other queues are compared against
                // it.
                string linhaImpressoraCorrente = string.Format("{0}|{1}", comboBoxMarcaImpressora.SelectedIndex + 1, textBoxEnderecoImpressora.Text.Trim());
                linhasImpressoraConfiguradas.Add(linhaImpressoraCorrente);

                bool repetido = false;
                foreach (RoteamentoFilaImpressao roteamentoExistente in roteamentos)
                {
                    // Only confirmed routes of other queues take part; the route of the queue
                    // being edited is skipped by Id.
                    if (roteamentoExistente != null && roteamentoExistente.ConfiguracaoConfirmada && roteamentoExistente.IdFila != filaImpressao.Id)
                    {
                        linhaImpressoraCorrente = string.Format("{0}|{1}", roteamentoExistente.TipoImpressora, roteamentoExistente.EnderecoImpressora.Trim());
                        // A key already in the list also matches when two other queues share a
                        // printer, not only when one matches the current screen.
                        if (linhasImpressoraConfiguradas.Contains(linhaImpressoraCorrente))
                        {
                            repetido = true;
                            break;
                        }
                        else
                            linhasImpressoraConfiguradas.Add(linhaImpressoraCorrente);
                    }
                }

                if (repetido)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido configurar a mesma impressora para duas filas de impressão", TiposMensagem.Advertencia, Util.ModuloName);
                    FocusHelper.Focus(comboBoxMarcaImpressora);
                    return false;
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// Removes the focused connection row from the grid list. InvalidRowHandle is treated as
        /// the last row, so the last connection is removed.
        /// </summary>
        private void buttonExcluirConexaoBD_Click(object sender, RoutedEventArgs e){

            if (listaDadosBD.IsNullOrEmpty()){
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem conexões na lista para serem excluídas", TiposMensagem.Advertencia);
            }
            else if (tableViewBancosDados.FocusedRowHandle < 0 && tableViewBancosDados.FocusedRowHandle != DataControlBase.InvalidRowHandle){
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione uma conexão para removê-la da lista", TiposMensagem.Advertencia);
            }
            else {
                int focusedRowHandle = tableViewBancosDados.FocusedRowHandle;
                if (focusedRowHandle == DataControlBase.InvalidRowHandle)
                    focusedRowHandle = listaDadosBD.Count - 1;            

                // Leaves without removing anything when the grid has no focused row data or the
                // index is outside the list.
                if (tableViewBancosDados.FocusedRowData == null || tableViewBancosDados.FocusedRowData.Row == null)
                    return;
                if (focusedRowHandle < 0 || focusedRowHandle >= listaDadosBD.Count)
                    return;
                try{
                    // The row edit is cancelled before removal, and the index is checked again
                    // afterwards, before RemoveAt.
                    tableViewBancosDados.CancelRowEdit();
                    if (focusedRowHandle < 0 || focusedRowHandle >= listaDadosBD.Count)
                        return;
                    listaDadosBD.RemoveAt(focusedRowHandle);
                    gridBancosDados.RefreshData();
                    tableViewBancosDados.FocusedColumn = tableViewBancosDados.VisibleColumns[0];
                }
                catch(Exception ex){
                    // A failure during removal is logged and not shown to the user; the refocus
                    // below still runs.
                    Util.GerarLog(TiposLog.ErroDependencia, "ERRO ao tentar remover conexão do grid: " + ex.GetExceptionDetails());
                }
            }
            acertarFocoGridEditavel(tableViewBancosDados, listaDadosBD);
        }

        /// <summary>
        /// Delete removes a connection only while the database step shows an enabled delete button;
        /// every other key, and Delete elsewhere, goes to the button bar.
        /// </summary>
        public void TratarTeclaAtalho(KeyEventArgs e)
        {
            if (e.Key == Key.Delete && e.KeyboardDevice.Modifiers == ModifierKeys.None && buttonExcluirConexaoBD.Visibility == System.Windows.Visibility.Visible && buttonExcluirConexaoBD.IsEnabled)
            {
                buttonExcluirConexaoBD_Click(this, null);
            }
            else
                this.BotoesAssistenteConfiguracao.TratarTeclaAtalho(e);
        }       

        /// <summary>
        /// Shows the queue-selection panel with a checkbox row per queue. With no earlier
        /// selection, queues whose route has ConfiguracaoPreExistente are checked. Otherwise the
        /// earlier selection is restored by Id.
        /// </summary>
        public void PrepararTela(Dictionary<int, FilaImpressao> filasImpressao, Dictionary<int, RoteamentoFilaImpressao> roteamentos)
        {
            gridSelecaoFilasImpressao.Visibility = System.Windows.Visibility.Visible;
            gridConfigBancosDados.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigImpressoras.Visibility = System.Windows.Visibility.Collapsed;
            gridConfigFilaSAT.Visibility = System.Windows.Visibility.Collapsed;
            buttonExcluirConexaoBD.Visibility = System.Windows.Visibility.Hidden;
            buttonExcluirConexaoBD.IsEnabled = false;
            barraBotoesAssistenteConfiguracao.ConfigurarBotoes(TiposPassosAssistenteConfiguracao.Intermediario);

            filasImpressaoExistentes = new List<SelecaoFilaImpressao>();
            foreach (FilaImpressao fila in filasImpressao.Values)
            {
                bool selecionado = false;
                if (FilasImpressaoSelecionadas.IsNullOrEmpty())
                    selecionado = roteamentos.ContainsKey(fila.Id) && roteamentos[fila.Id] != null && roteamentos[fila.Id].ConfiguracaoPreExistente;
                else
                {
                    foreach (FilaImpressao filaPre in FilasImpressaoSelecionadas)
                    {
                        if (filaPre.Id == fila.Id)
                        {
                            selecionado = true;
                            break;
                        }
                    }
                }

                filasImpressaoExistentes.Add(new SelecaoFilaImpressao(fila, selecionado));
            }

            gridFilasImpressao.ItemsSource = filasImpressaoExistentes;

            tableViewFilasImpressao.FocusedRowHandle = 0;
            gridFilasImpressao.Focus();
        }

        /// <summary>
        /// PostEditor commits a checkbox still being edited before the checked queues are copied
        /// into FilasImpressaoSelecionadas.
        /// </summary>
        public void EfetivarSelecaoFilasImpressao()
        {
            tableViewFilasImpressao.PostEditor();
            FilasImpressaoSelecionadas = filasImpressaoExistentes.Where(f => f.Selecionado).Select(f => f.FilaImpressao).ToList();
        }

        /// <summary>
        /// Enables the SAT fields and clears any earlier choice of an existing queue. Then, if
        /// there is no preconfigured route and there are unmanaged queues, it lets the user pick
        /// one of them to manage.
        /// </summary>
        private void chkMonitoramentoFilaSATAtivo_Checked(object sender, RoutedEventArgs e)
        {
            alternarHabilitacaoCamposConfiguracaoFilaSAT(true);
            filaJaExistenteSelecionadaParaMonitoramento = null;

            if (roteamentoFilaSATPreConfigurado == null && !filasComandosSATNaoGerenciadas.IsNullOrEmpty())
            {
                List<ItemListaOpcoes> itensListaOpcoes = new List<ItemListaOpcoes>();
                // Each option's Id is its position in filasComandosSATNaoGerenciadas, so the
                // selected Id is used below as a list index.
                int c = 0;
                foreach (FilaSAT filaComandosSATNaoGerenciada in filasComandosSATNaoGerenciadas)
                    itensListaOpcoes.Add(new ItemListaOpcoes(c++, filaComandosSATNaoGerenciada.Descricao));

                RetornoComunicacaoUsuario retornoItemSelecionado = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Seleção de fila de comandos SAT", itensListaOpcoes, true, false, "Selecione abaixo uma fila de comandos já existente para ser gerenciada\r\npor este aplicativo, ou cancele esta tela para criar uma nova fila");
                if (retornoItemSelecionado.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {                    
                    // Cancelling the dialog leaves the choice null, so obterIdFilaConfigurada
                    // returns 0 and a new queue is described; OK copies the chosen queue's Id and
                    // name into the fields.
                    filaJaExistenteSelecionadaParaMonitoramento = filasComandosSATNaoGerenciadas[(retornoItemSelecionado.Conteudo as ItemListaOpcoes).Id];
                    RoteamentoFilaSAT roteamentoNovo = new RoteamentoFilaSAT() { IdFila = filaJaExistenteSelecionadaParaMonitoramento.Id, DescricaoFila = filaJaExistenteSelecionadaParaMonitoramento.Descricao, MonitoramentoAtivo = true };
                    preencherCamposRoteamentoFilaSAT(roteamentoNovo);
                }                
            }

            textBoxNomeFilaSAT.SelectAll();
            FocusHelper.Focus(textBoxNomeFilaSAT);
        }

        private void chkMonitoramentoFilaSATAtivo_Unchecked(object sender, RoutedEventArgs e)
        {
            alternarHabilitacaoCamposConfiguracaoFilaSAT(false);
        }

        private void alternarHabilitacaoCamposConfiguracaoFilaSAT(bool habilitar)
        {
            textBoxNomeFilaSAT.IsEnabled = habilitar;
            comboBoxFabricanteSAT.IsEnabled = habilitar;
            passwordBoxCodigoAtivacaoSAT.IsEnabled = habilitar;
        }

        private FilaSAT filaJaExistenteSelecionadaParaMonitoramento = null;        

        /// <summary>
        /// Rejects a name already used by another stored queue, comparing trimmed, lower-cased,
        /// accent-free text and skipping the queue with the configured Id. This check runs even
        /// with monitoring off. Name, activation code and manufacturer are required only when
        /// monitoring is on.
        /// </summary>
        public bool ValidarRoteamentoFilaSAT(List<FilaSAT> todasFilasSATCadastradasBDs)
        {
            int idFilaConfigurada = obterIdFilaConfigurada();

            bool repetido = false;
            foreach (FilaSAT filaCadastrada in todasFilasSATCadastradasBDs)
            {
                if (filaCadastrada.Id != idFilaConfigurada && filaCadastrada.Descricao.Trim().ToLower().RemoverAcentos() == textBoxNomeFilaSAT.Text.Trim().ToLower().RemoverAcentos())
                {
                    repetido = true;
                    break;
                }
            }

            if (repetido)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O nome da fila informado já pertence a outra fila cadastrada.\r\nPor favor, defina um nome diferente.", TiposMensagem.Advertencia, Util.ModuloName);
                FocusHelper.Focus(textBoxNomeFilaSAT);
                return false;
            }
            else if (!chkMonitoramentoFilaSATAtivo.IsChecked.GetValueOrDefault())
                return true;
            else if (textBoxNomeFilaSAT.Text.IsNullOrTrimEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha o nome da fila", TiposMensagem.Advertencia, Util.ModuloName);
                FocusHelper.Focus(textBoxNomeFilaSAT);
                return false;
            }
            else if (passwordBoxCodigoAtivacaoSAT.Password.IsNullOrTrimEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha o código de ativação do SAT", TiposMensagem.Advertencia, Util.ModuloName);
                FocusHelper.Focus(passwordBoxCodigoAtivacaoSAT);
                return false;
            }
            else if (comboBoxFabricanteSAT.SelectedIndex < 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o fabricante (marca) do equipamento SAT", TiposMensagem.Advertencia, Util.ModuloName);
                FocusHelper.Focus(comboBoxFabricanteSAT);
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Enter or Tab in the activation code box jumps to the Next button, because it is the last
        /// SAT field.
        /// </summary>
        private void passwordBoxCodigoAtivacaoSAT_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                this.BotoesAssistenteConfiguracao.ButtonProximoSetFocus();
            }
        }

        /// <summary>
        /// With the fields disabled, Enter or Tab on the checkbox skips them and goes to the Next
        /// button; when enabled, normal navigation continues.
        /// </summary>
        private void chkMonitoramentoFilaSATAtivo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (!textBoxNomeFilaSAT.IsEnabled)
                {
                    e.Handled = true;
                    this.BotoesAssistenteConfiguracao.ButtonProximoSetFocus();
                } 
                
            }
        }

        public void iniciarInclusaoNovaFilaSAT()
        {
            // Clearing these makes obterIdFilaConfigurada return 0, so the fields describe a new
            // queue.
            roteamentoFilaSATPreConfigurado = null;
            filaJaExistenteSelecionadaParaMonitoramento = null;
            textBoxNomeFilaSAT.Clear();
            // An index of -1 clears the manufacturer, so the RoteamentoFilaSAT getter leaves
            // FabricanteSAT at its default.
            comboBoxFabricanteSAT.SelectedIndex = -1;
            passwordBoxCodigoAtivacaoSAT.Clear();
            FocusHelper.Focus(textBoxNomeFilaSAT);
        }

        /// <summary>
        /// Builds a new SAT route from the controls on each read, using the reverse of the index
        /// shift in preencherCamposRoteamentoFilaSAT: without the simulator, index 2 becomes value
        /// 3.
        /// </summary>
        public RoteamentoFilaSAT RoteamentoFilaSAT
        {
            get
            {
                RoteamentoFilaSAT roteamento = new RoteamentoFilaSAT()
                {
                    DescricaoFila = textBoxNomeFilaSAT.Text,
                    CodigoAtivacao = passwordBoxCodigoAtivacaoSAT.Password,
                    MonitoramentoAtivo = chkMonitoramentoFilaSATAtivo.IsChecked.GetValueOrDefault()
                };
                if (comboBoxFabricanteSAT.SelectedIndex >= 0)
                    roteamento.FabricanteSAT = (FabricanteSAT)(permitirUtilizarSimuladorSATSefaz ? comboBoxFabricanteSAT.SelectedIndex : (comboBoxFabricanteSAT.SelectedIndex+1));

                roteamento.IdFila = obterIdFilaConfigurada();

                return roteamento;
            }
        }

        /// <summary>
        /// Gives the Id of the queue being configured: the preconfigured route's Id if positive,
        /// else the chosen existing queue's Id if positive, else 0 for a new queue.
        /// </summary>
        private int obterIdFilaConfigurada()
        {
            if (roteamentoFilaSATPreConfigurado != null && roteamentoFilaSATPreConfigurado.IdFila > 0)
                return roteamentoFilaSATPreConfigurado.IdFila;
            else if (filaJaExistenteSelecionadaParaMonitoramento != null && filaJaExistenteSelecionadaParaMonitoramento.Id > 0)
                return filaJaExistenteSelecionadaParaMonitoramento.Id;
            else
                return 0;
        }
    }
}
