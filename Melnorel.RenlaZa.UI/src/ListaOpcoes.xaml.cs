/*
 * Shows a modal list of string options inside a TelaListaOpcoes and reports the operator's choice
 * through OpcaoSelecionada as a zero-based index. The constructor wires the control's
 * OpcaoSelecionada event, then loads the options and preselects one; the event handler stores the
 * index and closes the window. Window_PreviewKeyDown moves the selection with the arrow keys,
 * sends Enter, Return or F4 to OK and Escape to Cancel, closes with -1 on Alt+F4, and swallows F10
 * and a lone Alt.
 */
using Melnorel.RenlaZa;
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for ListaOpcoes.xaml
	/// </summary>
	public partial class ListaOpcoes : BaseWindow
	{
		#region Construtores

		public ListaOpcoes(string titulo, List<string> opcoes, string textoInstrucao, int indiceOpcaoSelecionada)
		{
			this.InitializeComponent();

			this.headerTitulo.Header = titulo;

			this.telaListaOpcoes.OpcaoSelecionada += new TelaListaOpcoes.EventoOpcaoSelecionada(this.telaListaOpcoes_OpcaoSelecionada);
			this.telaListaOpcoes.TextoInstrucao = textoInstrucao;

			this.telaListaOpcoes.CarregarOpcoes(opcoes);
			this.telaListaOpcoes.SelecionarOpcao(indiceOpcaoSelecionada);
		}

		/// <summary>
		/// Defaults to no instruction text and the first option preselected.
		/// </summary>
		public ListaOpcoes(string titulo, List<string> opcoes)
			: this(titulo, opcoes, null, 0)
		{
		}

		private void telaListaOpcoes_OpcaoSelecionada(int indiceOpcao)
		{
			this.OpcaoSelecionada = indiceOpcao;
			this.Close();
		}

		#endregion

		#region Propriedades

		public int OpcaoSelecionada { get; set; }

		#endregion

		#region Eventos

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Down && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				// Adds 1 unless the last item is already selected, so Down stops at the end
				// instead of wrapping: with 5 items and index 4, the index stays 4.
				telaListaOpcoes.ListBox.SelectedIndex += telaListaOpcoes.ListBox.SelectedIndex >= telaListaOpcoes.ListBox.Items.Count - 1 ? 0 : 1;
				// The cast requires the list's items to be ListBoxItem instances.
				ListBoxItem queda = (ListBoxItem)telaListaOpcoes.ListBox.Items[telaListaOpcoes.ListBox.SelectedIndex];
				queda.IsSelected = true;

				FocusHelper.Focus(queda);
				telaListaOpcoes.ListBox.ScrollIntoView(telaListaOpcoes.ListBox.SelectedItem);

				e.Handled = true;
			}

			else if (e.Key == Key.Up && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				// Subtracts 1 unless the index is already 0, so Up stops at the top.
				telaListaOpcoes.ListBox.SelectedIndex -= telaListaOpcoes.ListBox.SelectedIndex <= 0 ? 0 : 1;
				ListBoxItem queda = (ListBoxItem)telaListaOpcoes.ListBox.Items[telaListaOpcoes.ListBox.SelectedIndex];
				queda.IsSelected = true;

				FocusHelper.Focus(queda);
				telaListaOpcoes.ListBox.ScrollIntoView(telaListaOpcoes.ListBox.SelectedItem);

				e.Handled = true;
			}
			else if ((e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.F4) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				this.telaListaOpcoes.acionarBotaoOK();
				e.Handled = true;
			}
			else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				this.telaListaOpcoes.acionarBotaoCancelar();
				e.Handled = true;
			}

			//Fecha a janela
			else if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
			{
				e.Handled = true;
				// -1 marks a window closed by Alt+F4 without any option chosen.
				this.OpcaoSelecionada = -1;
				this.Close();
				return;
			}

			// Bloqueia as teclas F10 e Alt pressionadas sozinhas
			if
				(
				(e.SystemKey == System.Windows.Input.Key.F10 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				||
				(e.SystemKey == System.Windows.Input.Key.LeftAlt && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
				)
			{
				e.Handled = true;
			}
		}

		#endregion
	}
}
