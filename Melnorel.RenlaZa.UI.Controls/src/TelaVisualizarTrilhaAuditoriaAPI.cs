/*
 * A WPF control that collects filters for an API audit trail search (integration type, date, HTTP
 * method and reference) and shows the results in a tree view. It runs no search itself: its close,
 * search and export buttons only raise public events. The host handles PesquisarClick by reading
 * the filter properties, running the query and assigning the results back through
 * ItensPesquisados. Both combo boxes are filled in the Loaded handler, so before loading the
 * filter getters return fallback values.
 */
using System.Linq;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para TelaVisualizarTrilhaAuditoriaAPI.xaml
    /// </summary>
    public partial class TelaVisualizarTrilhaAuditoriaAPI : System.Windows.Controls.UserControl
    {
        public Data.Enum.TiposApi TipoApi
        {
            get
            {
                // Before Loaded fills the combo it has no items, so the getter returns the enum
                // default instead of converting an empty selection.
                if (this.TipoIntegracaoComboBox.Items.Count > 0)
                {
                    return Util.ToEnum<Data.Enum.TiposApi>(System.Convert.ToInt32(this.TipoIntegracaoComboBox.SelectedValue));
                }

                return default(Data.Enum.TiposApi);
            }
        }

        /// <summary>
        /// With no date picked, today's date at midnight is used, so the filter is never empty.
        /// </summary>
        public System.DateTime Data => this.DataPicker.SelectedDate ?? System.DateTime.Now.Date;

        public string MetodoHttp
        {
            get
            {
                // The items are anonymous objects, so Descricao is read at runtime through
                // dynamic. For example, selecting the third item returns "POST".
                dynamic itemSelecionado = this.TipoRequisicaoComboBox.SelectedItem;

                if (itemSelecionado != null)
                {
                    return itemSelecionado.Descricao;
                }

                // "Todas" is also the text of the first list item, so the host gets the same value
                // whether nothing or "Todas" is selected.
                return "Todas";
            }
        }

        public string ReferenciaId => this.txtReferencia.Text;

        public System.Collections.Generic.List<Business.APIs.Base.ItemTrilhaAuditoriaAPI<object>> ItensPesquisados
        {
            get
            {
                // The setter stores a new sorted list, so this returns that copy rather than the
                // list that was assigned.
                return this.TrilhaTreeView.ItemsSource as System.Collections.Generic.List<Business.APIs.Base.ItemTrilhaAuditoriaAPI<object>>;
            }
            set
            {
                // Export is enabled only when there is at least one result. An empty list disables
                // it but is still bound.
                this.ExportarButton.IsEnabled = value != null && value.Count > 0;
                if (value != null)
                {
                    // Results are shown in ValorOrdenacao order. The caller's list is left
                    // unchanged because ToList makes a new one.
                    this.TrilhaTreeView.ItemsSource = value.OrderBy(x => x.ValorOrdenacao).ToList();
                }
                else
                {
                    this.TrilhaTreeView.ItemsSource = null;
                }
            }
        }

        public event System.Windows.RoutedEventHandler FecharClick;
        public event System.Windows.RoutedEventHandler PesquisarClick;
        public event System.Windows.RoutedEventHandler ExportarClick;

        public TelaVisualizarTrilhaAuditoriaAPI()
        {
            this.InitializeComponent();

            this.Loaded += this.telaVisualizarTrilhaAuditoriaAPI_Loaded;
        }

        private void telaVisualizarTrilhaAuditoriaAPI_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Collections.Generic.List<object> lstTiposIntegracao = Util.ObterValoresEnumParaComboBox<Data.Enum.TiposApi>();
            if (lstTiposIntegracao != null && lstTiposIntegracao.Count > 0)
            {
                // The first entry from the helper is removed so it cannot be chosen, and index 0
                // then selects the next value.
                lstTiposIntegracao.RemoveAt(0);
                this.TipoIntegracaoComboBox.ItemsSource = lstTiposIntegracao;
                this.TipoIntegracaoComboBox.DisplayMemberPath = "Descricao";
                this.TipoIntegracaoComboBox.SelectedValuePath = "Id";

                this.TipoIntegracaoComboBox.SelectedIndex = 0;
            }

            // Only Descricao is read back by MetodoHttp; the Id values just serve as
            // SelectedValuePath.
            System.Collections.Generic.List<object> lstTiposMetodoHttp = new System.Collections.Generic.List<object>()
            {
                new { Id = 1, Descricao = "Todas" },
                new { Id = 2, Descricao = "GET" },
                new { Id = 3, Descricao = "POST" },
                new { Id = 4, Descricao = "PUT" },
                new { Id = 5, Descricao = "DELETE" },
                new { Id = 6, Descricao = "PATCH" },
                new { Id = 7, Descricao = "HEAD" },
                new { Id = 8, Descricao = "OPTIONS" },
                new { Id = 9, Descricao = "CONNECT" },
                new { Id = 10, Descricao = "TRACE" }
            };
            this.TipoRequisicaoComboBox.ItemsSource = lstTiposMetodoHttp;
            this.TipoRequisicaoComboBox.DisplayMemberPath = "Descricao";
            this.TipoRequisicaoComboBox.SelectedValuePath = "Id";

            this.TipoRequisicaoComboBox.SelectedIndex = 0;
        }

        private void ButtonFechar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // With no subscriber the click does nothing.
            this.FecharClick?.Invoke(sender, e);
        }

        private void PesquisarButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.PesquisarClick?.Invoke(sender, e);
        }

        private void ExportarButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ExportarClick?.Invoke(sender, e);
        }

        private void TxtReferencia_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Editing and navigation keys always pass, so the field can still be corrected and
            // left with Tab.
            if (e.Key == System.Windows.Input.Key.Back || e.Key == System.Windows.Input.Key.Delete || e.Key == System.Windows.Input.Key.Tab || e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right)
            {
                e.Handled = false;
            }
            else
            {
                // Setting Handled to true blocks the key. Only top-row digits and numpad digits
                // reach the text box.
                e.Handled = (e.Key < System.Windows.Input.Key.D0 || e.Key > System.Windows.Input.Key.D9) && (e.Key < System.Windows.Input.Key.NumPad0 || e.Key > System.Windows.Input.Key.NumPad9);
            }
        }
    }
}
