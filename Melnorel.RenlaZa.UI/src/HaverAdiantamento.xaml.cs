/*
 * Records a customer credit (Haver) or an advance (HaverAdiantamento) from the embedded
 * TelaHaverAdiantamento screen into a new Data.HaverAdiantamento that the caller reads after a
 * true DialogResult. The constructor wires the screen's search fields, buttons and text boxes to
 * this window's handlers. The customer, agreement member and vehicle are stored in fields as the
 * user picks them. Each one is checked through
 * Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo, which also overwrites the shared
 * isConveniador, bloquearPrazo and bloquearCheque flags. OK (button or F4) reruns every check,
 * fills the record and closes; cancel asks first, then closes with false.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using System.Windows.Input;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using Cheque = Melnorel.RenlaZa.Data.Cheque;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
	/// <summary>
	/// Interaction logic for HaverAdiantamento.xaml
	/// </summary>
	public partial class HaverAdiantamento : BaseWindow
	{
		#region Propriedades

		/// <summary>
		/// The record the dialog builds. It is created in the constructor and completed only by the
		/// OK handler, so its content is final only when the dialog returns true.
		/// </summary>
		public Data.HaverAdiantamento HaverAdiantamentoCriado { get; set; }

		#region Campos da Classe

		/// <summary>
		/// Current customer. Selecting a new one always resets conveniado to null, because a member
		/// belongs to the previous customer's agreement.
		/// </summary>
		Data.Cliente cliente;

		Data.Conveniado conveniado;

		/// <summary>
		/// Vehicle found for the typed plate. validarVeiculo reloads it on every check, so it
		/// always follows the plate box rather than an earlier lookup.
		/// </summary>
		Data.Veiculo veiculo;

		/// <summary>
		/// Set to true only by cancelarOperacao, so a caller can tell a confirmed cancel from other
		/// ways of closing.
		/// </summary>
		public bool abortando = false;

		/// <summary>
		/// These are out results of every ValidarSelecaoClienteConveniadoVeiculo call, and each
		/// validation overwrites all three. They therefore describe the last entity checked.
		/// isConveniador is also recomputed from the customer in validarHaverAdiantamento.
		/// </summary>
		bool isConveniador = false;
		bool bloquearPrazo = false;
		bool bloquearCheque = false;
		/// <summary>
		/// Fixed by the constructor. Haver skips the business checks on customer, member, plate and
		/// credit authorisation, while HaverAdiantamento runs them all.
		/// </summary>
		TiposHaverAdiantamento tipoHaverAdiantamento;

		#endregion

		#endregion propriedades da classe

		#region Metodos

		/// <summary>
		/// The screen is told the type before anything else, so it can lay out the fields for
		/// credit or advance. Handlers are attached once here. The record starts with the company
		/// id and an open status, and only the credit type renames the header.
		/// </summary>
		public HaverAdiantamento(TiposHaverAdiantamento tiposHaverAdiantamento)
		{
			InitializeComponent();

			this.tipoHaverAdiantamento = tiposHaverAdiantamento;

			// Seta o tipo de haver adiantamento na tela de preenchimento
			telaHaverAdiantamento.setTipoHaverAdiantamento(tiposHaverAdiantamento);

			#region Eventos

			telaHaverAdiantamento.BarraBotoes.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoes_eventoOKClick);
			telaHaverAdiantamento.BarraBotoes.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoes_eventoCancelarClick);
			telaHaverAdiantamento.CamposPesquisaCliente.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CamposPesquisaCliente_eventoPesquisaAcionada);
			telaHaverAdiantamento.CamposPesquisaCliente.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CamposPesquisaCliente_eventoObjetoSelecionado);
			// Each search field gets the lookup used for a typed code, the property names it shows
			// as code and description, and the text shown when nothing is found.
			telaHaverAdiantamento.CamposPesquisaCliente.MetodoPesquisa = Business.Cliente.RecuperarPorCodigo;
			telaHaverAdiantamento.CamposPesquisaCliente.NomePropriedadeCodigo = "Codigo";
			telaHaverAdiantamento.CamposPesquisaCliente.NomePropriedadeDescricao = "Nome";
			telaHaverAdiantamento.CamposPesquisaCliente.MensagemObjetoNaoEncontrado = "Cliente não encontrado.";
			telaHaverAdiantamento.CamposPesquisaConveniado.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CamposPesquisaConveniado_eventoPesquisaAcionada);
			telaHaverAdiantamento.CamposPesquisaConveniado.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CamposPesquisaConveniado_eventoObjetoSelecionado);
			telaHaverAdiantamento.CamposPesquisaConveniado.MetodoPesquisa = Business.Conveniado.RecuperarPorCodigo;
			telaHaverAdiantamento.CamposPesquisaConveniado.NomePropriedadeCodigo = "Codigo";
			telaHaverAdiantamento.CamposPesquisaConveniado.NomePropriedadeDescricao = "Nome";
			telaHaverAdiantamento.CamposPesquisaConveniado.MensagemObjetoNaoEncontrado = "Conveniado não encontrado.";
			// The plate box is normalised when it gains focus and validated when it loses focus.
			// The value box is formatted and checked when it loses focus.
			telaHaverAdiantamento.TextBoxPlaca.PreviewGotKeyboardFocus += new KeyboardFocusChangedEventHandler(TextBoxPlaca_PreviewGotKeyboardFocus);
			telaHaverAdiantamento.TextBoxPlaca.PreviewLostKeyboardFocus += new KeyboardFocusChangedEventHandler(TextBoxPlaca_PreviewLostKeyboardFocus);
			telaHaverAdiantamento.TextBoxValor.PreviewLostKeyboardFocus += new KeyboardFocusChangedEventHandler(TextBoxValor_PreviewLostKeyboardFocus);

			#endregion

			// Inicia com um haver adiantamento novo
			this.HaverAdiantamentoCriado = new Data.HaverAdiantamento();
			this.HaverAdiantamentoCriado.EmpresaId = Sistema.IdEmpresa;
			this.HaverAdiantamentoCriado.Situacao = SituacoesNotaPrazo.Aberta;

			// Se for haver, altera o nome do cabecalho
			if (tipoHaverAdiantamento == TiposHaverAdiantamento.Haver)
				headerTitulo.Header = "Haver";
		}

		/// <summary>
		/// Stores the member before validating, because validaConveniado reads the field. The
		/// record's Conveniado is set only when the check passes; on failure the search field's
		/// selection is cleared.
		/// </summary>
		void CamposPesquisaConveniado_eventoObjetoSelecionado(object objetoSelecionado)
		{
			// Seta o conveniado
			this.conveniado = (Data.Conveniado)objetoSelecionado;

			// Valida
			if (!validaConveniado())
				telaHaverAdiantamento.CamposPesquisaConveniado.LimparSelecao();
			else
				HaverAdiantamentoCriado.Conveniado = conveniado;
		}

		/// <summary>
		/// Returns true when no member is chosen, so a missing member is not an error here;
		/// validarHaverAdiantamento is what demands one for agreement holders. With a member, it
		/// runs the business check against the current customer and vehicle and overwrites the
		/// flags.
		/// </summary>
		bool validaConveniado()
		{
			if (conveniado != null)
			{
				// Valida cliente conveniado veiculo
				bool resultado = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(cliente, conveniado, veiculo,
					TiposEntidadePesquisada.Conveniado, false, out bloquearPrazo, out bloquearCheque,
					out isConveniador, FinalidadesValidacaoCliente.HaverAdiantamento);

				if (!resultado)
				{
					telaHaverAdiantamento.CamposPesquisaConveniado.SetFocus();
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Lists only the members returned for the current customer. An empty or null list shows a
		/// message and leaves ObjetoSelecionado unset, so the field gets no selection.
		/// </summary>
		void CamposPesquisaConveniado_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
		{
			List<Data.Conveniado> conveniados = Business.Conveniado.RecuperarTodos(cliente, CacheDados.IDsParametrosClientePesquisa);

			if (conveniados.IsNullOrEmpty())
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem conveniados cadastrados.");
				return;
			}

			List<ColunaResultadoPesquisa> listaColunas = new List<ColunaResultadoPesquisa>();

			// Each column gives a property path, header, width and field type. Dotted paths such
			// as EnderecoPrincipal.Cidade.Nome are read through nested objects.
			listaColunas.Add(new ColunaResultadoPesquisa("Codigo", "Código", 50, TiposCampoPesquisa.Inteiro, null, false, true, HorizontalAlignment.Right));
			listaColunas.Add(new ColunaResultadoPesquisa("Nome", "Nome", 250, TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));
			listaColunas.Add(new ColunaResultadoPesquisa("EnderecoPrincipal.Cidade.Nome", "Cidade", 150, TiposCampoPesquisa.Texto, null, false, true, HorizontalAlignment.Left));
			listaColunas.Add(new ColunaResultadoPesquisa("EnderecoPrincipal.Cidade.UF", "UF", 23, TiposCampoPesquisa.Texto, null, false, true, HorizontalAlignment.Left));
			listaColunas.Add(new ColunaResultadoPesquisa("ValorMenorLimiteCredito", "Limite", 70, TiposCampoPesquisa.Decimal, null, false, true, HorizontalAlignment.Right));

			Pesquisa pesquisa = new Pesquisa("Conveniados", listaColunas, conveniados);

			if (pesquisa.Executar())
				// Para pegar todas a informacoes do conveniado
				pesquisaEventArgs.ObjetoSelecionado = DAO.RecuperarUnico<Data.Conveniado>((pesquisa.ItemSelecionado as Data.Conveniado).Id);
		}

		/// <summary>
		/// If validation fails, the method returns early. The record keeps its previous customer
		/// and the member field keeps its visibility.
		/// </summary>
		void CamposPesquisaCliente_eventoObjetoSelecionado(object objetoSelecionado)
		{
			cliente = (Data.Cliente)objetoSelecionado;
			conveniado = null;

			if (!validaCliente())
				return;

			// Seta na tela
			HaverAdiantamentoCriado.Cliente = cliente;

			// The member field appears only for an advance whose customer the business check
			// marked as an agreement holder. Otherwise it is collapsed, so a credit never offers a
			// member.
			if (isConveniador && tipoHaverAdiantamento == TiposHaverAdiantamento.HaverAdiantamento)
			{
				telaHaverAdiantamento.CamposPesquisaConveniado.Visibility = System.Windows.Visibility.Visible;
				telaHaverAdiantamento.CamposPesquisaConveniado.SetFocus();
			}
			else
			{
				telaHaverAdiantamento.CamposPesquisaConveniado.Visibility = System.Windows.Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Only advances go through the business check, here as the Cliente entity. Credits accept
		/// any customer the search returned.
		/// </summary>
		bool validaCliente()
		{
			if (tipoHaverAdiantamento == TiposHaverAdiantamento.HaverAdiantamento)
			{
				bool resultadoValidaCliente = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(cliente, conveniado, veiculo,
					TiposEntidadePesquisada.Cliente, false, out bloquearPrazo, out bloquearCheque, out isConveniador,
					FinalidadesValidacaoCliente.HaverAdiantamento);

				if (!resultadoValidaCliente)
				{
					telaHaverAdiantamento.CamposPesquisaCliente.SetFocus();
					return false;
				}
			}
			
			return true;
		}

		/// <summary>
		/// Shows a processing status, then loads customers through the search dialog of
		/// Business.Cliente.RecuperarTodos. If that search is cancelled, nothing is selected. An
		/// empty term gives an empty grid title.
		/// </summary>
		void CamposPesquisaCliente_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
		{
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando clientes");

			// Busca os clientes
			bool pesquisaCancelada;
			string termoPesquisa;
			List<Data.Cliente> listaClientes = Business.Cliente.RecuperarTodos(CacheDados.IDsParametrosClientePesquisa, true,
				out pesquisaCancelada, out termoPesquisa);

			if (pesquisaCancelada)
				return;

			if (listaClientes.IsNullOrEmpty())
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
			else
			{
				List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
				colunas.Clear();
				colunas.Add(new ColunaGridSelecao("Codigo", "Código", 50, TiposCampoPesquisa.Inteiro));
				colunas.Add(new ColunaGridSelecao("Nome", "Nome", 250));
				colunas.Add(new ColunaGridSelecao("EnderecoPrincipal.Cidade.Nome", "Cidade", 150));
				colunas.Add(new ColunaGridSelecao("EnderecoPrincipal.Cidade.UF", "UF", 23));
				colunas.Add(new ColunaGridSelecao("Prazo.Descricao", "Prazo", 150));
				colunas.Add(new ColunaGridSelecao("ValorMenorLimiteCredito", "Limite", 70, TiposCampoPesquisa.Decimal, 2));

				string titulo = Util.IsNullOrTrimEmpty(termoPesquisa) ? string.Empty
					: "Clientes encontrados (pesquisa pelo termo '" + termoPesquisa + "')";
				
				var retorno = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Clientes", colunas,

					listaClientes, titulo, 1, false, null, true, "dataGridRowStyleClientes");

				// Any result other than confirmation leaves the field without a selection. On
				// confirmation, the chosen row is read as Data.Pessoa and the full customer is
				// reloaded by its Id.
				if (retorno.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.ReceberDados)
					return;

				pesquisaEventArgs.ObjetoSelecionado = Business.Cliente.RecuperarPorId((retorno.Conteudo as Data.Pessoa).Id, true);
			}
		}

		/// <summary>
		/// Answering No leaves the dialog open with everything typed so far.
		/// </summary>
		void BarraBotoes_eventoCancelarClick()
		{
			if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?",
				TiposMensagem.Pergunta))
				return;

			cancelarOperacao();
		}

		/// <summary>
		/// abortando is set before DialogResult false, so a ShowDialog caller sees both the flag
		/// and a false result.
		/// </summary>
		void cancelarOperacao()
		{
			abortando = true;
			DialogResult = false;
			this.Close();
		}

		/// <summary>
		/// Runs the checks in this order: positive value, then customer, member and vehicle, then
		/// the type-specific fields, then the common fields, then validarHaverAdiantamento. Any
		/// failure keeps the dialog open. Fields already copied stay in the record and are
		/// overwritten by the next OK. F4 also calls this method.
		/// </summary>
		void BarraBotoes_eventoOKClick()
		{
			if (Util.ToDouble(telaHaverAdiantamento.TextBoxValor.Text) <= 0)
			{
				// Mostra mensagem
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor informado é inválido.", TiposMensagem.Alerta);

				// Da o foco
				FocusHelper.Focus(telaHaverAdiantamento.TextBoxValor);
			}
			else if (!validaClienteConveniadoPlaca())
			{
				// Focus ends on the customer field whichever of the three checks failed, after
				// that check has set its own focus.
				telaHaverAdiantamento.CamposPesquisaCliente.SetFocus();
			}
			else
			{
				if (tipoHaverAdiantamento == TiposHaverAdiantamento.Haver)
				{
					// Armazena o tipo do documento
					HaverAdiantamentoCriado.TipoDocumento = telaHaverAdiantamento.tipoDocumentoHaver;
                    
					// For cheque credits, the cheque dialog starts from an empty list and the
					// typed amount. Cancelling it returns with TipoDocumento already stored and
					// the window still open.
					if (HaverAdiantamentoCriado.TipoDocumento == TiposDocumentoHaver.Cheque)
					{
						// Cria uma lista de cheques vazia para enviar a solicitacao
						List<Cheque> cheques = new List<Cheque>();
						var retorno =
							CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(
								Data.Enum.TiposPagamentoCheque.PosDatado, cheques, Util.ToDouble(telaHaverAdiantamento.TextBoxValor.Text), null);

						if (retorno.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.ReceberDados)
							return;

						var chequesGerados = (List<Cheque>)retorno.Conteudo;
						// Wraps the returned cheques in an OrderedSet, which keeps their order for
						// the record's set-typed property.
						HaverAdiantamentoCriado.Cheques = new OrderedSet<Cheque>(chequesGerados);
					}
				}
				else
				{
					// Validacao do prazo, conveniado e veiculo
					HaverAdiantamentoCriado.Conveniado = conveniado;
					HaverAdiantamentoCriado.NumeroDocumento = telaHaverAdiantamento.TextBoxNumeroDocumento.Text.Trim();
					HaverAdiantamentoCriado.Motorista = telaHaverAdiantamento.TextBoxMotorista.Text.Trim();
					// Dashes are removed before trimming, so " ABC-1234" is stored as "ABC1234".
					HaverAdiantamentoCriado.Placa = telaHaverAdiantamento.TextBoxPlaca.Text.Replace("-", "").Trim();
					HaverAdiantamentoCriado.Veiculo = veiculo;
					HaverAdiantamentoCriado.AutorizadoPor = telaHaverAdiantamento.TextBoxAutorizadoPor.Text;
				}

				// Coloca o cliente na venda
				HaverAdiantamentoCriado.Cliente = cliente;
				// The value is read from the box again, so the ceiling check below uses exactly
				// what is stored.
				HaverAdiantamentoCriado.Valor = Util.ToDouble(telaHaverAdiantamento.TextBoxValor.Text);
				HaverAdiantamentoCriado.Tipo = tipoHaverAdiantamento;
				HaverAdiantamentoCriado.Situacao = SituacoesNotaPrazo.Aberta;
				HaverAdiantamentoCriado.Caixa = Sistema.UltimoCaixa;
				HaverAdiantamentoCriado.ColocarNaFilaReplicacao = true;

				if (!validarHaverAdiantamento(HaverAdiantamentoCriado))
					return;

				DialogResult = true;
				this.Close();
			}
		}

		bool validaClienteConveniadoPlaca()
		{
			if (validaCliente())
				if (validaConveniado())
					if (validarVeiculo())
						return true;
					else
						return false;
				else
					return false;
			else
				return false;

		}

		/// <summary>
		/// Runs the final checks on the filled record. A customer is always required. For advances,
		/// isConveniador is recomputed from whether customer parameter 9 reads "s", and an
		/// agreement holder then needs a member. The plate check runs only for advances, and
		/// validarValor runs before the fixed ceiling.
		/// </summary>
		bool validarHaverAdiantamento(Data.HaverAdiantamento haverAdiantamento)
		{
			if (haverAdiantamento.Cliente == null)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, informe o cliente corretamente.");
				telaHaverAdiantamento.CamposPesquisaCliente.SetFocus();
				return false;
			}

			if (tipoHaverAdiantamento != TiposHaverAdiantamento.Haver)
			{
				isConveniador = haverAdiantamento.Cliente.LerParametro(9) == "s";

				if (isConveniador && haverAdiantamento.Conveniado == null)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente selecionado é um conveniador, portanto é obrigatória a seleção " +
						"de um conveniado.", TiposMensagem.Alerta);
					telaHaverAdiantamento.CamposPesquisaConveniado.SetFocus();
					return false;
				}
			}

			// Se for entra a diferenca, nao precisa validar a placa
			if (tipoHaverAdiantamento == TiposHaverAdiantamento.HaverAdiantamento)
			{
				if (!validarPlaca())
					return false;
			}

			// Valida o valor
			if (!validarValor())
				return false;

			// Verifica se o valor informado eh valido
			double valorMaximoHaverAdiantamento = 80000;
			// The ceiling is inclusive: 80000 passes, while 80000.01 fails with the limit shown as
			// currency in the current culture. Zero or negative values get the "invalid" message
			// instead.
			if (haverAdiantamento.Valor <= 0 || haverAdiantamento.Valor > valorMaximoHaverAdiantamento)
			{
				if (haverAdiantamento.Valor > valorMaximoHaverAdiantamento)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor não pode ser maior que " + valorMaximoHaverAdiantamento.ToString("c") + ".");
				else
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor informado é inválido.");
				
				FocusHelper.Focus(telaHaverAdiantamento.TextBoxValor);
				return false;
			}

			return true;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Leaving toward buttonCancelar or textBoxIdentificacaoCliente skips validation, so the
		/// user can cancel or change the customer. A failed plate check sets e.Handled, which
		/// cancels the focus change. A failed vehicle check returns without that, so focus may
		/// still move, although validarVeiculo has already refocused the plate box.
		/// </summary>
		void TextBoxPlaca_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Caso desfoque para o "botao ok" nao faz a validacao
			if (e.NewFocus is Button || e.NewFocus is TextBox)
			{
				if (e.NewFocus is Button)
					if ((e.NewFocus as Button).Name == "buttonCancelar")
						return;

				if (e.NewFocus is TextBox)
					if ((e.NewFocus as TextBox).Name == "textBoxIdentificacaoCliente")
						return;
			}

			// Valida os dados do veiculo
			if (!validarPlaca())
			{
				e.Handled = true;
				return;
			}

			acertarMascaraPlaca();

			// Valida vinculo entre veiculo, cliente e conveniado
			if (!validarVeiculo())
				return;

			// Armazena no lancamento
			HaverAdiantamentoCriado.Placa = telaHaverAdiantamento.TextBoxPlaca.Text;
		}

		/// <summary>
		/// Clears the record's vehicle first, so a plate with no registered vehicle leaves none.
		/// The lookup uses the plate upper-cased without dashes, so "abc-1234" is looked up as
		/// "ABC1234". A plate that finds no vehicle, including an empty one, passes.
		/// </summary>
		bool validarVeiculo()
		{
			// Seta para nulo
			HaverAdiantamentoCriado.Veiculo = null;

			// Valida se nenhum campo foi preenchido
			veiculo = Business.Veiculo.RecuperarPorPlaca(telaHaverAdiantamento.TextBoxPlaca.Text.Replace("-", "").ToUpper());

			// Valida prazo, conveniado e veiculo
			if (veiculo != null)
			{
				bool resultadoValidacao = Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(cliente, conveniado,
					veiculo, TiposEntidadePesquisada.Veiculo, false, out bloquearPrazo, out bloquearCheque,
					out isConveniador, FinalidadesValidacaoCliente.HaverAdiantamento);

				if (!resultadoValidacao)
				{
					FocusHelper.Focus(telaHaverAdiantamento.TextBoxPlaca);
					return false;
				}

				HaverAdiantamentoCriado.Veiculo = veiculo;
			}

			return true;
		}

		/// <summary>
		/// A box that is blank or holds only dashes is emptied through acertarMascaraPlaca before
		/// the user types.
		/// </summary>
		void TextBoxPlaca_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (Util.IsNullOrTrimEmpty(telaHaverAdiantamento.TextBoxPlaca.Text.Replace("-", "")))
				acertarMascaraPlaca();
			else
			{
				string text = telaHaverAdiantamento.TextBoxPlaca.Text;
				telaHaverAdiantamento.TextBoxPlaca.Text = text;
			}
		}

		/// <summary>
		/// Removes dashes and surrounding spaces, so " ABC-1234 " becomes "ABC1234".
		/// </summary>
		void acertarMascaraPlaca()
		{
			string text = telaHaverAdiantamento.TextBoxPlaca.Text.Replace("-", "").Trim();
			telaHaverAdiantamento.TextBoxPlaca.Text = text;
		}

		/// <summary>
		/// An empty plate, ignoring dashes, is accepted unless the profile
		/// ObrigatoriedadePreenchimentoPlacaVeiculo reads "s". A non-empty plate is passed to
		/// Util.ValidarPlacaVeiculo with its dashes still in place.
		/// </summary>
		bool validarPlaca()
		{
			if (Util.IsNullOrTrimEmpty(telaHaverAdiantamento.TextBoxPlaca.Text.Replace("-", "")))
			{
				// Valida se o preenchimento da placa eh obrigatorio
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ObrigatoriedadePreenchimentoPlacaVeiculo)
					== "s")
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A informação da placa do veículo é obrigatória.");
					FocusHelper.Focus(telaHaverAdiantamento.TextBoxPlaca);
					return false;
				}
			}
			else if (!Util.ValidarPlacaVeiculo(telaHaverAdiantamento.TextBoxPlaca.Text))
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A placa informada é inválida.");
				FocusHelper.Focus(telaHaverAdiantamento.TextBoxPlaca);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The value is reformatted before the skip check, so even when focus goes to cancel, 12.5
		/// becomes 12.50 in the current culture's format. The result of validarValor is ignored
		/// here, so the focus change is never cancelled; validarValor moves focus itself.
		/// </summary>
		void TextBoxValor_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Coloca duas casas decimais no valor digitado
			telaHaverAdiantamento.TextBoxValor.Text = Util.ToDouble(telaHaverAdiantamento.TextBoxValor.Text).ToString("0.00");

			// Caso desfoque para o "botao ok" ou o cpf do cliente nao faz a validacao
			if (e.NewFocus is Button || e.NewFocus is TextBox)
			{
				if (e.NewFocus is Button)
					if ((e.NewFocus as Button).Name == "buttonCancelar")
						return;

				if (e.NewFocus is TextBox)
					if ((e.NewFocus as TextBox).Name == "textBoxIdentificacaoCliente")
						return;
			}

			// Valida o valor do digitado
			validarValor();
		}

		/// <summary>
		/// Credits always pass. For advances, a customer with an Id above zero is required;
		/// otherwise the value box is cleared and focus returns to the customer field. The credit
		/// authorisation is checked only when the IdUltimaVendaImediata profile converts to a
		/// positive number. When it does not, any amount passes here and only the ceiling in
		/// validarHaverAdiantamento applies.
		/// </summary>
		bool validarValor()
		{
			if (tipoHaverAdiantamento == TiposHaverAdiantamento.Haver)
				return true;
			
			if (cliente != null && cliente.Id > 0)
			{
				// Nao permite preenchimento de valores superiores ao limite de venda imediata
				int idUltimaVendaImediata = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdUltimaVendaImediata));

				if (idUltimaVendaImediata > 0)
				{
					var autorizacao = Business.Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.Cliente, idUltimaVendaImediata,
						Util.ToDouble(telaHaverAdiantamento.TextBoxValor.Text),
						null, HaverAdiantamentoCriado, null, null);

					if (!autorizacao)
					{
						FocusHelper.Focus(telaHaverAdiantamento.TextBoxValor);
						return false;
					}
				}

				return true;
			}
			else
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É necessário informar o cliente antes de informar o valor.");
				telaHaverAdiantamento.CamposPesquisaCliente.SetFocus();
				telaHaverAdiantamento.TextBoxValor.Clear();
				return false;
			}
		}

		/// <summary>
		/// Only a bare F4 acts as OK, so Ctrl+F4 and Alt+F4 are not caught here. e.Handled is not
		/// set, so the key keeps routing after the OK handler runs.
		/// </summary>
		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				BarraBotoes_eventoOKClick();
		}

		#endregion
	}
}
