/*
 * Builds and returns one cash movement from this dialog: a supply, a withdrawal (sangria), an
 * expense or an other-revenue entry, chosen by TipoMovimentoCaixa before the window is shown. Four
 * lookup fields on the embedded TelaMovimentoCaixa feed the private selection fields: each search
 * handler opens a list, and each selection handler stores and re-checks what was picked. On OK,
 * the entry is built from those fields and the value and note text boxes, then validated, and then
 * the responsible employee must identify themselves. Only after all of that is the entry exposed
 * in MovimentoCaixaCriado and the dialog closed with true; any cancel or empty-list path closes
 * with false.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;

namespace Melnorel.RenlaZa.UI {
	/// <summary>
	/// Window para criação de movimentação de caixa (Sangria, Suprimento...)
	/// </summary>
	public partial class MovimentoCaixa : BaseWindow {

		#region Variáveis

		/// <summary>
		/// Holds the account picked in the lookup, or the account preset by Window_Loaded for a
		/// withdrawal; it is reset to null whenever a selection is rejected.
		/// </summary>
		private Data.ContaCorrente contaCorrente;
		/// <summary>
		/// Filled only by the identification loop in the OK handler and copied onto the entry just
		/// before it is exposed.
		/// </summary>
		private Funcionario funcionario;
		/// <summary>
		/// This and the two fields below hold the current choice of the matching lookup field and
		/// are read only when the OK handler builds the typed entry.
		/// </summary>
		private TipoRetirada tipoRetirada;
		private DespesaNivel3 tipoDespesaNivel3;
		private TipoReceita tipoReceita;

		#endregion

		#region Propriedades

		/// <summary>
		/// Tipo de movimentação de caixa
		/// </summary>
		public TiposMovimentoCaixa TipoMovimentoCaixa { get; set; }

		/// <summary>
		/// Título da Window
		/// </summary>
		public string Titulo { get; set; }

		/// <summary>
		/// Último movimento de caixa criado
		/// </summary>
		public Data.MovimentoCaixa MovimentoCaixaCriado { get; set; }

		/// <summary>
		/// Flag do abortando
		/// </summary>
		private bool abortando = false;

		#endregion
		#region Construtor

		/// <summary>
		/// Construtor da MovimentoCaixa
		/// </summary>
		public MovimentoCaixa() {
			// The components must exist before this, since every following line reaches into
			// telaMovimentoCaixa.
			InitializeComponent();
			// OK and Cancel from the inner screen drive the whole dialog outcome; F4 and Escape
			// reach the same handlers through Window_PreviewKeyDown.
			telaMovimentoCaixa.EventoOK += new TelaMovimentoCaixa.DelegateEventoOK(telaMovimentoCaixa_EventoOK);
			telaMovimentoCaixa.EventoCancelar += new TelaMovimentoCaixa.DelegateEventoCancelar(telaMovimentoCaixa_EventoCancelar);

			//Campo Pesquisa - Conta Corrente
			telaMovimentoCaixa.CampoPesquisaConta.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaConta_eventoObjetoSelecionado);
			// Each lookup field gets a pair of handlers: one fills a list when the search is
			// triggered, and the other receives the chosen object. The field also gets a by-id
			// method plus the "Id"/"Descricao" property names used to show the code and
			// description.
			telaMovimentoCaixa.CampoPesquisaConta.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaConta_eventoPesquisaAcionada);
			telaMovimentoCaixa.CampoPesquisaConta.MetodoPesquisa = Business.ContaCorrente.RecuperarPorId;
			telaMovimentoCaixa.CampoPesquisaConta.NomePropriedadeCodigo = "Id";
			telaMovimentoCaixa.CampoPesquisaConta.NomePropriedadeDescricao = "Descricao";
			telaMovimentoCaixa.CampoPesquisaConta.MensagemObjetoNaoEncontrado = "Conta corrente não encontrada.";

			//Campo Pesquisa - Sangria
			telaMovimentoCaixa.CampoPesquisaTipoRetirada.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaTipoRetirada_eventoObjetoSelecionado);
			telaMovimentoCaixa.CampoPesquisaTipoRetirada.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaTipoRetirada_eventoPesquisaAcionada);
			telaMovimentoCaixa.CampoPesquisaTipoRetirada.MetodoPesquisa = Business.Caixa.RecuperarTipoRetiradaPorId;
			telaMovimentoCaixa.CampoPesquisaTipoRetirada.NomePropriedadeCodigo = "Id";
			telaMovimentoCaixa.CampoPesquisaTipoRetirada.NomePropriedadeDescricao = "Descricao";
			telaMovimentoCaixa.CampoPesquisaTipoRetirada.MensagemObjetoNaoEncontrado = "Tipo de retirada não encontrado.";

			//Campo Pesquisa - Despesa Nível 3
			telaMovimentoCaixa.CampoPesquisaDespesaNivel3.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaDespesaNivel3_eventoObjetoSelecionado);
			telaMovimentoCaixa.CampoPesquisaDespesaNivel3.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaDespesaNivel3_eventoPesquisaAcionada);
			telaMovimentoCaixa.CampoPesquisaDespesaNivel3.MetodoPesquisa = Business.Caixa.RecuperarTipoDespesasNivel3PorId;
			telaMovimentoCaixa.CampoPesquisaDespesaNivel3.NomePropriedadeCodigo = "Id";
			telaMovimentoCaixa.CampoPesquisaDespesaNivel3.NomePropriedadeDescricao = "Descricao";
			telaMovimentoCaixa.CampoPesquisaDespesaNivel3.MensagemObjetoNaoEncontrado = "Tipo de despesa não encontrado.";

			//Campo pesquisa - Receita
			telaMovimentoCaixa.CampoPesquisaReceita.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaReceita_eventoObjetoSelecionado);
			telaMovimentoCaixa.CampoPesquisaReceita.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaReceita_eventoPesquisaAcionada);
			telaMovimentoCaixa.CampoPesquisaReceita.MetodoPesquisa = Business.Caixa.RecuperarTipoReceitaPorId;
			telaMovimentoCaixa.CampoPesquisaReceita.NomePropriedadeCodigo = "Id";
			telaMovimentoCaixa.CampoPesquisaReceita.NomePropriedadeDescricao = "Descricao";
			telaMovimentoCaixa.CampoPesquisaReceita.MensagemObjetoNaoEncontrado = "Tipo de receita não encontrado.";

		}

		/// <summary>
		/// Opens the list of level-3 expense types and returns the chosen one through the event
		/// args; the selection handler below still checks it.
		/// </summary>
		private void CampoPesquisaDespesaNivel3_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs) {
			List<DespesaNivel3> despesaNivel3 = Business.Caixa.RecuperarListaTiposDespesaNivel3("Descricao", true);

			// With no expense type available, no expense can be entered, so the whole dialog
			// closes with false instead of only the search.
			if (despesaNivel3.IsNullOrEmpty()) {
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem tipos de despesa cadastrados que permitem lançamento no Caixa.\r\nVerifique o campo 'Permitir lançamento desta despesa no caixa' do cadastro de Despesas Nível 3 no " + Util.RetaguardaNome + ".");
				DialogResult = false;
				Close();
				return;
			}

			var camposPesquisa = new List<ColunaResultadoPesquisa>();
			camposPesquisa.Clear();
			camposPesquisa.Add(new ColunaResultadoPesquisa("Id", "Código", 50, TiposCampoPesquisa.Inteiro, null, false, true, HorizontalAlignment.Right));
			camposPesquisa.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 250));
			camposPesquisa.Add(new ColunaResultadoPesquisa("DespesaNivel2.Descricao", "Despesa Nível 2", 250));

			// Shows code, description and the parent level-2 expense description, with the code
			// column right-aligned as an integer.
			Pesquisa pesquisa = new Pesquisa("Tipos de Despesa", camposPesquisa, despesaNivel3);

			// Only a confirmed choice is written back; if the list is dismissed, ObjetoSelecionado
			// is left untouched.
			if (pesquisa.Executar(String.Empty)) {
				pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
			}
		}

		/// <summary>
		/// Stores the selected expense type and rejects it when PermitirLancamentoNoCaixa is false.
		/// For example, a type with that flag off shows "Id - Descricao" with the warning, then
		/// clears the field and puts focus back on it.
		/// </summary>
		private void CampoPesquisaDespesaNivel3_eventoObjetoSelecionado(Object objetoSelecionado) {
			String mensagemErro = String.Empty;
			tipoDespesaNivel3 = (DespesaNivel3)objetoSelecionado;

			// A null selection (field cleared) is stored as is and raises no message.
			if (tipoDespesaNivel3 != null
				&& !tipoDespesaNivel3.PermitirLancamentoNoCaixa) {
				mensagemErro = String.Format("{0} - {1}\r\n\r\nEsse tipo de despesa não permite lançamento no caixa.",
					tipoDespesaNivel3.Id, tipoDespesaNivel3.Descricao);
			}

			if (!Util.IsNullOrEmpty(mensagemErro)) {
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Advertencia);
				// The field and the stored value are both cleared, so a rejected type can't slip
				// through to the OK handler.
				tipoDespesaNivel3 = null;
				telaMovimentoCaixa.CampoPesquisaDespesaNivel3.LimparSelecao();
				telaMovimentoCaixa.CampoPesquisaDespesaNivel3.SetFocus();
			}
		}

		/// <summary>
		/// Same flow as the expense search, but over revenue types, with a column showing
		/// GerarResultadoOperacionalFormatado.
		/// </summary>
		private void CampoPesquisaReceita_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs) {
			List<TipoReceita> tiposReceita = Business.Caixa.RecuperarListaTiposReceita("Descricao", true, SubtipoReceita.RECEITAOUTRAS);

			if (tiposReceita.IsNullOrEmpty()) {
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem tipos de receita cadastrados que permitem lançamento no Caixa.\r\nVerifique o campo 'Permitir lançamento desta receita no caixa' do cadastro de Tipos de Receita no " + Util.RetaguardaNome + ".");
				DialogResult = false;
				Close();
				return;
			}

			var camposPesquisa = new List<ColunaResultadoPesquisa>();
			camposPesquisa.Clear();
			camposPesquisa.Add(new ColunaResultadoPesquisa("Id", "Código", 50, TiposCampoPesquisa.Inteiro, null, false, true, HorizontalAlignment.Right));
			camposPesquisa.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 250));
			camposPesquisa.Add(new ColunaResultadoPesquisa("GerarResultadoOperacionalFormatado", "Operacional", 250));

			Pesquisa pesquisa = new Pesquisa("Tipos de Receita", camposPesquisa, tiposReceita);

			if (pesquisa.Executar(String.Empty)) {
				pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
			}
		}

		/// <summary>
		/// Accepts only revenue types of subtype RECEITAOUTRAS that allow posting to the cash
		/// register; other subtypes need their own screen.
		/// </summary>
		private void CampoPesquisaReceita_eventoObjetoSelecionado(Object objetoSelecionado) {
			String mensagemErro = String.Empty;
			tipoReceita = (TipoReceita)objetoSelecionado;
			// The subtype test comes first, so a type that fails both checks shows the subtype
			// message, not the posting one.
			if (tipoReceita != null
					&& tipoReceita.Subtipo != SubtipoReceita.RECEITAOUTRAS) {
				mensagemErro = String.Format("{0} - {1}\r\n\r\nReceitas deste tipo requerem informações adicionais e por isso só podem ser realizadas através de funcionalidade específica.",
					tipoReceita.Id, tipoReceita.Descricao);
			} else if (tipoReceita != null
				&& !tipoReceita.PermitirLancamentoNoCaixa) {
				mensagemErro = String.Format("{0} - {1}\r\n\r\nEsse tipo de receita não permite lançamento no caixa.",
					tipoReceita.Id, tipoReceita.Descricao);
			}

			if (!Util.IsNullOrEmpty(mensagemErro)) {
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Advertencia);
				tipoReceita = null;
				telaMovimentoCaixa.CampoPesquisaReceita.LimparSelecao();
				telaMovimentoCaixa.CampoPesquisaReceita.SetFocus();
			}
		}

		/// <summary>
		/// Lists every withdrawal type ordered by "Id"; an empty list makes withdrawals impossible,
		/// so the dialog closes with false.
		/// </summary>
		private void CampoPesquisaTipoRetirada_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs) {
			List<TipoRetirada> tiposRetirada = Business.Caixa.RecuperarListaTiposRetirada("Id");

			if (tiposRetirada.IsNullOrEmpty()) {
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem tipos de retirada cadastrados.\r\nNão será possível realizar sangria/retirada.");
				DialogResult = false;
				Close();
				return;
			}

			var camposPesquisa = new List<ColunaResultadoPesquisa>();
			camposPesquisa.Clear();
			camposPesquisa.Add(new ColunaResultadoPesquisa("Id", "Código", 50, TiposCampoPesquisa.Inteiro, null, false, true, HorizontalAlignment.Right));
			camposPesquisa.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 250));

			Pesquisa pesquisa = new Pesquisa("Tipos de Retirada", camposPesquisa, tiposRetirada);

			if (pesquisa.Executar(String.Empty)) {
				pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
			}
		}

		/// <summary>
		/// No extra check here: any withdrawal type the field returns is accepted, and a cleared
		/// field stores null, which validation later rejects.
		/// </summary>
		private void CampoPesquisaTipoRetirada_eventoObjetoSelecionado(Object objetoSelecionado) {
			tipoRetirada = (TipoRetirada)objetoSelecionado;
		}

		/// <summary>
		/// Lists only accounts whose Tipo is 2 or 3, the same two values the selection handler
		/// enforces.
		/// </summary>
		private void CampoPesquisaConta_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs) {
			var tiposConta = new List<Int32>() { 2, 3 };
			List<Data.ContaCorrente> contaCorrente = Business.ContaCorrente.RecuperarLista(tiposConta, false, "Id");

			// Only a null result closes the dialog here.
			if (contaCorrente == null) {
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem contas correntes cadastradas associadas a uma conta bancária.\r\nNão será possível realizar sangria ou suprimento.");
				DialogResult = false;
				Close();
				return;
			}

			var camposPesquisa = new List<ColunaResultadoPesquisa>();
			camposPesquisa.Clear();
			camposPesquisa.Add(new ColunaResultadoPesquisa("Id", "Código", 45, TiposCampoPesquisa.Inteiro, null, false, true, HorizontalAlignment.Right));
			camposPesquisa.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 250));
			camposPesquisa.Add(new ColunaResultadoPesquisa("NumeroAgencia", "Agência", 60, TiposCampoPesquisa.Inteiro, null, false, true, HorizontalAlignment.Right));
			camposPesquisa.Add(new ColunaResultadoPesquisa("NumeroContaCorrente", "Conta", 80, TiposCampoPesquisa.Inteiro, null, false, true, HorizontalAlignment.Right));

			Pesquisa pesquisa = new Pesquisa("Contas Correntes", camposPesquisa, contaCorrente);

			if (pesquisa.Executar(String.Empty)) {
				pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
			}
		}

		/// <summary>
		/// Re-checks the account type for every selection, not just list picks, because the field
		/// can also resolve an account by code through Business.ContaCorrente.RecuperarPorId.
		/// </summary>
		private void CampoPesquisaConta_eventoObjetoSelecionado(Object objetoSelecionado) {
			contaCorrente = (Data.ContaCorrente)objetoSelecionado;

			if (contaCorrente != null
				&& contaCorrente.Tipo != 2
				&& contaCorrente.Tipo != 3) {
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A conta corrente deve ser do tipo 'Caixa Geral' ou 'Banco'.", TiposMensagem.Informacao);
				telaMovimentoCaixa.CampoPesquisaConta.LimparSelecao();
				telaMovimentoCaixa.CampoPesquisaConta.SetFocus();
				contaCorrente = null;
			}
		}

		#endregion

		#region Eventos

		/// <summary>
		/// Evento cancelar da TelaMovimentoCaixa
		/// </summary>
		private void telaMovimentoCaixa_EventoCancelar() {
			// Asks for confirmation first; answering no leaves the dialog and abortando unchanged.
			bool quer = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta);

			if (!quer) {
				return;
			}

			// Setting abortando before closing lets the identification loop in the OK handler know
			// the dialog is gone and stop asking.
			abortando = true;
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Evento ok da TelaMovimentoCaixa
		/// </summary>
		private void telaMovimentoCaixa_EventoOK() {
			// Builds the entry, validates it, asks for the responsible employee, and only then
			// publishes it and closes with true.
			Data.MovimentoCaixa movCaixa = null;
			bool solicitarFuncionario;

			// Each movement type gets its own subclass, carrying the type-specific choice made in
			// the lookups. Revenue is also marked EmAndamento.
			if (this.TipoMovimentoCaixa == TiposMovimentoCaixa.Suprimento) {
				movCaixa = new Suprimento();
			} else if (this.TipoMovimentoCaixa == TiposMovimentoCaixa.Sangria) {
				movCaixa = new Sangria();
				((Sangria)movCaixa).TipoRetirada = tipoRetirada;
			} else if (this.TipoMovimentoCaixa == TiposMovimentoCaixa.Despesa) {
				movCaixa = new Despesa();
				((Despesa)movCaixa).DespesaNivel3 = tipoDespesaNivel3;
			} else if (this.TipoMovimentoCaixa == TiposMovimentoCaixa.Receita) {
				movCaixa = new Receita();
				((Receita)movCaixa).TipoReceita = tipoReceita;
				((Receita)movCaixa).EmAndamento = true;
			}

			// Any other TipoMovimentoCaixa falls back to a plain Data.MovimentoCaixa, so the lines
			// below never run on null.
			movCaixa = movCaixa ?? new Data.MovimentoCaixa();

			// The account is copied for every type, including expense and revenue, where
			// validation does not require it.
			movCaixa.ContaCorrente = contaCorrente;
			movCaixa.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
			movCaixa.ECF = ComunicacaoECF.DadosECFAtual;

			movCaixa.DataHoraCPU = DateTime.Now;
			// The value is read from the text box at OK time; validation then checks its range.
			movCaixa.Valor = telaMovimentoCaixa.TextBoxValor.Text.ToDouble();
			movCaixa.Caixa = Sistema.UltimoCaixa;
			movCaixa.Observacao = telaMovimentoCaixa.TextBoxObservacao.Text;

			// On a failed check, the validator has already shown the message and moved focus, and
			// the dialog stays open for a retry.
			if (!validarMovimentoCaixa(movCaixa)) {
				return;
			}

			solicitarFuncionario = false;
			// Repeats identification while the operator cancels it but then declines to cancel the
			// operation. Confirming the cancel sets abortando and ends the loop; any other answer
			// stores the returned content as the employee.
			do
			{
				solicitarFuncionario = false;
				RetornoComunicacaoUsuario retUs = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");
				if (retUs.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
				{
					telaMovimentoCaixa_EventoCancelar();
					solicitarFuncionario = !abortando;
				}
				else
					funcionario = retUs.Conteudo as Funcionario;
			} while (solicitarFuncionario);

			// Reached after a confirmed cancel: the window is already closed with false, so
			// nothing else may be set.
			if (abortando) {
				return;
			}

			movCaixa.Funcionario = funcionario;

			// This window sets MovimentoCaixaCriado only here, so it holds an entry only when the
			// dialog ends with true.
			MovimentoCaixaCriado = movCaixa;

			DialogResult = true;
			Close();
		}

		/// <summary>
		/// Valida as informações de movimento
		/// </summary>
		/// <param name="movCaixa">movimento de caixa sendo criado</param>
		/// <returns>true, se validou com sucesso</returns>
		private bool validarMovimentoCaixa(Data.MovimentoCaixa movCaixa) {

			//Valida se o tipo de movimentação for SANGRIA ou SUPRIMENTO
			if ((movCaixa.ContaCorrente == null)
				&& (TipoMovimentoCaixa == TiposMovimentoCaixa.Sangria || TipoMovimentoCaixa == TiposMovimentoCaixa.Suprimento)) {
				// Withdrawal and supply must name an account; expense and revenue skip this check.
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, informe a conta corrente.", TiposMensagem.Informacao);
				telaMovimentoCaixa.CampoPesquisaConta.SetFocus();
				return false;
			}

			//Valida se o tipo de movimentação for SANGRIA ou SUPRIMENTO
			if ((TipoMovimentoCaixa == TiposMovimentoCaixa.Sangria || TipoMovimentoCaixa == TiposMovimentoCaixa.Suprimento)
				&& (!movCaixa.ContaCorrente.Ativo)) {
				// Dereferencing ContaCorrente is safe here only because the check above already
				// returned for a null account under the same type condition; keep the two in this
				// order.
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A conta corrente informada está inativa.", TiposMensagem.Informacao);
				telaMovimentoCaixa.CampoPesquisaConta.SetFocus();
				return false;
			}

			//Verifica se tipo de movimento é SANGRIA (O tipo de retirada é obrigatório)
			if (TipoMovimentoCaixa == TiposMovimentoCaixa.Sangria) {
				// This cast holds because the OK handler creates a Sangria for this type; the same
				// applies to Despesa and Receita below.
				if ((movCaixa as Sangria).TipoRetirada == null) {
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, selecione o tipo da retirada.", TiposMensagem.Informacao);
					telaMovimentoCaixa.CampoPesquisaTipoRetirada.SetFocus();
					return false;
				}
			}

			//Verifica se tipo de movimento é Despesa (O tipo de Despesa Nivel 3 é obrigatório)
			if (TipoMovimentoCaixa == TiposMovimentoCaixa.Despesa) {
				if ((movCaixa as Despesa).DespesaNivel3 == null) {
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, selecione o tipo de despesa.", TiposMensagem.Informacao);
					telaMovimentoCaixa.CampoPesquisaDespesaNivel3.SetFocus();
					return false;
				}
			}

			//Verifica se tipo de movimento é Receita (O tipo de Receita é obrigatório)
			if (TipoMovimentoCaixa == TiposMovimentoCaixa.Receita) {
				if ((movCaixa as Receita).TipoReceita == null) {
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, selecione o tipo de receita", TiposMensagem.Informacao);
					telaMovimentoCaixa.CampoPesquisaReceita.SetFocus();
					return false;
				}
			}

			//Valida se o valor está preenchido e é maior que zero
			Double valorMaximo = 80000.0;
			// Accepts values greater than zero up to and including valorMaximo. For example, 80000
			// passes; 80000.01 shows the cap message, formatted with "c" in the current culture's
			// currency; and 0 or -5 show the invalid-value message.
			if (movCaixa.Valor <= 0 || movCaixa.Valor > valorMaximo) {
				if (movCaixa.Valor > valorMaximo)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor não pode ser maior que " + valorMaximo.ToString("c") + ".", TiposMensagem.Informacao);
				else
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor informado é inválido.", TiposMensagem.Informacao);
				// Every failure path returns false after focusing the field at fault.
				FocusHelper.Focus(telaMovimentoCaixa.TextBoxValor);
				return false;
			}

			//Todas as validações foram executadas sem erros
			return true;
		}

		#endregion

		#region Métodos

		/// <summary>
		/// Evento load da tela
		/// </summary>
		/// <param name="sender">objeto sendo carregado</param>
		/// <param name="e">Evento disparado</param>
		void Window_Loaded(object sender, RoutedEventArgs e) {

			// Stays null unless a withdrawal needs the preset account, and is passed to
			// PrepararTela as is.
			Data.ContaCorrente conta = null;
			// The profile flag counts as on only when its value is exactly "s"; any other value,
			// including an empty one, counts as off.
			bool usarConta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ObterSangriaUtilizandoContaCorrenteCaixaGeralPadrao) == "s";

			if (this.TipoMovimentoCaixa == TiposMovimentoCaixa.Sangria) {

				// With the flag off, a withdrawal always uses the first caixa-type account, preset
				// into contaCorrente so validation finds it without a lookup.
				if (!usarConta) {
					//A sangria utiliza a primeira conta corrente do tipo caixa geral encontrada
					conta = Business.ContaCorrente.RecuperarPrimeiraContaTipoCaixa();

					if (conta == null) {
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe uma conta corrente do tipo 'Caixa Geral' cadastrada.\r\nNão será possível efetuar a sangria.\r\n\r\nPeça ao operador da Retaguarda o cadastro de uma conta corrente do tipo 'Caixa Geral' e tente novamente.", TiposMensagem.Informacao);
						// Closes without setting DialogResult, before the screen is prepared.
						this.Close();
						return;
					}

					contaCorrente = conta;
				}

			}

			// Receives the movement type, the preset account (or null) and the profile flag.
			this.telaMovimentoCaixa.PrepararTela(TipoMovimentoCaixa, conta, usarConta);

			//Verifica se o titulo está vazio ou nulo
			if (Util.IsNullOrTrimEmpty(Titulo)) {
				if (TipoMovimentoCaixa == TiposMovimentoCaixa.Suprimento)
					Titulo = "Suprimento";
				else if (TipoMovimentoCaixa == TiposMovimentoCaixa.Sangria)
					Titulo = "Sangria/Retirada (Depósito)";
				else if (TipoMovimentoCaixa == TiposMovimentoCaixa.Despesa)
					Titulo = "Despesa";
				else if (TipoMovimentoCaixa == TiposMovimentoCaixa.Receita)
					Titulo = "Receita";
				else
					Titulo = "Movimento de Caixa";
			}

			headerTitulo.Header = Titulo;

		}

		/// <summary>
		/// Evento PreviewKeyDown da Window
		/// </summary>
		/// <param name="sender">objeto que disparou o método</param>
		/// <param name="e">argumento enviado pelo evento</param>
		private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
			// PreviewKeyDown tunnels from the window down, so the window sees the key before the
			// focused control does. Only unmodified F4 and Escape are mapped; e.Handled is not
			// set, so the key still travels on.
			if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
				telaMovimentoCaixa.AcionarBotaoOK();
			} else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
				telaMovimentoCaixa.AcionarBotaoCancelar();
			}
		}

		#endregion
	}
}
