/*
 * Runs a card-picking dialog: the operator looks up a card by code or in a selection grid, sees
 * its computed deposit date, and confirms it. Selection arrives through two handlers on the
 * embedded lookup field. Direct lookups go through checks that reject inactive cards and cards
 * bound to an active integrated payment service. Grid picks are turned into a card that the field
 * receives. The private cartao field holds the current choice, and apresentarDataDepositoCartao
 * keeps the deposit-date box in step with it. On OK, the authorization code and NSU that Loaded
 * made visible are checked, and then the results are copied to the public properties.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para IdentificacaoCartao.xaml
    /// </summary>
    public partial class IdentificacaoCartao : BaseWindow
	{
		/// <summary>
		/// Question shown before cancelling, used only when
		/// ApresentarMensagemConfirmacaoCancelamento is true.
		/// </summary>
		public string MensagemCancelamento { get; set; }
		/// <summary>
		/// Card currently chosen in the field. It is null until a valid selection exists, and is
		/// reset to null whenever a selection is rejected; OK refuses to close while it is null.
		/// </summary>
		private Data.Cartao cartao = null;
		/// <summary>
		/// Utilizado para informar o BIN do cartão, caso exista um valor maior que 0, esse BIN será levado em consideração para filtrar a lista de cartões que serão exibidos na tela.
		/// </summary>
		public int BinCartao { get; set; }
		/// <summary>
		/// Utilizado para informar o valor para que o operador faça a conferência, caso sejam parcelas, poderá ser utilizado somente o valor informado na parcela que será pago
		/// </summary>
		public double ValorPagoCartao { get; set; }
		/// <summary>
		/// When true, cancelling asks MensagemCancelamento as a yes/no question first, and a "no"
		/// keeps the dialog open.
		/// </summary>
		public bool ApresentarMensagemConfirmacaoCancelamento { get; set; }
		/// <summary>
		/// Enables the authorization code and NSU panels in Loaded; when false both stay collapsed,
		/// so OK never demands them.
		/// </summary>
		public bool PagamentoCartaoPOS { get; set; }
		/// <summary>
		/// Caso exista um valor, pode ser utilizado utilizado para atualizar a tabela CARTÕES
		/// </summary>
		public Data.Cartao CartaoSelecionado { get; set; }
		/// <summary>
		/// Utilizado para retornar o valor informado no código de autorização do campo no formulário para que seja persistido junto com a operacao pagamento caso exista um valor
		/// </summary>
		public string CodigoAutorizacaoPOS { get; set; }
		/// <summary>
		/// Utilizado para retornar o valor informado no NSU do campo no formulário para que seja persistido junto com a operacao pagamento caso exista um valor
		/// </summary>
		public string NSUPOS { get; set; }
        /// <summary>
        /// Set in Loaded from two system flags. When true, the NSU panel is shown and required for
        /// terminal payments, whatever the NSU profile value is.
        /// </summary>
        private bool exigirInformacaoNSUPagamentoPOS;
		#region Construtor
		public IdentificacaoCartao()
		{
			InitializeComponent();
			// The OK and Cancel events of the embedded screen are routed here, so buttons and the
			// F4/Escape keys share the same validation.
			this.telaIdentificacaoCartao.EventoOK += new TelaIdentificacaoCartao.DelegateEventoOK(telaIdentificacaoCartao_EventoOK);
            this.telaIdentificacaoCartao.EventoCancelar += new TelaIdentificacaoCartao.DelegateEventoCancelar(telaIdentificacaoCartao_EventoCancelar);
			this.telaIdentificacaoCartao.CampoPesquisaCartao.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaCartao_eventoObjetoSelecionado);
			this.telaIdentificacaoCartao.CampoPesquisaCartao.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaCartao_eventoPesquisaAcionada);
			// Typed codes are resolved with Business.Cartao.RecuperarPorId, matched on Id and
			// shown with Descricao; the grid search is supplied separately by
			// eventoPesquisaAcionada.
			this.telaIdentificacaoCartao.CampoPesquisaCartao.MetodoPesquisa = Business.Cartao.RecuperarPorId;
			this.telaIdentificacaoCartao.CampoPesquisaCartao.NomePropriedadeCodigo = "Id";
			this.telaIdentificacaoCartao.CampoPesquisaCartao.NomePropriedadeDescricao = "Descricao";
			this.telaIdentificacaoCartao.CampoPesquisaCartao.MensagemObjetoNaoEncontrado = "Cartão não encontrado.";
			this.telaIdentificacaoCartao.CampoPesquisaCartao.SetFocus();
		}
        #endregion
		#region Eventos

		private void telaIdentificacaoCartao_EventoCancelar()
		{
			if (this.ApresentarMensagemConfirmacaoCancelamento)
			{
				string pergunta = this.MensagemCancelamento;
				// A negative answer returns without touching DialogResult, so the window stays
				// open.
				if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(pergunta, TiposMensagem.Pergunta))
					return;
			}
			// Setting DialogResult on a modal WPF window closes it; false tells the caller no card
			// was chosen.
			this.DialogResult = false;
		}
		private void telaIdentificacaoCartao_EventoOK()
		{
			if(this.cartao == null)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cartão foi selecionado");
				return;
			}
			// The code is required only when its panel is visible, the text is empty or
			// whitespace, and the profile value is exactly 2. A profile value of 1 shows the field
			// in Loaded but lets it stay blank.
			if (((this.telaIdentificacaoCartao.StackPanelCodAutorizacao.Visibility == Visibility.Visible) && (((string.IsNullOrEmpty(this.telaIdentificacaoCartao.TextBoxCodigoAutorizacao.Text)) || (this.telaIdentificacaoCartao.TextBoxCodigoAutorizacao.Text.Trim().Length == 0))))
                && Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ObrigarInformarCodigoAutorizacaoPagamentoCartaoPOS)) == 2)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O preenchimento do Código de Autorização é obrigatório.\r\nPor favor, verifique esse código no comprovante impresso e digite-o nesta tela.");
				FocusHelper.Focus(this.telaIdentificacaoCartao.TextBoxCodigoAutorizacao);
				return;
			}
			// The NSU rule mirrors the code rule, but the internal flag can also make the field
			// mandatory. The message then names reconciliation as the reason.
			if (((this.telaIdentificacaoCartao.StackPanelNSU.Visibility == Visibility.Visible) && (((string.IsNullOrEmpty(this.telaIdentificacaoCartao.TextBoxNSU.Text)) || (this.telaIdentificacaoCartao.TextBoxNSU.Text.Trim().Length == 0))))
                && (this.exigirInformacaoNSUPagamentoPOS || Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExigirInformarNSUPagamentoCartao)) == 2))
			{
				if (this.exigirInformacaoNSUPagamentoPOS)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O preenchimento do NSU é obrigatório, pois ele é necessário para o processo de conciliação dos pagamentos com cartões.\r\nPor favor, verifique esse código no comprovante impresso e digite-o nesta tela.");
				else
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O preenchimento do NSU é obrigatório.\r\nPor favor, verifique esse código no comprovante impresso e digite-o nesta tela.");
				FocusHelper.Focus(this.telaIdentificacaoCartao.TextBoxNSU);
				return;
			}
			// Texts are copied as typed, without trimming, and may be empty when their panels are
			// hidden or optional.
			this.CodigoAutorizacaoPOS = this.telaIdentificacaoCartao.TextBoxCodigoAutorizacao.Text;
			this.NSUPOS = this.telaIdentificacaoCartao.TextBoxNSU.Text;
			this.CartaoSelecionado = this.cartao;
			this.DialogResult = true;
        }


        private void CampoPesquisaCartao_eventoObjetoSelecionado(Object objetoSelecionado)
        {
            // A null selection falls through to apresentarDataDepositoCartao, which clears the
            // deposit date.
            this.cartao = (Data.Cartao)objetoSelecionado;
            if (this.cartao != null)
            {
                // A null Ativo is treated as false, so a card without that value is rejected as
                // inactive.
                if (!this.cartao.Ativo.GetValueOrDefault())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cartão está inativo", this.cartao.Id, this.cartao.Descricao), TiposMensagem.Atencao);
                    // Clearing both the field and this.cartao keeps them consistent, so OK then
                    // reports that no card is selected.
                    this.cartao = null;
                    this.telaIdentificacaoCartao.CampoPesquisaCartao.LimparSelecao();
                    this.telaIdentificacaoCartao.CampoPesquisaCartao.SetFocus();
                    return;
                }

                // A card is rejected only when its linked service Id is found among the currently
                // active integrated services. A card linked to a service not in that list is
                // accepted here.
                if (this.cartao.GerenciadorTEF != null && this.cartao.GerenciadorTEF.Id > 0 && CacheDados.ServicosPagamentoIntegradoAtivos != null)
                {
                    var gerenciadorTef = CacheDados.ServicosPagamentoIntegradoAtivos.FirstOrDefault(g => g.Id == this.cartao.GerenciadorTEF.Id);
                    if (gerenciadorTef != null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cartão não pode ser selecionado dessa forma.\r\nPara usa-lo, selecione a forma de pagamento correspondente ao serviço '{2}'.",
                            this.cartao.Id, this.cartao.Descricao, gerenciadorTef.NomeApresentacao), TiposMensagem.Atencao);
                        this.cartao = null;
                        this.telaIdentificacaoCartao.CampoPesquisaCartao.LimparSelecao();
                        this.telaIdentificacaoCartao.CampoPesquisaCartao.SetFocus();
                        return;
                    }
                }
            }
            this.apresentarDataDepositoCartao();
        }
        /// <summary>
        /// Apresenta a data de depósito do cartão
        /// </summary>
        private void apresentarDataDepositoCartao()
        {
            // The date comes from CalcularDataDepositoCartao, based on the last cash register's
            // movement date, and is shown as dd/MM/yyyy.
            if (this.cartao != null)
                this.telaIdentificacaoCartao.TextBoxDataDeposito.Text = Business.Cartao.CalcularDataDepositoCartao(this.cartao, Sistema.UltimoCaixa.DataMovimento).ToString("dd/MM/yyyy");
            else
                this.telaIdentificacaoCartao.TextBoxDataDeposito.Clear();
        }

        private void CampoPesquisaCartao_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            // recuperar a lista de cartões
            List<Data.Cartao> listaCartoes = Business.Cartao.RecuperarListaCartoes(false, false);
            // A null list ends the dialog with false instead of opening an empty grid.
            if (listaCartoes == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem cartões cadastrados.\r\nCadastre o cartão no " + Util.RetaguardaNome + " ou selecione outra forma de pagamento.", TiposMensagem.Atencao);
                this.DialogResult = false;
            }
            else
            {
                // Becomes true if any card has a linked service Id above zero. It decides whether
                // the grid gets the extra "Gerenciador TEF" column.
                bool possuiServicoTEFVinculado = false;
                // recuperar lista de cartões com data de depósitos calculadas
                List<Business.DadosCartaoDataDeposito> listaCartoesDataDeposito = new List<Business.DadosCartaoDataDeposito>();
                foreach (var cartao in listaCartoes)
                {
                    // Each row pairs a card with its precomputed deposit date, so the grid can
                    // show and sort the date column.
                    listaCartoesDataDeposito.Add(
                        new Business.DadosCartaoDataDeposito()
                        {
                            Cartao = cartao,
                            DataDepositoCalculada = Business.Cartao.CalcularDataDepositoCartao(cartao, Sistema.UltimoCaixa.DataMovimento)
                        });

                    if (cartao.GerenciadorTEF != null && cartao.GerenciadorTEF.Id > 0)
                        possuiServicoTEFVinculado = true;
                }

                // criar o objeto com as informações das colunas
                List<ColunaGridSelecao> listaColunas = new List<ColunaGridSelecao>();
                // Propriedade values are paths into DadosCartaoDataDeposito, so "Cartao.Id" reads
                // the Id of the wrapped card.
                listaColunas.Add(new ColunaGridSelecao() { Descricao = "Código", Propriedade = "Cartao.Id", TipoCampo = TiposCampoPesquisa.Numerico, LarguraMinima = 15 });
                listaColunas.Add(new ColunaGridSelecao() { Descricao = "Nome", Propriedade = "Cartao.Descricao", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 170 });
                listaColunas.Add(new ColunaGridSelecao() { Descricao = "Depósito", Propriedade = "DataDepositoCalculada", TipoCampo = TiposCampoPesquisa.Data, LarguraMinima = 65 });
                if (possuiServicoTEFVinculado)
                    listaColunas.Add(new ColunaGridSelecao() { Descricao = "Gerenciador TEF", Propriedade = "Cartao.GerenciadorTEF.Descricao", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 110 });
                // A BIN above zero is inserted into the prompt. For example, BIN 123 and a value
                // of 50 give "Selecione o tipo do cartão iniciado por 123 e utilizado no pagamento
                // de" followed by 50 formatted as currency for the current culture. Here BinCartao
                // changes only the prompt text.
                var resultado = (BinCartao > 0) ?
                    CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Cartões", listaColunas, listaCartoesDataDeposito, string.Format("Selecione o tipo do cartão {0}utilizado no pagamento de {1:c}", "iniciado por " + BinCartao + " e ", ValorPagoCartao)) :
                    CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Cartões", listaColunas, listaCartoesDataDeposito, string.Format("Selecione o tipo do cartão utilizado no pagamento " + Environment.NewLine + "de {0:c}", ValorPagoCartao));

                // processar a resposta
                if ((int)resultado.Resultado != 0)
                    return;

                // The card is read again by the Id of the chosen row, so this.cartao is an object
                // returned by RecuperarPorId, as for typed codes. That object is then handed to
                // the field through the event args.
                this.cartao = Business.Cartao.RecuperarPorId((resultado.Conteudo as Business.DadosCartaoDataDeposito).Cartao.Id);
                pesquisaEventArgs.ObjetoSelecionado = this.cartao;
                this.apresentarDataDepositoCartao();
            }
        }
		#endregion

		private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// F4 and Escape act only without modifier keys, and they go through the screen's
			// buttons, so the same OK and Cancel handlers run.
			if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				this.telaIdentificacaoCartao.AcionarBotaoOK();
			else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
				this.telaIdentificacaoCartao.AcionarBotaoCancelar();
		}

		private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
		{
			this.telaIdentificacaoCartao.TextBlockInstrucao.Text = string.Format("Identifique o cartão utilizado e confira a data de depósito\r\nValor pago: {0:c}", this.ValorPagoCartao);
            // This must be computed before the NSU visibility check below, which reads it.
            this.exigirInformacaoNSUPagamentoPOS = (Sistema.UtilizaConciliacaoCartoesAccesstage && !Sistema.SubstituirVendasPOSConciliacaoCartoes);

			// Any profile value above zero shows the authorization code for terminal payments;
			// only 2 later makes it mandatory.
			if (this.PagamentoCartaoPOS && Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ObrigarInformarCodigoAutorizacaoPagamentoCartaoPOS)) > 0)
				this.telaIdentificacaoCartao.StackPanelCodAutorizacao.Visibility = Visibility.Visible;
			else
				this.telaIdentificacaoCartao.StackPanelCodAutorizacao.Visibility = Visibility.Collapsed;

            if (this.PagamentoCartaoPOS && (this.exigirInformacaoNSUPagamentoPOS || Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExigirInformarNSUPagamentoCartao)) > 0))
				this.telaIdentificacaoCartao.StackPanelNSU.Visibility = Visibility.Visible;
			else
				this.telaIdentificacaoCartao.StackPanelNSU.Visibility = Visibility.Collapsed;

			// When at most one of the two panels is visible, both text boxes get a fixed width of
			// 200; when both are shown, the widths are left as the screen defines them.
			if((this.telaIdentificacaoCartao.StackPanelCodAutorizacao.Visibility != Visibility.Visible)
				|| (this.telaIdentificacaoCartao.StackPanelNSU.Visibility != Visibility.Visible))
			{
				this.telaIdentificacaoCartao.TextBoxCodigoAutorizacao.Width = 200;
				this.telaIdentificacaoCartao.TextBoxNSU.Width = 200;
			}
		}
	}
}
