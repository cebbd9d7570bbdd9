/*
 * Builds a modal message box. The master constructor decides its whole layout from the button set,
 * message type, font, detail text, link and wait time, and callers read the outcome after
 * ShowDialog from DialogResult, OpcaoBotao123 and ConfirmouLeitura. Every other constructor only
 * forwards to that master with defaults. On load the window hides an unneeded scrollbar, plays the
 * sound for its type and picks the focused button. Keys arrive through Window_PreviewKeyDown,
 * which blocks re-entry and ignores keys once closing starts, then lets tratarTeclaPressionada map
 * them to the same handlers the buttons use. When a wait time is given, a one-second
 * DispatcherTimer counts down after IniciarContagem is called and closes the window at zero.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Melnorel.RenlaZa;

namespace Melnorel.RenlaZa.UI
{
	public partial class CaixaMensagemPadrao : BaseWindow
	{
		/// <summary>
		/// Button set chosen at construction; the key handler reads it again to decide what Enter,
		/// Escape and shortcut keys do.
		/// </summary>
		private BotoesMensagem botoesMensagem;
		/// <summary>
		/// Kept for Window_Loaded, which plays a system sound matching the type.
		/// </summary>
		private TiposMensagem tipoMensagem;
		/// <summary>
		/// When true, Window_Loaded gives focus to Sim or OK instead of Não.
		/// </summary>
		private bool focoBotaoConfirmar = false;

		/// <summary>
		/// Id of the custom button the user chose, parsed from its Tag; stays 0 if no custom button
		/// with a Tag was clicked.
		/// </summary>
		public int OpcaoBotao123 = 0;
		/// <summary>
		/// Set only for the three-button layout; the shortcut lookup in tratarTeclaPressionada
		/// indexes it at 0, 1 and 2.
		/// </summary>
		private List<CaracteristicasBotao> caracteristicasBotoes123 = null;

		/// <summary>
		/// Mirrors the read-confirmation box so the caller can check it after the dialog closes.
		/// </summary>
		public bool ConfirmouLeitura = false;

		/// <summary>
		/// Created only when a positive wait time is given; otherwise it stays null.
		/// </summary>
		DispatcherTimer dispatcherTimerMensagem;
		/// <summary>
		/// Remaining time held as DateTime.MinValue plus the wait, so Hour, Minute and Second read
		/// the parts of the duration directly.
		/// </summary>
		DateTime dateTimeRestante;
		/// <summary>
		/// True while the countdown must end before the user may answer; buttons and keys stay
		/// disabled until then.
		/// </summary>
		private bool aguardarTerminoContagemRegressiva = false;

		#region Construtores
		/// <summary>
		/// Master constructor that every other overload reaches. Steps run in order: detail text,
		/// message text, title and font, buttons, icon or fixed-width layout, read box, link,
		/// countdown, then the fiscal menu notice.
		/// </summary>
		public CaixaMensagemPadrao
			(string textoMensagem,
			string titulo,
			BotoesMensagem botoes,
			TiposMensagem tipoMensagem,
			bool focoBotaoConfirmar,
			List<CaracteristicasBotao> caracteristicasBotoes,
			FontFamily fonte,
			string mensagemDetalheTextoAlinhado,
			string urlMaisInfo,
			bool solicitarConfirmacaoLeitura,
			double minutosEsperaNecessarios,
			bool aguardarTerminoContagemRegressiva,
			string textoComplementarCliqueAqui)
		{
			// Must come first, since every later step writes to controls created by the XAML.
			InitializeComponent();

			// Null, empty or whitespace-only detail text collapses the detail block so it leaves
			// no gap below the message.
			if (Util.IsNullOrTrimEmpty(mensagemDetalheTextoAlinhado))
			{
				this.textBlockMensagemDetalhe.Text = string.Empty;
				this.textBlockMensagemDetalhe.Visibility = Visibility.Collapsed;
			} // else if (Util.IsNullOrTrimEmpty(mensagemDetalheTextoAlinhado))
			else
			{
				this.textBlockMensagemDetalhe.Text = mensagemDetalheTextoAlinhado;
				this.textBlockMensagemDetalhe.Visibility = Visibility.Visible;
			} // else if (Util.IsNullOrTrimEmpty(mensagemDetalheTextoAlinhado))

			this.tipoMensagem = tipoMensagem;
			this.botoesMensagem = botoes;
			this.focoBotaoConfirmar = focoBotaoConfirmar;

			// Ajustar o tamanho da caixa de mensagem de acordo com a largura da impressora
			if (tipoMensagem == TiposMensagem.TextoFixo)
			{
				// Fixed-width text goes into the read-only TextBox, not the wrapping TextBlock, so
				// receipt columns keep their spacing.
				this.textBoxMensagem.Text = textoMensagem;
				// Above 48 print columns the box is capped at 700 units wide; at 48 or fewer no
				// cap is set here.
				if (ComunicacaoECF.ObterNumeroColunasImpressao() > 48)
				{
					textBoxMensagem.MaxWidth = 700;
				} // if (ComunicacaoECF.ObterNumeroColunasImpressao() > 48)
			} // if (tipoMensagem == TiposMensagem.TextoFixo)
			else
				this.textBlockMensagem.Text = textoMensagem;

			// The title shows as the GroupBox header, not as the window caption.
			headerTitulo.Header = titulo;

			// A given font goes to both text controls; with none, TextoFixo later falls back to
			// Courier New.
			if (fonte != null)
			{
				textBlockMensagem.FontFamily = fonte;
				textBoxMensagem.FontFamily = fonte;
			}

			// Definir os botões da tela
			switch (botoes)
			{
				// OK and OKEsc show only the OK button; OKCancelar shows both.
				case BotoesMensagem.OK:
				case BotoesMensagem.OKCancelar:
				case BotoesMensagem.OKEsc:
					this.dockPanelBotoesOKCancelar.Visibility = Visibility.Visible;
					this.dockPanelBotoesSimNao.Visibility = Visibility.Collapsed;
					this.dockPanelBotoes123.Visibility = Visibility.Collapsed;

					if (botoes == BotoesMensagem.OK || botoes == BotoesMensagem.OKEsc)
					{
						this.buttonCancelar.Visibility = Visibility.Collapsed;
					} // if (botoes == BotoesMensagem.OK)

					break;
				case BotoesMensagem.SimNao:
					this.dockPanelBotoesOKCancelar.Visibility = Visibility.Collapsed;
					this.dockPanelBotoesSimNao.Visibility = Visibility.Visible;
					this.dockPanelBotoes123.Visibility = Visibility.Collapsed;

					break;
				// Esperar hides every button panel, so no key in tratarTeclaPressionada chooses a
				// result; the window then closes through the countdown or from code.
				case BotoesMensagem.Esperar:
					this.dockPanelBotoesOKCancelar.Visibility = Visibility.Collapsed;
					this.dockPanelBotoesSimNao.Visibility = Visibility.Collapsed;
					this.dockPanelBotoes123.Visibility = Visibility.Collapsed;

					break;
				// Any other value, such as Opcoes123, fills the three custom buttons from
				// caracteristicasBotoes indexes 0 to 2; a null list or one shorter than three
				// throws here.
				default:
					this.caracteristicasBotoes123 = caracteristicasBotoes;
					string descricaoTeclaAtalho123 = string.Empty;

					// Key.None means no shortcut, so the button's second line stays empty;
					// otherwise Util.ObterDescricaoTecla supplies its label.
					if (caracteristicasBotoes[0].TeclaAtalho == Key.None)
					{
						descricaoTeclaAtalho123 = string.Empty; 
					} // else if (caracteristicasBotoes[0].TeclaAtalho == Key.None)
					else
					{
						descricaoTeclaAtalho123 = Util.ObterDescricaoTecla(caracteristicasBotoes[0].TeclaAtalho);
					} // else if (caracteristicasBotoes[0].TeclaAtalho == Key.None)

					this.TextBlockCaption1.Text = caracteristicasBotoes[0].Caption;
					this.TextBlockAtalho1.Text = descricaoTeclaAtalho123;
					// The Id is stored in Tag so button123_Click can copy it into OpcaoBotao123.
					button1.Tag = caracteristicasBotoes123[0].Id;

					if (caracteristicasBotoes[1].TeclaAtalho == Key.None)
					{
						descricaoTeclaAtalho123 = string.Empty;
					} // else if (caracteristicasBotoes[1].TeclaAtalho == Key.None)
					else
					{
						descricaoTeclaAtalho123 = Util.ObterDescricaoTecla(caracteristicasBotoes[1].TeclaAtalho);
					} // else if (caracteristicasBotoes[1].TeclaAtalho == Key.None)

					this.TextBlockCaption2.Text = caracteristicasBotoes[1].Caption;
					this.TextBlockAtalho2.Text = descricaoTeclaAtalho123;
					button2.Tag = caracteristicasBotoes123[1].Id;

					if (caracteristicasBotoes[2].TeclaAtalho == Key.None)
					{
						descricaoTeclaAtalho123 = string.Empty;
					} // else if (caracteristicasBotoes[2].TeclaAtalho == Key.None)
					else
					{
						descricaoTeclaAtalho123 = Util.ObterDescricaoTecla(caracteristicasBotoes[2].TeclaAtalho);
					} // else if (caracteristicasBotoes[2].TeclaAtalho == Key.None)

					this.TextBlockCaption3.Text = caracteristicasBotoes[2].Caption;
					this.TextBlockAtalho3.Text = descricaoTeclaAtalho123;

					// A third button captioned exactly Cancelar gets the VermelhoGradiente brush;
					// the comparison is case-sensitive, and FindResource throws if the resource
					// can't be found.
					if (TextBlockCaption3.Text == "Cancelar")
						this.button3.Background = (LinearGradientBrush)FindResource("VermelhoGradiente");

					button3.Tag = caracteristicasBotoes123[2].Id;

					this.dockPanelBotoesOKCancelar.Visibility = Visibility.Collapsed;
					this.dockPanelBotoesSimNao.Visibility = Visibility.Collapsed;
					this.dockPanelBotoes123.Visibility = Visibility.Visible;
					break;
			} // switch

			// Definir o ícone e a fonte da tela de acordo com o tipo
			if (tipoMensagem == TiposMensagem.TextoFixo)
			{
				// Fixed-width mode drops the icon and the wrapping TextBlock and shows only the
				// TextBox.
				this.imageMensagem.Visibility = Visibility.Collapsed;
				this.textBlockMensagem.Visibility = Visibility.Collapsed;
				this.textBoxMensagem.Visibility = Visibility.Visible;

				if (fonte == null)
					this.textBoxMensagem.FontFamily = new FontFamily("Courier New");

				// Size 18 is applied whether or not a custom font was passed.
				this.textBoxMensagem.FontSize = 18;
			} // if (tipoMensagem == TiposMensagem.TextoFixo)
			else
			{
				// Informacao and any other type not listed below keep the info icon.
				string nomeArquivoIcone = "InfoIcon.png";
				switch (tipoMensagem)
				{
					case TiposMensagem.Alerta:
						nomeArquivoIcone = "AlertIcon.png";
						break;
					case TiposMensagem.Erro:
						nomeArquivoIcone = "ErrorIcon.png";
						break;
					case TiposMensagem.Pergunta:
						nomeArquivoIcone = "QuestionIcon.png";
						break;
				} // switch (tipoMensagem)

				// Icons load from the resources assembly through a pack URI, so each file name
				// must exist there as a resource.
				this.imageMensagem.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/" + nomeArquivoIcone));
			} // else if (tipoMensagem == TiposMensagem.TextoFixo)

			if (solicitarConfirmacaoLeitura)
			{
				this.checkBoxMensagemLida.Visibility = Visibility.Visible;
			} // if (solicitarConfirmacaoLeitura)

			if (!Util.IsNullOrTrimEmpty(urlMaisInfo))
			{
				if(!urlMaisInfo.StartsWith("http://") && !urlMaisInfo.StartsWith("https://"))
					urlMaisInfo = "http://" + urlMaisInfo;

				// If the result still isn't a well-formed absolute URI, the link row stays
				// collapsed and the link is dropped.
				if (Uri.IsWellFormedUriString(urlMaisInfo, UriKind.Absolute))
				{
					// A null complement keeps the default text from the XAML; an empty string
					// replaces it with nothing.
					if(textoComplementarCliqueAqui != null) this.textBlockUrlMaisInfoTextoComplementar.Text = textoComplementarCliqueAqui;

					this.textBlockUrlMaisInfo.Visibility = Visibility.Visible;
					this.hyperlinkUrlMaisInfo.NavigateUri = new Uri(urlMaisInfo);
				} // if (Uri.IsWellFormedUriString(urlMaisInfo, UriKind.Absolute))
			} // if (!Util.IsNullOrTrimEmpty(urlMaisInfo))

			// Zero or negative minutes leave the timer null, so IniciarContagem may only be called
			// when a positive wait was given.
			if (minutosEsperaNecessarios > 0)
			{
				// In Esperar mode the remaining time isn't shown, so the window simply closes when
				// it runs out.
				if (botoes != BotoesMensagem.Esperar)
					this.textBlockTempo.Visibility = Visibility.Visible;

				this.dispatcherTimerMensagem = new DispatcherTimer();
				this.dispatcherTimerMensagem.Tick += new EventHandler(DispatcherTimerMensagem_Tick);
				this.dispatcherTimerMensagem.Interval = new TimeSpan(0, 0, 1); // Iniciando o timer com 1 segundo

				// Stops the timer whenever the window closes, so no further tick runs after
				// closing begins.
				this.Closing += new System.ComponentModel.CancelEventHandler(CaixaMensagemPadrao_Closing);
				// Example: 1.5 minutes gives MinValue plus 90 seconds, which displays as 1 minuto
				// e 30 segundos.
				this.dateTimeRestante = DateTime.MinValue;
				this.dateTimeRestante = this.dateTimeRestante.AddMinutes(minutosEsperaNecessarios);

				// Fills the time label before the first tick so it isn't blank during the first
				// second.
				this.atualizarTempoTela();

				if (aguardarTerminoContagemRegressiva && botoes != BotoesMensagem.Esperar)
				{
					this.aguardarTerminoContagemRegressiva = true;
					this.habilitarBotoes(false);
				} // if (aguardarTerminoContagemRegressiva)
			} // if (minutosEsperaNecessarios > 0)

			if (this.botoesMensagem == BotoesMensagem.OKEsc)
				this.buttonOK.Content = "[Esc] OK";

            // Shown only when Business.Fiscal reports that this screen must carry the fiscal menu
            // notice.
            msgMenuFiscalNaoAcessivel.Visibility = (Business.Fiscal.VerificarNecessidadeApresentarMensagemMenuFiscalInacessivelNestaTela() == true ? Visibility.Visible : Visibility.Collapsed);

            // Permitir movimentar a tela com o mouse como se fosse de um handle iPhone / tablet
            KineticBehaviour.SetHandleKineticScrolling(this.scrollViewerTela, true);
		} // CaixaMensagemPadrao(string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, bool focoBotaoConfirmar, List<PDVInterpretarApontamentoRegistrado.CaracteristicasBotao> caracteristicasBotoes, FontFamily fonte, string mensagemDetalheTextoAlinhado, string urlMaisInfo, bool solicitarConfirmacaoLeitura)

		/// <summary>
		/// Ten-argument overload: no countdown, and the link keeps its default complement text.
		/// </summary>
		public CaixaMensagemPadrao
			(string textoMensagem,
			string titulo,
			BotoesMensagem botoes,
			TiposMensagem tipoMensagem,
			bool focoBotaoConfirmar,
			List<CaracteristicasBotao> caracteristicasBotoes,
			FontFamily fonte,
			string mensagemDetalheTextoAlinhado,
			string urlMaisInfo,
			bool solicitarConfirmacaoLeitura) :
			this(textoMensagem,
			titulo,
			botoes,
			tipoMensagem,
			focoBotaoConfirmar,
			caracteristicasBotoes,
			fonte,
			mensagemDetalheTextoAlinhado,
			urlMaisInfo,
			solicitarConfirmacaoLeitura,
			0,
			false,
			null)
		{
		} // public CaixaMensagemPadrao (string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, bool focoBotaoConfirmar, List<PDVInterpretarApontamentoRegistrado.CaracteristicasBotao> caracteristicasBotoes, FontFamily fonte, string mensagemDetalheTextoAlinhado, string urlMaisInfo, bool solicitarConfirmacaoLeitura)

		/// <summary>
		/// Countdown overload without custom buttons, font, detail text or link.
		/// </summary>
		public CaixaMensagemPadrao
			(string textoMensagem,
			string titulo,
			BotoesMensagem botoes,
			TiposMensagem tipoMensagem,
			bool focoBotaoConfirmar,
			double minutosEsperaNecessarios,
			bool aguardarTerminoContagemRegressiva) :
			this(textoMensagem,
			titulo,
			botoes,
			tipoMensagem,
			focoBotaoConfirmar,
			null,
			null,
			string.Empty,
			string.Empty,
			false,
			minutosEsperaNecessarios,
			aguardarTerminoContagemRegressiva,
			null)
		{
		} // public CaixaMensagemPadrao (string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, bool focoBotaoConfirmar, double minutosEsperaNecessarios, bool aguardarTerminoContagemRegresssiva)

		/// <summary>
		/// Wait-only overload: no buttons and no visible time label; it closes itself once
		/// IniciarContagem starts the countdown and the time runs out.
		/// </summary>
		public CaixaMensagemPadrao(string textoMensagem,
			string titulo,
			double minutosEsperaNecessarios,
			TiposMensagem tipoMensagem) :
			this(textoMensagem,
			titulo,
			BotoesMensagem.Esperar,
			tipoMensagem,
			false,
			null,
			null,
			string.Empty,
			string.Empty,
			false,
			minutosEsperaNecessarios,
			false,
			null)
		{
		} // public CaixaMensagemPadrao (string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, bool focoBotaoConfirmar, double minutosEsperaNecessarios, bool aguardarTerminoContagemRegresssiva)

		/// <summary>
		/// Detail text without a link or read confirmation.
		/// </summary>
		public CaixaMensagemPadrao
			(string textoMensagem,
			string titulo,
			BotoesMensagem botoes,
			TiposMensagem tipoMensagem,
			bool focoBotaoConfirmar,
			List<CaracteristicasBotao> caracteristicasBotoes,
			FontFamily fonte,
			string mensagemDetalheTextoAlinhado) :
			this(textoMensagem,
			titulo,
			botoes,
			tipoMensagem,
			focoBotaoConfirmar,
			caracteristicasBotoes,
			fonte,
			mensagemDetalheTextoAlinhado,
			null,
			false)
		{
		} // public CaixaMensagemPadrao (string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, bool focoBotaoConfirmar, List<PDVInterpretarApontamentoRegistrado.CaracteristicasBotao> caracteristicasBotoes, FontFamily fonte, string mensagemDetalheTextoAlinhado)

		/// <summary>
		/// Detail text plus countdown; here the wait flag comes before the minutes, the reverse of
		/// the master's order.
		/// </summary>
		public CaixaMensagemPadrao
			(string textoMensagem,
			string titulo,
			BotoesMensagem botoes,
			TiposMensagem tipoMensagem,
			bool focoBotaoConfirmar,
			List<CaracteristicasBotao> caracteristicasBotoes,
			FontFamily fonte,
			string mensagemDetalheTextoAlinhado,
			bool aguardarTerminoContagemRegressiva,
			double minutosEsperaNecessarios) :
			this(textoMensagem,
			titulo,
			botoes,
			tipoMensagem,
			focoBotaoConfirmar,
			caracteristicasBotoes,
			fonte,
			mensagemDetalheTextoAlinhado,
			null,
			false,
			minutosEsperaNecessarios,
			aguardarTerminoContagemRegressiva,
			null)
		{
		} // public CaixaMensagemPadrao (string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, bool focoBotaoConfirmar, List<PDVInterpretarApontamentoRegistrado.CaracteristicasBotao> caracteristicasBotoes, FontFamily fonte, string mensagemDetalheTextoAlinhado, bool aguardarTerminoContagemRegressiva, double minutosEsperaNecessarios)

		/// <summary>
		/// Custom buttons and font without detail text.
		/// </summary>
		public CaixaMensagemPadrao
			(string textoMensagem,
			string titulo,
			BotoesMensagem botoes,
			TiposMensagem tipoMensagem,
			bool focoBotaoConfirmar,
			List<CaracteristicasBotao> caracteristicasBotoes,
			FontFamily fonte) :
			this(textoMensagem,
			titulo,
			botoes,
			tipoMensagem,
			focoBotaoConfirmar,
			caracteristicasBotoes,
			fonte,
			null)
		{
		} // public CaixaMensagemPadrao (string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, bool focoBotaoConfirmar, List<PDVInterpretarApontamentoRegistrado.CaracteristicasBotao> caracteristicasBotoes, FontFamily fonte)

		/// <summary>
		/// Information message with a link and optional read confirmation.
		/// </summary>
		public CaixaMensagemPadrao(string textoMensagem, string titulo, BotoesMensagem botoes, string urlMaisInfo, bool solicitarConfirmacaoLeitura) :
			this(textoMensagem,
			titulo,
			botoes,
			TiposMensagem.Informacao,
			false,
			null,
			null,
			null,
			urlMaisInfo,
			solicitarConfirmacaoLeitura)
		{
		} // public CaixaMensagemPadrao(string textoMensagem, string titulo, BotoesMensagem botoes, string urlMaisInfo, bool solicitarConfirmacaoLeitura)

		/// <summary>
		/// Link overload that also replaces the text shown after the link.
		/// </summary>
		public CaixaMensagemPadrao(string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, string urlCliqueAqui, string textoComplementarCliqueAqui) :
			this(textoMensagem,
			titulo,
			botoes,
			tipoMensagem,
			false,
			null,
			null,
			null,
			urlCliqueAqui,
			false,
			0,
			false,
			textoComplementarCliqueAqui)
		{
		} // public CaixaMensagemPadrao(string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem, string urlCliqueAqui, string textoComplementarCliqueAqui)

		public CaixaMensagemPadrao(string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem) : this(textoMensagem, titulo, botoes, tipoMensagem, false, null, null)
		{
		} // public CaixaMensagemPadrao(string textoMensagem, string titulo, BotoesMensagem botoes, TiposMensagem tipoMensagem)

		/// <summary>
		/// Plain information message with OK, titled with Util.ApplicationName.
		/// </summary>
		public CaixaMensagemPadrao(string textoMensagem) : this(textoMensagem, Util.ApplicationName, BotoesMensagem.OK, TiposMensagem.Informacao, false, null, null)
		{
		} // public CaixaMensagemPadrao(string textoMensagem)

		public CaixaMensagemPadrao(string textoMensagem, BotoesMensagem botoes) : this(textoMensagem, Util.ApplicationName, botoes, TiposMensagem.Informacao, false, null, null)
		{
		} // public CaixaMensagemPadrao(string textoMensagem, BotoesMensagem botoes)

		public CaixaMensagemPadrao(string textoMensagem, TiposMensagem tipoMensagem) : this(textoMensagem, Util.ApplicationName, BotoesMensagem.OK, tipoMensagem, false, null, null)
		{
		} // public CaixaMensagemPadrao(string textoMensagem, TiposMensagem tipoMensagem)

		public CaixaMensagemPadrao(string texto, BotoesMensagem botoesMensagem, TiposMensagem icon) : this(texto, Util.ApplicationName, botoesMensagem, icon, false, null, null)
		{
		} // public CaixaMensagemPadrao(string texto, BotoesMensagem botoesMensagem, TiposMensagem icon)

		public CaixaMensagemPadrao(string texto, BotoesMensagem botoesMensagem, TiposMensagem icon, bool focoBotaoConfirmar) : this(texto, Util.ApplicationName, botoesMensagem, icon, focoBotaoConfirmar, null, null)
		{
		} // public CaixaMensagemPadrao(string texto, BotoesMensagem botoesMensagem, TiposMensagem icon, bool focoBotaoConfirmar)

		#endregion

		#region Handlers de Evento

		/// <summary>
		/// Runs once the window is shown. UpdateLayout forces a measure first so that
		/// ScrollableHeight reflects the real content before it is tested.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.UpdateLayout();

			// Rounding to two places ignores tiny layout leftovers; when nothing overflows, the
			// scrollbar and its 5-unit right padding are removed.
			if (Math.Round(this.scrollViewerTela.ScrollableHeight, 2) <= 0)
			{
				this.scrollViewerTela.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
				this.scrollViewerTela.Padding = new Thickness(0);
			} // if (Math.Round(this.scrollViewerTela.ScrollableHeight, 2) <= 0)

			switch (tipoMensagem)
			{
				case TiposMensagem.Alerta:
					System.Media.SystemSounds.Exclamation.Play();
					break;
				case TiposMensagem.Erro:
					System.Media.SystemSounds.Hand.Play();
					break;
				case TiposMensagem.Pergunta:
					System.Media.SystemSounds.Question.Play();
					break;
				default:
					break;
			} // switch

			// The window itself is focused and activated before a button is chosen.
			FocusHelper.Focus(this);
			this.Activate();

			// Focus order is Sim then OK when focoBotaoConfirmar is set, otherwise Não then OK. In
			// OKCancelar without the flag, OK gets focus, because only Não is checked here and not
			// Cancelar.
			if (focoBotaoConfirmar && this.buttonSim.IsEnabled && this.buttonSim.Visibility == Visibility.Visible)
				FocusHelper.Focus(this.buttonSim);
			else if (focoBotaoConfirmar && this.buttonOK.IsEnabled && this.buttonOK.Visibility == Visibility.Visible)
				FocusHelper.Focus(this.buttonOK);
			else if (this.buttonNao.IsVisible && this.buttonNao.IsEnabled)
				FocusHelper.Focus(this.buttonNao);
			else if (this.buttonOK.IsVisible && this.buttonOK.IsEnabled)
				FocusHelper.Focus(this.buttonOK);
		} // private void Window_Loaded(object sender, RoutedEventArgs e)

		/// <summary>
		/// Shared by OK and Sim; setting DialogResult on a window shown with ShowDialog closes it
		/// with true.
		/// </summary>
		private void buttonSim_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		} // private void buttonSim_Click(object sender, RoutedEventArgs e)

		/// <summary>
		/// Shared by Cancelar and Não; sets DialogResult to false, which closes the modal window.
		/// </summary>
		private void buttonNao_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		} // private void buttonNao_Click(object sender, RoutedEventArgs e)

		/// <summary>
		/// Maps one key to a result. Order matters: scroll keys first, then Escape, then the OKEsc
		/// and OK rules, then custom shortcuts, then S and N. Branches that pick a result set
		/// Handled so the key goes no further.
		/// </summary>
		private void tratarTeclaPressionada(object sender, ref KeyEventArgs e)
		{
			// Page, Home, End and arrow keys move focus to the ScrollViewer without marking the
			// event handled, so the checks below still run.
			if (e.Key == Key.Prior ||
				e.Key == Key.Next ||
				e.Key == Key.Home ||
				e.Key == Key.End ||
				e.Key == Key.Up ||
				e.Key == Key.Down)
			{
				FocusHelper.Focus(this.scrollViewerTela);
			} // if (e.Key == Key.Prior || (...)

			// Escape without modifiers means No when Não or Cancelar is shown, else OK. IsVisible
			// is false for buttons inside a collapsed panel, so in Sim_Nao only Não counts and in
			// Opcoes123 none does, letting Escape fall through to the custom shortcuts.
			if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				if (this.buttonNao.IsVisible && this.buttonNao.IsEnabled ||
					this.buttonCancelar.IsVisible && this.buttonCancelar.IsEnabled)
				{
					e.Handled = true;
					buttonNao_Click(this, null);
					return;
				} // if (this.buttonNao.IsVisible && this.buttonNao.IsEnabled)
				else if (this.buttonOK.IsVisible && this.buttonOK.IsEnabled)
				{
					e.Handled = true;
					buttonSim_Click(this, null);
					return;
				} // else if (this.buttonOK.IsVisible && this.buttonOK.IsEnabled)
			} // if (e.Key == Key.Escape)

			// In OKEsc, Enter, Return and Space are swallowed and the Esc instruction appears, so
			// only Escape or a mouse click on OK closes the window.
			if (this.botoesMensagem == BotoesMensagem.OKEsc &&
				(e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.Space))
			{
				this.textBlockInstrucaoMensagemESC.Visibility = Visibility.Visible;

				e.Handled = true;
			} // if (this.botoesMensagem == BotoesMensagem.OKEsc && (e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.Space))
			else if ((e.Key == Key.Enter || e.Key == Key.Return || e.Key == Key.Escape || e.Key==Key.F4) && this.botoesMensagem == BotoesMensagem.OK)
			{
				// In OK mode Enter, Return, Escape and F4 all confirm; Escape normally reaches
				// this only if the block above didn't already act.
				e.Handled = true;
				buttonSim_Click(this, null);
			} // else if (e.Key == Key.Enter || e.Key == Key.Return && this.botoesMensagem == BotoesMensagem.OK)
			else if (this.botoesMensagem == BotoesMensagem.Opcoes123)
			{
				// Shortcuts are checked in button order and only without modifiers, so when two
				// buttons share a key the earlier one wins.
				if (this.caracteristicasBotoes123[0].TeclaAtalho == e.Key && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				{
					e.Handled = true;
					this.button123_Click(this.button1, null);
				} // if (this.caracteristicasBotoes123[0].TeclaAtalho == e.Key && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				else if (this.caracteristicasBotoes123[1].TeclaAtalho == e.Key && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				{
					e.Handled = true;
					this.button123_Click(this.button2, null);
				} // if (this.caracteristicasBotoes123[1].TeclaAtalho == e.Key && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				else if (this.caracteristicasBotoes123[2].TeclaAtalho == e.Key && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				{

					e.Handled = true;
					this.button123_Click(this.button3, null);
				} // if (this.caracteristicasBotoes123[2].TeclaAtalho == e.Key && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			} // if (this.botoesMensagem == BotoesMensagem.Opcoes123)
			else if (e.Key == Key.S && e.KeyboardDevice.Modifiers == ModifierKeys.None &&
				this.buttonSim.IsVisible && this.buttonSim.IsEnabled)
			{
				// S and N act only while the Sim and Não buttons are visible and enabled.
				e.Handled = true;
				buttonSim_Click(this, null);
			} // else if (e.Key == Key.S && e.KeyboardDevice.Modifiers == ModifierKeys.None && (...)
			else if (e.Key == Key.N && e.KeyboardDevice.Modifiers == ModifierKeys.None &&
				this.buttonNao.IsVisible && this.buttonNao.IsEnabled)
			{
				e.Handled = true;
				buttonNao_Click(this, null);
			} // else if (e.Key == Key.N && e.KeyboardDevice.Modifiers == ModifierKeys.None)
		} // private void tratarTeclaPressionada(object sender, ref KeyEventArgs e)

		/// <summary>
		/// Re-entry guard for Window_PreviewKeyDown: a key event raised while another is still
		/// being handled is ignored.
		/// </summary>
		private bool desconsiderarTeclaPressionada = false;
		/// <summary>
		/// Set by Window_Closing; once true, keys are ignored so none can set DialogResult while
		/// the window closes.
		/// </summary>
		private bool closing = false;

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Keys are ignored before load, while hidden, after closing has begun, and while a
			// required countdown is still running.
			if (!(this.IsLoaded && this.IsVisible && !this.closing) || this.aguardarTerminoContagemRegressiva)
				return;

			if (this.desconsiderarTeclaPressionada)
				return;

			this.desconsiderarTeclaPressionada = true;
			this.tratarTeclaPressionada(sender, ref e);
			this.desconsiderarTeclaPressionada = false;
		} // private void Window_PreviewKeyDown(object sender, KeyEventArgs e)

		private void button123_Click(object sender, RoutedEventArgs e)
		{
			// Only Button senders count; the key handler passes the matching button, so keyboard
			// and mouse share this path.
			if (!(sender is Button)) return;

			Button buttonClick = sender as Button;

			// A null Tag leaves OpcaoBotao123 unchanged, so it stays 0 unless set earlier.
			if (buttonClick.Tag != null)
				this.OpcaoBotao123 = Util.ToInt32(buttonClick.Tag.ToString()); 

			this.DialogResult = true;
			this.Close();
		} // private void button123_Click(object sender, RoutedEventArgs e)

		/// <summary>
		/// Registered in the XAML; the countdown setup adds a second Closing handler that stops the
		/// timer.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			closing = true;
		} // private void Window_Closing(object sender, CancelEventArgs e)
		 
		private void hyperlinkUrlMaisInfo_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// On .NET Framework, Process.Start with a URI string hands it to the shell's
				// default handler; any failure is swallowed so the dialog stays open.
				Process.Start(this.hyperlinkUrlMaisInfo.NavigateUri.ToString());
			} // try 
			catch { }
		} // private void hyperlinkUrlMaisInfo_Click(object sender, RoutedEventArgs e)
		#endregion

		#region Métodos Próprios
		/// <summary>
		/// Single place that records the read state; both checkbox handlers route through it.
		/// </summary>
		private void confirmarLeitura(bool mensagemLida)
		{
			this.ConfirmouLeitura = mensagemLida;
		} // private void confirmarLeitura(bool mensagemLida)

		private void habilitarBotoes(bool habilitar)
		{
			this.dockPanelBotoesOKCancelar.IsEnabled = habilitar;
			this.dockPanelBotoesSimNao.IsEnabled = habilitar;
			this.dockPanelBotoes123.IsEnabled = habilitar;
		} // private void habilitarBotoes(bool habilitar)
		#endregion

		#region checkBoxMensagemLida
		private void checkBoxMensagemLida_Checked(object sender, RoutedEventArgs e)
		{
			// Checked and Unchecked both pass the current IsChecked, with null read as false, so
			// ConfirmouLeitura always matches the box.
			this.confirmarLeitura(checkBoxMensagemLida.IsChecked.GetValueOrDefault());
		} // private void checkBoxMensagemLida_Checked(object sender, RoutedEventArgs e)

		private void checkBoxMensagemLida_Unchecked(object sender, RoutedEventArgs e)
		{
			this.confirmarLeitura(checkBoxMensagemLida.IsChecked.GetValueOrDefault());
		} // private void checkBoxMensagemLida_Unchecked(object sender, RoutedEventArgs e)
		#endregion

		#region Iniciar Contagem

		/// <summary>
		/// The countdown doesn't start on its own: without this call the window never closes by
		/// time.
		/// </summary>
		public void IniciarContagem()
		{
			this.dispatcherTimerMensagem.Start();
		} // public void IniciarContagem()

		private void CaixaMensagemPadrao_Closing(object sender, CancelEventArgs e)
		{
			this.dispatcherTimerMensagem.Stop();
		} // private void CaixaMensagemPadrao_Closing(object sender, CancelEventArgs e)

		/// <summary>
		/// Each tick removes one second while at least one remains; at zero the label keeps its
		/// last value, and the next tick stops the timer and closes, or, when the countdown must
		/// end before the user answers, enables the buttons instead. From 90 seconds that is 90
		/// decrements and a close on the 91st tick. Closing this way sets no DialogResult, so
		/// ShowDialog returns false.
		/// </summary>
		private void DispatcherTimerMensagem_Tick(object sender, EventArgs e)
		{
			if (dateTimeRestante >= DateTime.MinValue.AddSeconds(1))
			{
				dateTimeRestante = dateTimeRestante.AddSeconds(-1);
				if (dateTimeRestante > DateTime.MinValue)
					atualizarTempoTela();
			} // if (dateTimeRestante >= DateTime.MinValue.AddSeconds(1))
			else
			{
				this.dispatcherTimerMensagem.Stop();
				if (this.aguardarTerminoContagemRegressiva)
				{
					this.aguardarTerminoContagemRegressiva = false;
					this.habilitarBotoes(true);
				} // if (this.aguardarTerminoContagemRegressiva)
				else
					this.Close();
			} // else if (dateTimeRestante >= DateTime.MinValue.AddSeconds(1))
		} // private void DispatcherTimerMensagem_Tick(object sender, EventArgs e)

		/// <summary>
		/// Builds Portuguese text from the hour, minute and second parts, skipping zero parts and
		/// adding s for plurals. Commas join the leading parts and e comes before the seconds: 3690
		/// seconds gives 1 hora, 1 minuto e 30 segundos, and 120 seconds gives 2 minutos.
		/// </summary>
		private void atualizarTempoTela()
		{
			string textoTempo = string.Empty;

			if (dateTimeRestante.Hour > 0)
			{
				// A separator goes in only when text already exists, so the first part never
				// starts with one.
				if (!Util.IsNullOrTrimEmpty(textoTempo))
					textoTempo += ", ";

				textoTempo += dateTimeRestante.Hour.ToString() + " hora" + (dateTimeRestante.Hour > 1 ? "s" : string.Empty);
			} // if (dateTimeRestante.Hour > 0)

			if (dateTimeRestante.Minute > 0)
			{
				if (!Util.IsNullOrTrimEmpty(textoTempo))
					textoTempo += ", ";

				textoTempo += dateTimeRestante.Minute.ToString() + " minuto" + (dateTimeRestante.Minute > 1 ? "s" : string.Empty);
			} // if (dateTimeRestante.Minute > 0)

			if (dateTimeRestante.Second > 0)
			{
				if (!Util.IsNullOrTrimEmpty(textoTempo))
					textoTempo += " e ";

				textoTempo += dateTimeRestante.Second.ToString() + " segundo" + (dateTimeRestante.Second > 1 ? "s" : string.Empty);
			} // if (dateTimeRestante.Second > 0)

			this.textBlockTempo.Text = textoTempo;
		} // private void atualizarTempoTela()
		#endregion
	} // public partial class CaixaMensagemPadrao : BaseWindow
} // namespace Melnorel.RenlaZa.UI
