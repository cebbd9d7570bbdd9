using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for TelaTecladoNumericoComListaSelecao.xaml
	/// </summary>
	public partial class TelaTecladoNumericoComListaSelecao : UserControl
	{
		#region PROPRIEDADES PUBLICAS
		/// <summary>
		/// Quantidade máxima de dígitos aceitos; um valor menor que zero permite digitação sem limite.
		/// </summary>
		public int LimiteDigitos { get; set; }

		/// <summary>
		/// Frase inicial de "instrução" de digitação, diz para o usuário aquilo que deve digitar.
		/// </summary>
		public string FraseInstrucao { get; set; }

		/// <summary>
		/// Esta lista definirá o conteúdo da lista que estará a esquerda da tela de digitação e vai permitir que o usuário clique em um elemento e seu conteudo seja atribuído a propriedade para retorno na aplicação que a chamou.
		/// </summary>
		public List<string> ItensListaSugestao { get; set; }

		/// <summary>
		/// Guarda o inidice de qual elemento da propriedade ItensListaSugestao é o selecionado
		/// </summary>
		public int IndiceSelecionadoLista { get; set; }


		/// <summary>
		/// Conteúdo digitado pelo usuário
		/// </summary>
		public int NumeroDigitado { get; set; }
		#endregion



		/// <summary>
		/// Starts at -1; on a non-digit key, -1 is replaced by 0 so that the first item of the list
		/// gets selected.
		/// </summary>
		private int bkp_indiceSelecionadoLista = -1; //<--- utilizado para bkp quando o usuário remove os dígitos da caixa de digtaçã, mas quer selecionar um elemento da lista...
		private bool modoDigitacao = false;

		private string textoDigitado = string.Empty;


		/// <summary>
		/// Esta propriedade identifica se a digitação deverá ser encarada como uma digitação normal ou se é uma digitação da tela de loging, onde ao ser digitado o nr deve ser apresentado em forma de asterisco.
		/// </summary>
		public bool DigitacaoSenha { get { return digitacaoSenha; } set { digitacaoSenha = value; } }
		private bool digitacaoSenha = false;


		#region EVENTOS
		public event RoutedEventHandler OKClick;
		public event RoutedEventHandler CancelarClick;
		#endregion


		/// <summary>
		/// Monta a lista de opções a partir de ItensListaSugestao, resumindo cada item às suas duas primeiras palavras. Na digitação de senha a lista é ocultada e o teclado é centralizado.
		/// </summary>
		public void AcertarControlesTela()
		{
			// In password mode the list is never built, so listaOpcoes stays null and the grid is
			// hidden.
			if (this.digitacaoSenha == false)
			{
				this.listaOpcoes = new List<ItemGridSelecao>();
				int controle = -1;

				// ItensListaSugestao is set in the constructor; if a caller sets it to null, this
				// loop throws.
				foreach (String item in this.ItensListaSugestao)
				{
					controle += 1;

					//Se a painel com teclado teclado Inicial não exibe um layout de Login
					{
						String itemComp = item;
						// Only items with three or more space-separated words are cut to their
						// first two. Example: "12 Ana - - -" becomes "12 Ana", while "12 Ana" is
						// kept as it is.
						String[] parteItens = item.Split(' ');

						//Se a quantidade de palavras for maior que 2, o menu está no formato de Login com "-" representando os dígitos informados. 
						//Nesse caso eu quero pegar apenas os dois primeiros pares de valores e mostrar na lista de itens
						if (parteItens.Length > 2)
							itemComp = parteItens[0] + " " + parteItens[1];

						this.listaOpcoes.Add(new ItemGridSelecao() { Descricao = itemComp });
					}
				}

				this.dataGridListaSelecao.ItemsSource = this.listaOpcoes;
				this.dataGridListaSelecao.Visibility = Visibility.Visible;
			}
			else
			{
				this.dataGridListaSelecao.Visibility = Visibility.Collapsed;
				this.tecladoNumerico.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
			}
		}
		List<ItemGridSelecao> listaOpcoes;

		#region CONSTRUTOR
		public TelaTecladoNumericoComListaSelecao()
		{
			InitializeComponent();

			this.ItensListaSugestao = new List<string>();
		}

		#endregion


		/// <summary>
		/// Esta função faz uma varredura na tecla pressionada e decodifica em número o que deve ser apresentado pela rotina. 
		/// Obs: O retorno true significa que o tratamento da numeração foi feito com sucesso.
		/// </summary>
		/// <param name="tecla"></param>
		public bool TratarTeclaPressionada(Key tecla)
		{
			if (tecla == Key.Return || tecla == Key.Escape)
				return false; //<--- estas teclas não deve me interessar aqui 

			//EX: NumPad0 para 0


			string valorDigitado = string.Empty;
			bool acaoTratada = false;
			bool foiBackspace = false;

			switch (tecla)
			{
				case Key.D0:
				case Key.NumPad0:
					valorDigitado = "0";
					break;
				case Key.D1:
				case Key.NumPad1:
					valorDigitado = "1";
					break;
				case Key.D2:
				case Key.NumPad2:
					valorDigitado = "2";
					break;
				case Key.D3:
				case Key.NumPad3:
					valorDigitado = "3";
					break;
				case Key.D4:
				case Key.NumPad4:
					valorDigitado = "4";
					break;
				case Key.D5:
				case Key.NumPad5:
					valorDigitado = "5";
					break;
				case Key.D6:
				case Key.NumPad6:
					valorDigitado = "6";
					break;
				case Key.D7:
				case Key.NumPad7:
					valorDigitado = "7";
					break;
				case Key.D8:
				case Key.NumPad8:
					valorDigitado = "8";
					break;
				case Key.D9:
				case Key.NumPad9:
					valorDigitado = "9";
					break;
				case Key.Back:
					foiBackspace = true;
					break;
			}

			// Unlike the single keypad, this checks modoDigitacao and not the text length: before
			// any digit is typed, Backspace is swallowed with true.
			if (foiBackspace && this.modoDigitacao == false) //<--- Backspace não afeta na digitação quando nenhum valor foi digitado ainda por isso vou encerrar a rotina antes e ainda enviar true, para que os botões de atalho não capturem está tecla.
				return true;

			if (valorDigitado.Length > 0 || foiBackspace)
			{
				//Só devemos fazer as operações de atributos se o modo de digitação estiver desligado. A partir daí pode ou não estar fora dos limites, mas retiramos a quantidade possivel de digitações da frase de instrução
				if (this.modoDigitacao == false)
					this.prepararDigitacao();

				if (foiBackspace)
				{
					if (this.textoDigitado.Length > 0)
					{
						this.textoDigitado = this.textoDigitado.Remove(this.textoDigitado.Length - 1);
						if (this.textoDigitado.Length == 0)
							this.prepararMensagemInstrucao();
					}
				}
				else //<--- sempre concatenar antes de verificar se excede o limite de digitação. Desta forma irei computar o ultimo digito que o usuário pressiona
				{
					// The limit does not apply to the first digit of an entry, because
					// prepararDigitacao has already set modoDigitacao to true at that point.
					if (this.modoDigitacao == false || (LimiteDigitos < 0 || this.textoDigitado.Length < this.LimiteDigitos)) //<--- a propriedade LimiteDigitos sendo menor que zero representa que o usuário pode digitar valores infinitos
						this.textoDigitado += valorDigitado;
				}

				// Typing clears the grid selection but keeps its index, so a non-digit key can
				// bring that item back.
				if (this.dataGridListaSelecao.SelectedIndex > -1) //<--- se havia algum item selecionado na lista eu desmarco para não induzir o usuário a pensar que o item ficará selecionado mesmo com a alteração da caixa de texto...
				{
					this.bkp_indiceSelecionadoLista = this.dataGridListaSelecao.SelectedIndex; //<--- só o usuário removeu todos os caracteres da caixa de digitação, vou tentar selecionar o item anterior salvo no bkp. Por isso a necessidade desta variavel.
					this.dataGridListaSelecao.SelectedIndex = -1;
				}

				if (this.textoDigitado.Length > 0)
				{
					if (this.DigitacaoSenha)
						this.textDigitacao.Text = new string('*', this.textoDigitado.Length);
					else
						this.textDigitacao.Text = this.textoDigitado;
				}

				acaoTratada = true;
			}
			else
			{
				// A non-digit key with nothing selected picks the saved item, or the first item if
				// none was saved.
				if (this.dataGridListaSelecao.SelectedIndex == -1) //<--- nenhum item da lista estava selecionado por isso tentarei selecionar o último item selecionado (ou o 1º da lista)
				{
					if (this.bkp_indiceSelecionadoLista == -1)
						this.bkp_indiceSelecionadoLista = 0;

					this.selecionarItemLista(this.bkp_indiceSelecionadoLista);
				}

				// The instruction phrase comes back only when an entry was in progress, so
				// repeated non-digit keys do not reset the display.
				if (this.modoDigitacao)
					this.prepararMensagemInstrucao();
			}

			return acaoTratada;
		}




		private void prepararMensagemInstrucao()
		{
			this.modoDigitacao = false;
			this.textDigitacao.FontSize = 14; //<--- Modificado para letra menor para evitar de toda frase inicial de instrução aparecer na caixa de digitação quando o usuário ainda tem 3 digitos a serem apagados revelando o fundo (por interface).
			this.textDigitacao.Text = this.FraseInstrucao;
			this.textoDigitado = string.Empty;
		}

		private void prepararDigitacao()
		{
			this.modoDigitacao = true;
			this.textDigitacao.FontSize = 28;
			this.textDigitacao.Text = string.Empty;
			this.textoDigitado = string.Empty;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// On load, the instruction phrase is shown and modoDigitacao is false, so the
			// first Backspace is caught by the early return.
			this.prepararMensagemInstrucao();
		}

		private void selecionarItemLista(int indiceItem)
		{
			// An empty grid returns without changes; a non-empty one assumes indiceItem is within
			// range.
			if (Util.IsNullOrEmpty(this.dataGridListaSelecao.Items))
				return;

			// SelectedItem and SelectedIndex are both set to the same item at indiceItem.
			object item = this.dataGridListaSelecao.Items[indiceItem];
			this.dataGridListaSelecao.SelectedItem = item;
			this.dataGridListaSelecao.SelectedIndex = indiceItem;
		}


		/// <summary>
		/// Retorna o botao do teclado numerico associado a tecla
		/// </summary>
		/// <param name="tecla">Numero a informar</param>
		/// <returns></returns>
		public ToggleButton obterBotaoAssociado(Key tecla)
		{
			ToggleButton botaoAssociado = null;

			switch (tecla)
			{
				case Key.D0:
				case Key.NumPad0:
					botaoAssociado = this.tecladoNumerico.N0;
					break;
				case Key.D1:
				case Key.NumPad1:
					botaoAssociado = this.tecladoNumerico.N1;
					break;
				case Key.D2:
				case Key.NumPad2:
					botaoAssociado = this.tecladoNumerico.N2;
					break;
				case Key.D3:
				case Key.NumPad3:
					botaoAssociado = this.tecladoNumerico.N3;
					break;
				case Key.D4:
				case Key.NumPad4:
					botaoAssociado = this.tecladoNumerico.N4;
					break;
				case Key.D5:
				case Key.NumPad5:
					botaoAssociado = this.tecladoNumerico.N5;
					break;
				case Key.D6:
				case Key.NumPad6:
					botaoAssociado = this.tecladoNumerico.N6;
					break;
				case Key.D7:
				case Key.NumPad7:
					botaoAssociado = this.tecladoNumerico.N7;
					break;
				case Key.D8:
				case Key.NumPad8:
					botaoAssociado = this.tecladoNumerico.N8;
					break;
				case Key.D9:
				case Key.NumPad9:
					botaoAssociado = this.tecladoNumerico.N9;
					break;
				case Key.Back:
					botaoAssociado = this.tecladoNumerico.Backspace;
					break;
				case Key.Return:
					botaoAssociado = this.tecladoNumerico.Enter;
					break;
				// Only OemComma maps to the comma key here; Decimal has no key on this screen.
				case Key.OemComma:
					botaoAssociado = this.tecladoNumerico.Comma;
					break;
				case Key.Escape:
					botaoAssociado = this.tecladoNumerico.Esc;
					break;
				default:
					break;
			}

			if (botaoAssociado != null && (botaoAssociado.Visibility != Visibility.Visible || botaoAssociado.IsEnabled == false))
				botaoAssociado = null;

			return botaoAssociado;
		}
	}
}
