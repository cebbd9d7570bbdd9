/*
 * Runs the customer, affiliated-entity and vehicle identification panel of a point-of-sale screen:
 * it shows what has been identified and collects the plate, brand or fleet number, driver,
 * odometer and hour meter. The public ModoSelecao methods choose which inputs are visible and
 * editable. Keystrokes and search buttons raise LocalizarEntidade so the host can resolve the
 * typed text, and the host pushes the found entities back through the Atribuir overloads. Private
 * flags record what is identified and decide row visibility, field locking, the header and whether
 * the whole panel collapses. After validation, encerrarDadosVeiculo locks the vehicle inputs and
 * hands the typed values out through FinalizouDadosVeiculo.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using Cliente = Melnorel.RenlaZa.Data.Cliente;
using Veiculo = Melnorel.RenlaZa.Data.Veiculo;
using Conveniado = Melnorel.RenlaZa.Data.Conveniado;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
	public partial class PainelClienteConveniadoVeiculo : UserControl
	{
		/// <summary>
		/// Payload built by encerrarDadosVeiculo from the screen fields: Placa has its hyphens
		/// removed, and KM and Horimetro are parsed with Util.ToInt32; Horimetro stays 0 whenever
		/// the hour meter is not enabled for display.
		/// </summary>
		public class InformarDadosVeiculoEventArgs
		{
			public string Placa
			{
				get;
				set;
			}

			public string Marca
			{
				get;
				set;
			}

			public string NomeCondutor
			{
				get;
				set;
			}

			public int KM
			{
				get;
				set;
			}

			public int Horimetro
			{
				get;
				set;
			}
		}

		public delegate void InformarDadosVeiculoHandler(object sender, InformarDadosVeiculoEventArgs e);

		/// <summary>
		/// Handlers receive a LocalizarEntidadeEventArgs and may set its EntidadeInvalida;
		/// dispararEventoLocalizarEntidade reads that flag back after the call to decide whether
		/// the typed value was accepted.
		/// </summary>
		public delegate void LocalizarEntidadeHandler(object sender, LocalizarEntidadeEventArgs e);

		/// <summary>
		/// Set by Atribuir from whether a customer object was passed; together with the other
		/// identification flags it decides the header in ModoSelecaoVeiculo, whether the panel
		/// collapses, and the result of VerificarExistenciaEntidadeIdentificada.
		/// </summary>
		private bool clienteIdentificado;

		private bool conveniadoIdentificado;

		/// <summary>
		/// True once Atribuir receives any vehicle object, registered or not; while false, the KM
		/// and detail-field handlers first try to resolve the typed plate before moving on.
		/// </summary>
		private bool veiculoIdentificado;

		/// <summary>
		/// True only when the vehicle has an owner Pessoa with Id greater than zero; it locks the
		/// plate and brand inputs and hides the plate search button.
		/// </summary>
		private bool veiculoCadastradoIdentificado;

		/// <summary>
		/// Set per customer in Atribuir; it forces the hour meter row to show through
		/// ValidaExibirHorimetroCliente and makes validarDadosVeiculo reject a missing hour meter.
		/// </summary>
		private bool obrigaDigitacaoHorimetroCliente;

		/// <summary>
		/// Set by AtribuirCPFCNPJNaoCadastrado; while true, Atribuir leaves the typed document and
		/// name untouched unless a customer arrives or the caller asks to clear it.
		/// </summary>
		private bool cpf_cnpj_naoCadastradoIdentificado;

		/// <summary>
		/// Once Titulo has been set, ModoSelecaoCliente, ModoSelecaoConveniado and
		/// ModoSelecaoVeiculo stop writing their own headers; the own-consumption header in
		/// Atribuir is still applied.
		/// </summary>
		private bool tituloConfigurado;

		private Venda vendaAtribuida;

		/// <summary>
		/// True only for the duration of a LocalizarEntidade callback, so an Atribuir call made by
		/// the host from inside that callback keeps the driver, KM and hour meter values the user
		/// already typed instead of clearing them.
		/// </summary>
		private bool manterConteudoCamposMotoristaKM;

		public MaskedInfoTextbox CampoPlacaVeiculo => textBoxPlacaVeiculo;

		public Style GroupBoxStyle
		{
			set
			{
				groupPrincipal.Style = value;
			}
		}

		public string Titulo
		{
			set
			{
				groupPrincipal.Header = value;
				tituloConfigurado = true;
			}
		}

		/// <summary>
		/// Sale the panel reads and writes: the one given to AtribuirVenda when it is not null,
		/// otherwise the current PDV sale.
		/// </summary>
		private Venda VendaOperacao
		{
			get
			{
				if (vendaAtribuida != null)
				{
					return vendaAtribuida;
				}
				return Business.PDV.VendaAtual;
			}
		}

		public TextBox TextBoxIdentificacaoCliente => textBoxIdentificacaoCliente;

		public event LocalizarEntidadeHandler LocalizarEntidade;

		public event InformarDadosVeiculoHandler FinalizouDadosVeiculo;

		/// <summary>
		/// In airport mode, the driver input shows the hint "Piloto" instead of its default.
		/// </summary>
		public PainelClienteConveniadoVeiculo()
		{
			InitializeComponent();
			if (Util.HabilitarParticularidadesAeroporto)
			{
				textBoxCondutorVeiculo.TextBoxInfo = "Piloto";
			}
		}

		/// <summary>
		/// Replays a synthetic Key.Next (PageDown) PreviewKeyDown on the focused input, so the same
		/// validation and lookup path runs as if the user had confirmed that field. Nothing happens
		/// when the focused element is disabled, hidden, or not one of the listed names. On the
		/// plate and vehicle detail fields, Next means validate everything and finish; on the two
		/// identification boxes it is treated like Enter.
		/// </summary>
		public void ForcarFinalizacaoEntradaDados()
		{
			FrameworkElement frameworkElement = UIFunctions.GetFocusedElement(this);
			if (frameworkElement != null && frameworkElement.IsEnabled && frameworkElement.Visibility == Visibility.Visible)
			{
				KeyEventArgs keyEventArgs = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Next);
				keyEventArgs.RoutedEvent = UIElement.PreviewKeyDownEvent;
				switch (frameworkElement.Name)
				{
				case "textBoxIdentificacaoCliente":
					textIdentificacaoCliente_PreviewKeyDown(frameworkElement, keyEventArgs);
					break;
				case "textBoxIdentificacaoConveniado":
					textIdentificacaoConveniado_PreviewKeyDown(frameworkElement, keyEventArgs);
					break;
				case "textBoxPlacaVeiculo":
					textBoxPlacaVeiculo_PreviewKeyDown(frameworkElement, keyEventArgs);
					break;
				case "textBoxMarcaVeiculo":
					textBoxMarcaVeiculo_PreviewKeyDown(frameworkElement, keyEventArgs);
					break;
				case "textBoxCondutorVeiculo":
					textBoxCondutorVeiculo_PreviewKeyDown(frameworkElement, keyEventArgs);
					break;
				case "textBoxKMVeiculo":
					textBoxKMVeiculo_PreviewKeyDown(frameworkElement, keyEventArgs);
					break;
				case "textBoxHorimetroVeiculo":
					textBoxHorimetroVeiculo_PreviewKeyDown(frameworkElement, keyEventArgs);
					break;
				}
			}
		}

		public void AtribuirVenda(Venda _venda)
		{
			vendaAtribuida = _venda;
		}

		/// <summary>
		/// Tells a magnetic card reader which entity a swipe should identify, based only on which
		/// identification box has focus; any other focus yields Desconhecida.
		/// </summary>
		public TiposEntidadePesquisada AceitarLeituraCartaoMagnetico()
		{
			if (textBoxIdentificacaoCliente.IsFocused)
			{
				return TiposEntidadePesquisada.Cliente;
			}
			if (textBoxIdentificacaoConveniado.IsFocused)
			{
				return TiposEntidadePesquisada.Conveniado;
			}
			return TiposEntidadePesquisada.Desconhecida;
		}

		/// <summary>
		/// Shows only the customer input and its search button; the name line stays visible only if
		/// it already holds text. It hides the vehicle rows and balances and clears both credit
		/// blocks on the sale. The header is written only when no Titulo was set.
		/// </summary>
		public void ModoSelecaoCliente()
		{
			if (!tituloConfigurado)
			{
				groupPrincipal.Header = "Identificação do Cliente";
			}
			textBoxIdentificacaoCliente.Visibility = Visibility.Visible;
			buttonPesquisa.Visibility = Visibility.Visible;
			textBoxNomeCliente.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxNomeCliente.Text)) ? Visibility.Visible : Visibility.Collapsed);
			textBoxIdentificacaoConveniado.Visibility = Visibility.Collapsed;
			buttonPesquisaConveniado.Visibility = Visibility.Collapsed;
			textBoxNomeConveniado.Visibility = Visibility.Collapsed;
			exibirCamposDadosVeiculo(exibir: false);
			stackPanelSaldoPrazo.Visibility = Visibility.Collapsed;
			stackPanelSaldoCheque.Visibility = Visibility.Collapsed;
			stackPanelFrequencia.Visibility = Visibility.Collapsed;
			base.Visibility = Visibility.Visible;
			textBoxIdentificacaoCliente.IsReadOnly = false;
			textBoxIdentificacaoCliente.Focusable = true;
			textBoxIdentificacaoCliente.IsTabStop = true;
			VendaOperacao.BloquearPagamentoCreditoPrazo = false;
			VendaOperacao.BloquearPagamentoCreditoCheque = false;
			// A nonzero profile value labels the box for customers only; with zero, the hint
			// offers both plate and customer.
			if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PedirIdentificacaoClientePDV)) != 0)
			{
				textBoxIdentificacaoCliente.TextBoxInfo = "Cliente";
			}
			else
			{
				textBoxIdentificacaoCliente.TextBoxInfo = "Placa/Cliente";
			}
			FocusHelper.Focus(textBoxIdentificacaoCliente);
		}

		public void ModoSelecaoClientePreferencial(bool exibir)
		{
			if (exibir)
			{
				textBlockClientePreferencial.Visibility = Visibility.Visible;
			}
			else
			{
				textBlockClientePreferencial.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// The hour meter row additionally requires ValidaExibirHorimetroCliente, so it stays
		/// collapsed when neither the system setting nor the customer rule asks for it.
		/// </summary>
		private void exibirCamposDadosVeiculo(bool exibir)
		{
			stackPanelPlacaVeiculo.Visibility = ((!exibir) ? Visibility.Collapsed : Visibility.Visible);
			stackPanelCondutorVeiculo.Visibility = ((!exibir) ? Visibility.Collapsed : Visibility.Visible);
			stackPanelMarcaVeiculo.Visibility = ((!exibir) ? Visibility.Collapsed : Visibility.Visible);
			stackPanelKMVeiculo.Visibility = ((!exibir) ? Visibility.Collapsed : Visibility.Visible);
			stackPanelHorimetroVeiculo.Visibility = ((ValidaExibirHorimetroCliente() && exibir) ? Visibility.Visible : Visibility.Collapsed);
		}

		public void AtribuirCPFCNPJNaoCadastrado(string cpf_cnpj, string nome)
		{
			AtribuirCPFCNPJNaoCadastrado(cpf_cnpj, nome, habilitarBotaoPesquisaCliente: true);
		}

		/// <summary>
		/// Shows a document that has no registered customer. It formats the digits as CPF or CNPJ,
		/// locks the box, shows the given name or a placeholder, hides the affiliated-entity inputs
		/// and balances, and raises cpf_cnpj_naoCadastradoIdentificado so later Atribuir calls
		/// preserve this display.
		/// </summary>
		public void AtribuirCPFCNPJNaoCadastrado(string cpf_cnpj, string nome, bool habilitarBotaoPesquisaCliente)
		{
			textBoxIdentificacaoCliente.Visibility = Visibility.Visible;
			if (habilitarBotaoPesquisaCliente)
			{
				buttonPesquisa.Visibility = Visibility.Visible;
			}
			else
			{
				buttonPesquisa.Visibility = Visibility.Collapsed;
			}
			string numerosDocumento = Util.ObterApenasNumeros(cpf_cnpj);
			// The choice is decided by digit count after stripping punctuation: "123.456.789-09"
			// gives 11 digits and is formatted as CPF, while a 14-digit input is formatted as
			// CNPJ.
			bool ehCPF = numerosDocumento.Length <= 11;
			textBoxIdentificacaoCliente.Text = (ehCPF ? Util.FormatarCPF(numerosDocumento) : Util.FormatarCNPJ(numerosDocumento));
			alterarSituacaoCampo(textBoxIdentificacaoCliente, habilitar: false);
			textBoxNomeCliente.Visibility = Visibility.Visible;
			textBoxNomeCliente.Text = ((!Util.IsNullOrTrimEmpty(nome)) ? nome : "Cliente não cadastrado");
			textBoxIdentificacaoConveniado.Visibility = Visibility.Collapsed;
			buttonPesquisaConveniado.Visibility = Visibility.Collapsed;
			textBoxNomeConveniado.Visibility = Visibility.Collapsed;
			cpf_cnpj_naoCadastradoIdentificado = true;
			stackPanelSaldoPrazo.Visibility = Visibility.Collapsed;
			stackPanelSaldoCheque.Visibility = Visibility.Collapsed;
			stackPanelFrequencia.Visibility = Visibility.Collapsed;
			base.Visibility = Visibility.Visible;
		}

		public void Atribuir(Cliente cliente, Conveniado conveniado, Veiculo veiculo)
		{
			Atribuir(cliente, conveniado, veiculo, string.Empty);
		}

		/// <summary>
		/// Clears the display by routing nulls through the full Atribuir, then hides and empties
		/// all three balance and frequency sections.
		/// </summary>
		public void LimparSelecao(bool limparCPFCNPJNaoCadastrado)
		{
			if (Sistema.GerarLogsAdicionais)
			{
				Util.GerarLog(TiposLog.Informativo, "Limpados os dados de cliente/conveniado/veículo");
			}
			Atribuir(null, null, null, string.Empty, limparCPFCNPJNaoCadastrado);
			limparDadosSaldoFrequencia(limparFrequencia: true, limparSaldoPrazo: true, limparSaldoCheque: true);
		}

		public void Atribuir(Cliente cliente, Conveniado conveniado, Veiculo veiculo, string nomeCondutor)
		{
			Atribuir(cliente, conveniado, veiculo, nomeCondutor, limparCPFCNPJNaoCadastrado: false);
		}

		public void Atribuir(Cliente cliente, Conveniado conveniado, Veiculo veiculo, string nomeCondutor, bool limparCPFCNPJNaoCadastrado)
		{
			Atribuir(cliente, conveniado, veiculo, nomeCondutor, limparCPFCNPJNaoCadastrado, 0, recuperandoVenda: false, 0);
		}

		/// <summary>
		/// Main assignment routine, which the shorter overloads all funnel into. KM and hour meter
		/// values from a recovered sale are used only when greater than zero. When recuperandoVenda
		/// is true, every vehicle input ends up locked whether or not the vehicle section was
		/// refreshed.
		/// </summary>
		public void Atribuir(Cliente cliente, Conveniado conveniado, Veiculo veiculo, string nomeCondutor, bool limparCPFCNPJNaoCadastrado, int kmVendaRecuperada, bool recuperandoVenda, int horimetroVendaRecuperada)
		{
			// During a loss or own-consumption entry, this header is written even if Titulo was
			// set.
			if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
			{
				groupPrincipal.Header = "Lançamento de Consumo Próprio";
			}
			bool identificado = cliente != null;
			clienteIdentificado = identificado;
			if (clienteIdentificado)
			{
				// Any value other than "S" (case-insensitive), including a missing parameter,
				// leaves the hour meter optional. With no customer the hour meter is not
				// required by any customer rule.
				this.obrigaDigitacaoHorimetroCliente = (cliente.LerParametro(Parametros.ExigirHorimetroVendasCliente) ?? "N").Equals("S", StringComparison.OrdinalIgnoreCase);
			}
			else
			{
				this.obrigaDigitacaoHorimetroCliente = false;
			}
			// The customer and affiliated-entity section is skipped only when an unregistered
			// document is on screen, no customer was passed, and clearing was not requested. For
			// example, after AtribuirCPFCNPJNaoCadastrado, Atribuir(null, conveniado, veiculo)
			// leaves both the document and the affiliated-entity lines as they were.
			if (clienteIdentificado || !cpf_cnpj_naoCadastradoIdentificado || limparCPFCNPJNaoCadastrado)
			{
				textBoxIdentificacaoCliente.Clear();
				textBoxIdentificacaoCliente.Visibility = Visibility.Collapsed;
				buttonPesquisa.Visibility = Visibility.Collapsed;
				textBoxNomeCliente.Visibility = (identificado ? Visibility.Visible : Visibility.Collapsed);
				textBoxNomeCliente.Text = (identificado ? (cliente.Codigo + " - " + cliente.Nome) : string.Empty);
				// The identification box becomes read-only when a customer is identified and
				// editable otherwise, even though it is hidden here.
				alterarSituacaoCampo(textBoxIdentificacaoCliente, !identificado);
				clienteIdentificado = identificado;
				identificado = conveniado != null;
				textBoxIdentificacaoConveniado.Clear();
				textBoxIdentificacaoConveniado.Visibility = Visibility.Collapsed;
				buttonPesquisaConveniado.Visibility = Visibility.Collapsed;
				textBoxNomeConveniado.Visibility = (identificado ? Visibility.Visible : Visibility.Collapsed);
				textBoxNomeConveniado.Text = (identificado ? (conveniado.Codigo + " - " + conveniado.Nome) : string.Empty);
				alterarSituacaoCampo(textBoxIdentificacaoConveniado, !identificado);
				conveniadoIdentificado = identificado;
				if (limparCPFCNPJNaoCadastrado)
				{
					cpf_cnpj_naoCadastradoIdentificado = false;
				}
			}
			// The vehicle section is skipped only when an unregistered vehicle is already
			// identified and the incoming vehicle is also non-null with no owner. In that case the
			// plate and details already on screen are kept.
			if (!veiculoIdentificado || veiculoCadastradoIdentificado || veiculo == null || veiculo.Pessoa != null)
			{
				identificado = (veiculo != null);
				textBoxPlacaVeiculo.Text = ((!identificado) ? string.Empty : veiculo.Placa);
				// A non-empty fleet number takes precedence over the brand, which is truncated to
				// the field's MaxLength.
				textBoxMarcaVeiculo.Text = (identificado ? ((!Util.IsNullOrTrimEmpty(veiculo.NumeroFrota)) ? veiculo.NumeroFrota : Util.SubstringEx(veiculo.Marca, textBoxMarcaVeiculo.MaxLength)) : string.Empty);
				acertarMascaraPlaca();
				// KM precedence: a recovered positive value, then whatever is on screen during a
				// lookup callback, otherwise the field is cleared. The hour meter and driver below
				// follow the same pattern.
				if (kmVendaRecuperada > 0)
				{
					textBoxKMVeiculo.Text = kmVendaRecuperada.ToString();
				}
				else if (!manterConteudoCamposMotoristaKM)
				{
					textBoxKMVeiculo.Clear();
				}
				if (ValidaExibirHorimetroCliente())
				{
					if (horimetroVendaRecuperada > 0)
					{
						textBoxHorimetroVeiculo.Text = horimetroVendaRecuperada.ToString();
					}
					else if (!manterConteudoCamposMotoristaKM)
					{
						textBoxHorimetroVeiculo.Clear();
					}
				}
				if (!Util.IsNullOrTrimEmpty(nomeCondutor))
				{
					textBoxCondutorVeiculo.Text = nomeCondutor;
				}
				else if (!manterConteudoCamposMotoristaKM)
				{
					textBoxCondutorVeiculo.Clear();
				}
				if (CacheDados.GerarLogsAdicionais)
				{
					Util.GerarLog(TiposLog.Informativo, $"Conteúdo dos campos na tela: Motorista: {this.textBoxCondutorVeiculo.Text}, KM: {this.textBoxKMVeiculo.Text} e Horímetro: {this.textBoxHorimetroVeiculo.Text}");
				}
				// An empty driver name shrinks its grid column to Auto; any name switches it to
				// Star so it takes the free width.
				if (Util.IsNullOrTrimEmpty(textBoxCondutorVeiculo.Text))
				{
					colunaMotorista.Width = new GridLength(1.0, GridUnitType.Auto);
				}
				else
				{
					colunaMotorista.Width = new GridLength(1.0, GridUnitType.Star);
				}
				veiculoIdentificado = identificado;
				veiculoCadastradoIdentificado = (veiculo != null && veiculo.Pessoa != null && veiculo.Pessoa.Id > 0);
				// Each row is shown only when it has content; KM and hour meter need a parsed
				// value greater than zero, so "0" hides them.
				stackPanelPlacaVeiculo.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxPlacaVeiculo.Text.Replace("-", ""))) ? Visibility.Visible : Visibility.Collapsed);
				stackPanelMarcaVeiculo.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxMarcaVeiculo.Text)) ? Visibility.Visible : Visibility.Collapsed);
				stackPanelKMVeiculo.Visibility = ((Util.ToInt32(textBoxKMVeiculo.Text) > 0) ? Visibility.Visible : Visibility.Collapsed);
				stackPanelCondutorVeiculo.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxCondutorVeiculo.Text)) ? Visibility.Visible : Visibility.Collapsed);
				stackPanelHorimetroVeiculo.Visibility = ((ValidaExibirHorimetroCliente() && Util.ToInt32(textBoxHorimetroVeiculo.Text) > 0) ? Visibility.Visible : Visibility.Collapsed);
				// Outside recovery, plate and brand stay editable only for unregistered vehicles,
				// while KM, driver and hour meter stay editable only until some vehicle is
				// identified.
				if (!recuperandoVenda)
				{
					buttonPesquisaPlaca.Visibility = (veiculoCadastradoIdentificado ? Visibility.Collapsed : Visibility.Visible);
					alterarSituacaoCampo(textBoxPlacaVeiculo, !veiculoCadastradoIdentificado);
					alterarSituacaoCampo(textBoxMarcaVeiculo, !veiculoCadastradoIdentificado);
					alterarSituacaoCampo(textBoxKMVeiculo, !veiculoIdentificado);
					alterarSituacaoCampo(textBoxCondutorVeiculo, !veiculoIdentificado);
					if (ValidaExibirHorimetroCliente())
					{
						alterarSituacaoCampo(textBoxHorimetroVeiculo, !veiculoIdentificado);
					}
				}
			}
			if (recuperandoVenda)
			{
				buttonPesquisaPlaca.Visibility = Visibility.Collapsed;
				alterarSituacaoCampo(textBoxPlacaVeiculo, habilitar: false);
				alterarSituacaoCampo(textBoxMarcaVeiculo, habilitar: false);
				alterarSituacaoCampo(textBoxKMVeiculo, habilitar: false);
				alterarSituacaoCampo(textBoxCondutorVeiculo, habilitar: false);
				if (ValidaExibirHorimetroCliente())
				{
					alterarSituacaoCampo(textBoxHorimetroVeiculo, habilitar: false);
				}
			}
			// The panel collapses only when nothing is identified and every vehicle row is
			// collapsed.
			if (!clienteIdentificado && !conveniadoIdentificado && !cpf_cnpj_naoCadastradoIdentificado && stackPanelPlacaVeiculo.Visibility == Visibility.Collapsed && stackPanelMarcaVeiculo.Visibility == Visibility.Collapsed && stackPanelKMVeiculo.Visibility == Visibility.Collapsed && stackPanelCondutorVeiculo.Visibility == Visibility.Collapsed && (stackPanelHorimetroVeiculo.Visibility == Visibility.Collapsed || !ValidaExibirHorimetroCliente()))
			{
				base.Visibility = Visibility.Collapsed;
			}
			else
			{
				base.Visibility = Visibility.Visible;
			}
			if (Sistema.GerarLogsAdicionais)
			{
				Util.GerarLog(TiposLog.Informativo, "Atribuídas à tela: Placa " + (textBoxPlacaVeiculo.Text ?? "não encontrada") + ", KM " + (textBoxKMVeiculo.Text ?? "não possui") + " e Horímetro " + (textBoxHorimetroVeiculo.Text ?? "não possui"));
			}
		}

		/// <summary>
		/// Refreshes the visit frequency, the credit-note balance and the cheque balance from the
		/// entities on the sale. Each section that ends up hidden is cleared on its own, so the
		/// other sections keep their content.
		/// </summary>
		public void AtualizarCamposSaldoFrequencia()
		{
			Cliente cliente = (Cliente)VendaOperacao.Cliente;
			Conveniado conveniado = VendaOperacao.Conveniado;
			Veiculo veiculo = VendaOperacao.Veiculo;
			// A profile value of zero or less disables the frequency display entirely.
			int diasFrequencia = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QtdeDiasExibicaoFrequenciaAbastecimentos));
			bool ocultarFrequencia = false;
			if (diasFrequencia <= 0)
			{
				ocultarFrequencia = true;
			}
			else
			{
				int frequencia = 0;
				// The first positive count wins, tried in order: vehicle by plate, then the
				// affiliated entity, then the customer.
				if (veiculo != null && !Util.IsNullOrTrimEmpty(veiculo.Placa))
				{
					frequencia = Business.Cliente.ObterFrequenciaVendasPeriodo(null, veiculo, diasFrequencia);
				}
				if (frequencia <= 0 && conveniado != null && ((Data.Pessoa)conveniado).Id > 0)
				{
					frequencia = Business.Cliente.ObterFrequenciaVendasPeriodo(conveniado, null, diasFrequencia);
				}
				if (frequencia <= 0 && cliente != null && cliente.Id > 0)
				{
					frequencia = Business.Cliente.ObterFrequenciaVendasPeriodo(cliente, null, diasFrequencia);
				}
				if (frequencia > 0)
				{
					stackPanelFrequencia.Visibility = Visibility.Visible;
					textBoxFrequencia.Text = frequencia.ToString();
					// The label is pluralised from the day count: 1 gives "Frequência no\r\núltimo
					// 1 dia", and 30 gives "Frequência nos\r\núltimos 30 dias".
					textBlockPeriodoFrequencia.Text = $"Frequência no{((diasFrequencia > 1) ? "s" : string.Empty)}\r\núltimo{((diasFrequencia > 1) ? "s" : string.Empty)} {diasFrequencia} dia{((diasFrequencia > 1) ? "s" : string.Empty)}";
				}
				else
				{
					ocultarFrequencia = true;
				}
			}
			if (ocultarFrequencia)
			{
				limparDadosSaldoFrequencia(limparFrequencia: true, limparSaldoPrazo: false, limparSaldoCheque: false);
			}
			bool ocultarSaldoPrazo = false;
			// The credit-note balance is hidden on the PDA app, when that credit is blocked on the
			// sale, or when none of these has a positive credit-note limit: a customer with an
			// assigned payment term, the affiliated entity, or a vehicle with a plate. It is also
			// hidden when the sale supplies no balance object.
			if (CacheDados.ExecutandoAplicativoPDA || VendaOperacao.BloquearPagamentoCreditoPrazo || (cliente == null || cliente.Id <= 0 || cliente.Prazo == null || cliente.Prazo.Id <= 0 || !(cliente.ParametroLimiteCreditoPrazo > 0.0)) && (conveniado == null || ((Data.Pessoa)conveniado).Id <= 0 || !(conveniado.ParametroLimiteCreditoPrazo > 0.0)) && (veiculo == null || Util.IsNullOrTrimEmpty(veiculo.Placa) || !(veiculo.ParametroLimiteCreditoPrazo > 0.0)))
			{
				ocultarSaldoPrazo = true;
			}
			else
			{
				SaldoCredito saldoCreditoPrazoApresentacaoTela = VendaOperacao.SaldoCreditoPrazoApresentacaoTela;
				if (saldoCreditoPrazoApresentacaoTela == null)
				{
					ocultarSaldoPrazo = true;
				}
				else
				{
					stackPanelSaldoPrazo.Visibility = Visibility.Visible;
					textBoxSaldoPrazo.Text = saldoCreditoPrazoApresentacaoTela.ValorSaldo.ToString("0.00");
					textBlockTipoEntidadeSaldoPrazo.Text = "Saldo Notas a Prazo";
				}
			}
			if (ocultarSaldoPrazo)
			{
				limparDadosSaldoFrequencia(limparFrequencia: false, limparSaldoPrazo: true, limparSaldoCheque: false);
			}
			bool ocultarSaldoCheque = false;
			// The cheque balance considers only the customer and the affiliated entity; the
			// vehicle's limit plays no part here.
			if (CacheDados.ExecutandoAplicativoPDA || VendaOperacao.BloquearPagamentoCreditoCheque || ((cliente == null || cliente.Id <= 0 || !(cliente.ParametroLimiteCreditoCheque > 0.0)) && (conveniado == null || ((Data.Pessoa)conveniado).Id <= 0 || !(conveniado.ParametroLimiteCreditoCheque > 0.0))))
			{
				ocultarSaldoCheque = true;
			}
			else
			{
				SaldoCredito saldoCreditoChequeDeterminante = VendaOperacao.SaldoCreditoChequeDeterminante;
				if (saldoCreditoChequeDeterminante == null)
				{
					ocultarSaldoCheque = true;
				}
				else
				{
					stackPanelSaldoCheque.Visibility = Visibility.Visible;
					textBoxSaldoCheque.Text = saldoCreditoChequeDeterminante.ValorSaldo.ToString("0.00");
					textBlockTipoEntidadeSaldoCheque.Text = "Saldo Cheques";
				}
			}
			if (ocultarSaldoCheque)
			{
				limparDadosSaldoFrequencia(limparFrequencia: false, limparSaldoPrazo: false, limparSaldoCheque: true);
			}
		}

		/// <summary>
		/// Updates balances as the sale changes. It never shows a hidden section; it only hides
		/// sections whose credit became blocked and rewrites the visible values. It does nothing on
		/// the PDA app.
		/// </summary>
		public void AtualizarCamposSaldoCreditoTempoReal()
		{
			if (!CacheDados.ExecutandoAplicativoPDA)
			{
				if (VendaOperacao.BloquearPagamentoCreditoPrazo)
				{
					stackPanelSaldoPrazo.Visibility = Visibility.Collapsed;
				}
				if (VendaOperacao.BloquearPagamentoCreditoCheque)
				{
					stackPanelSaldoCheque.Visibility = Visibility.Collapsed;
				}
				if (stackPanelSaldoPrazo.Visibility == Visibility.Visible)
				{
					textBoxSaldoPrazo.Text = VendaOperacao.SaldoNotaPrazoTelaTempoReal.ToString("0.00");
				}
				if (stackPanelSaldoCheque.Visibility == Visibility.Visible && VendaOperacao.SaldoCreditoChequeDeterminante != null)
				{
					// The remaining cheque credit is the determining balance minus the sale's net
					// total, rounded to two places; for example, 500.00 minus 123.45 displays
					// 376.55.
					double saldoCheque = Math.Round(VendaOperacao.SaldoCreditoChequeDeterminante.ValorSaldo - VendaOperacao.ValorTotalLiquido, 2);
					textBoxSaldoCheque.Text = saldoCheque.ToString("0.00");
				}
			}
		}

		/// <summary>
		/// Each flag collapses its section and empties both its value and its caption, so a later
		/// refresh starts from a blank state.
		/// </summary>
		private void limparDadosSaldoFrequencia(bool limparFrequencia, bool limparSaldoPrazo, bool limparSaldoCheque)
		{
			if (limparFrequencia)
			{
				stackPanelFrequencia.Visibility = Visibility.Collapsed;
				textBoxFrequencia.Clear();
				textBlockPeriodoFrequencia.Text = string.Empty;
			}
			if (limparSaldoPrazo)
			{
				stackPanelSaldoPrazo.Visibility = Visibility.Collapsed;
				textBoxSaldoPrazo.Clear();
				textBlockTipoEntidadeSaldoPrazo.Text = string.Empty;
			}
			if (limparSaldoCheque)
			{
				stackPanelSaldoCheque.Visibility = Visibility.Collapsed;
				textBoxSaldoCheque.Clear();
				textBlockTipoEntidadeSaldoCheque.Text = string.Empty;
			}
		}

		/// <summary>
		/// Only F2, Enter and PageDown without modifiers are handled. PageDown is reported as
		/// Return, so the host sees either F2 (search) or Return (look up the trimmed text).
		/// Whether the text was accepted is not used here.
		/// </summary>
		private void textIdentificacaoCliente_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if ((e.Key == Key.F2 || e.Key == Key.Return || e.Key == Key.Next) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				Key tecla = e.Key;
				if (tecla == Key.Next)
				{
					tecla = Key.Return;
				}
				dispararEventoLocalizarEntidade(TiposEntidadePesquisada.Cliente, tecla, textBoxIdentificacaoCliente.Text.Trim(), out bool _);
				e.Handled = true;
			}
		}

		private void textIdentificacaoConveniado_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if ((e.Key == Key.F2 || e.Key == Key.Return || e.Key == Key.Next) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				Key tecla = e.Key;
				if (tecla == Key.Next)
				{
					tecla = Key.Return;
				}
				dispararEventoLocalizarEntidade(TiposEntidadePesquisada.Conveniado, tecla, textBoxIdentificacaoConveniado.Text.Trim(), out bool _);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Enter and Tab validate and resolve the plate, then move to the brand field; PageDown
		/// also validates every vehicle field and finishes. The key is marked handled before
		/// validating, so on failure Tab does not move focus away. F2 opens a search with empty
		/// text.
		/// </summary>
		private void textBoxPlacaVeiculo_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if ((e.Key == Key.Next || e.Key == Key.Return || e.Key == Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				e.Handled = true;
				if (e.Key == Key.Next)
				{
					if (!validarPlaca())
					{
						return;
					}
					if (!tratarPlacaVeiculo())
					{
						return;
					}
					if (!validarDadosVeiculo())
					{
						return;
					}
					encerrarDadosVeiculo();
				}
				else
				{
					if (!validarPlaca())
					{
						return;
					}
					acertarMascaraPlaca();
					if (!tratarPlacaVeiculo())
					{
						return;
					}
					FocusHelper.Focus(textBoxMarcaVeiculo);
				}
			}
			else if (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				dispararEventoLocalizarEntidade(TiposEntidadePesquisada.Veiculo, e.Key, string.Empty, out bool _);
				e.Handled = true;
			}
		}

		/// <summary>
		/// Looks the plate up through the host with hyphens removed. It returns false when no
		/// LocalizarEntidade handler is attached, because entidadeValida keeps its initial false.
		/// </summary>
		private bool tratarPlacaVeiculo()
		{
			dispararEventoLocalizarEntidade(TiposEntidadePesquisada.Veiculo, Key.Return, textBoxPlacaVeiculo.Text.Trim().Replace("-", ""), out bool entidadeValida);
			return entidadeValida;
		}

		private void acertarMascaraPlaca()
		{
		}

		/// <summary>
		/// An empty plate is rejected only when the profile value is exactly lowercase "s". A
		/// non-empty plate is checked with the hyphens still in the text. Each failure shows an
		/// error message and returns false.
		/// </summary>
		private bool validarPlaca()
		{
			if (Util.IsNullOrTrimEmpty(textBoxPlacaVeiculo.Text.Replace("-", "")))
			{
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExigeInformarPlacaVeiculoPDV) == "s")
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A informação da placa do veículo é obrigatória.", TiposMensagem.Erro);
					return false;
				}
			}
			else if (!Util.ValidarPlacaVeiculo(textBoxPlacaVeiculo.Text))
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A placa informada é inválida.", TiposMensagem.Erro);
				return false;
			}
			return true;
		}

		/// <summary>
		/// The driver name is required only under the same exact "s" profile rule; the message says
		/// "piloto" instead of "motorista" in airport mode.
		/// </summary>
		private bool validarNomeCondutor()
		{
			if (Util.IsNullOrTrimEmpty(textBoxCondutorVeiculo.Text) && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExigeInformarNomeCondutorPDV) == "s")
			{
				string descricaoCondutor = "motorista";
				if (Util.HabilitarParticularidadesAeroporto)
				{
					descricaoCondutor = "piloto";
				}
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A informação do nome do " + descricaoCondutor + " é obrigatória.", TiposMensagem.Erro);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Handles the odometer field. If no vehicle is identified yet, the plate is validated and
		/// resolved first, and any failure sends focus back to the plate. When the hour meter is
		/// enabled, focus moves there instead of finishing. Otherwise everything is validated and
		/// the entry is finished.
		/// </summary>
		private void textBoxKMVeiculo_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if ((e.Key == Key.Return || e.Key == Key.Tab || e.Key == Key.Next) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				e.Handled = true;
				if (!veiculoIdentificado)
				{
					if (!validarPlaca())
					{
						FocusHelper.Focus(textBoxPlacaVeiculo);
						return;
					}
					if (!tratarPlacaVeiculo())
					{
						FocusHelper.Focus(textBoxPlacaVeiculo);
						return;
					}
				}
				if (ValidaExibirHorimetroCliente())
				{
					FocusHelper.Focus(textBoxHorimetroVeiculo);
					return;
				}
				if (!validarDadosVeiculo())
				{
					return;
				}
				encerrarDadosVeiculo();
			}
		}

		/// <summary>
		/// Checks the plate, then the driver, then KM, then the hour meter. The first failure
		/// focuses the offending field and returns false.
		/// </summary>
		private bool validarDadosVeiculo()
		{
			if (!validarPlaca())
			{
				FocusHelper.Focus(textBoxPlacaVeiculo);
				return false;
			}
			if (!validarNomeCondutor())
			{
				FocusHelper.Focus(textBoxCondutorVeiculo);
				return false;
			}
			int ultimaQuilometragem = 0;
			bool validarIntervaloKm = false;
			if (VendaOperacao.Veiculo != null)
			{
				// The KM interval check applies only when the profile flag is "s", customer
				// identification is not required by profile, and the sale's plate has more than
				// five letters and digits. The last KM is also stored on the vehicle as
				// PenultimaKilometragem; a value of zero or less turns the check off.
				validarIntervaloKm = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValidarIntervaloKmVendaPDV) == "s" && Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PedirIdentificacaoClientePDV)) == 0 && Util.ObterApenasLetrasENumeros(VendaOperacao.PlacaVeiculo).Length > 5);
				if (validarIntervaloKm)
				{
					ultimaQuilometragem = Business.Veiculo.ObterUltimaQuilometragem(VendaOperacao.Veiculo);
					VendaOperacao.Veiculo.PenultimaKilometragem = ultimaQuilometragem;
					if (ultimaQuilometragem <= 0)
					{
						validarIntervaloKm = false;
					}
				}
			}
			// For a missing KM, an affiliated entity's requirement takes precedence over the
			// customer's. If neither requires it but the interval check is active, the user must
			// confirm going on without a KM, and answering no returns to the field.
			if (Util.ToInt32(textBoxKMVeiculo.Text) <= 0)
			{
				Data.Pessoa pessoa = VendaOperacao.Conveniado;
				string descricaoEntidade = "conveniado";
				if (pessoa == null)
				{
					pessoa = VendaOperacao.Cliente;
					descricaoEntidade = "cliente";
				}
				if (pessoa != null && pessoa.LerParametro(Parametros.ExigirHodometroVeiculoVendas) == "s")
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A informação da quilometragem do veículo (hodômetro) é obrigatória para esse " + descricaoEntidade + ".", TiposMensagem.Erro);
					FocusHelper.Focus(textBoxKMVeiculo);
					return false;
				}
				if (validarIntervaloKm && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Se a quilometragem não for informada, o consumo médio do veículo não será calculado.\r\n\r\nDeseja continuar sem informar a quilometragem?", TiposMensagem.Questao))
				{
					FocusHelper.Focus(textBoxKMVeiculo);
					return false;
				}
			}
			else if (validarIntervaloKm && !Business.Veiculo.ValidarKMInformada(ultimaQuilometragem, Util.ToInt32(textBoxKMVeiculo.Text)))
			{
				FocusHelper.Focus(textBoxKMVeiculo);
				return false;
			}
			// The hour meter is required only when a vehicle is identified and the customer rule
			// demands it; a value of zero or less counts as missing.
			if (veiculoIdentificado && obrigaDigitacaoHorimetroCliente && Util.ToInt64(textBoxHorimetroVeiculo.Text) <= 0)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A informação de horímetro é obrigatória.", TiposMensagem.Erro);
				FocusHelper.Focus(textBoxHorimetroVeiculo);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Raises LocalizarEntidade with the entity type, key and text. With no subscriber,
		/// entidadeValida stays false. manterConteudoCamposMotoristaKM is held true across the call
		/// so host-triggered Atribuir calls keep the driver and KM fields.
		/// </summary>
		private void dispararEventoLocalizarEntidade(TiposEntidadePesquisada tipoEntidade, Key tecla, string textoDigitado, out bool entidadeValida)
		{
			entidadeValida = false;
			if (this.LocalizarEntidade != null)
			{
				LocalizarEntidadeEventArgs localizarEntidadeEventArgs = new LocalizarEntidadeEventArgs
				{
					TipoEntidade = tipoEntidade,
					Texto = textoDigitado,
					Tecla = tecla
				};
				manterConteudoCamposMotoristaKM = true;
				this.LocalizarEntidade(this, localizarEntidadeEventArgs);
				manterConteudoCamposMotoristaKM = false;
				entidadeValida = !localizarEntidadeEventArgs.EntidadeInvalida;
			}
		}

		/// <summary>
		/// Keeps the customer name line if it has text, locks the customer box, and makes the
		/// affiliated-entity box editable and focused. The vehicle rows are hidden; the balance
		/// sections are left as they are.
		/// </summary>
		public void ModoSelecaoConveniado()
		{
			if (!tituloConfigurado)
			{
				groupPrincipal.Header = "Identificação do Cliente";
			}
			textBoxNomeCliente.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxNomeCliente.Text)) ? Visibility.Visible : Visibility.Collapsed);
			textBoxIdentificacaoConveniado.Visibility = Visibility.Visible;
			buttonPesquisaConveniado.Visibility = Visibility.Visible;
			textBoxNomeConveniado.Visibility = Visibility.Collapsed;
			exibirCamposDadosVeiculo(exibir: false);
			base.Visibility = Visibility.Visible;
			alterarSituacaoCampo(textBoxIdentificacaoCliente, habilitar: false);
			alterarSituacaoCampo(textBoxIdentificacaoConveniado, habilitar: true);
			FocusHelper.Focus(textBoxIdentificacaoConveniado);
		}

		public void ModoSelecaoVeiculo()
		{
			ModoSelecaoVeiculo(limparDados: false);
		}

		/// <summary>
		/// Prepares vehicle entry. With limparDados, the vehicle flags and every vehicle input are
		/// reset first. The identification boxes are locked, and the affiliated-entity box stays
		/// visible only if it holds text. KM, driver and hour meter are always made editable here.
		/// </summary>
		public void ModoSelecaoVeiculo(bool limparDados)
		{
			if (limparDados)
			{
				veiculoIdentificado = false;
				veiculoCadastradoIdentificado = false;
				textBoxPlacaVeiculo.Clear();
				textBoxMarcaVeiculo.Clear();
				textBoxCondutorVeiculo.Clear();
				textBoxKMVeiculo.Clear();
				if (ValidaExibirHorimetroCliente())
				{
					textBoxHorimetroVeiculo.Clear();
				}
			}
			colunaMotorista.Width = new GridLength(1.0, GridUnitType.Star);
			textBoxIdentificacaoCliente.Visibility = Visibility.Collapsed;
			buttonPesquisa.Visibility = Visibility.Collapsed;
			textBoxNomeCliente.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxNomeCliente.Text)) ? Visibility.Visible : Visibility.Collapsed);
			textBoxIdentificacaoConveniado.Visibility = (Util.IsNullOrTrimEmpty(textBoxIdentificacaoConveniado.Text) ? Visibility.Collapsed : Visibility.Visible);
			buttonPesquisaConveniado.Visibility = textBoxIdentificacaoConveniado.Visibility;
			textBoxNomeConveniado.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxNomeConveniado.Text)) ? Visibility.Visible : Visibility.Collapsed);
			exibirCamposDadosVeiculo(exibir: true);
			base.Visibility = Visibility.Visible;
			alterarSituacaoCampo(textBoxIdentificacaoCliente, habilitar: false);
			alterarSituacaoCampo(textBoxIdentificacaoConveniado, habilitar: false);
			if (!tituloConfigurado)
			{
				// The header names the vehicle only when no customer, affiliated entity or
				// unregistered document is identified.
				if (!clienteIdentificado && !conveniadoIdentificado && !cpf_cnpj_naoCadastradoIdentificado)
				{
					groupPrincipal.Header = "Identificação do Veículo";
				}
				else
				{
					groupPrincipal.Header = "Identificação do Cliente";
				}
			}
			buttonPesquisaPlaca.Visibility = (veiculoCadastradoIdentificado ? Visibility.Collapsed : Visibility.Visible);
			alterarSituacaoCampo(textBoxPlacaVeiculo, !veiculoCadastradoIdentificado);
			// For a registered vehicle, the brand stays editable only if the sale's vehicle has no
			// brand; this reads VendaOperacao.Veiculo, which must be set whenever
			// veiculoCadastradoIdentificado is true.
			alterarSituacaoCampo(textBoxMarcaVeiculo, !veiculoCadastradoIdentificado || (veiculoCadastradoIdentificado && Util.IsNullOrTrimEmpty(VendaOperacao.Veiculo.Marca)));
			alterarSituacaoCampo(textBoxKMVeiculo, habilitar: true);
			alterarSituacaoCampo(textBoxCondutorVeiculo, habilitar: true);
			if (ValidaExibirHorimetroCliente())
			{
				alterarSituacaoCampo(textBoxHorimetroVeiculo, habilitar: true);
			}
			// Focus goes to the first field likely to need input: for a registered vehicle, the
			// brand if empty or else the driver; otherwise, the plate if empty or else the brand.
			if (veiculoCadastradoIdentificado)
			{
				if (Util.IsNullOrTrimEmpty(textBoxMarcaVeiculo.Text))
				{
					FocusHelper.Focus(textBoxMarcaVeiculo);
				}
				else
				{
					FocusHelper.Focus(textBoxCondutorVeiculo);
				}
			}
			else if (Util.IsNullOrTrimEmpty(textBoxPlacaVeiculo.Text.Replace("-", "")))
			{
				FocusHelper.Focus(textBoxPlacaVeiculo);
			}
			else
			{
				FocusHelper.Focus(textBoxMarcaVeiculo);
			}
		}

		/// <summary>
		/// Locking makes a field read-only and also takes it out of focus and tab navigation, so
		/// keyboard movement skips it while its text stays visible.
		/// </summary>
		private void alterarSituacaoCampo(TextBox campo, bool habilitar)
		{
			campo.IsReadOnly = !habilitar;
			campo.Focusable = habilitar;
			campo.IsTabStop = habilitar;
		}

		/// <summary>
		/// True when any of the four identification flags is set, including an unregistered
		/// document.
		/// </summary>
		public bool VerificarExistenciaEntidadeIdentificada()
		{
			if (clienteIdentificado || conveniadoIdentificado || veiculoIdentificado || cpf_cnpj_naoCadastradoIdentificado)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Allows leaving only when the panel is not rendered, or when nothing is typed, shown or
		/// identified. IsVisible reflects actual rendering, so a row inside a collapsed parent
		/// counts as hidden.
		/// </summary>
		public bool PermitirSairSistema()
		{
			if (!base.IsVisible)
			{
				return true;
			}
			if (Util.IsNullOrTrimEmpty(textBoxIdentificacaoCliente.Text) && !textBoxNomeCliente.IsVisible && !textBoxIdentificacaoConveniado.IsVisible && !textBoxNomeConveniado.IsVisible && !textBoxPlacaVeiculo.IsVisible && !textBoxMarcaVeiculo.IsVisible && !textBoxKMVeiculo.IsVisible && !textBoxCondutorVeiculo.IsVisible && !cpf_cnpj_naoCadastradoIdentificado && (!textBoxHorimetroVeiculo.IsVisible || !ValidaExibirHorimetroCliente()))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Closes vehicle entry. It recomputes each row from its content, locks every vehicle
		/// input, hides the plate search, and collapses the panel when no names or rows remain. It
		/// then raises FinalizouDadosVeiculo with the typed values.
		/// </summary>
		private void encerrarDadosVeiculo()
		{
			stackPanelPlacaVeiculo.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxPlacaVeiculo.Text.Replace("-", ""))) ? Visibility.Visible : Visibility.Collapsed);
			stackPanelMarcaVeiculo.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxMarcaVeiculo.Text)) ? Visibility.Visible : Visibility.Collapsed);
			stackPanelKMVeiculo.Visibility = ((Util.ToInt32(textBoxKMVeiculo.Text) > 0) ? Visibility.Visible : Visibility.Collapsed);
			stackPanelCondutorVeiculo.Visibility = ((!Util.IsNullOrTrimEmpty(textBoxCondutorVeiculo.Text)) ? Visibility.Visible : Visibility.Collapsed);
			stackPanelHorimetroVeiculo.Visibility = ((ValidaExibirHorimetroCliente() && Util.ToInt32(textBoxHorimetroVeiculo.Text) > 0) ? Visibility.Visible : Visibility.Collapsed);
			if (Util.IsNullOrTrimEmpty(textBoxCondutorVeiculo.Text))
			{
				colunaMotorista.Width = new GridLength(1.0, GridUnitType.Auto);
			}
			else
			{
				colunaMotorista.Width = new GridLength(1.0, GridUnitType.Star);
			}
			buttonPesquisaPlaca.Visibility = Visibility.Collapsed;
			alterarSituacaoCampo(textBoxPlacaVeiculo, habilitar: false);
			alterarSituacaoCampo(textBoxMarcaVeiculo, habilitar: false);
			alterarSituacaoCampo(textBoxKMVeiculo, habilitar: false);
			alterarSituacaoCampo(textBoxCondutorVeiculo, habilitar: false);
			if (ValidaExibirHorimetroCliente())
			{
				alterarSituacaoCampo(textBoxHorimetroVeiculo, habilitar: false);
			}
			if (Util.IsNullOrTrimEmpty(textBoxNomeCliente.Text) && Util.IsNullOrTrimEmpty(textBoxNomeConveniado.Text) && !stackPanelPlacaVeiculo.IsVisible && !stackPanelMarcaVeiculo.IsVisible && !stackPanelKMVeiculo.IsVisible && !stackPanelCondutorVeiculo.IsVisible && (!stackPanelHorimetroVeiculo.IsVisible || !ValidaExibirHorimetroCliente()))
			{
				base.Visibility = Visibility.Collapsed;
			}
			InformarDadosVeiculoEventArgs informarDadosVeiculoEventArgs = new InformarDadosVeiculoEventArgs();
			informarDadosVeiculoEventArgs.Placa = textBoxPlacaVeiculo.Text.Replace("-", "");
			informarDadosVeiculoEventArgs.Marca = textBoxMarcaVeiculo.Text;
			informarDadosVeiculoEventArgs.NomeCondutor = textBoxCondutorVeiculo.Text;
			informarDadosVeiculoEventArgs.KM = Util.ToInt32(textBoxKMVeiculo.Text);
			if (ValidaExibirHorimetroCliente())
			{
				informarDadosVeiculoEventArgs.Horimetro = Util.ToInt32(textBoxHorimetroVeiculo.Text);
			}
			if (Sistema.GerarLogsAdicionais)
			{
				Util.GerarLog(TiposLog.Informativo, "Informadas placa " + (informarDadosVeiculoEventArgs.Placa ?? "NULL") + " e KM " + informarDadosVeiculoEventArgs.KM);
			}
			this.FinalizouDadosVeiculo(this, informarDadosVeiculoEventArgs);
		}

		/// <summary>
		/// Entering the plate field clears the agricultural-machine flag on the current PDV sale
		/// itself, even when another sale was assigned through AtribuirVenda.
		/// </summary>
		private void textBoxPlacaVeiculo_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			Business.PDV.VendaAtual.AbastecendoMaquinaAgricola = false;
			if (Util.IsNullOrTrimEmpty(textBoxPlacaVeiculo.Text.Replace("-", "")))
			{
				acertarMascaraPlaca();
				return;
			}
			string placa = textBoxPlacaVeiculo.Text;
			textBoxPlacaVeiculo.Text = placa;
		}

		/// <summary>
		/// The search buttons behave like F2 in their boxes: customer and affiliated entity send
		/// their trimmed text, and the plate search sends empty text.
		/// </summary>
		private void buttonPesquisa_Click(object sender, RoutedEventArgs e)
		{
			dispararEventoLocalizarEntidade(TiposEntidadePesquisada.Cliente, Key.F2, textBoxIdentificacaoCliente.Text.Trim(), out bool _);
			e.Handled = true;
		}

		private void buttonPesquisaPlaca_Click(object sender, RoutedEventArgs e)
		{
			dispararEventoLocalizarEntidade(TiposEntidadePesquisada.Veiculo, Key.F2, string.Empty, out bool _);
			e.Handled = true;
		}

		private void buttonPesquisaConveniado_Click(object sender, RoutedEventArgs e)
		{
			dispararEventoLocalizarEntidade(TiposEntidadePesquisada.Conveniado, Key.F2, textBoxIdentificacaoConveniado.Text.Trim(), out bool _);
			e.Handled = true;
		}

		/// <summary>
		/// Each detail field names the field that Enter or Tab should move to: brand goes to
		/// driver, driver goes to KM, and the hour meter names itself, which makes
		/// tratarDadosVeiculo finish the entry from there.
		/// </summary>
		private void textBoxMarcaVeiculo_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			tratarDadosVeiculo(textBoxCondutorVeiculo, e);
		}

		private void textBoxCondutorVeiculo_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			tratarDadosVeiculo(textBoxKMVeiculo, e);
		}

		private void textBoxHorimetroVeiculo_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			tratarDadosVeiculo(textBoxHorimetroVeiculo, e);
		}

		/// <summary>
		/// PageDown resolves an unidentified plate first (sending focus to the plate on failure),
		/// then validates all fields and finishes. For Enter and Tab, moving toward KM first
		/// requires a valid driver name when that field is visible. Leaving the visible hour meter
		/// finishes only if full validation passes; in every other case focus moves to the target
		/// field.
		/// </summary>
		private void tratarDadosVeiculo(InfoTextBox textBox, KeyEventArgs e)
		{
			if ((e.Key == Key.Next || e.Key == Key.Return || e.Key == Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				e.Handled = true;
				if (e.Key == Key.Next)
				{
					if (!veiculoIdentificado && !tratarPlacaVeiculo())
					{
						FocusHelper.Focus(textBoxPlacaVeiculo);
					}
					else if (validarDadosVeiculo())
					{
						encerrarDadosVeiculo();
					}
				}
				else
				{
					if (textBoxCondutorVeiculo.IsVisible && textBox.Name.Equals("textBoxKMVeiculo") && !validarNomeCondutor())
					{
						return;
					}
					if (textBoxHorimetroVeiculo.IsVisible && textBox.Name.Equals("textBoxHorimetroVeiculo") && validarDadosVeiculo())
					{
						encerrarDadosVeiculo();
					}
					else
					{
						FocusHelper.Focus(textBox);
					}
				}
			}
		}

		/// <summary>
		/// The hour meter is enabled by the system-wide setting or by the current customer's
		/// requirement, whichever is true.
		/// </summary>
		private bool ValidaExibirHorimetroCliente()
		{
			return Sistema.ExibirHorimetroVeiculoCliente || obrigaDigitacaoHorimetroCliente;
		}
	}
}
