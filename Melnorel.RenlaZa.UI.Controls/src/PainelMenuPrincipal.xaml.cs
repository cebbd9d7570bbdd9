/*
 * Builds and refreshes the horizontal action menu of the point-of-sale screen. The constructor
 * creates one ControleMenu per Menus value, wires them all to a single click handler and keeps
 * them in listaMenus. AcertarMenuOpcoes then clears painelMenu and re-adds a subset of those same
 * instances. The subset depends on the screen situation, the current sale, system flags and
 * profile values read through LeituraPerfis, and the method changes some labels and brushes along
 * the way. Clicks are raised as MenuClick with the matching Menus key, and SimularTecla maps a
 * typed shortcut to the key of a button currently shown. The remaining methods scroll the strip,
 * reorder it by enum value, hide it, or report whether an option is present.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interaction logic for PainelMenuPrincipal.xaml
	/// </summary>
	public partial class PainelMenuPrincipal : UserControl
	{
		/// <summary>
		/// Every menu button is created once in the constructor, and AcertarMenuOpcoes only moves
		/// these shared instances in and out of painelMenu. A label, brush or text margin changed
		/// for one screen therefore stays until code assigns it again. Some keys are registered
		/// only under conditions checked at construction, so code that indexes them must repeat the
		/// same test.
		/// </summary>
		private Dictionary<Menus, ControleMenu> listaMenus;

		/// <summary>
		/// Raised for any button click, carrying the Menus key of the button and the button itself.
		/// Nothing is raised while no handler is attached.
		/// </summary>
		public event MenuClick MenuClick;

		/// <summary>
		/// Red and blue gradients loaded from the control's resources in the constructor. They are
		/// assigned to Cancelar and CancelarVenda depending on the screen.
		/// </summary>
		LinearGradientBrush backgroundBrushRed;
		public LinearGradientBrush backgroundBrushBlue;

		/// <summary>
		/// When set, it receives the screen situation by reference at the start of
		/// AcertarMenuOpcoes. It can replace that situation before any menu is chosen.
		/// </summary>
		public AlterarBloqueioAlteracoes AlterarBloqueioAlteracoes;

		public PainelMenuPrincipal()
		{
			// Must run first, because painelMenu, scrollMenu and the XAML resources used below
			// exist only after the markup is loaded.
			this.InitializeComponent();

			listaMenus = new System.Collections.Generic.Dictionary<RenlaZa.Data.Enum.Menus, ControleMenu>();

			// Dictionary.Add throws on a repeated key, so each Menus value may be registered only
			// once. Several entries share a shortcut string, for example F4, F7 and Alt+C.
			// SimularTecla narrows these to buttons that are currently visible and enabled.
			listaMenus.Add(Menus.AcessoRemoto, new ControleMenu("Acesso Remoto", "Alt+S", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			// The last argument is either Thickness(0, 6, 0, 0) or Thickness(0, 16, 0, 0).
			// AcertarMenuOpcoes later assigns these same two values to TextMargin when it relabels
			// a button, for example 6 for "Cancelar Consumo" and 16 for plain "Cancelar".
			listaMenus.Add(Menus.ComboMix, new ControleMenu("Combo Mix", "Ctrl+Alt+C", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Fiscal, new ControleMenu("Menu Fiscal", "Alt+F1", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.DeclaracaoCortesia, new ControleMenu("Vincular NF Manual", "Alt+N", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.Atendente, new ControleMenu("Atendente", "Alt+A", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Cliente, new ControleMenu("Cliente", "Alt+C", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.CPFCNPJ, new ControleMenu("Informar CPF/CNPJ", "Alt+P", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.FecharCaixa, new ControleMenu("Fechar Caixa", "Ctrl+F5", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.AbastecPendente, new ControleMenu("Abastec. Pendentes", "F1", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.AbastecFuncionario, new ControleMenu("Abastec. Func.", "Shift+F1", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.AbastecCliente, new ControleMenu("Abastec. Cliente", "Shift+F2", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.RelatorioEncerrantes, new ControleMenu("Relat. Encerrant.", "Alt+F5", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.CancelarItem, new ControleMenu("Cancelar Item", "F7", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.CancelarVenda, new ControleMenu("Cancelar Venda", "Ctrl+F10", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.UltimosLancamentos, new ControleMenu("Últimos Lançam.", "F5", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.AberturaCancelas, new ControleMenu("Abertura Cancelas", "Alt+X", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Sangria, new ControleMenu("Sangria", "Ctrl+F6", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Suprimento, new ControleMenu("Suprim.", "Alt+F8", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Afericao, new ControleMenu("Aferição", "Ctrl+F4", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Receita, new ControleMenu("Receita", "F8", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Despesa, new ControleMenu("Despesa", "F6", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Reimpressao, new ControleMenu("Reimprimir", "Shift+F6", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.AdministrativoTEF, new ControleMenu("Administr. TEF", "Ctrl+F9", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			// Uses the two-argument ControleMenu constructor, unlike the other entries.
			listaMenus.Add(Menus.ColetaSangria, new ControleMenu("Coleta Sangria", "Alt+F6"));
			listaMenus.Add(Menus.Calculadora, new ControleMenu("Calculad.", "F9", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.PagamentoRapidoDinheiro, new ControleMenu("Pgto Ráp. Dinheiro", "F10", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.PagamentoRapidoTEF, new ControleMenu("Pgto Ráp. TEF", "F11", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.PagamentoRapidoPOS, new ControleMenu("Pgto Ráp. POS", "F12", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.NotaPrazo, new ControleMenu("Nota Prazo", "Alt+F11", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.PagamentoRapidoCheque, new ControleMenu("Pgto Ráp. Cheque", "Alt+F10", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.App99, new ControleMenu("App 99", "Ctrl+Alt+A", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.RegraDeBonus, new ControleMenu("CRM\nBonus", "Ctrl+Alt+B", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.FechaFicha, new ControleMenu("Formas Pgto", "F4", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ClienteAvulso, new ControleMenu("Cliente Avulso", "Ctrl+X", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.AdiantamentoVale, new ControleMenu("Adiantam/ Vale", "F4", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.DescontoEncerrantes, new ControleMenu("Descont. Encerrante", "Ctrl+M", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.Haver, new ControleMenu("Haver", "Ctrl+H", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.Quitacao, new ControleMenu("Quitação", "Ctrl+F11", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ConsultaMedicao, new ControleMenu("Consulta Medição", "Shift+F7", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.CalculadoraFrete, new ControleMenu("Cálculo Frete", "Alt+F2", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.TrocaFormaPagamento, new ControleMenu("Troca F. Pgto", "Alt+T", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.AbrirGaveta, new ControleMenu("Abrir Gaveta", "Shift+F12", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.DescontoSubTotal, new ControleMenu("Desconto Subtotal", "Ctrl+D", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.CancelarDesconto, new ControleMenu("Cancelar Desconto", "Alt+D", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));

			// AlterarPrecoBomba exists only when both profiles read "s", ignoring case, at
			// construction time. The same test guards its use in AcertarMenuOpcoes, because
			// indexing a missing key throws KeyNotFoundException.
			if (LeituraPerfis.LerValorPerfilGenerico(RenlaZa.Data.Enum.PerfisLogicos.HabilitaDesconto).ToLower() == "s" && LeituraPerfis.LerValorPerfilGenerico(RenlaZa.Data.Enum.PerfisLogicos.EditaPrecoVendaBomba).ToLower() == "s")
				listaMenus.Add(Menus.AlterarPrecoBomba, new ControleMenu("Alt. Preço Bomba", "Ctrl+B", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));

			listaMenus.Add(Menus.Cancelar, new ControleMenu("Cancelar", "Esc", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Voltar, new ControleMenu("Voltar", "Ctrl+Shift+V", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.Confirmar, new ControleMenu("Confirmar", "Enter", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			// A second "Confirmar" button with its own key. Whichever branch shows it rewrites its
			// label ("Confirmar Consumo" or "Confirmar Aferição"), and the reset at the start of
			// AcertarMenuOpcoes leaves that label alone.
			listaMenus.Add(Menus.ConfirmarConsumoAtendente, new ControleMenu("Confirmar", "F4", Visibility.Collapsed, new Thickness(0, 16, 0, 0)));
			listaMenus.Add(Menus.SaldoRemoteCombustivel, new ControleMenu("Saldo Rem. Comb.", "F7", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.SaldoRemoteEstoque, new ControleMenu("Saldo Rem. Estoque", "Ctrl+F7", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.HistoricoVendas, new ControleMenu("Histórico de Vendas", "Alt+H", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ConsultarCPFCNPJ, new ControleMenu("Consultar CPF/CNPJ", "Ctrl+Shift+C", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			// This is only the initial label. AcertarMenuOpcoes sets "Alternar p/ PDV" or
			// "Alternar p/ PDA" each time before it shows this button.
			listaMenus.Add(Menus.AlternarPDV, new ControleMenu("Alternar p/ PDA", "Ctrl+Tab", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.PreContasAbertas, new ControleMenu("Pré Contas Abertas", "Ctrl+P", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.TransferenciaProdutosEntreEstoques, new ControleMenu("Transf. Estoque", "Ctrl+T", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.RelatorioEstoque, new ControleMenu("Relat. Estoque", "Alt+F7", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.MedicaoTanqueTurno, new ControleMenu("Med. Tanq. Turno", "Shift+F8", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.TransferirItensTodasContas, new ControleMenu("Transf. It. Contas", "Ctrl+Shift+T", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ConfigurarContasAbertas, new ControleMenu("Conf. Conta", "Ctrl+Shift+P", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			// Registered only when Business.Fiscal.ER0204PAFECF is false. The later use in
			// AcertarMenuOpcoes checks the same flag before indexing.
			if (!Business.Fiscal.ER0204PAFECF) listaMenus.Add(Menus.GerarArquivoDFAC35e05, new ControleMenu("Arquivo DF AC 35/05", "Ctrl+Shift+F", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.RecargaCelular, new ControleMenu("Recarga Celular", "Ctrl+Shift+R", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.CorrespondenteBancario, new ControleMenu("Corresp. Bancário", "Ctrl+Shift+B", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.DocumentoFiscal, new ControleMenu("Doc. Fiscal", "Ctrl+N", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ModeloDanfe, new ControleMenu("Mod. Danfe", "Alt+M", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ObservacoesPreferenciaProduto, new ControleMenu("Observ./Pref. Item", "Ctrl+O", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			// The label depends on GerenciarPrecontaPorMesa as read here. A later change to that
			// profile does not relabel the button.
			if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GerenciarPrecontaPorMesa)) == 1)
				listaMenus.Add(Menus.ObservacoesPreConta, new ControleMenu("Mesa Pré Conta", "Alt+O", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			else
				listaMenus.Add(Menus.ObservacoesPreConta, new ControleMenu("Observ. Pré Conta", "Alt+O", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			// The external service name is read once here and joined to the fixed "O.S. " prefix.
			listaMenus.Add(Menus.OS99, new ControleMenu("O.S. " + Business.PreConta.ObterNomeServicoIntegradorExterno(), "Ctrl+Shift+O", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.AlterarCliente, new ControleMenu("Alterar Cliente", "Alt+C", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.DocumentoFiscalComFalha, new ControleMenu("Docum. c/ Falha", "Ctrl+F1", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ConsumoProprio, new ControleMenu("Consumo Próprio", "Ctrl+R", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.SeparacaoAbastecimento, new ControleMenu("Dividir Abastec.", "Ctrl+Shift+D", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.DeliveryFormasPagamento, new ControleMenu("Delivery", "Ctrl+Alt+D", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.QRBeltaro, new ControleMenu("Pgto Ráp. QR Beltaro", "Alt+Q", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ImprimirQRBeltaro, new ControleMenu("Imprimir QR Beltaro", "Ctrl+Q", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.Veloe, new ControleMenu("Pgto Ráp. Veloe", "Alt+V", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));
			listaMenus.Add(Menus.ResgateKMV, new ControleMenu("Resgate KMV", "Alt+K", Visibility.Collapsed, new Thickness(0, 6, 0, 0)));

			// Runs after every registration, including the conditional ones, so each button gets
			// the same outer margin and exactly one subscription to menu_Click. Rebuilding the
			// panel later never subscribes again.
			foreach (var item in listaMenus.Values)
			{
				item.Margin = new Thickness(2, 4, 2, 4);
				item.Click += menu_Click;
			}

			// FindResource throws when the key is not found in the resource lookup. The cast
			// throws when the resource is not a LinearGradientBrush.
			backgroundBrushRed = (LinearGradientBrush)this.FindResource("VermelhoGradiente");
			backgroundBrushBlue = (LinearGradientBrush)this.FindResource("AzulGradiente");

			// Turns on kinetic scrolling for scrollMenu. imageMaisOpcoes_MouseDown scrolls through
			// the inertia processor obtained from it.
			KineticBehaviour.SetHandleKineticScrolling(scrollMenu, true);
		}

		/// <summary>
		/// Finds the key by comparing each dictionary value with sender by reference. Only buttons
		/// from listaMenus subscribe to this handler, so First always finds a match.
		/// </summary>
		void menu_Click(object sender, RoutedEventArgs e)
		{
			if (MenuClick != null)
				MenuClick(this, new MenuClickEventArgs(listaMenus.Where(i => (object)i.Value == sender).Select(i => i.Key).First()) { ControleMenu = (ControleMenu) sender });
		}

		/// <summary>
		/// Reuses the arrow-image handler as if the right arrow had been pressed. The handler never
		/// reads its event args, so passing null is accepted.
		/// </summary>
		public void RolarDireita()
		{
			imageMaisOpcoes_MouseDown(imageMaisOpcoesDireita, null);
		}

		/// <summary>
		/// Same as RolarDireita but with the left arrow, which makes the handler negate the scroll
		/// step.
		/// </summary>
		public void RolarEsquerda()
		{
			imageMaisOpcoes_MouseDown(imageMaisOpcoesEsquerda, null);
		}

		public void RolarParaInicio()
		{
			// Jumps straight to the start through the ScrollViewer, without going through the
			// inertia processor.
			scrollMenu.ScrollToLeftEnd();
		}

		public void OcultarMenuOpcoes()
		{
			// When no explicit Height is set and the control has been laid out taller than 2
			// units, the rendered height is fixed as Height before the buttons are removed. The
			// control then keeps that height instead of sizing to its now empty content.
			if (double.IsNaN(this.Height) && this.ActualHeight > 2) this.Height = this.ActualHeight;
			
			painelMenu.Children.Clear();
			this.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// An exact, case-sensitive comparison with "s". Other checks in this file lowercase the
		/// value first, so a profile stored as "S" passes those checks but not this one.
		/// </summary>
		private bool verificarDisponibilidadeOperacao(PerfisLogicos perfil)
		{
			return LeituraPerfis.LerValorPerfilGenerico(perfil) == "s"; 
		}

		/// <summary>
		/// Rebuilds painelMenu for the given screen situation, and the first matching mode wins.
		/// The order is: loss or own-consumption registration, then the PDA application, then the
		/// regular PDV. Within the regular PDV, query mode and specific screen situations come
		/// before the general case. modoInicioOperacao gates options meant for a cashier with no
		/// operation in progress, and permitirVoltarPasso adds Voltar only on the subtotal discount
		/// and Combo Mix screens. Each ControleMenu may be added at most once per pass, since WPF
		/// throws when an element already has a parent.
		/// </summary>
		public void AcertarMenuOpcoes(SituacoesTelaPDV situacaoTela, bool modoInicioOperacao, bool permitirVoltarPasso)
		{
			// Runs first so that a substitute situation drives every decision below. The ref
			// argument is this method's own parameter, so the caller's variable does not change.
			if(AlterarBloqueioAlteracoes != null)
				AlterarBloqueioAlteracoes(ref situacaoTela);

			// Clears any fixed height on the inner panel so it sizes to the buttons added in this
			// pass.
			painelMenu.Height = double.NaN;

			// Restores the labels and brushes that some branches change, so wording from a
			// previous screen, such as "Cancelar Ficha" or "Cancelar Pgtos", does not carry over.
			// Cancelar's TextMargin is not restored here and keeps the value last assigned.
			listaMenus[Menus.Cancelar].Descricao = "Cancelar";
			listaMenus[Menus.Cancelar].BackgroundBrush = backgroundBrushBlue;

			listaMenus[Menus.CancelarVenda].Descricao = "Cancelar Venda";
			listaMenus[Menus.CancelarVenda].BackgroundBrush = backgroundBrushBlue;

			listaMenus[Menus.FechaFicha].Descricao = "Formas Pgto";

			// Recomputed on every pass from the current fiscal document type: "Doc. Fiscal "
			// followed by that type's description.
			listaMenus[Menus.DocumentoFiscal].Descricao = string.Format("Doc. Fiscal {0}", Business.DocumentoFiscal.TipoDocumentoFiscalAtual.GetDescription());

			// When SAT is active and is the current type, the label names the CF-e extract model.
			// Otherwise it names the NFC-e Danfe model. The label is updated even in passes where
			// the button is not added.
			if (Sistema.SATAtivo && Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.SAT) listaMenus[Menus.ModeloDanfe].Descricao = string.Format("Extrato {0}", ComunicacaoSAT.ModeloImpressaoExtratoCFeSATSelecionado.GetDescription());
			else listaMenus[Menus.ModeloDanfe].Descricao = string.Format("Mod. Danfe {0}", Business.NFCe.ModeloImpressaoDanfeSelecionado.GetDescription());

			// Made visible before filling. The AlternarDocumentoFiscal, PreContasAbertas and
			// ConfigurarContasAbertas branches collapse it again and leave the panel empty.
			Visibility = Visibility.Visible;
            painelMenu.Children.Clear();

            // Registering a loss or own-consumption operation takes precedence over every other
            // mode, including the PDA application.
            if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
            {
                if (Sistema.UtilizaAutomacaoBombas)
                {
                    painelMenu.Children.Add(listaMenus[Menus.AbastecPendente]);
                    if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoFuncionario))
                        painelMenu.Children.Add(listaMenus[Menus.AbastecFuncionario]);
                    if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoCliente))
                        painelMenu.Children.Add(listaMenus[Menus.AbastecCliente]);

					if (mostrarOpcaoDivisaoAbastecimento())
						painelMenu.Children.Add(listaMenus[Menus.SeparacaoAbastecimento]);
				}

                // Confirmation appears only once the operation has started, and CancelarItem
                // appears only when the operation also has items.
                if (Business.PDV.VendaAtual.Iniciada)
                {
                    if (!Util.IsNullOrEmpty(Business.PDV.VendaAtual.Itens)) painelMenu.Children.Add(listaMenus[Menus.CancelarItem]);
                    painelMenu.Children.Add(listaMenus[Menus.ConfirmarConsumoAtendente]);
                    listaMenus[Menus.ConfirmarConsumoAtendente].TextMargin = new Thickness(0, 6, 0, 0);
                    listaMenus[Menus.ConfirmarConsumoAtendente].Descricao = "Confirmar Consumo";
                }

                // Cancelar is always shown in this mode, relabelled for the consumption operation.
                // The 6-unit text margin set here stays on the button afterwards.
                painelMenu.Children.Add(listaMenus[Menus.Cancelar]);
                listaMenus[Menus.Cancelar].Descricao = "Cancelar Consumo";
                listaMenus[Menus.Cancelar].TextMargin = new Thickness(0, 6, 0, 0);
            }
            else if (CacheDados.ExecutandoAplicativoPDA)
			{
				// In the PDA application, a started sale offers CancelarItem and, depending on
				// profiles, item observations and a change of client.
				if(Business.PDV.VendaAtual.Iniciada)
				{
					painelMenu.Children.Add(listaMenus[Menus.CancelarItem]);
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FinalizarVendaPodeAlterarObservacoesPreferencia) == "s")
                    {
                        if (!Util.IsNullOrEmpty(Business.PDV.VendaAtual.Itens)) painelMenu.Children.Add(listaMenus[Menus.ObservacoesPreferenciaProduto]);
                    }
                    if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EdicaoClienteFechamentoVendaPDV)) > 0) painelMenu.Children.Add(listaMenus[Menus.AlterarCliente]);
				}
                // Also shown before the sale starts when the Business.Venda check on the current
                // sale returns true. The labels switch to the "Ficha" wording, and the reset at
                // the top of the next pass turns them back.
                if (Business.PDV.VendaAtual.Iniciada || Business.Venda.VerificarSeVendaPossuiAlgumDadoDeClienteConveniadoVeiculo(Business.PDV.VendaAtual))
				{
					listaMenus[Menus.FechaFicha].Descricao = "Fechar Ficha";
					painelMenu.Children.Add(listaMenus[Menus.FechaFicha]);

					listaMenus[Menus.CancelarVenda].Descricao = "Cancelar Ficha";
					listaMenus[Menus.CancelarVenda].BackgroundBrush = backgroundBrushBlue;
					painelMenu.Children.Add(listaMenus[Menus.CancelarVenda]);
				}
				if (Sistema.UtilizaAutomacaoBombas)
				{
					// Fuelling options appear only on the ListaSaidas and Desconto screens.
					if (situacaoTela == SituacoesTelaPDV.ListaSaidas || situacaoTela == SituacoesTelaPDV.Desconto)
					{
						painelMenu.Children.Add(listaMenus[Menus.AbastecPendente]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoFuncionario))
							painelMenu.Children.Add(listaMenus[Menus.AbastecFuncionario]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoCliente))
							painelMenu.Children.Add(listaMenus[Menus.AbastecCliente]);
						if (mostrarOpcaoDivisaoAbastecimento())
							painelMenu.Children.Add(listaMenus[Menus.SeparacaoAbastecimento]);
					}
				}
				if (situacaoTela == SituacoesTelaPDV.Desconto)
				{
					if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MenuOSEquipamentoIntegracaoExterna)) > 0)
						painelMenu.Children.Add(listaMenus[Menus.OS99]);
				}
				// ObservacoesPreConta needs either of the two profiles set to "s", on the same two
				// screens.
				if (situacaoTela == SituacoesTelaPDV.ListaSaidas || situacaoTela == SituacoesTelaPDV.Desconto)
				{
					if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FinalizarVendaPodeAlterarObservacoesPreferencia) == "s" || LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GerenciamentoPrecontaHabilitado) == "s")
						painelMenu.Children.Add(listaMenus[Menus.ObservacoesPreConta]);
				}
				// The & operator evaluates both sides, which here are plain property reads, so the
				// result equals &&. It is true only when no sale has started and the operation is
				// at its start.
				if (!(Business.PDV.VendaAtual.Iniciada) & modoInicioOperacao)
				{
					painelMenu.Children.Add(listaMenus[Menus.TransferirItensTodasContas]);
					if (verificarDisponibilidadeOperacao(PerfisLogicos.EdicaoPosPagamentoVenda)) painelMenu.Children.Add(listaMenus[Menus.HistoricoVendas]);
					if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarVendaMultiplosEstoques) == "s")
					{
						if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TransferenciaProdutosEntreEstoques)) > 0)
							painelMenu.Children.Add(listaMenus[Menus.TransferenciaProdutosEntreEstoques]);
						if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MostrarOpcaoSaldoRemoto) == "s")
							painelMenu.Children.Add(listaMenus[Menus.SaldoRemoteEstoque]);
						painelMenu.Children.Add(listaMenus[Menus.RelatorioEstoque]);
					}
					// Open-account configuration requires a non-national client version and a
					// configured non-fiscal printer.
					if (!Sistema.VersaoClientePadraoNacional && ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
						painelMenu.Children.Add(listaMenus[Menus.ConfigurarContasAbertas]);
				}
				if(CacheDados.IniciouAplicativoPDV & modoInicioOperacao)
				{
					listaMenus[Menus.AlternarPDV].Descricao = "Alternar p/ PDV";
					painelMenu.Children.Add(listaMenus[Menus.AlternarPDV]);
				}
                // AcessoRemoto and Calculadora are always added in PDA mode. Cancelar follows only
                // when not at the start of an operation.
                painelMenu.Children.Add(listaMenus[Menus.AcessoRemoto]);
				painelMenu.Children.Add(listaMenus[Menus.Calculadora]);
				AcertarBotaoCancelar(situacaoTela, modoInicioOperacao);
			}
			else
			{
                // In development mode the regular PDV can offer switching to the PDA executable,
                // with the label set just before it is shown.
                if (CacheDados.ModoDesenvolvimento)
                {
                    if (CacheDados.PossuiExecutavelPDA & modoInicioOperacao)
                    {
                        listaMenus[Menus.AlternarPDV].Descricao = "Alternar p/ PDA";
                        painelMenu.Children.Add(listaMenus[Menus.AlternarPDV]);
                    }
                }
                // Query mode shows a fixed short set of options and skips every screen-specific
                // branch below.
                if (Sistema.ModoConsulta)
				{
					if (verificarDisponibilidadeOperacao(PerfisLogicos.HistoricoVendasAberturaCaixaInfoExibida))
						painelMenu.Children.Add(listaMenus[Menus.UltimosLancamentos]);
					painelMenu.Children.Add(listaMenus[Menus.AbastecPendente]);
					if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoCliente))
						painelMenu.Children.Add(listaMenus[Menus.AbastecCliente]);
					if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoFuncionario))
						painelMenu.Children.Add(listaMenus[Menus.AbastecFuncionario]);
					if (!ComunicacaoECF.Console)
						painelMenu.Children.Add(listaMenus[Menus.Fiscal]);
					painelMenu.Children.Add(listaMenus[Menus.Calculadora]);
					AcertarBotaoCancelar(situacaoTela, modoInicioOperacao);
				}
				else if (situacaoTela == SituacoesTelaPDV.AlternarDocumentoFiscal)
				{
					// Switching the fiscal document hides the whole menu, and the panel was
					// already cleared above.
					Visibility = Visibility.Collapsed;
				}
				else if (situacaoTela == SituacoesTelaPDV.DescontoItem)
				{
					painelMenu.Children.Add(listaMenus[Menus.Cancelar]);
				}
				else if (situacaoTela == SituacoesTelaPDV.DescontoSubtotal)
				{
					// Voltar appears only when the caller allows stepping back, while Cancelar
					// always appears.
					if (permitirVoltarPasso) painelMenu.Children.Add(listaMenus[Menus.Voltar]);
					painelMenu.Children.Add(listaMenus[Menus.Cancelar]);
				}
				else if (situacaoTela == SituacoesTelaPDV.ComboMix)
				{
					if (permitirVoltarPasso) painelMenu.Children.Add(listaMenus[Menus.Voltar]);
					painelMenu.Children.Add(listaMenus[Menus.Cancelar]);
					painelMenu.Children.Add(listaMenus[Menus.Confirmar]);
				}
				else if (situacaoTela == SituacoesTelaPDV.PreContasAbertas || situacaoTela == SituacoesTelaPDV.ConfigurarContasAbertas)
				{
					Visibility = Visibility.Collapsed;
				}
				else if (situacaoTela == SituacoesTelaPDV.FimVenda)
				{
					// At the end of a sale, the document, discount and CancelarVenda options need
					// a started sale. Cancelar is added in every case, with a label that reflects
					// the payment state.
					if (Business.PDV.VendaAtual.Iniciada)
					{
						if (Business.DocumentoFiscal.VerificarPermissaoAlternarDocumentoFiscal()) painelMenu.Children.Add(listaMenus[Menus.DocumentoFiscal]);
						// && binds tighter than ||, so this reads as (NFC-e active and NFC
						// current) or (SAT active and SAT current).
						if (Sistema.NFCeAtiva && Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFC || Sistema.SATAtivo && Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.SAT)
							painelMenu.Children.Add(listaMenus[Menus.ModeloDanfe]);
						// An applied subtotal discount offers its cancellation instead of a new
						// discount. A new discount also needs a sale type other than
						// VendaConsumidor, a positive DescontoEmSubtotal profile, and either NFS-e
						// inactive or no ISS retention for the sale.
						if (Business.PDV.VendaAtual.ValorDescontoSubtotal > 0)
							painelMenu.Children.Add(listaMenus[Menus.CancelarDesconto]);
						else if (Business.PDV.VendaAtual.TipoVenda != TiposVenda.VendaConsumidor && Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DescontoEmSubtotal)) > 0 && (!Sistema.NFSeAtiva || !Business.NFSe.VerificarNecessidadeReterISS(Business.PDV.VendaAtual)))
							painelMenu.Children.Add(listaMenus[Menus.DescontoSubTotal]);
						// CancelarVenda is red on this screen and blue elsewhere.
						listaMenus[Menus.CancelarVenda].BackgroundBrush = backgroundBrushRed;
						painelMenu.Children.Add(listaMenus[Menus.CancelarVenda]);
					}

					// Every clause must hold. Example: a started sale with no payments fails the
					// first clause, so the button reads "Voltar p/ Venda". With no sale but a
					// ReceitaAtual that has no payments, the third clause fails, so it reads
					// "Cancelar". With payments on every current operation, it reads "Cancelar
					// Pgtos".
					if ((!(Business.PDV.VendaAtual.Iniciada) || !(Util.IsNullOrEmpty(Business.PDV.VendaAtual.Pagamentos))) && (Business.PDV.ReceitaAtual == null || !(Util.IsNullOrEmpty(Business.PDV.ReceitaAtual.Pagamentos))) && (Business.PDV.QuitacaoAtual == null || !(Util.IsNullOrEmpty(Business.PDV.QuitacaoAtual.Pagamentos))) && (Business.PDV.TrocaFormasPgtoAtual == null || !(Util.IsNullOrEmpty(Business.PDV.TrocaFormasPgtoAtual.Pagamentos))))
					{
						listaMenus[Menus.Cancelar].Descricao = "Cancelar Pgtos";
						listaMenus[Menus.Cancelar].BackgroundBrush = backgroundBrushRed;
						listaMenus[Menus.Cancelar].TextMargin = new Thickness(0, 6, 0, 0);
					}
					else
					{
						if (Business.PDV.VendaAtual.Iniciada) listaMenus[Menus.Cancelar].Descricao = "Voltar p/ Venda";
						else listaMenus[Menus.Cancelar].Descricao = "Cancelar";
						listaMenus[Menus.Cancelar].BackgroundBrush = backgroundBrushRed;
						listaMenus[Menus.Cancelar].TextMargin = new Thickness(0, 16, 0, 0);
					}

					painelMenu.Children.Add(listaMenus[Menus.Cancelar]);
				}
                else
                {
                    // General case: closing the till is offered only with no sale at the start of
                    // an operation.
                    if (!(Business.PDV.VendaAtual.Iniciada) & modoInicioOperacao)
                    {
                        painelMenu.Children.Add(listaMenus[Menus.FecharCaixa]);
                    }
                    // CancelarItem is offered during a sale on any screen except Troco.
                    if (Business.PDV.VendaAtual.Iniciada && situacaoTela != SituacoesTelaPDV.Troco)
                        painelMenu.Children.Add(listaMenus[Menus.CancelarItem]);
                    if (Sistema.UtilizaAutomacaoBombas)
					{
						if (situacaoTela == SituacoesTelaPDV.ListaSaidas || situacaoTela == SituacoesTelaPDV.Desconto)
						{
							painelMenu.Children.Add(listaMenus[Menus.AbastecPendente]);
							if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoFuncionario))
								painelMenu.Children.Add(listaMenus[Menus.AbastecFuncionario]);
							if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoCliente))
								painelMenu.Children.Add(listaMenus[Menus.AbastecCliente]);
							if (mostrarOpcaoDivisaoAbastecimento())
								painelMenu.Children.Add(listaMenus[Menus.SeparacaoAbastecimento]);
							// & binds tighter than &&, so this reads as (printer connected and
							// start of operation) and the profile check.
							if (Sistema.ExisteImpressoraConectada & modoInicioOperacao
								&& verificarDisponibilidadeOperacao(PerfisLogicos.AberturaTurnoMenuCaixa)
								)
								painelMenu.Children.Add(listaMenus[Menus.RelatorioEncerrantes]);

						}
					}

					if (Business.PDV.VendaAtual.Iniciada)
					{

						// A PostoGaragem registration suppresses KMV redemption and every
						// quick-payment button in this block.
						if (!(Sistema.Registro.PostoGaragem))
						{
							// KMV redemption needs the profile plus both the Ipiranga integration
							// and the marketing-plan registration flags.
							if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarResgateKMV) == "s" &&
								Sistema.Registro.PossuiIntegracaoIpiranga &&
								Sistema.Registro.PossuiPlanoMarketing)
							{
								painelMenu.Children.Add(listaMenus[Menus.ResgateKMV]);
							}

							painelMenu.Children.Add(listaMenus[Menus.PagamentoRapidoDinheiro]);
							// POS is shown unless a TEF is started and MostrarBotaoPagamentoPOS
							// reads exactly "n". Example: with TEF started and the profile at "s",
							// both TEF and POS appear. With no TEF started, POS appears whatever
							// the profile says.
							var exibirMenuRapido = true;
							if (TEF.VerificarExistenciaAlgumTEFIniciado())
							{
								painelMenu.Children.Add(listaMenus[Menus.PagamentoRapidoTEF]);
								if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MostrarBotaoPagamentoPOS) == "n") exibirMenuRapido = false;
							}
							if (exibirMenuRapido) painelMenu.Children.Add(listaMenus[Menus.PagamentoRapidoPOS]);

							// The cheque button appears only when no cached payment condition has
							// type FormaPagamento. When Util.IsNullOrEmpty reports the cache as
							// empty, possuiCondProxima stays false and cheque is shown.
							var possuiCondProxima = false;
							if (!Util.IsNullOrEmpty(CacheDados.CondicoesPagamento))
							{
								foreach (Data.CondicaoPagamento cond in CacheDados.CondicoesPagamento)
								{
									if (cond.TipoCondicaoPagamento == TiposCondicaoPagamento.FormaPagamento)
									{
										possuiCondProxima = true;
										break;
									}
								}
							}
							if (!possuiCondProxima)
								painelMenu.Children.Add(listaMenus[Menus.PagamentoRapidoCheque]);
						}

						if (QrBeltaro.Iniciado) painelMenu.Children.Add(listaMenus[Menus.QRBeltaro]);
						if (Veloe.Iniciado) painelMenu.Children.Add(listaMenus[Menus.Veloe]);
						// Nota a prazo needs a client on the sale and the sale's term-credit block
						// turned off.
						if (Business.PDV.VendaAtual.Cliente != null && !Business.PDV.VendaAtual.BloquearPagamentoCreditoPrazo) painelMenu.Children.Add(listaMenus[Menus.NotaPrazo]);
						painelMenu.Children.Add(listaMenus[Menus.FechaFicha]);

                        // App99 needs its licence check and the status check for both balance and
                        // transaction queries to return true.
                        if(Business.PostosHub.App99.VerificarLicencaApp99() && Business.PostosHub.App99.ObterStatusConsultas(new TipoOperacaoApp99[] { TipoOperacaoApp99.ConsultarSaldoApp99Pay, TipoOperacaoApp99.ConsultarTransacoesApp99Pay }) )
							painelMenu.Children.Add(listaMenus[Menus.App99]);

						// CRM bonus appears during a sale when its integrator has started, except
						// on the Troco screen.
						if (situacaoTela != SituacoesTelaPDV.Troco && Business.APIs.CRMBonus.Servico.Integrador.Iniciado)
						{
							painelMenu.Children.Add(listaMenus[Menus.RegraDeBonus]);
						}
					}
					// | also evaluates both sides. CancelarVenda appears, in blue, either during a
					// sale or at the start of an operation.
					if (Business.PDV.VendaAtual.Iniciada | modoInicioOperacao)
					{
						listaMenus[Menus.CancelarVenda].BackgroundBrush = backgroundBrushBlue;
						painelMenu.Children.Add(listaMenus[Menus.CancelarVenda]);
					}
						

					// On the change screen the menu stops here. None of the options below are
					// added, including AcessoRemoto, Calculadora and the Cancelar from
					// AcertarBotaoCancelar.
					if (situacaoTela == SituacoesTelaPDV.Troco)
					{
						return;
					}

					if (situacaoTela == SituacoesTelaPDV.ListaSaidas || situacaoTela == SituacoesTelaPDV.Desconto)
					{
						if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.DocumentoCortesiaEmDini)) painelMenu.Children.Add(listaMenus[Menus.DeclaracaoCortesia]);
						if (Sistema.ExistemFichasCadastradas)
						{
							// Any VisaoLancamentosPDV value other than 0 enables the open
							// pre-accounts button, but only when fichas are registered.
							var visao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VisaoLancamentosPDV));
							if (visao != 0)
								painelMenu.Children.Add(listaMenus[Menus.PreContasAbertas]);
						}
						// Delivery payment forms appear only when this process runs as the PDV
						// application and the delivery systems are initialised.
						if (CacheDados.ExecutandoAplicativoPDV && GerenciadorDelivery.SistemasDeliveryInicializados)
							painelMenu.Children.Add(listaMenus[Menus.DeliveryFormasPagamento]);
					}
					// Options for a cashier with no sale in progress at the start of an operation.
					// Each option depends on its own profile or system flag.
					if (!(Business.PDV.VendaAtual.Iniciada) & modoInicioOperacao)
					{
						// The national client version shows Sangria and Suprimento regardless of
						// their profiles.
						if (Sistema.VersaoClientePadraoNacional || verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaSangria))
							painelMenu.Children.Add(listaMenus[Menus.Sangria]);
						if (Sistema.VersaoClientePadraoNacional || verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaSuprimentoForaPreCaixa))
							painelMenu.Children.Add(listaMenus[Menus.Suprimento]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaDespesa))
							painelMenu.Children.Add(listaMenus[Menus.Despesa]);
						if(verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaReceita))
							painelMenu.Children.Add(listaMenus[Menus.Receita]);
						if (Sistema.RecargaCelularAtiva && verificarDisponibilidadeOperacao(PerfisLogicos.RecargaCelular))
							painelMenu.Children.Add(listaMenus[Menus.RecargaCelular]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaColetaSangria))
							painelMenu.Children.Add(listaMenus[Menus.ColetaSangria]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAdiantamento))
							painelMenu.Children.Add(listaMenus[Menus.AdiantamentoVale]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaHaver))
							painelMenu.Children.Add(listaMenus[Menus.Haver]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaQuitacao))
							painelMenu.Children.Add(listaMenus[Menus.Quitacao]);
						// Tank measurement requires MonitoramentoRealTimeHabilitado to equal
						// exactly 2 and Business.PDV to confirm this PDV as the one responsible
						// for it.
						if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MonitoramentoRealTimeHabilitado)) == 2 && Business.PDV.VerificarPDVResponsavelMedicaoFisicaFechamento())
							painelMenu.Children.Add(listaMenus[Menus.MedicaoTanqueTurno]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HistoricoVendasAberturaCaixaInfoExibida))
							painelMenu.Children.Add(listaMenus[Menus.UltimosLancamentos]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaCalculadoraFrete))
							painelMenu.Children.Add(listaMenus[Menus.CalculadoraFrete]);
						painelMenu.Children.Add(listaMenus[Menus.ConsultarCPFCNPJ]);
						// ConsultaMedicao, Afericao, DescontoEncerrantes and
						// SaldoRemoteCombustivel are each limited to TipoEstabelecimento reading
						// 0.
						if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoEstabelecimento)) == 0)
							painelMenu.Children.Add(listaMenus[Menus.ConsultaMedicao]);
						if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoEstabelecimento)) == 0)
							painelMenu.Children.Add(listaMenus[Menus.Afericao]);
						if (Sistema.OperacaoPerdaOuConsumoProprioHabilitada)
							painelMenu.Children.Add(listaMenus[Menus.ConsumoProprio]);
						if (Sistema.VersaoClientePadraoNacional || LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.InformarDescontoFinalVenda).ToLower() == "s")
						{
							if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoEstabelecimento)) == 0)
								painelMenu.Children.Add(listaMenus[Menus.DescontoEncerrantes]);
						}
						if (TEF.VerificarExistenciaAlgumTEFIniciado())
							painelMenu.Children.Add(listaMenus[Menus.AdministrativoTEF]);
						if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoEstabelecimento)) == 0
								&& LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AutorizacaoAberturaEncerrantes) == "s"
								&& Business.PDV.VerificarPDVResponsavelFechamentoEncerrantes()
								&& !(Sistema.Registro.PostoGaragem))
						{
							painelMenu.Children.Add(listaMenus[Menus.SaldoRemoteCombustivel]);
						}
						if (Sistema.ExisteImpressoraConectada)
						{
							// Reprinting needs a connected printer, a non-national version and the
							// HabilitaReimpressao profile.
							if (!Sistema.VersaoClientePadraoNacional && verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaReimpressao))
								painelMenu.Children.Add(listaMenus[Menus.Reimpressao]);
						}
						if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VisaoAlertaFinanceiro)) > 0)
							painelMenu.Children.Add(listaMenus[Menus.TrocaFormaPagamento]);
						if (verificarDisponibilidadeOperacao(PerfisLogicos.EdicaoPosPagamentoVenda))
							painelMenu.Children.Add(listaMenus[Menus.HistoricoVendas]);
						if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarVendaMultiplosEstoques) == "s")
						{
							if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TransferenciaProdutosEntreEstoques)) > 0)
								painelMenu.Children.Add(listaMenus[Menus.TransferenciaProdutosEntreEstoques]);
							if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MostrarOpcaoSaldoRemoto) == "s")
								painelMenu.Children.Add(listaMenus[Menus.SaldoRemoteEstoque]);
							painelMenu.Children.Add(listaMenus[Menus.RelatorioEstoque]);
						}
						if (Sistema.ExistemFichasCadastradas)
							painelMenu.Children.Add(listaMenus[Menus.ConfigurarContasAbertas]);
						// This repeats the constructor's ER0204PAFECF condition, which guarantees
						// the key exists before indexing.
						if (!Fiscal.ER0204PAFECF && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.GeracaoArquivoDF_AC_35_05_e_SAT_GO_04_15))
							painelMenu.Children.Add(listaMenus[Menus.GerarArquivoDFAC35e05]);
						if (Sistema.CorrespondenteBancarioAtivo)
							painelMenu.Children.Add(listaMenus[Menus.CorrespondenteBancario]);
						if (!ComunicacaoECF.Console)
							painelMenu.Children.Add(listaMenus[Menus.Fiscal]);
						if (Sistema.NFCeAtiva || Sistema.NFSeAtiva || Sistema.SATAtivo)
							painelMenu.Children.Add(listaMenus[Menus.DocumentoFiscalComFalha]);
					}

					var exibirObservacoesEspeciaisVenda = true;
					// The attendant button is hidden only when this profile reads "s" and
					// Business.Venda already finds an attendant responsible for opening the
					// current sale.
					if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AtendenteAberturaCaixaOperadorVenda) == "s")
					{
						if (Business.Venda.ObterAtendenteResponsavelAberturaVenda(Business.PDV.VendaAtual, false) != null) exibirObservacoesEspeciaisVenda = false;
					}
					if (exibirObservacoesEspeciaisVenda) painelMenu.Children.Add(listaMenus[Menus.Atendente]);
					// With no client and no sale, client options appear except on the screens that
					// collect them. Cliente alone is also left out on ListaSaidas.
					if (Business.PDV.VendaAtual.Cliente == null && !Business.PDV.VendaAtual.Iniciada)
					{
						if (situacaoTela != SituacoesTelaPDV.InformarCliente
						   && situacaoTela != SituacoesTelaPDV.InformarCPFCNPJ
						   && situacaoTela != SituacoesTelaPDV.Afericao)
						{
							if (situacaoTela != SituacoesTelaPDV.ListaSaidas) painelMenu.Children.Add(listaMenus[Menus.Cliente]);
							painelMenu.Children.Add(listaMenus[Menus.ClienteAvulso]);
							painelMenu.Children.Add(listaMenus[Menus.CPFCNPJ]);
						}
						else if (situacaoTela == SituacoesTelaPDV.Afericao)
						{
							// On the gauging screen everything added so far is discarded and a
							// dedicated set is built. The return below skips the common tail, so
							// AcessoRemoto, Calculadora and AcertarBotaoCancelar are not applied.
							painelMenu.Children.Clear();

							if (Sistema.UtilizaAutomacaoBombas)
							{
								painelMenu.Children.Add(listaMenus[Menus.AbastecPendente]);
								if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoFuncionario))
									painelMenu.Children.Add(listaMenus[Menus.AbastecFuncionario]);
								if (verificarDisponibilidadeOperacao(PerfisLogicos.HabilitaAbastecimentoCliente))
									painelMenu.Children.Add(listaMenus[Menus.AbastecCliente]);
								if (mostrarOpcaoDivisaoAbastecimento())
									painelMenu.Children.Add(listaMenus[Menus.SeparacaoAbastecimento]);
								if (Sistema.ExisteImpressoraConectada & modoInicioOperacao
									&& verificarDisponibilidadeOperacao(PerfisLogicos.AberturaTurnoMenuCaixa)
									)
									painelMenu.Children.Add(listaMenus[Menus.RelatorioEncerrantes]);
							}

							// Confirmation appears only after the gauging has started. Cancelar is
							// always present here, relabelled with a 6-unit text margin.
							if (Business.PDV.AfericaoAtual.Iniciada)
							{
								painelMenu.Children.Add(listaMenus[Menus.ConfirmarConsumoAtendente]);
								listaMenus[Menus.ConfirmarConsumoAtendente].TextMargin = new Thickness(0, 6, 0, 0);
								listaMenus[Menus.ConfirmarConsumoAtendente].Descricao = "Confirmar Aferição";
							}

							painelMenu.Children.Add(listaMenus[Menus.Cancelar]);
							listaMenus[Menus.Cancelar].Descricao = "Cancelar Aferição";
							listaMenus[Menus.Cancelar].TextMargin = new Thickness(0, 6, 0, 0);
							return;
						}
					}

					// Common tail of the general case, reached on every screen except Troco and
					// the gauging screen.
					painelMenu.Children.Add(listaMenus[Menus.AcessoRemoto]);
					painelMenu.Children.Add(listaMenus[Menus.Calculadora]);
					// The same condition used at construction. It has to match, or indexing
					// AlterarPrecoBomba throws.
					if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitaDesconto).ToLower() == "s" && LeituraPerfis.LerValorPerfilGenerico(RenlaZa.Data.Enum.PerfisLogicos.EditaPrecoVendaBomba).ToLower() == "s")
						painelMenu.Children.Add(listaMenus[Menus.AlterarPrecoBomba]);

					if (Sistema.UtilizaGaveta)
					{
						// The drawer button appears only when drawer use is on and
						// TipoAcionamentoGaveta is not 1.
						var acionaGaveta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoAcionamentoGaveta)) == 1;
						if (!acionaGaveta)
						{
							painelMenu.Children.Add(listaMenus[Menus.AbrirGaveta]);
						}
					}

					if (Business.DocumentoFiscal.VerificarPermissaoAlternarDocumentoFiscal()) painelMenu.Children.Add(listaMenus[Menus.DocumentoFiscal]);
					if (Sistema.NFCeAtiva && Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFC || Sistema.SATAtivo && Business.DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.SAT)
						painelMenu.Children.Add(listaMenus[Menus.ModeloDanfe]);

					// ComboMix appears only on the Desconto screen, and the gate-opening button
					// appears on every screen except Desconto.
					if (situacaoTela == SituacoesTelaPDV.Desconto)
					{
						painelMenu.Children.Add(listaMenus[Menus.ComboMix]);
					}

					if(verificarDisponibilidadeOperacao(PerfisLogicos.HabilitarAbrirCancela) && situacaoTela != SituacoesTelaPDV.Desconto)
						painelMenu.Children.Add(listaMenus[Menus.AberturaCancelas]);

					AcertarBotaoCancelar(situacaoTela, modoInicioOperacao);
				}
            }
		}

        /// <summary>
        /// Fora do início de uma operação (venda ou outro passo em andamento) o menu traz a opção Cancelar.
        /// </summary>
        private void AcertarBotaoCancelar(SituacoesTelaPDV situacaoTela, bool modoInicioOperacao)
        {
            // The Contains check keeps Cancelar from being added a second time when a branch
            // already added it; a second Add of the same element would throw.
            if (!modoInicioOperacao && !painelMenu.Children.Contains(listaMenus[Menus.Cancelar]))
                painelMenu.Children.Add(listaMenus[Menus.Cancelar]);
        }

        /// <summary>
        /// Verifica se deve mostrar a opção Divisão de Abastecimento no menu do caixa.
        /// </summary>
        private bool mostrarOpcaoDivisaoAbastecimento()
        {
			// All three conditions must hold, and any positive OpcaoDividirAbastecimento value
			// counts.
			return !Sistema.VersaoClientePadraoNacional
				&& Sistema.UtilizaAutomacaoBombas
				&& Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OpcaoDividirAbastecimento)) > 0;
        }

		/// <summary>
		/// Rearranges the buttons currently in painelMenu by ascending Menus value, replacing the
		/// insertion order AcertarMenuOpcoes used. Children that are not ControleMenu are removed
		/// and not put back. Each button is looked up in listaMenus by reference, and
		/// Dictionary.Add throws if two children resolve to the same key.
		/// </summary>
		public void Ordenar()
		{
			var children = this.painelMenu.Children;
			var controlesSemGuid = new Dictionary<Menus, ControleMenu>();

			foreach (var control in children)
			{
				if (control is ControleMenu)
					controlesSemGuid.Add(this.listaMenus.Where(c => c.Value == (ControleMenu)control).Select(c => c.Key).FirstOrDefault(), (ControleMenu)control);
			}

			// OrderBy on an enum key sorts by its underlying numeric value.
			var listaMenusOrdenada = controlesSemGuid.OrderBy(c => c.Key).Select(c => c.Value).ToList();

			// Clearing detaches every button so each one can be added again in the new order.
			this.painelMenu.Children.Clear();

			foreach (var item in listaMenusOrdenada)
			{
				this.painelMenu.Children.Add(item);
			}
		}

		/// <summary>
		/// Returns the Menus key whose button has this shortcut and can currently be used, or null
		/// when none matches.
		/// </summary>
		public Menus? SimularTecla(string tecla)
		{
			// The comparison ignores case, so "ctrl+f5" matches "Ctrl+F5". WPF's IsVisible is true
			// only for an element displayed in a visible tree, so buttons outside painelMenu, or
			// any button while the menu is collapsed, never match.
			var controle = listaMenus.Where(i => i.Value.Atalho.ToUpper() == tecla.ToUpper() && i.Value.IsVisible && i.Value.IsEnabled).Select(i => i.Value).FirstOrDefault();
			if (controle == null)
			{
				// The key names "Return" and "Escape" are retried as "Enter" and "Esc". The retry
				// cannot recurse further, because "enter" and "esc" are not fallback names
				// themselves.
				if (tecla.ToLower() == "return") return SimularTecla("Enter");
				else if (tecla.ToLower() == "escape") return SimularTecla("Esc");
				else return null;
			}
			else
				return listaMenus.Where(i => i.Value == controle).Select(i => i.Key).First();
		}

		private void PainelMenuPrincipal_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		private void imageMaisOpcoes_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// A fixed step from the current horizontal offset, applied through the kinetic inertia
			// processor. The left arrow negates the step to scroll backwards.
			double valor = 36.7;
			if (sender == imageMaisOpcoesEsquerda) valor *= -1;
			KineticBehaviour.InertiaHandler inertiaProcessor = KineticBehaviour.GetInertiaProcessor(scrollMenu);
			inertiaProcessor.ScrollTo(scrollMenu.HorizontalOffset + valor, 0);
		}

		private void scrollMenu_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Each arrow is disabled at its own end. Example: with offset 0 and ScrollableWidth
			// 120, only the left arrow is disabled.
			imageMaisOpcoesEsquerda.IsEnabled = scrollMenu.HorizontalOffset == 0 ? false : true;
			imageMaisOpcoesDireita.IsEnabled = scrollMenu.HorizontalOffset == scrollMenu.ScrollableWidth ? false : true;

			// Both arrows are disabled only when offset 0 equals ScrollableWidth, meaning the
			// buttons fit without scrolling. Hidden, unlike Collapsed, keeps their layout space.
			if (!imageMaisOpcoesEsquerda.IsEnabled && !imageMaisOpcoesDireita.IsEnabled)
			{
				imageMaisOpcoesEsquerda.Visibility = Visibility.Hidden;
				imageMaisOpcoesDireita.Visibility = Visibility.Hidden;
			}
			else
			{
				imageMaisOpcoesEsquerda.Visibility = Visibility.Visible;
				imageMaisOpcoesDireita.Visibility = Visibility.Visible;
			}
		}

        /// <summary>
        /// Verifica a disponibilidade de uma opção de menu.
        /// </summary>
        /// <param name="menu"> Opção do menu verificada. </param>
        /// <returns> Verdadeiro se possuir a opção, caso contrário falso. </returns>
        internal bool VerificarDisponibilidadeOpcao(Menus menu)
        {
            // True only when the option is registered and currently in the panel. A conditionally
            // registered key such as AlterarPrecoBomba returns false instead of throwing.
            return painelMenu.Children != null && listaMenus != null && listaMenus.ContainsKey(menu) && painelMenu.Children.Contains(listaMenus[menu]);
        }
    }
}
