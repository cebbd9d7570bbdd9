using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for TelaTecladoNumerico.xaml
	/// </summary>
	public partial class TelaTecladoNumerico : UserControl
	{
		#region PROPRIEDADES PUBLICAS
		/// <summary>
		/// Quantidade máxima de dígitos aceitos; um valor menor que zero permite digitação sem limite.
		/// </summary>
		public int LimiteDigitos { get; set; }

		/// <summary>
		/// Número digitado pelo usuário, obtido ao confirmar a digitação.
		/// </summary>
		public long NumeroDigitado { get; set; }

		/// <summary>
		/// Frase inicial de "instrução" de digitação, diz para o usuário aquilo que deve digitar.
		/// </summary>
		public string FraseInstrucao { get; set; }

		public event RoutedEventHandler OKClick;
		public event RoutedEventHandler CancelarClick;

		private string textoDigitado = string.Empty;

		/// <summary>
		/// Esta propriedade identifica se a digitação deverá ser encarada como uma digitação normal ou se é uma digitação da tela de loging, onde ao ser digitado o nr deve ser apresentado em forma de asterisco.
		/// </summary> 
		public bool DigitacaoSenha { get { return digitacaoSenha; } set { digitacaoSenha = value; } }
		private bool digitacaoSenha = false;

		private bool emDigitacao = false;
		#endregion

		#region EVENTOS
		#endregion



		/// <summary>
		/// A suggestion click confirms at once through buttonOK_Click, so the number typed so far
		/// is what gets stored in NumeroDigitado.
		/// </summary>
		private void botaoSugestao_Click(object sender, RoutedEventArgs e)
		{
			//desviar o click dos botões de sugestão de digitos para o botão OK assim o usuário não precisa clicar duas vezes
			this.buttonOK_Click(sender, null);
		}
		#region CONSTRUTOR

		public TelaTecladoNumerico()
		{
			InitializeComponent();

			// The OK/Cancel bar raises parameterless delegates, so these handlers forward to the
			// same click methods used by the on-screen buttons, with this as sender.
			this.barraBotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(barraBotoesOKCancelar_eventoOKClick);
			this.barraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(barraBotoesOKCancelar_eventoCancelarClick);
		}

		void barraBotoesOKCancelar_eventoCancelarClick()
		{
			this.buttonCancelar_Click(this, null);
		}

		void barraBotoesOKCancelar_eventoOKClick()
		{
			this.buttonOK_Click(this, null);
		}

		private void buttonOK_Click(object sender, RoutedEventArgs e)
		{
			// An empty entry is converted here as well; whatever Util.ToInt64 yields for it
			// becomes NumeroDigitado before OKClick is raised.
			this.NumeroDigitado = Util.ToInt64(this.textoDigitado);
			if (this.OKClick != null)
				this.OKClick(this, null);
		}

		private void buttonCancelar_Click(object sender, RoutedEventArgs e)
		{
			if (this.CancelarClick != null)
				this.CancelarClick(this, null);
		}
		#endregion


		/// <summary>
		/// Esta função faz uma varredura na tecla pressionada e decodifica em número o que deve ser apresentado pela rotina. 
		/// Obs: O retorno true significa que o tratamento da numeração foi feito com sucesso.
		/// </summary>
		/// <param name="tecla"></param>
		public bool TratarTeclaPressionada(Key tecla)
		{
			// Return and Escape give false so the caller's shortcut handling can still run OK and
			// Cancel.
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

			// When nothing has been typed, Backspace is swallowed with true so no shortcut acts on
			// it, even though the text is unchanged.
			if (foiBackspace && this.textoDigitado.Length == 0) //<--- Backspace não afeta na digitação quando nenhum valor foi digitado ainda por isso vou encerrar a rotina antes e ainda enviar true, para que os botões de atalho não capturem está tecla.
				return true;

			if (valorDigitado.Length > 0 || foiBackspace)
			{
				// The first digit clears the instruction phrase and brings the font back to 28
				// before it is appended.
				if (this.emDigitacao == false)
					this.prepararDigitacao();

				if (foiBackspace)
				{
					if (this.textoDigitado.Length > 0)
					{
						this.textoDigitado = this.textoDigitado.Remove(this.textoDigitado.Length - 1);
						// Deleting the last digit brings back the instruction phrase, which also
						// clears emDigitacao, so the next digit starts a new entry.
						if (this.textoDigitado.Length == 0)
							this.prepararMensagemInstrucao();
					}
				}
				else //<--- sempre concatenar antes de verificar se excede o limite de digitação. Desta forma irei computar o ultimo digito que o usuário pressiona
				{
					// A digit beyond LimiteDigitos is ignored without any message, but the key
					// still counts as handled. Example: with a limit of 4 and "1234" typed,
					// pressing 5 leaves "1234".
					if (LimiteDigitos < 0 || this.textoDigitado.Length < this.LimiteDigitos) //<--- a propriedade LimiteDigitos sendo menor que zero representa que o usuário pode digitar valores infinitos
						this.textoDigitado += valorDigitado;
				}


				// An empty text here means the instruction phrase is being shown, so it is not
				// overwritten.
				if (this.textoDigitado.Length > 0)
				{
					if (this.DigitacaoSenha)
						this.textDigitacao.Text = new string('*', this.textoDigitado.Length);
					else
						this.textDigitacao.Text = this.textoDigitado;
				}

				acaoTratada = true;
				// Focus moves to OK after every handled key, so Enter confirms the value shown.
				this.barraBotoesOKCancelar.ButtonOKSetFocus();
			}
			else
			{
				// Any other key, including the comma, throws away what was typed and shows the
				// instruction phrase again.
				this.prepararMensagemInstrucao();
			}

			return acaoTratada;
		}





		private void prepararMensagemInstrucao()
		{
			this.emDigitacao = false;
			this.textDigitacao.FontSize = 14; //<--- Modificado para letra menor para evitar de toda frase inicial de instrução aparecer na caixa de digitação quando o usuário ainda tem 3 digitos a serem apagados revelando o fundo (por interface).
			this.textDigitacao.Text = this.FraseInstrucao;
			this.textoDigitado = string.Empty;
		}

		private void prepararDigitacao()
		{
			this.emDigitacao = true;
			this.textDigitacao.FontSize = 28;
			this.textDigitacao.Text = string.Empty;
			this.textoDigitado = string.Empty;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			this.prepararDigitacao();

			// The box width is measured from a run of nines, LimiteDigitos long, at the 28 font
			// set by prepararDigitacao just before. With a negative limit the string is empty, so
			// the width is only the 20 of padding.
			FormattedText fText = new FormattedText(new string('9', Math.Max(this.LimiteDigitos, 0)), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(this.textDigitacao.FontFamily, this.textDigitacao.FontStyle, this.textDigitacao.FontWeight, this.textDigitacao.FontStretch), this.textDigitacao.FontSize, null);
			this.textDigitacao.Width = fText.Width + 20;


			// Runs after the measurement so the box opens showing the instruction phrase in the
			// smaller font.
			this.prepararMensagemInstrucao();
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
				case Key.Decimal:
				case Key.OemComma:
					botaoAssociado = this.tecladoNumerico.Comma;
					break;
				case Key.Escape:
					botaoAssociado = this.tecladoNumerico.Esc;
					break;
				default:
					break;
			}

			// Hidden or disabled keys return null, so the caller never animates or triggers a key
			// the user cannot see.
			if (botaoAssociado != null && (botaoAssociado.Visibility != Visibility.Visible || botaoAssociado.IsEnabled == false))
				botaoAssociado = null;

			return botaoAssociado;
		}

	}
}
