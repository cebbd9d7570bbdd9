using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.UI;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaGridDigitacaoDados.xaml
    /// </summary>
    public partial class TelaGridDigitacaoDados : UserControl
    {
        public BotoesOKCancelar BarraBotoesOKCancelar
        {
            get { return this.barraBotoesOKCancelar; }
        }

        /// <summary>
        /// Objetos que serão manipulados da Grid (foi feito propriedade
        /// pois não chego a gerenciar internamente a lista depois de iniciar a edição,
        /// quem cria essa tela que gere a lista. Isso evita que eu faça várias sobrecargas
        /// com listas diferentes no método PrepararTela
        /// </summary>
        public IList ObjetosDadosInformados { get; set; }

        public TelaGridDigitacaoDados()
        {
            this.InitializeComponent();                       
        }

        /// <summary>
        /// Prepara a tela com as informações passadas no parâmetro
        /// </summary>
        /// <param name="textoInstrucao">Texto de instrução que a tela deve exibir</param>
        /// <param name="colunasGrid">coleção com as colunas que serão exibidas na grid</param>
        /// <param name="objetos">Coleção de objetos que serão exibidos na grid</param>
        public void PrepararTela(string textoInstrucao, List<ColunaGridDigitacaoDados> colunasGrid, IList objetos)
        {
            // Columns are only ever added here, never cleared, so a second call appends a second
            // set, and primeiraColunaEditavel keeps the column found on the first call.
            foreach (ColunaGridDigitacaoDados campo in colunasGrid)
            {
                GridColumn column = new GridColumn();
                column.FieldName = campo.Propriedade;
                column.Header = campo.Descricao;
                column.Width = campo.LarguraMinima;
                // AllowFocus and TabStop both follow Editavel, so read-only columns are skipped by
                // both the mouse and the Tab key.
                column.AllowFocus = campo.Editavel;
                column.TabStop = campo.Editavel;

                if (campo.TipoCampo == TiposCampoPesquisa.Inteiro || campo.TipoCampo == TiposCampoPesquisa.Inteiro64Bits)
                {
                    TextEditSettings numeroSettings 
                        = new TextEditSettings() { MaskType = DevExpress.Xpf.Editors.MaskType.Numeric, HorizontalContentAlignment = EditSettingsHorizontalAlignment.Right };

                    // Only integer fields get a numeric mask. For example, NumeroCasasDecimais = 2
                    // builds "###,##0.00;", shown with pt-BR separators as 1.234,56.
                    if (campo.NumeroCasasDecimais > 0)
                    {
                        numeroSettings.MaskUseAsDisplayFormat = true;
                        numeroSettings.Mask = "###,##0." + new string('0', campo.NumeroCasasDecimais) + ";";
                        numeroSettings.MaskCulture = new CultureInfo("pt-BR");
                    }
                    else
                    {
                        // With no decimals, only whole numbers can be typed.
                        numeroSettings.Mask = "##0;";
                    }      

                    column.EditSettings = numeroSettings;
                }

                this.gridControlDados.Columns.Add(column);

                // Only the first editable column is kept; AcertarFocoGrid moves to it.
                if (campo.Editavel && this.primeiraColunaEditavel == null)
                    this.primeiraColunaEditavel = column;
            }  

            this.textBlockInstrucao.Text = textoInstrucao;
            // The grid is bound to the caller's own list, so edits land directly in those objects.
            this.ObjetosDadosInformados = objetos;
            this.gridControlDados.ItemsSource = this.ObjetosDadosInformados;
        }

        /// <summary>
        /// Quando o foco entra na tela, esse método é chamado
        /// para ir direto para a primeira linha / célula editável
        /// </summary>
        public void AcertarFocoGrid()
        {
            // A negative handle means no row has focus, so the first row is taken.
            if (this.tableViewDados.FocusedRowHandle < 0)
                this.tableViewDados.FocusedRowHandle = 0;

            // The column is only set when none is focused, so the user's current column is kept
            // when the row changes.
            if(this.tableViewDados.FocusedColumn == null && this.primeiraColunaEditavel != null
                && this.primeiraColunaEditavel.AllowFocus)
                this.tableViewDados.FocusedColumn = this.primeiraColunaEditavel;

            this.tableViewDados.ShowEditor();
        }

        public void PostarAlteracaoGrid()
        {
            // Commits the value still in the open editor to the bound object; call it before
            // reading ObjetosDadosInformados.
            this.tableViewDados.PostEditor();
        }

        private GridColumn primeiraColunaEditavel = null;

        /// <summary>
        /// Every row change reopens the editor, so typing can continue on the new row right away.
        /// </summary>
        private void tableViewDados_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            this.AcertarFocoGrid();
        }
    }
}
