/*
 * Runs a modal wizard that steps through the combo's variable groups, one group at a time, letting
 * the operator set per-product quantities until each group's total equals its required count. The
 * constructor builds the grid columns and wires the screen events. It also seeds the summary list
 * (TelaPesquisa.Itens) with the products of the fixed groups. Executar then shows the first group.
 * The grid rows wrap the group's own ComboGrupoItem objects, so the plus and minus handlers change
 * the combo directly and mirror each change into the summary list. indexGrupo is shared state: it
 * indexes GruposVariaveis() and drives display, validation and navigation, and OK validates every
 * variable group in order before closing with a true result.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using VerticalAlignment = System.Windows.VerticalAlignment;
using ComboMix = Melnorel.RenlaZa.Data.ComboMix;

namespace Melnorel.RenlaZa.UI
{
	public partial class PesquisaGrupoComboMix : BaseWindow
	{
		/// <summary>
		/// Set to -1 when the dialog closes through OK or cancel; otherwise it holds the index
		/// picked in the "Pesquisar por..." list.
		/// </summary>
		public int OpcaoPesquisaPorOutroCriterio { get; set; }
		private TelaPesquisaGrupoComboMix TelaPesquisa { get { return telaPesquisa; } }
        /// <summary>
        /// Returns the row list of the group on screen; ShowCurrentGroup replaces that list on
        /// every group change, so a reference taken earlier keeps the old group's rows.
        /// </summary>
        public List<ItemGridSelecaoListagem> ListaDados { get { return listaPreCarregada; } }

        /// <summary>
        /// Column order matters: pesquisar reads entries 0 and 1 as the two searchable fields.
        /// </summary>
        private IList<ColunaResultadoPesquisa> listaCampos = null;
        private List<ItemGridSelecaoListagem> listaPreCarregada = null;
        private List<string> opcoesPesquisarPorOutrosCriterios = null;

	    private int _indiceColunaPesquisa = 0;

        private bool selectLastItem = false;
        private bool multiplaSelecao = false;
	    private bool exibiuInformacoesCliente = false;
	    private string ordem;
        private ComboMix comboMix;
        /// <summary>
        /// Position within GruposVariaveis(), not within comboMix.Grupos; kept between 0 and the
        /// variable-group count minus one by NextGrupo and BackwardGrupo.
        /// </summary>
        private int indexGrupo = 0;

	    /// <summary>
	    /// Debounce interval in milliseconds for the search box; the filter runs only after typing
	    /// has paused this long.
	    /// </summary>
	    private int delay = 500; // Default: 500 ms
        private Timer delayTimer;

		public PesquisaGrupoComboMix(
            ComboMix ComboMix)
		{
			InitializeComponent();
			headerTitulo.Header = ComboMix.Descricao;
            multiplaSelecao = false;
            this.comboMix = ComboMix;

		    var colunasPesquisa = new List<ColunaResultadoPesquisa>
		    {
		        new ColunaResultadoPesquisa("Produto.Id", "Código", 50, TiposCampoPesquisa.Inteiro, null, false, true,
		            HorizontalAlignment.Right),
		        new ColunaResultadoPesquisa("Produto.Descricao", "Descrição", 300, TiposCampoPesquisa.Texto, null, true,
		            true, HorizontalAlignment.Left),
		        new ColunaResultadoPesquisa("Quantidade", "Qtde", 50, TiposCampoPesquisa.Inteiro, null, false, true,
		            HorizontalAlignment.Right)
		    };

		    delayTimer = new Timer(delay);
		    delayTimer.Elapsed += delayTimer_Elapsed;

            if (multiplaSelecao)
            {
                TelaPesquisa.DataGrid.Columns[0].Visibility = Visibility.Visible;
            }

            listaPreCarregada = new List<ItemGridSelecaoListagem>();
            List<object> preCarregada = null;
            if (listaPreCarregada != null && listaPreCarregada.Count > 0)
                preCarregada = listaPreCarregada.Cast<Object>().ToList();

            DataGridBoundColumn c;
            if (preCarregada != null && preCarregada.Count > 0)
            {
                foreach (var pc in preCarregada)
                    listaPreCarregada.Add(new ItemGridSelecaoListagem() { Objeto = pc, Selecionado = false });
            }
            listaCampos = colunasPesquisa;
            ordem = "Descricao";
            c = null;
            foreach (ColunaResultadoPesquisa campo in colunasPesquisa)
            {
                if (!campo.ExibirNaLista)
                {
                    continue;
                }
                // Rows are ItemGridSelecaoListagem wrappers, so every path goes through Objeto,
                // e.g. "Objeto.Produto.Id"; only editable columns write back to the object.
                var binding = new Binding("Objeto." + campo.NomeFisico)
                {
                    Mode = campo.Tipo == TiposCampoPesquisa.Editavel ? BindingMode.TwoWay : BindingMode.OneWay
                };

                // Ajustando alguns detalhes para cada coluna
                switch (campo.Tipo)
                {
                    case TiposCampoPesquisa.Inteiro:
                        c = new DataGridTextColumn();
                        c.ElementStyle = new Style();
                        c.ElementStyle.TargetType = typeof(TextBlock);
                        c.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                        c.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                        binding.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.Texto:
                        c = new DataGridTextColumn();
                        break;
                    case TiposCampoPesquisa.DataHoraSegundos:
                        c = new DataGridTextColumn();
                        binding.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.DataHoraMinutos:
                        c = new DataGridTextColumn();
                        binding.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.Intervalo:
                        c = new DataGridTextColumn();
                        binding.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.Logica:
                        c = new DataGridCheckBoxColumn();
                        c.ElementStyle = new Style();
                        c.ElementStyle.TargetType = typeof(CheckBox);
                        c.ElementStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
                        c.ElementStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center));
                        c.ElementStyle.Setters.Add(new Setter(IsHitTestVisibleProperty, false));
                        c.ElementStyle.Setters.Add(new Setter(FocusableProperty, false));
                        c.ElementStyle.Setters.Add(new Setter(IsTabStopProperty, false));
                        break;
                    case TiposCampoPesquisa.Decimal:
                        c = new DataGridTextColumn();
                        c.ElementStyle = new Style();
                        c.ElementStyle.TargetType = typeof(TextBlock);
                        c.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                        c.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                        // Decimal places default to 2 when the column gives none: CasasDecimais 0
                        // gives format "0.00", and 3 gives "0.000".
                        int CasasDecimaisFormat = 2;
                        if (campo.CasasDecimais > 0)
                            CasasDecimaisFormat = campo.CasasDecimais;
                        binding.StringFormat = "0." + new String('0', CasasDecimaisFormat);
                        binding.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.Editavel:
                        c = new DataGridNumericColumn();
                        c.ElementStyle = new Style();
                        c.ElementStyle.TargetType = typeof(TextBlock);
                        c.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                        c.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                        binding.ConverterCulture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    default:
                        c = new DataGridTextColumn();
                        break;
                }

                c.MinWidth = campo.LarguraMinima;
                // Star widths share the spare space, with an editable column taking twice the
                // share of any other column.
                c.Width = new DataGridLength(campo.Tipo == TiposCampoPesquisa.Editavel ? 2 : 1, DataGridLengthUnitType.Star);
                if (campo.LarguraMaxima > 0)
                    c.MaxWidth = campo.LarguraMaxima;
                c.Binding = binding;
                c.Header = campo.Descricao;
                c.IsReadOnly = campo.Tipo != TiposCampoPesquisa.Editavel;
                TelaPesquisa.DataGrid.Columns.Add(c);
            }

            // Fixed groups are not shown as steps, but their products are listed in the summary
            // with their set quantities. Matching is by product Id, and the quantity is assigned
            // rather than added, so a product in two fixed groups shows the later group's
            // quantity.
            _indiceColunaPesquisa = 1;
            
			TelaPesquisa.OKClick += telaPesquisa_OKClick;
			TelaPesquisa.CancelarClick += telaPesquisa_CancelarClick;
			TelaPesquisa.ChangeCheckBoxPesquisaAvancada += telaPesquisa_CheckBoxPesquisaAvancadaChange;

			viewBoxPesquisa.PreviewKeyDown += TratarAtalhoLocal;
			TelaPesquisa.PreviewKeyDownTextPesquisar += textPesquisar_PreviewKeyDown;
			TelaPesquisa.ChangeTextPesquisar += telaPesquisa_ChangeTextPesquisar;
			TelaPesquisa.MouseDoubleClickDataGridPesquisa += dataGridPesquisa_MouseDoubleClick;

			TelaPesquisa.btnAnteriorClick += telaPesquisa_btnAnteriorClick;
			TelaPesquisa.btnProximoClick += telaPesquisa_btnProximoClick;
			TelaPesquisa.QtdeMenosClick += QtdeMenosClick;
			TelaPesquisa.QtdeMaisClick += QtdeMaisClick;

			foreach (var grupo in comboMix.Grupos)
			{
				if (!grupo.GrupoVariavel)
					foreach (var produtoCombo in grupo.Itens)
					{
						var itensOrdered = TelaPesquisa.Itens.Where(p => p.Id == produtoCombo.ProdutoId);
						var produtoComboMix = itensOrdered.FirstOrDefault();
						if (produtoComboMix == null)
						{
							produtoComboMix = new DadosProdutoComboMix()
							{
								Id = produtoCombo.ProdutoId,
								Descricao = produtoCombo.Produto.Descricao
							};
							TelaPesquisa.Itens.Add(produtoComboMix);
						}

						produtoComboMix.Quantidade = produtoCombo.Quantidade;
					}
			}

			// RefreshScreen indexes GruposVariaveis()[0], so the combo must have at least one
			// variable group or construction throws.
			this.TelaPesquisa.AtualizarGridItens();
			RefreshScreen();
            this.TelaPesquisa.FocusTextPesquisar();
        }

		private void telaPesquisa_btnProximoClick(object sender, RoutedEventArgs e)
		{
			NextGrupo();
		}

		private void telaPesquisa_btnAnteriorClick(object sender, RoutedEventArgs e)
		{
			BackwardGrupo();
		}

		/// <summary>
		/// Lowers the selected row's quantity by one, never below zero. At zero the product leaves
		/// the summary list; otherwise the summary entry takes the new quantity. The summary entry
		/// must already exist when the quantity stays above zero.
		/// </summary>
		private void QtdeMenosClick(object sender, RoutedEventArgs e)
		{
			if (TelaPesquisa.DataGrid.SelectedItem != null)
			{
				var itemSelecionado = (ItemGridSelecaoListagem)TelaPesquisa.DataGrid.SelectedItem;
				var Quantidade = ((ComboGrupoItem)itemSelecionado.Objeto).Quantidade;
				((ComboGrupoItem)itemSelecionado.Objeto).Quantidade = Math.Max(Quantidade - 1, 0);
				TelaPesquisa.DataGrid.Items.Refresh();

				// Captured into a local so the lambdas below compare against a fixed Id.
				int? ProdutoId = ((ComboGrupoItem)itemSelecionado.Objeto).ProdutoId;
				if (((ComboGrupoItem)itemSelecionado.Objeto).Quantidade == 0)
				{
					if (!comboMix.Grupos.Any(g => g.Itens.Any(p => p.ProdutoId == ProdutoId && p.Quantidade > 0)))
						TelaPesquisa.Itens.Remove(TelaPesquisa.Itens.Where(p => p.Id == ProdutoId).FirstOrDefault());
				}
				else
				{
					var produtoComboMix = TelaPesquisa.Itens.Where(p => p.Id == ProdutoId).FirstOrDefault();
					if (produtoComboMix == null)
					{
						produtoComboMix = new DadosProdutoComboMix()
						{
							Id = ((ComboGrupoItem)itemSelecionado.Objeto).ProdutoId,
							Descricao = ((ComboGrupoItem)itemSelecionado.Objeto).Produto.Descricao
						};
						TelaPesquisa.Itens.Add(produtoComboMix);
					}
					produtoComboMix.Quantidade = ((ComboGrupoItem)itemSelecionado.Objeto).Quantidade;
				}

				this.TelaPesquisa.AtualizarGridItens();
				RefreshScreen();
			}
		}

		/// <summary>
		/// Raises the selected row's quantity by one, unless that would push the group's total past
		/// its required count.
		/// </summary>
		void QtdeMaisClick(object sender, RoutedEventArgs e)
		{
			if (TelaPesquisa.DataGrid.SelectedItem != null)
			{
				var grupo = GruposVariaveis()[indexGrupo];
				var Quantidade = grupo.Itens.Sum(p => p.Quantidade);
				// Example: a group requiring 2 that already totals 2 fails the check, since 2 < 3,
				// and shows the message; at a total of 1 it passes, since 2 < 2 is false.
				if (grupo.Quantidade < Quantidade + 1)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Quantidade de produtos não permitido.");
					TelaPesquisa.TextPesquisar.Focus();
					return;
				}

				var itemSelecionado = (ItemGridSelecaoListagem)TelaPesquisa.DataGrid.SelectedItem;
				var novaQuantidade = ((ComboGrupoItem)(itemSelecionado.Objeto)).Quantidade + 1;
				((ComboGrupoItem)(itemSelecionado.Objeto)).Quantidade = novaQuantidade;
				TelaPesquisa.DataGrid.Items.Refresh();

				var produtoCombo = (ComboGrupoItem)itemSelecionado.Objeto;
				var itensOrdered = TelaPesquisa.Itens.Where(p => p.Id == produtoCombo.ProdutoId);
				var produtoComboMix = itensOrdered.FirstOrDefault();
				// The first increment of a product not yet in the summary adds it there; later
				// increments only update its quantity.
				if (produtoComboMix == null)
				{
					produtoComboMix = new DadosProdutoComboMix()
					{
						Id = produtoCombo.ProdutoId,
						Descricao = produtoCombo.Produto.Descricao
					};
					TelaPesquisa.Itens.Add(produtoComboMix);
				}

				produtoComboMix.Quantidade = novaQuantidade;
				TelaPesquisa.AtualizarGridItens();
				RefreshScreen();
			}
		}

		/// <summary>
		/// Updates the instruction text, the step counter and the navigation buttons for
		/// indexGrupo. Example: index 1 of 3 groups shows "2 / 3" and enables both buttons. With a
		/// single group, both buttons are disabled.
		/// </summary>
		void RefreshScreen()
		{
			TelaPesquisa.TextBlockInstrucao.Text = GetDisplayGrupo();
			TelaPesquisa.TextBlockEtapaValue.Text = string.Format("{0} / {1}", indexGrupo + 1, GruposVariaveis().Count());

			TelaPesquisa.ButtonAnterior.IsEnabled = true;
			TelaPesquisa.ButtonProximo.IsEnabled = true;

			if (indexGrupo == 0)
			{
				TelaPesquisa.ButtonAnterior.IsEnabled = false;
			}
			if (indexGrupo == GruposVariaveis().Count - 1)
			{
				TelaPesquisa.ButtonProximo.IsEnabled = false;
			}

            TelaPesquisa.TextPesquisar.Focus();
        }

		public object ItemSelecionado { get; set; }
		public List<object> ItensSelecionados { get; set; }

		/// <summary>
		/// Rebuilt on every call, keeping comboMix.Grupos order, so an index into it is stable
		/// while the group list is unchanged.
		/// </summary>
		List<ComboGrupo> GruposVariaveis()
		{
			return comboMix.Grupos.Where(p => p.GrupoVariavel).ToList();
		}

		string GetDisplayGrupo()
		{
			var grupo = GruposVariaveis()[indexGrupo];

			// Shows how many have been chosen against how many are required, e.g. a group
			// requiring 3 with 2 chosen reads "Bebidas (2 de 3)".
			var msg = string.Format("{0} ({1} de {2})", grupo.Descricao, grupo.Itens.Sum(p => p.Quantidade), grupo.Quantidade);
			return msg;
		}

		/// <summary>
		/// Validates the group at indexGrupo. First it copies quantities from rows marked
		/// Selecionado into the group's matching items, then it requires the item total to equal
		/// grupo.Quantidade exactly. On failure it shows a message, selects the first row, returns
		/// focus to the search box and returns false. The caller decides whether to move on.
		/// </summary>
		bool AtualizaGrupo()
		{
			var grupo = GruposVariaveis()[indexGrupo];

			foreach (var item in listaPreCarregada)
			{
				if (item.Selecionado)
				{
					// Matched by ProdutoId; each selected row is expected to have a matching item
					// in the group.
					grupo.Itens.Where(
                        p => p.ProdutoId == ((ComboGrupoItem)item.Objeto).ProdutoId
                        ).FirstOrDefault().Quantidade = ((ComboGrupoItem)(item.Objeto)).Quantidade;
				}
			}

			var total = grupo.Itens.Sum(p => p.Quantidade);
			if (total < grupo.Quantidade)
			{
				// Example: a group requiring 3 with a total of 1 reports that 2 are still missing.
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Falta escolher {0} {1}.", grupo.Quantidade - total, grupo.Descricao));
				TelaPesquisa.DataGrid.SelectedIndex = 0;
                TelaPesquisa.TextPesquisar.Focus();
				return false;
			}
			if (total > grupo.Quantidade)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("A quantidade máxima para o {0} é de {1}", grupo.Descricao, grupo.Quantidade));
				TelaPesquisa.DataGrid.SelectedIndex = 0;
                TelaPesquisa.TextPesquisar.Focus();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Rebuilds the grid rows from the current group's items, one wrapper per item, all
		/// unselected. Because each wrapper holds the group's own item, grid edits change the combo
		/// itself.
		/// </summary>
		void ShowCurrentGroup()
		{
			listaPreCarregada = new List<ItemGridSelecaoListagem>();

			var grupo = GruposVariaveis()[indexGrupo];
			foreach (var produtoCombo in grupo.Itens)
			{
				listaPreCarregada.Add(new ItemGridSelecaoListagem()
				{
					Selecionado = false,
					Objeto = produtoCombo
				});
			}

			RefreshScreen();

			TelaPesquisa.DataGrid.ItemsSource = listaPreCarregada;
			// The refresh makes the grid re-read the new list before the first row is selected.
			TelaPesquisa.DataGrid.Items.Refresh();
			TelaPesquisa.DataGrid.SelectedIndex = 0;
		}

		/// <summary>
		/// Filters the visible rows by the text, matching either of the first two columns as
		/// uppercase substrings. Example: "COLA" or "cola" matches a description "Coca-Cola", and
		/// "12" matches code 123. An empty or whitespace-only text removes the filter.
		/// </summary>
		void pesquisar(string filtro)
		{
			if (filtro.IsNullOrTrimEmpty())
			{
				TelaPesquisa.DataGrid.Items.Filter = null;
			}
			else
			{
				filtro = filtro ?? string.Empty;
				var pesquisador = new PropertyReflector();
				var filtroUpper = filtro.ToUpper();
				TelaPesquisa.DataGrid.Items.Filter = item =>
				{
					var codigoObj = pesquisador.GetValue(item, "Objeto." + listaCampos[0].NomeFisico);
					var descricaoObj = pesquisador.GetValue(item, "Objeto." + listaCampos[1].NomeFisico);
					var codigo = (descricaoObj ?? string.Empty).ToString().ToUpper();
					var descricao = (codigoObj ?? string.Empty).ToString().ToUpper();
					return (codigo.Contains(filtroUpper) || descricao.Contains(filtroUpper));
				};
			}

			// Selection is moved only while the window is shown, so the call from Executar before
			// ShowDialog leaves selection alone.
			if (IsVisible)
			{
				if (listaPreCarregada.Count > 0)
				{
					TelaPesquisa.DataGrid.SelectedIndex = 0;
					if (TelaPesquisa.DataGrid.SelectedItem != null) TelaPesquisa.DataGrid.ScrollIntoView(TelaPesquisa.DataGrid.SelectedItem);
				}
			}
			TelaPesquisa.AtualizarContagemRegistros();
		}

		/// <summary>
		/// Entry point for callers: it sets the sort, shows the first group with no filter and
		/// opens the window modally. It returns true only when OK validated every group; a cancel,
		/// or a close that leaves DialogResult unset, yields false.
		/// </summary>
		public bool Executar()
		{
			if (!ordem.IsNullOrTrimEmpty())
			{
			    TelaPesquisa.DataGrid.Items.SortDescriptions.Clear();
				TelaPesquisa.DataGrid.Items.SortDescriptions.Add(
					new SortDescription("Objeto.Produto." + ordem, ListSortDirection.Ascending));
			}

			ShowCurrentGroup();
			pesquisar(string.Empty);
			Owner = UIFunctions.ObterJanelaAtiva();
			return ShowDialog().GetValueOrDefault();
		}

		/// <summary>
		/// Moving forward requires the current group to be complete; otherwise the operator stays
		/// on it with the message from AtualizaGrupo. The index is clamped, so with 3 groups, index
		/// 2 stays 2.
		/// </summary>
		void NextGrupo()
		{
			if (!AtualizaGrupo())
			{
				return;
			}

			indexGrupo = Math.Min(indexGrupo + 1, comboMix.Grupos.Where(p => p.GrupoVariavel).Count() - 1);
			ShowCurrentGroup();
			this.TelaPesquisa.DataGrid.Focus();
			TelaPesquisa.DataGrid.SelectedIndex = 0;
		}

		/// <summary>
		/// Moving back does no validation, so an incomplete group can be left in that direction;
		/// the index never goes below 0.
		/// </summary>
		void BackwardGrupo()
		{
			indexGrupo = Math.Max(indexGrupo - 1, 0);
			ShowCurrentGroup();
            this.TelaPesquisa.DataGrid.Focus();
			TelaPesquisa.DataGrid.SelectedIndex = 0;
		}

		/// <summary>
		/// AtualizaGrupo reads indexGrupo, so the loop points it at each group in turn. The message
		/// names the first incomplete group, but the screen then returns to the group that was on
		/// screen before OK.
		/// </summary>
		void telaPesquisa_OKClick(object sender, RoutedEventArgs e)
		{
			int indexGrupoAnterior = indexGrupo;
			indexGrupo = 0;
			foreach (var grupo in GruposVariaveis())
			{
				if (!AtualizaGrupo())
				{
					indexGrupo = indexGrupoAnterior;
					ShowCurrentGroup();
					return;
				}

				indexGrupo++;
			}

			OpcaoPesquisaPorOutroCriterio = -1;
			DialogResult = true;
			Close();
		}

		/// <summary>
		/// Asks for confirmation only when some quantity has already been chosen in a variable
		/// group; with nothing chosen, cancel closes at once. The event args are unused, which lets
		/// the Alt+F4 path pass null.
		/// </summary>
		void telaPesquisa_CancelarClick(object sender, RoutedEventArgs e)
		{
			var quantidade = comboMix.Grupos.Where(p => p.GrupoVariavel).Sum(p => p.Itens.Sum(s => s.Quantidade));

			var msg = comboMix.Descricao + "\r\n\r\n" +
				"Ao cancelar, todas informações já preenchidas do combo serão perdidas!\r\n\r\nDeseja realmente cancelar?";

			if (quantidade != 0 && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg, TiposMensagem.Pergunta))
			{
				return;
			}

			OpcaoPesquisaPorOutroCriterio = -1;
			ItemSelecionado = null;
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Dims this window while the option list is open and restores the previous opacity
		/// afterwards. A negative result means nothing was picked. Setting DialogResult on a window
		/// shown with ShowDialog closes it with a false result.
		/// </summary>
		void telaPesquisa_PesquisarPorClick(object sender, RoutedEventArgs e)
		{
			var lista = new ListaOpcoes("Pesquisar por...", opcoesPesquisarPorOutrosCriterios);
			var owner = Opacity;
			Opacity = 0.6;
			lista.Owner = UIFunctions.ObterJanelaAtiva();
			lista.ShowDialog();
			Opacity = owner;

			if (lista.OpcaoSelecionada < 0)
				return;

			OpcaoPesquisaPorOutroCriterio = lista.OpcaoSelecionada;
			ItemSelecionado = null;
			DialogResult = false;
		}

		/// <summary>
		/// Attached to the viewbox, so it sees keys from anywhere inside the screen. PageUp and
		/// PageDown respect the button states, so they follow the same limits as the buttons. The
		/// numeric keypad + and - keys are consumed here, so they change quantities instead of
		/// typing into the search box.
		/// </summary>
		void TratarAtalhoLocal(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.PageUp:
					e.Handled = true;
					if (TelaPesquisa.ButtonAnterior.IsEnabled)
						BackwardGrupo();
					break;
				case Key.PageDown:
					e.Handled = true;
					if (TelaPesquisa.ButtonProximo.IsEnabled)
						NextGrupo();
					break;
				case Key.Add:
					e.Handled = true;
					QtdeMaisClick(this, e);
					break;
				case Key.Subtract:
					e.Handled = true;
					QtdeMenosClick(this, e);
					break;
			}
		}

        /// <summary>
        /// The window's own preview handler runs first and already consumes Enter when a row is
        /// selected, so this branch mostly sees Enter with no selection.
        /// </summary>
        void textPesquisar_PreviewKeyDown(object sender, KeyEventArgs e)
        {
		    if (exibiuInformacoesCliente)
		        return;

			if ((e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None) ||
				(e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None))
			{
				e.Handled = true;

			    // The pending debounced search is stopped so it does not run a second time right
			    // after this immediate one.
			    delayTimer.Enabled = false;
			    if (TelaPesquisa.DataGrid.SelectedItem != null)
			    {
			        TelaPesquisa.barraBotoesOKCancelar_eventoOKClick();
			    }
			    else
			    {
			        pesquisar(TelaPesquisa.TextPesquisar.Text);
			        delayTimer.Enabled = true;
			    }
			}
			else
			{
			    // Any other key is offered to the OK/Cancel bar's shortcut handling.
			    TelaPesquisa.BarraBotoesOkCancelar.TratarTeclaAtalho(e);
			}
		}

        void telaPesquisa_ChangeTextPesquisar(object sender, TextChangedEventArgs e)
        {
            // Intervalo de espera para pesquisa. Evita que o event TextChange seja disparado em todos os eventos de tecla.
            if (!delayTimer.Enabled)
                delayTimer.Enabled = true;
            else
            {
                // Turning the timer off and on restarts its countdown, so the search runs 500 ms
                // after the last keystroke. Typing "abc" quickly therefore filters once, not three
                // times.
                delayTimer.Enabled = false;
                delayTimer.Enabled = true;
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the filter, which touches
        /// WPF controls, is marshalled to the UI thread. The timer is disabled first because it
        /// would otherwise keep firing every interval.
        /// </summary>
        private void delayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.delayTimer.Enabled = false;
            // Opcional, fica mais legal a tela sendo atualizada num momento em que o usuário não está digitando no textbox.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { pesquisar(TelaPesquisa.TextPesquisar.Text); }));
        }

		/// <summary>
		/// As the window-level preview handler, this runs before the viewbox and search box
		/// handlers. That lets arrow, Home and End keys move the grid selection while typing focus
		/// stays in the search box.
		/// </summary>
		void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
            exibiuInformacoesCliente = false;
			// With Alt held, WPF reports the key in SystemKey, not Key; Alt+F4 goes through the
			// cancel confirmation instead of closing directly.
			if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
			{
				telaPesquisa_CancelarClick(this, null);
				e.Handled = true;
			}
			else if (!opcoesPesquisarPorOutrosCriterios.IsNullOrEmpty() && e.Key == Key.F6 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				telaPesquisa_PesquisarPorClick(this, new RoutedEventArgs());
				e.Handled = true;
			}
			else if (e.Key == Key.Down && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				if (TelaPesquisa.DataGrid.SelectedIndex < TelaPesquisa.DataGrid.Items.Count - 1)
					TelaPesquisa.DataGrid.SelectedIndex += 1;
				if (TelaPesquisa.DataGrid.SelectedItem != null)
					TelaPesquisa.DataGrid.ScrollIntoView(TelaPesquisa.DataGrid.SelectedItem);
				e.Handled = true;
			}
			else if (e.Key == Key.Up && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				if (TelaPesquisa.DataGrid.SelectedIndex > 0)
					TelaPesquisa.DataGrid.SelectedIndex -= 1;
				if (TelaPesquisa.DataGrid.SelectedItem != null)
					TelaPesquisa.DataGrid.ScrollIntoView(TelaPesquisa.DataGrid.SelectedItem);
				e.Handled = true;
			}
			else if (e.Key == Key.Home && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				TelaPesquisa.DataGrid.SelectedIndex = 0;
				if (TelaPesquisa.DataGrid.SelectedItem != null)
					TelaPesquisa.DataGrid.ScrollIntoView(TelaPesquisa.DataGrid.SelectedItem);
				e.Handled = true;
			}
			else if (e.Key == Key.End && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				// On an empty grid this sets -1, which clears the selection.
				TelaPesquisa.DataGrid.SelectedIndex = TelaPesquisa.DataGrid.Items.Count - 1;
				if (TelaPesquisa.DataGrid.SelectedItem != null)
					TelaPesquisa.DataGrid.ScrollIntoView(TelaPesquisa.DataGrid.SelectedItem);
				e.Handled = true;
			}
			else if (e.Key == Key.T && e.KeyboardDevice.Modifiers == ModifierKeys.Control && (multiplaSelecao))
			{
				foreach (ItemGridSelecaoListagem itemNaListagem in TelaPesquisa.DataGrid.Items)
					itemNaListagem.Selecionado = true;
				AtualizarQtdRegistrosSelecionados();
			}
			else if (e.Key == Key.L && e.KeyboardDevice.Modifiers == ModifierKeys.Control && (multiplaSelecao))
			{
				foreach (ItemGridSelecaoListagem itemNaListagem in TelaPesquisa.DataGrid.Items)
					itemNaListagem.Selecionado = false;
				AtualizarQtdRegistrosSelecionados();
			}
			else if (e.Key == Key.Space && e.KeyboardDevice.Modifiers == ModifierKeys.None
				&& TelaPesquisa.TextPesquisar.Text.Trim().IsNullOrEmpty() && (multiplaSelecao))
			{
				if (TelaPesquisa.DataGrid.SelectedItem != null)
				{
					var itemLinhaDatagrid = (ItemGridSelecaoListagem)TelaPesquisa.DataGrid.SelectedItem;
					if (itemLinhaDatagrid.Selecionado)
						itemLinhaDatagrid.Selecionado = false;
					else
						itemLinhaDatagrid.Selecionado = true;

					if (TelaPesquisa.DataGrid.SelectedIndex > -1 &&
						TelaPesquisa.DataGrid.SelectedIndex < TelaPesquisa.DataGrid.Items.Count - 1)
					{
						TelaPesquisa.DataGrid.SelectedIndex++;
						FocusHelper.Focus(UIFunctions.GetCell(TelaPesquisa.DataGrid,
							TelaPesquisa.DataGrid.SelectedIndex, 0));
					}
					FocusHelper.Focus(TelaPesquisa.TextPesquisar);

					AtualizarQtdRegistrosSelecionados();
				}
				e.Handled = true;
			}
			else if ((e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None ||
				e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None) &&
				TelaPesquisa.DataGrid.SelectedItem != null)
			{
				e.Handled = true;
				TelaPesquisa.barraBotoesOKCancelar_eventoOKClick();
			}
			else
			{
				// Unhandled keys move focus to the search box so that typed characters land there;
				// the key itself is not consumed.
				FocusHelper.Focus(TelaPesquisa.TextPesquisar);
			}
		}

		private void dataGridPesquisa_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			TelaPesquisa.barraBotoesOKCancelar_eventoOKClick();
		}

		/// <summary>
		/// Hides the progress indicator and selects a row. When the last row is wanted, the grid's
		/// new-item placeholder row is skipped.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Util.GerarLog(TiposLog.AVISO, "Terminou carregamento da tela de pesquisa");
			AguardarProgresso.Ocultar();
			if (this.TelaPesquisa.DataGrid.Items.Count > 0)
			{
				if (selectLastItem)
				{
					int indice = this.TelaPesquisa.DataGrid.Items.Count - 1;
					if (this.TelaPesquisa.DataGrid.Items[indice].Equals(CollectionView.NewItemPlaceholder))
						indice--;

					this.TelaPesquisa.DataGrid.SelectedIndex = indice;
				}
				else
					this.TelaPesquisa.DataGrid.SelectedIndex = 0;
			}

			Activate();
		}

		private void Window_Activated(object sender, EventArgs e)
		{
		}

		private void Window_Deactivated(object sender, EventArgs e)
		{
		}

		private void telaPesquisa_CheckBoxPesquisaAvancadaChange(object sender, RoutedEventArgs e)
		{
			pesquisar(this.TelaPesquisa.TextPesquisar.Text);
            this.TelaPesquisa.FocusTextPesquisar();
		}

		/// <summary>
		/// Counts the current group's rows marked Selecionado when multiple selection is on.
		/// </summary>
		private void AtualizarQtdRegistrosSelecionados()
		{
			if (multiplaSelecao)
			{
				int qtdRegistrosSelecionados = listaPreCarregada.Where(i => i.Selecionado).Count();
			}
		}

        /// <summary>
        /// Used for editable columns; it adds nothing of its own to the text column, but its type
        /// tells those columns apart.
        /// </summary>
        public class DataGridNumericColumn : DataGridTextColumn
        {
            public DataGridNumericColumn() : base()
            {
            }
        }
    }
}
