/*
 * Screen for entering ECF closing data, the serial number and the grand total, either typed in or
 * read from the device. On load it fills the port number, port type and Convênio option from
 * profile values keyed by NumeroPDV, so NumeroPDV must be set before the control loads. It also
 * selects the manufacturer from the configuration file. The read button saves the port settings to
 * the profile, reloads the profile into memory, sets the manufacturer, initializes communication,
 * checks status and then fills both fields. OK checks that both fields are filled before raising
 * EventoOK, after which the host reads Fabricante, NumeroSerie and NovoGt. Cancel raises
 * EventoCancelar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using static Melnorel.RenlaZa.Data.CacheDados;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for TelaConfiguracaoECF.xaml
	/// </summary>
	public partial class TelaConfiguracaoECF : UserControl
	{
		#region Delegates e Eventos

		public delegate void DelegateEventoOK();
		public event DelegateEventoOK EventoOK;

		public delegate void DelegateEventoCancelar();
		public event DelegateEventoCancelar EventoCancelar;

		#endregion

		#region Métodos

		public TelaConfiguracaoECF()
		{
			this.InitializeComponent();
		}

		private void barraBotoesOKCancelar_eventoOKClick()
		{
			// The grand total is checked before the serial number, so only one message shows at a
			// time. EventoOK is invoked with no null check, so a handler must be attached.
			if (Util.IsNullOrEmpty(textboxGtECF.Text))
				ComunicacaoUsuario.ApresentarMensagemOK("Informe o Totalizador Geral");
			else if (Util.IsNullOrEmpty(textboxNumeroSerie.Text))
				ComunicacaoUsuario.ApresentarMensagemOK("Informe o Número de Série");
			else
				EventoOK();
		}

		private void barraBotoesOKCancelar_eventoCancelarClick()
		{
			// Invoked without a null check; the host must subscribe before the user can cancel.
			EventoCancelar();
		}

		#endregion

		#region Propriedades

		public string Fabricante
		{
			get
			{
				return comboBoxFabricante.Text;
			}
		}

		public string NumeroSerie
		{
			get
			{
				return textboxNumeroSerie.Text;
			}
		}

		public double NovoGt
		{
			get
			{
				// Parsed from the text box; when it was filled from the ECF it holds a value
				// formatted as "0.00".
				return Util.ToDouble(textboxGtECF.Text);
			}
		}

		/// <summary>
		/// Profile key used on load and on read; zero blocks reading from the ECF.
		/// </summary>
		public short NumeroPDV { get; set; }

		#endregion
		#region Eventos Componentes

		private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Handled in the preview phase, so the button bar sees shortcut keys before the
			// focused child control does.
			barraBotoesOKCancelar.TratarTeclaAtalho(e);
		}

		private void ButtonLerDadoECF_Click(object sender, RoutedEventArgs e)
		{
			FabricantesECF fabricanteECF = FabricantesECF.fabricanteECFNenhum;

			// Indexes 0 to 3 map to the four manufacturer values in combo order; any other index,
			// including -1 when nothing is selected, leaves fabricanteECFNenhum.
			if (comboBoxFabricante.SelectedIndex == 0)
				fabricanteECF = FabricantesECF.fabricanteECFVeriFone;
			else if (comboBoxFabricante.SelectedIndex == 1)
				fabricanteECF = FabricantesECF.fabricanteECFBematech;
			else if (comboBoxFabricante.SelectedIndex == 2)
				fabricanteECF = FabricantesECF.fabricanteECFDaruma;
			else if (comboBoxFabricante.SelectedIndex == 3) 
				fabricanteECF = FabricantesECF.fabricanteECFDasa;

			// Checked before anything is written to the profile.
			if (this.NumeroPDV == 0)
			{
				ComunicacaoUsuario.ApresentarMensagemOK("Informe o número do PDV através do aplicativo ConfigCFWin.exe para ter acesso a essa funcionalidade");
				return;
			}

			// salva perfil tipo de porta e número da porta
			Perfil.AtualizarValorPerfil(PerfisLogicos.TipoPortaSerialUSB, this.NumeroPDV, comboBoxTipoPorta.SelectedIndex.ToString());
			// The port type is stored as its index text, e.g. "0". The Convênio box stores "S" or
			// "N", and an unset check state gives "N".
			Perfil.AtualizarValorPerfil(PerfisLogicos.ECFConvenio0909, this.NumeroPDV, chkConvenio0909.IsChecked.GetValueOrDefault() ? "S" : "N");
			// Only index 0 needs a serial port number, which must parse to a positive value.
			// Invalid input returns after the port type and Convênio values were already saved.
			if (comboBoxTipoPorta.SelectedIndex == 0)
			{
				if (!Util.IsNullOrEmpty(textboxPortaECF.Text) && Util.ToInt32(textboxPortaECF.Text) > 0)
				{
					Perfil.AtualizarValorPerfil(PerfisLogicos.ECF_PORTA_ECF, this.NumeroPDV, Util.ToInt32(textboxPortaECF.Text).ToString());
				}
				else 
				{
					ComunicacaoUsuario.ApresentarMensagemOK("Informe o número da porta serial do ECF para ter acesso a essa funcionalidade");
					return;
				}
			}

			// para carregar as preferências recém alteradas na nova instância de ComunicacaoECF
			Perfil.RecarregarConteudoPerfisMemoria(this.NumeroPDV);

			// feedback para o usuário
			ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo dados do ECF");

			// carrega a dll do fabricante
			string mensagemECF;
			// The message returned here is passed later to TratarRetornoECFObjeto when the status
			// is checked.
			ComunicacaoECF.DefinirFabricanteECF(out mensagemECF, fabricanteECF);

			// inicializa
			ResultadoMetodo resultado = ComunicacaoECF.InicializarECF();
			// On failure the status overlay is hidden before the error is shown, so it does not
			// stay on screen.
			if (!resultado.Sucesso)
			{
				ComunicacaoUsuario.OcultarStatusProcessamento();
				ComunicacaoUsuario.ApresentarMensagemOK("Falha na inicialização da comunicação com o ECF\r\n\r\n" + resultado.Mensagem, TiposMensagem.Erro);
			}
			else
			{
				// verifica se deu tudo certo
				bool emLeituraX = false;
				bool somenteLeituraX = false;
				bool emRFD = false;
				object retornoECF = ComunicacaoECF.VerificarStatusECF(ref emLeituraX, ref somenteLeituraX, ref emRFD);

				// A failed status check stops the read only when the ECF is in Leitura X or RFD;
				// any other failure still goes on to read the serial and GT.
				if (!ComunicacaoECF.TratarRetornoECFObjeto(retornoECF, mensagemECF, false))
				{
					if (emLeituraX || emRFD)
					{
						mensagemECF = "Não foi possível obter os dados do ECF.\r\n" +
							"Após alterar o tipo de porta ou o número da porta serial nesta tela, pode ser necessário reiniciar o aplicativo para que ele consiga se conectar ao ECF.\r\n" +
							"\r\nSe realmente não conseguir ler os dados do ECF, emita uma Leitura X através de aplicativo do fabricante e digite os dados nesta tela.";
						ComunicacaoUsuario.OcultarStatusProcessamento();
						ComunicacaoUsuario.ApresentarMensagemOK(mensagemECF, TiposMensagem.Erro);

						return;
					}
				}

				// obtém os dados para fechamento
				textboxNumeroSerie.Text = ComunicacaoECF.ObterNumeroSerieECF();
				double valor;
				ComunicacaoECF.ObterGT(out valor);
				// The GT is written with two fixed decimals, e.g. 1234.5 becomes "1234.50".
				textboxGtECF.Text = valor.ToString("0.00");

				ComunicacaoUsuario.OcultarStatusProcessamento();
			}
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Each profile value is applied only when present; otherwise the control keeps its
			// XAML default.
			ValorPerfil valorPerfil = Perfil.RecuperarValorPerfil(PerfisLogicos.ECF_PORTA_ECF, this.NumeroPDV);
			if (valorPerfil != null) textboxPortaECF.Text = valorPerfil.Valor;

			valorPerfil = Perfil.RecuperarValorPerfil(PerfisLogicos.TipoPortaSerialUSB, this.NumeroPDV);
			if (valorPerfil != null) comboBoxTipoPorta.SelectedIndex = Util.ToInt32(valorPerfil.Valor);

			valorPerfil = Perfil.RecuperarValorPerfil(PerfisLogicos.ECFConvenio0909, this.NumeroPDV);
			// A null Valor is treated as empty, so the box ends unchecked; the comparison with "S"
			// ignores case.
			if (valorPerfil != null) chkConvenio0909.IsChecked = (valorPerfil.Valor ?? string.Empty).ToUpper() == "S";

			string fabricante;
			Fiscal.LerDadosArquivoConfiguracaoFabricanteECF(out fabricante);
			foreach (ComboBoxItem cbi in comboBoxFabricante.Items)
			{
				// Match is trimmed and case-insensitive against each item's text; with no match
				// the selection is left as it was.
				if ((cbi.Content as string).ToLower().Trim() == fabricante.ToLower().Trim())
				{
					comboBoxFabricante.SelectedItem = cbi;
					break;
				}
			}
		}

		private void comboBoxTipoPorta_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ignored until the control is loaded, so the port box is not toggled or focused
			// before then.
			if (!this.IsLoaded) return;
			// Only index 0 enables the port box, and it then selects the text and takes focus for
			// immediate typing.
			textboxPortaECF.IsEnabled = comboBoxTipoPorta.SelectedIndex == 0;
			if (textboxPortaECF.IsEnabled)
			{
				textboxPortaECF.SelectAll();
				FocusHelper.Focus(textboxPortaECF);
			}
		}

		#endregion
	}
}
