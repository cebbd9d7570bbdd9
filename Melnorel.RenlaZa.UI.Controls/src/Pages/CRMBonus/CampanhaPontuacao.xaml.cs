/*
 * Page that lists scoring campaigns, shows the promotion total for the chosen one and raises
 * EventoOKClick on confirmation. The constructor stores the campaigns, using an empty list when
 * null, and the special-campaign total, then hooks Loaded. On load, the special-campaign grid and
 * separator are shown only when there is at least one campaign and a positive total, and
 * SelecionarOpcao fills the list and selects the first entry. The selection handler matches the
 * list position to a campaign's Index and displays its value plus the special total. F4 or OK
 * confirm only when an entry is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data.APIs.CRMBonus;
using static Melnorel.RenlaZa.Data.CacheDados;

namespace Melnorel.RenlaZa.UI.Pages.CRMBonus
{
    public partial class CampanhaPontuacao : Page
    {
        public event BotoesOKCancelar.DelegateEventoOKClick EventoOKClick;

        public IEnumerable<CampanhasItem> CampanhasPontuacao { get; set; }

        public double TotalCampanhaEspecialAtiva { get; set; }

        /// <summary>
        /// C2 uses the current culture's currency symbol with two decimals.
        /// </summary>
        public string TotalCampanhaEspecialAtivaFormatado => TotalCampanhaEspecialAtiva.ToString("C2");

        /// <summary>
        /// Matches the campaign's Index property to the list position, so it finds the right
        /// campaign only when each Index equals the row it was added at; with no selection
        /// SelectedIndex is -1, and the result is null unless a campaign has Index -1.
        /// </summary>
        public CampanhasItem ItemSelecionado => CampanhasPontuacao?.FirstOrDefault(x => x.Index == listBoxOpcoes.SelectedIndex);

        #region [ Construtores ]

        public CampanhaPontuacao(IEnumerable<CampanhasItem> campanhasPontuacao, double totalCampanhaEspecialAtiva)
        {
            // Replacing null with an empty list keeps the later enumeration and Count() from
            // throwing.
            CampanhasPontuacao = campanhasPontuacao ?? new List<CampanhasItem>();
            TotalCampanhaEspecialAtiva = totalCampanhaEspecialAtiva;

            InitializeComponent();

            // Binding to itself lets bindings in the page's markup read this page's properties,
            // such as the formatted total.
            DataContext = this;

            Loaded += CampanhaPontuacao_Loaded;
        }

        #endregion

        #region " Eventos Load e Unload do UserControl "

        private void CampanhaPontuacao_Loaded(object sender, RoutedEventArgs e)
        {
            // Example: two campaigns with a total of 0 collapse the grid and separator, while two
            // campaigns with 5.00 show both.
            var visibility = CampanhasPontuacao != null && CampanhasPontuacao.Count() > 0 && TotalCampanhaEspecialAtiva > 0 ? Visibility.Visible : Visibility.Collapsed;

            //grid referente a campanha especial
            gridCampanhaEspecial.Visibility = visibility;

            //separador visual
            separador.Visibility = visibility;

            SelecionarOpcao();

            InvalidateVisual();

            UpdateLayout();
        }

        #endregion

        #region " Eventos teclado "

        public void TratarTeclaAtalho(KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)    
                {
                    case Key.F4:
                        BtnOK_Click(btnOK, e);
                        e.Handled = true;
                        break;
                }
            } 
        }

        #endregion

        #region " Métodos internos "

        /// <summary>
        /// Adds one ListBoxItem per campaign on every call without clearing the list first, so
        /// entries accumulate if it runs more than once.
        /// </summary>
        public void SelecionarOpcao()
        {
            #region " Preenche opções na tela "

            if (CampanhasPontuacao != null)
                foreach (var campanha in CampanhasPontuacao)
                    listBoxOpcoes.Items.Add(new ListBoxItem { Content = campanha.Descricao });

            #endregion

            #region " Seleciona opção "

            if (listBoxOpcoes.Items.Count > 0)
            {
                var item = (ListBoxItem)listBoxOpcoes.Items[(0)];

                // Setting SelectedIndex raises SelectionChanged, which fills the promotion total
                // for the first campaign before the user does anything.
                listBoxOpcoes.SelectedIndex = 0;
                listBoxOpcoes.SelectedItem = item;

                item.IsSelected = true;

                FocusHelper.Focus(item);
            }

            #endregion
        }

        #endregion

        #region " Eventos dos botões "

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list SelectedIndex stays -1, so OK only shows the message and
            // EventoOKClick is not raised.
            if (listBoxOpcoes.SelectedIndex < 0)
            {
                ComunicacaoUsuario.ApresentarMensagemOKApenasESC("Selecione uma opção da lista.");
            }
            else
                EventoOKClick?.Invoke();
        }

        private void ListBoxOpcoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = ItemSelecionado;
            if (item != null)
            {
                // The sum is passed to Util.TruncarValor with 2 decimals; for example, a campaign
                // value of 10 plus a special total of 2.5 gives 12.5, shown as 12.50 in currency
                // format.
                var valor = Util.TruncarValor(item.Valor + TotalCampanhaEspecialAtiva, 2);
                txtTotalPromocao.Text = valor.ToString("C2");
            }
        }

        #endregion
    }
}
