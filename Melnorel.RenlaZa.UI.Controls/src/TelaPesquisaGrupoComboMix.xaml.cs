using Melnorel.RenlaZa.Business;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaPesquisaGrupoComboMix : UserControl
    {
        #region Construtores
        /// <summary>
        /// Construtor default da classe TelaPesquisaGrupoComboMix
        /// </summary>
        public TelaPesquisaGrupoComboMix()
        {
            this.InitializeComponent();
            // Itens starts as an empty list so AtualizarGridItens always has a list to bind,
            // unless the setter later assigns null.
            Itens = new List<DadosProdutoComboMix>();
        }
        #endregion

        #region Propriedades públicas
        public DataGrid DataGrid
        {
            get { return this.dataGridPesquisa; }
        }

        /// <summary>
        /// Propriedade que fornece uma referência à caixa de texto para pesquisa, exposta como publica
        /// pois poderá ser utilizada no futuro pela classe de negócio para as continuação das pesquisas
        /// avançadas.
        /// </summary>
        public TextBox TextPesquisar
        {
            get { return this.textPesquisar; }
        }
        public TextBlock TextBlockEtapaValue
        {
            get { return this.textBlockEtapaValue; }
        }

        public TextBlock TextBlockInstrucao
        {
            get { return this.textBlockInstrucao; }
        }
        /// <summary>
        /// Referência ao botão Anterior
        /// </summary>
        public Button ButtonAnterior
        {
            get { return this.buttonAnterior; }
        }

        /// <summary>
        /// Referência ao botão Próximo
        /// </summary>
        public Button ButtonProximo
        {
            get { return this.btnProximo; }
        }
        /// <summary>
        /// Referência à barra de "OK" e "Cancelar"
        /// </summary>
        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return this.barraBotoesOKCancelar; }
            set { this.barraBotoesOKCancelar = value; }
        }

        public List<DadosProdutoComboMix> Itens { get; set; }
        #endregion Propriedades publicas

        #region Métodos públicos
        /// <summary>
        /// Método que aplica foco à caixa de texto para pesquisa
        /// </summary>
        public void FocusTextPesquisar()
        {
            FocusHelper.Focus(this.textPesquisar);
        }

        /// <summary>
        /// Método que aplica foco aos Grid
        /// </summary>
        public void FocusDataGrid()
        {
            FocusHelper.Focus(this.dataGridPesquisa);
        }

        public void AtualizarGridItens()
        {
            this.dataGridItensVendidos.ItemsSource = null;
            // Assigning the same List instance again would not make the grid re-read it, because a
            // List raises no change notifications. Clearing ItemsSource first forces a full
            // rebind, so additions, removals and quantity changes in Itens show up.
            this.dataGridItensVendidos.ItemsSource = Itens;
            this.dataGridItensVendidos.Items.Refresh();
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Evento que trata PreviewTecla quando em foco a caixa de texto de pesquisa 
        /// e chama o delegado caso tenha sido atribuido
        /// </summary>
        /// <param name="sender">Objeto que gerou o evento</param>
        /// <param name="e">Parametros do evento</param>
        private void textPesquisar_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The key event is forwarded with its original args, so a subscriber that sets
            // e.Handled stops further processing of the key.
            if (this.PreviewKeyDownTextPesquisar != null)
                this.PreviewKeyDownTextPesquisar(sender, e);
        }

        /// <summary>
        /// Evento que habilita a barra de rolagem através do movimento do mouse
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Habilitar rolagem do Grid através do movimento do mouse
            DependencyObject scrollViewer = UIFunctions.GetScrollViewer(this.dataGridPesquisa);
            // The ScrollViewer exists only after the DataGrid template has been applied. When it
            // is not found, kinetic scrolling is simply left off.
            if (scrollViewer != null)
                KineticBehaviour.SetHandleKineticScrolling(scrollViewer, true);

            // Atualizar contagem de itens de pesquisa
            this.AtualizarContagemRegistros();
        }

        /// <summary>
        /// Evento que trata o PreviewKeyDown do DataGrid que exibe os resultados da pesquisa
        /// </summary>
        private void dataGridPesquisa_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Tratar teclas de atalho F9 e F10
            barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        private void checkPesquisaAvancada_Change(object sender, RoutedEventArgs e)
        {
            if (this.ChangeCheckBoxPesquisaAvancada != null)
                this.ChangeCheckBoxPesquisaAvancada(sender, e);
        }

        private void buttonPesquisarPor_Click(object sender, RoutedEventArgs e)
        {
            if (this.PesquisarPorClick != null)
                this.PesquisarPorClick(sender, e);
        }

        /// <summary>
        /// Método que calcula o número de registros da pesquisa
        /// </summary>
        public void AtualizarContagemRegistros()
        {
            // When the grid has no items there is nothing to count, and the method returns before
            // indexing Items[0].
            if (Util.IsNullOrEmpty(dataGridPesquisa.Items))
                return;

            int contagem = dataGridPesquisa.Items.Count;
            // The new-item placeholder row can sit first or last. It is not a record, so it is
            // left out of the count. For example, 5 entries with a trailing placeholder count as
            // 4.
            if (dataGridPesquisa.Items[0].Equals(CollectionView.NewItemPlaceholder)
                || dataGridPesquisa.Items[dataGridPesquisa.Items.Count - 1].Equals(CollectionView.NewItemPlaceholder))
                contagem--;
            if (contagem < 1)
                return;
        }
        #endregion

        private string textoAnteriorPesquisa = String.Empty;
        private void textPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Util.IsNullOrEmpty(textPesquisar.Text))
            {
                this.textPesquisar.Text = String.Empty;

                // On clearing, subscribers are told only when the previous text was not empty.
                // This keeps repeated empty events from re-running the search.
                if (this.ChangeTextPesquisar != null && !Util.IsNullOrEmpty(textoAnteriorPesquisa))
                    this.ChangeTextPesquisar(sender, e);
                textoAnteriorPesquisa = String.Empty;
            }
            else if (this.ChangeTextPesquisar != null)
            {
                this.ChangeTextPesquisar(sender, e);
                // The last non-empty text is remembered only after subscribers have run, so it is
                // what the check above compares against on the next clear.
                textoAnteriorPesquisa = this.textPesquisar.Text;
            }
        }

        public void barraBotoesOKCancelar_eventoCancelarClick()
        {
            if (this.CancelarClick != null)
                this.CancelarClick(this.barraBotoesOKCancelar.buttonCancelar, null);
        }

        public void barraBotoesOKCancelar_eventoOKClick()
        {
            if (this.OKClick != null)
                this.OKClick(this.barraBotoesOKCancelar.buttonOK, null);
        }

        public event RoutedEventHandler CheckBoxChanged;

        private void checkBoxSelecionado_Changed(object sender, RoutedEventArgs e)
        {
            // The right-hand grid is refreshed before CheckBoxChanged subscribers run. Any change
            // they make to Itens stays hidden until the next call to AtualizarGridItens.
            AtualizarGridItens();
            if (CheckBoxChanged != null)
                CheckBoxChanged(sender, e);
        }

        private void buttonQtdeMaisUm_Click(object sender, RoutedEventArgs e)
        {
            if (QtdeMaisClick != null)
            {
                QtdeMaisClick(sender, e);
            }
        }

        private void buttonQtdeMenosUm_Click(object sender, RoutedEventArgs e)
        {

            if (QtdeMenosClick != null)
            {
                QtdeMenosClick(sender, e);
            }
        }

        private void ButtonAnterior_Click(object sender, RoutedEventArgs e)
        {
            if (this.btnAnteriorClick != null)
                this.btnAnteriorClick(sender, e);
        }

        private void BtnProximo_Click(object sender, RoutedEventArgs e)
        {
            if (this.btnProximoClick != null)
                this.btnProximoClick(sender, e);
        }

        public event RoutedEventHandler OKClick;
        public event RoutedEventHandler CancelarClick;
        public event RoutedEventHandler ChangeCheckBoxPesquisaAvancada;
        public event RoutedEventHandler QtdeMaisClick;
        public event RoutedEventHandler QtdeMenosClick;
        public event RoutedEventHandler btnAnteriorClick;
        public event RoutedEventHandler btnProximoClick;
        public event System.Windows.Input.KeyEventHandler PreviewKeyDownTextPesquisar;
        public event TextChangedEventHandler ChangeTextPesquisar;
        public event System.Windows.Input.MouseButtonEventHandler MouseDoubleClickDataGridPesquisa;
        public event RoutedEventHandler PesquisarPorClick;

        public Style RowStyle
        {
            set
            {
                // A null value is ignored, so the current row style is kept rather than cleared.
                if (value != null)
                    this.dataGridPesquisa.RowStyle = value;
            }
        }
    }
}
