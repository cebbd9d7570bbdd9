/*
 * TelaPDV: members that the PDV window (part 014) uses. The screen is built here in code from the
 * panels of this assembly (menu, caixa information, cliente/conveniado/veículo, venda, itens
 * vendidos, pré-conta, abastecimentos) plus a payment area (the amount and one of the till's
 * payment methods, handed on in EventoValorPagamentoInformado). The Modo* methods set the screen
 * situation and show or enable the panels that each mode uses; the panels keep their own logic.
 * Prompts the business layer asks through ComunicacaoUsuario (menus, numeric/text entry, wait for a
 * key) are answered in the payment area and wait in a nested dispatcher frame until the operator
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaPDV
    {
        /// <summary>
        /// The arguments are passed by ref, so a handler may replace the object.
        /// informarValorPagamento does not read them after the call.
        /// </summary>
        public delegate void DelegateEventoValorPagamentoInformado(ref EventArgsValorPagamentoInformado eventArgs);

        #region Eventos

        /// <summary>Valor digitado na tela de pagamento (Enter), para a janela efetuar o pagamento.</summary>
        public event DelegateEventoValorPagamentoInformado EventoValorPagamentoInformado;
        /// <summary>
        /// Raised by the Abrir caixa, Menu fiscal and Fechar buttons of the closed-till area.
        /// criarBotao reads the subscribers only when a button is clicked.
        /// </summary>
        public event RoutedEventHandler AbrirCaixa;
        public event RoutedEventHandler Fechar;
        public event RoutedEventHandler AbrirMenuFiscal;

        #endregion

        #region Controles

        /// <summary>
        /// The panels are created once in the constructor and exposed so the window can call their
        /// own methods. Only this class can replace them.
        /// </summary>
        public PainelMenuPrincipal PainelMenuPrincipal { get; private set; }
        public PainelInformacoesCaixa PainelInformacoesCaixa { get; private set; }
        public PainelClienteConveniadoVeiculo PainelClienteConveniadoVeiculo { get; private set; }
        public PainelVenda PainelVenda { get; private set; }
        public PainelItensVendidos PainelItensVendidos { get; private set; }
        public PainelPreConta PainelPreConta { get; private set; }
        public PainelAbastecimentos PainelAbastecimentos { get; private set; }
        /// <summary>
        /// Holds the SAT queue and print queue status texts in the footer.
        /// </summary>
        public Border BorderStatusComunicacoes { get; private set; }
        /// <summary>
        /// Created collapsed at 24×24. Nothing here changes its source or visibility.
        /// </summary>
        public Image ImageStatusAutomacaoBombas { get; private set; }

        private TextBlock textBlockMensagem = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap };
        private TextBlock textBlockSituacaoFilaSAT = new TextBlock();
        private TextBlock textBlockSituacaoFilasImpressao = new TextBlock();
        private StackPanel painelAlertas = new StackPanel();
        /// <summary>
        /// One TextBlock per alert key (NFCe, NFe, RPS, Certificado), filled by apresentarAlerta.
        /// Any other key is not in the dictionary.
        /// </summary>
        private Dictionary<string, TextBlock> alertas = new Dictionary<string, TextBlock>();

        private StackPanel painelCaixaFechado = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };

        /// <summary>
        /// The payment area. It is shown by ApresentarTelaPagamento and by any prompt that goes
        /// through aguardarEntrada, and hidden by definirModo when pagamento is false and by
        /// limparPagamento.
        /// </summary>
        private Border painelPagamento = new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Padding = new Thickness(8) };
        private TextBlock textBlockTituloPagamento = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold };
        private TextBlock textBlockValoresPagamento = new TextBlock { FontSize = 16 };
        private TextBlock textBlockInstrucao = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// A shared entry box for the payment amount and for numeric or text answers during a
        /// transaction. Enter on it goes to TratarTeclaTelaPagamento.
        /// </summary>
        private TextBox textBoxEntrada = new TextBox { FontSize = 18 };
        /// <summary>
        /// The menu shown by ApresentarMenuOpcoes. A double-click or Enter ends the wait with the
        /// selected item.
        /// </summary>
        private ListBox listBoxOpcoes = new ListBox { Visibility = Visibility.Collapsed };
        /// <summary>
        /// The payment methods. ApresentarTelaPagamento makes this list visible exactly when the
        /// amount entry box is.
        /// </summary>
        private ListBox listBoxFormasPagamento = new ListBox { Visibility = Visibility.Collapsed, MaxHeight = 200 };
        private Image imagemPagamento = new Image { Visibility = Visibility.Collapsed, MaxHeight = 300 };
        private WrapPanel painelLogotiposWallets = new WrapPanel();
        /// <summary>
        /// Shown while waiting for a peripheral. A click only sets
        /// CacheDados.UsuarioCancelouEsperaPeriferico, which
        /// ApresentarOpcaoCancelarEsperaPeriferico returns on its next call.
        /// </summary>
        private Button buttonCancelarEspera = new Button { Content = "Cancelar", Visibility = Visibility.Collapsed, Margin = new Thickness(4) };

        #endregion

        #region Estado

        /// <summary>Quando verdadeiro, a venda começa pela identificação do cliente.</summary>
        public bool SolicitarClienteInicioVenda { get; set; }

        /// <summary>Verdadeiro enquanto uma tecla ou opção de menu está sendo tratada.</summary>
        public bool DesconsiderarTeclaPressionada { get; set; }

        /// <summary>Verdadeiro enquanto um dado é pedido durante uma transação (menu, digitação ou espera de tecla).</summary>
        public bool AguardandoEntradaDadoDuranteTransacao { get; private set; }

        /// <summary>Verdadeiro quando a entrada pedida durante a transação aceita teclas (digitação e menus).</summary>
        public bool ContinuarAguardandoEntradaDadoDuranteTransacao { get; private set; }

        /// <summary>
        /// Passed to the menu panel by AcertarMenuOpcoes. Only ModoInicioOperacao sets it true,
        /// while ModoAguardando, ModoFechado, ModoNormal and ModoAguardandoItemAfericao reset it.
        /// </summary>
        private bool modoInicioOperacao;
        /// <summary>
        /// Each transaction prompt sets it from its own permitirVoltarPasso argument.
        /// ApresentarMenuOpcoes clears it when its menu closes, and VoltarPassoSiTef and the menu
        /// panel read it.
        /// </summary>
        private bool permitirVoltarPasso;

        /// <summary>
        /// The operation being paid. ApresentarTelaPagamento sets these fields together and
        /// limparPagamento clears them. The sale, receipt and settlement go into the arguments of
        /// EventoValorPagamentoInformado.
        /// </summary>
        private Venda vendaPagamento;
        private Receita receitaPagamento;
        private Quitacao quitacaoPagamento;
        private TrocaFormasPagamento trocaFormasPagamento;

        /// <summary>
        /// The nested frame aguardarEntrada waits on, or null. encerrarEntrada and
        /// TratarTeclaTelaPagamento treat null as "no prompt open".
        /// </summary>
        private DispatcherFrame frameEntrada;
        /// <summary>
        /// The result handed back when the frame ends. It is reset to Cancelar at the start of each
        /// wait.
        /// </summary>
        private RetornoComunicacaoUsuario retornoEntrada;
        private List<ItemListaOpcoes> opcoesApresentadas;
        /// <summary>
        /// These flags record the kind of the last typed prompt.
        /// ConfirmarDigitacaoDadoTelaPagamento strips "R$" only when both are true.
        /// </summary>
        private bool entradaNumerica;
        private bool entradaMonetaria;
        /// <summary>
        /// The situation to restore when the current wait ends.
        /// </summary>
        private SituacoesTelaPDV situacaoAntesEntrada;

        #endregion

        /// <summary>
        /// The constructor builds the whole screen in code. A DockPanel holds the menu and till
        /// information at the top, the footer and the fuelling panel at the bottom, and a
        /// two-column centre. That centre has the left stack of entry areas (customer, pre-account,
        /// sale, payment, closed-till buttons, message, alerts) and the sold-items panel.
        /// </summary>
        public TelaPDV()
        {
            PainelMenuPrincipal = new PainelMenuPrincipal();
            PainelInformacoesCaixa = new PainelInformacoesCaixa();
            PainelClienteConveniadoVeiculo = new PainelClienteConveniadoVeiculo();
            PainelVenda = new PainelVenda();
            PainelItensVendidos = new PainelItensVendidos();
            PainelPreConta = new PainelPreConta();
            PainelAbastecimentos = new PainelAbastecimentos();
            ImageStatusAutomacaoBombas = new Image { Width = 24, Height = 24, Visibility = Visibility.Collapsed };

            StackPanel status = new StackPanel { Orientation = Orientation.Horizontal };
            status.Children.Add(textBlockSituacaoFilaSAT);
            status.Children.Add(new TextBlock { Text = "  " });
            status.Children.Add(textBlockSituacaoFilasImpressao);
            BorderStatusComunicacoes = new Border { Child = status };

            // The four alert lines are created up front, hidden, so apresentarAlerta only has to
            // change their text and visibility.
            foreach (string alerta in new[] { "NFCe", "NFe", "RPS", "Certificado" })
            {
                alertas[alerta] = new TextBlock { Foreground = Brushes.Red, Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
                painelAlertas.Children.Add(alertas[alerta]);
            }

            // Each lambda reads the event when its button is clicked. Passing AbrirCaixa itself
            // here would capture its subscribers at construction time, when there are none yet.
            painelCaixaFechado.Children.Add(criarBotao("Abrir caixa", () => AbrirCaixa));
            painelCaixaFechado.Children.Add(criarBotao("Menu fiscal", () => AbrirMenuFiscal));
            painelCaixaFechado.Children.Add(criarBotao("Fechar", () => Fechar));

            buttonCancelarEspera.Click += (s, e) => CacheDados.UsuarioCancelouEsperaPeriferico = true;
            textBoxEntrada.KeyDown += textBoxEntrada_KeyDown;
            // Both the entry box and the payment-method list send Enter to
            // TratarTeclaTelaPagamento, so the amount can be confirmed while the method list has
            // focus.
            listBoxFormasPagamento.KeyDown += textBoxEntrada_KeyDown;
            listBoxOpcoes.DisplayMemberPath = "Descricao";
            listBoxOpcoes.MouseDoubleClick += (s, e) => confirmarOpcaoSelecionada();
            // Enter on the menu confirms the selected option and is marked handled so it goes no
            // further.
            listBoxOpcoes.KeyDown += (s, e) => { if (e.Key == Key.Return) { confirmarOpcaoSelecionada(); e.Handled = true; } };

            StackPanel conteudoPagamento = new StackPanel();
            conteudoPagamento.Children.Add(textBlockTituloPagamento);
            conteudoPagamento.Children.Add(textBlockValoresPagamento);
            conteudoPagamento.Children.Add(textBlockInstrucao);
            conteudoPagamento.Children.Add(textBoxEntrada);
            conteudoPagamento.Children.Add(listBoxFormasPagamento);
            conteudoPagamento.Children.Add(listBoxOpcoes);
            conteudoPagamento.Children.Add(imagemPagamento);
            conteudoPagamento.Children.Add(painelLogotiposWallets);
            conteudoPagamento.Children.Add(buttonCancelarEspera);
            painelPagamento.Child = conteudoPagamento;
            painelPagamento.Visibility = Visibility.Collapsed;

            StackPanel esquerda = new StackPanel();
            esquerda.Children.Add(PainelClienteConveniadoVeiculo);
            esquerda.Children.Add(PainelPreConta);
            esquerda.Children.Add(PainelVenda);
            esquerda.Children.Add(painelPagamento);
            esquerda.Children.Add(painelCaixaFechado);
            esquerda.Children.Add(textBlockMensagem);
            esquerda.Children.Add(painelAlertas);

            Grid centro = new Grid();
            centro.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            centro.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            centro.Children.Add(esquerda);
            // The sold-items panel takes the right half. The left stack stays in column 0 by
            // default.
            Grid.SetColumn(PainelItensVendidos, 1);
            centro.Children.Add(PainelItensVendidos);

            StackPanel rodape = new StackPanel { Orientation = Orientation.Horizontal };
            rodape.Children.Add(BorderStatusComunicacoes);
            rodape.Children.Add(ImageStatusAutomacaoBombas);

            DockPanel tela = new DockPanel();
            DockPanel.SetDock(PainelMenuPrincipal, Dock.Top);
            DockPanel.SetDock(PainelInformacoesCaixa, Dock.Top);
            // Bottom docks stack in the order they are added, so the footer sits at the very
            // bottom and the fuelling panel just above it.
            DockPanel.SetDock(rodape, Dock.Bottom);
            DockPanel.SetDock(PainelAbastecimentos, Dock.Bottom);
            tela.Children.Add(PainelMenuPrincipal);
            tela.Children.Add(PainelInformacoesCaixa);
            tela.Children.Add(rodape);
            tela.Children.Add(PainelAbastecimentos);
            // Added last, the centre grid fills the remaining space because a DockPanel's
            // LastChildFill is on by default.
            tela.Children.Add(centro);
            this.Content = tela;
        }

        /// <summary>
        /// evento is called at click time, and the handler it returns, if any, is raised with this
        /// control as the sender.
        /// </summary>
        private Button criarBotao(string texto, Func<RoutedEventHandler> evento)
        {
            Button botao = new Button { Content = texto, Margin = new Thickness(4), Padding = new Thickness(12, 6, 12, 6) };
            botao.Click += (s, e) => { RoutedEventHandler handler = evento(); if (handler != null) handler(this, e); };
            return botao;
        }

        #region Modos da tela

        /// <summary>
        /// Define a situação e quais áreas aparecem; os painéis ficam habilitados, exceto quando
        /// habilitar for falso (operação em andamento).
        /// </summary>
        private void definirModo(SituacoesTelaPDV situacao, bool painelVenda, bool painelCliente, bool pagamento, bool caixaFechado, bool habilitar = true)
        {
            this.Situacao = situacao;
            Business.Sistema.SituacaoTelaPDV = situacao;
            this.PainelVenda.Visibility = painelVenda ? Visibility.Visible : Visibility.Collapsed;
            this.PainelClienteConveniadoVeiculo.Visibility = painelCliente ? Visibility.Visible : Visibility.Collapsed;
            // The visibility rules: sold items show unless the till is closed, the pre-account
            // hides when the till is closed or payment is shown, and the payment area and
            // closed-till buttons follow their own flags. For example, pagamento true with
            // caixaFechado false shows the items and the payment area and hides the pre-account.
            this.PainelItensVendidos.Visibility = caixaFechado ? Visibility.Collapsed : Visibility.Visible;
            this.PainelPreConta.Visibility = caixaFechado || pagamento ? Visibility.Collapsed : Visibility.Visible;
            this.painelPagamento.Visibility = pagamento ? Visibility.Visible : Visibility.Collapsed;
            this.painelCaixaFechado.Visibility = caixaFechado ? Visibility.Visible : Visibility.Collapsed;
            // With habilitar false, the entry panels and the menu stay visible but are disabled.
            // ImpedirIntervencaoUsuario and a payment that is finishing use this.
            this.PainelVenda.IsEnabled = habilitar;
            this.PainelClienteConveniadoVeiculo.IsEnabled = habilitar;
            this.PainelPreConta.IsEnabled = habilitar;
            this.PainelAbastecimentos.IsEnabled = habilitar;
            this.PainelMenuPrincipal.IsEnabled = habilitar;
            // The menu depends on the current sale, which exists once the business layer has started.
            if (Business.PDV.VendaAtual != null)
                AcertarMenuOpcoes();
            // This runs after Situacao is set. No mode passed to definirModo is
            // EsperaPerifericoResposta, so every mode change hides the Cancel button.
            AcertarBotaoCancelar();
        }

        /// <summary>Tela aguardando a inicialização do sistema (licença, periféricos).</summary>
        public void ModoAguardando()
        {
            modoInicioOperacao = false;
            // The waiting state shows no sale, customer, payment or closed-till area and disables
            // every panel.
            definirModo(SituacoesTelaPDV.InicializacaoPainel, false, false, false, false, false);
        }

        /// <summary>Caixa fechado: apenas abrir caixa, menu fiscal e fechar.</summary>
        public void ModoFechado()
        {
            modoInicioOperacao = false;
            // Only the closed-till buttons are shown, with the sold items hidden, and the menu is
            // explicitly left enabled.
            definirModo(SituacoesTelaPDV.UsuarioLogado, false, false, false, true);
            this.PainelMenuPrincipal.IsEnabled = true;
        }

        /// <summary>Caixa aberto sem venda em andamento.</summary>
        public void ModoNormal()
        {
            modoInicioOperacao = false;
            // A sale starts with the customer when SolicitarClienteInicioVenda is set, and
            // otherwise with the item entry (field cleared).
            if (SolicitarClienteInicioVenda)
                ModoSelecaoCliente();
            else
                ModoAguardandoItemVenda(true);
        }

        /// <summary>Início de uma operação (nenhum item ainda): cliente e item podem ser informados.</summary>
        public void ModoInicioOperacao()
        {
            modoInicioOperacao = true;
            // Both the sale and the customer areas are shown, with the panels enabled.
            definirModo(SituacoesTelaPDV.SemVenda, true, true, false, false);
            this.PainelVenda.AguardarProdutoVenda(true);
            this.PainelVenda.TextBoxIdentificacaoItemVenda.Focus();
        }

        public void ModoAguardandoItemVenda()
        {
            ModoAguardandoItemVenda(true);
        }

        public void ModoAguardandoItemVenda(bool limparCampoIdentificacaoItem)
        {
            ModoAguardandoItemVenda(limparCampoIdentificacaoItem, false);
        }

        /// <summary>
        /// Aguarda o próximo item da venda; com manterPainelCliente o painel do cliente continua
        /// visível (cliente acabou de ser informado).
        /// </summary>
        public void ModoAguardandoItemVenda(bool limparCampoIdentificacaoItem, bool manterPainelCliente)
        {
            // The customer panel stays visible when manterPainelCliente is true or when
            // PainelClienteConveniadoVeiculo.VerificarExistenciaEntidadeIdentificada() returns
            // true.
            definirModo(SituacoesTelaPDV.ModoAguardandoItemVenda, true, manterPainelCliente || this.PainelClienteConveniadoVeiculo.VerificarExistenciaEntidadeIdentificada(), false, false);
            this.PainelVenda.AguardarProdutoVenda(limparCampoIdentificacaoItem);
            this.PainelVenda.TextBoxIdentificacaoItemVenda.Focus();
        }

        /// <summary>Aferição de bico: só o bico (item) é informado.</summary>
        public void ModoAguardandoItemAfericao()
        {
            modoInicioOperacao = false;
            definirModo(SituacoesTelaPDV.Afericao, true, false, false, false);
            this.PainelVenda.AguardarProdutoVenda(true);
            this.PainelVenda.TextBoxIdentificacaoItemVenda.Focus();
        }

        public void ModoAlteracaoQuantidade()
        {
            // Unlike the modes above, definirModo is not called here. Only Situacao and the sale
            // panel change, so visibility and enabling stay as they were.
            this.Situacao = SituacoesTelaPDV.ModoAguardandoDigitacaoQuantidade;
            this.PainelVenda.ModoAlteracaoQuantidade();
        }

        public void ModoAlteracaoPrecoUnitario()
        {
            this.Situacao = SituacoesTelaPDV.EntradaDadosVenda;
            this.PainelVenda.ModoAlteracaoPrecoUnitario();
        }

        public void ModoAlteracaoValorTotalItem()
        {
            this.Situacao = SituacoesTelaPDV.EntradaDadosVenda;
            this.PainelVenda.ModoAlteracaoValorTotalItem();
        }

        public void ModoSelecaoCliente()
        {
            definirModo(SituacoesTelaPDV.InformarCliente, false, true, false, false);
            this.PainelClienteConveniadoVeiculo.ModoSelecaoCliente();
        }

        public void ModoSelecaoConveniado()
        {
            definirModo(SituacoesTelaPDV.SelecionandoConveniado, false, true, false, false);
            this.PainelClienteConveniadoVeiculo.ModoSelecaoConveniado();
        }

        public void ModoSelecaoVeiculo()
        {
            ModoSelecaoVeiculo(true);
        }

        public void ModoSelecaoVeiculo(bool limparDados)
        {
            definirModo(SituacoesTelaPDV.SelecionandoVeiculoLancandoKMJornada, false, true, false, false);
            this.PainelClienteConveniadoVeiculo.ModoSelecaoVeiculo(limparDados);
        }

        /// <summary>Apresenta os abastecimentos do bico para seleção.</summary>
        public void ModoSelecaoAbastecimentosBico(Bico bico)
        {
            // As in the quantity and price modes, only Situacao is set here, and the fuelling
            // panel handles the selection itself.
            this.Situacao = SituacoesTelaPDV.ListaAbastecimento;
            this.PainelAbastecimentos.SolicitarSelecaoAbastecimentosBico(bico);
        }

        /// <summary>Bloqueia os painéis enquanto uma operação é processada.</summary>
        public void ImpedirIntervencaoUsuario()
        {
            // The areas visible now stay visible, the situation becomes ProcessandoDados and the
            // panels are disabled. The closed-till area is hidden.
            definirModo(SituacoesTelaPDV.ProcessandoDados, this.PainelVenda.Visibility == Visibility.Visible,
                        this.PainelClienteConveniadoVeiculo.Visibility == Visibility.Visible, this.painelPagamento.Visibility == Visibility.Visible, false, false);
        }

        /// <summary>Volta à entrada de dados da situação em que a venda está (cliente ou item).</summary>
        public void RetornarEntradaDados()
        {
            // A sale that has already started resumes at item entry without clearing the item
            // field. Otherwise the start follows SolicitarClienteInicioVenda, as in ModoNormal.
            if (Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Iniciada)
                ModoAguardandoItemVenda(false);
            else if (SolicitarClienteInicioVenda)
                ModoSelecaoCliente();
            else
                ModoInicioOperacao();
        }

        public void AcertarMenuOpcoes()
        {
            // The menu panel receives the situation together with the start-of-operation and
            // step-back flags.
            this.PainelMenuPrincipal.AcertarMenuOpcoes(this.Situacao, modoInicioOperacao, permitirVoltarPasso);
        }

        /// <summary>O botão Cancelar aparece enquanto se espera a resposta de um periférico.</summary>
        public void AcertarBotaoCancelar()
        {
            // The button is visible only in EsperaPerifericoResposta. Any other situation hides
            // it, including a button shown by HabilitaBotaoCancelarQrBeltaro.
            this.buttonCancelarEspera.Visibility = this.Situacao == SituacoesTelaPDV.EsperaPerifericoResposta ? Visibility.Visible : Visibility.Collapsed;
        }

        public void HabilitaBotaoCancelarQrBeltaro(bool habilitar)
        {
            // This sets the Cancel button directly. The next AcertarBotaoCancelar, which runs on
            // every definirModo, overrides it.
            this.buttonCancelarEspera.Visibility = habilitar ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Esta tela não tem teclado touch: não há botão a liberar.</summary>
        public void LiberarBotaoTecladoTouch(Key tecla, ModifierKeys modificadores)
        {
        }

        /// <summary>Devolve o foco ao campo da área em uso quando a janela volta a ficar ativa.</summary>
        public void TratarRetornoFoco()
        {
            // The payment area takes priority over the sale area. Inside it, an open menu gets
            // focus before the entry box.
            if (this.painelPagamento.Visibility == Visibility.Visible)
            {
                if (this.listBoxOpcoes.Visibility == Visibility.Visible)
                    this.listBoxOpcoes.Focus();
                else
                    this.textBoxEntrada.Focus();
            }
            else if (this.PainelVenda.Visibility == Visibility.Visible)
                this.PainelVenda.TextBoxIdentificacaoItemVenda.Focus();
        }

        #endregion

        #region Venda

        public bool ApresentandoTelaVenda()
        {
            return this.PainelVenda.Visibility == Visibility.Visible && this.painelPagamento.Visibility != Visibility.Visible;
        }

        public bool ApresentandoTelaPagamento()
        {
            return this.painelPagamento.Visibility == Visibility.Visible;
        }

        public void ApresentarTelaVenda()
        {
            // The payment state is cleared first so values, images and logos of the last payment
            // are not left behind.
            limparPagamento();
            ModoAguardandoItemVenda(false);
        }

        public void AtribuirItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double quantidade, double precoUnitario, double precoCusto,
                                      TiposDescontoAcrescimo tipoDescontoAcrescimo, double valorDescontoAcrescimo, double precoUnitarioFaturamento,
                                      ModosIdentificacaoEntidadeItemVenda modoIdentificacao)
        {
            // This overload has no special price: 0 goes in as precoEspecial, and the sale panel's
            // current fuel tax percentage is passed back to it.
            this.PainelVenda.AtribuirItemVenda(tipoEntidade, entidade, quantidade, precoUnitario, precoCusto, tipoDescontoAcrescimo, valorDescontoAcrescimo,
                                               0, precoUnitarioFaturamento, this.PainelVenda.PercentualImpostoCombustivel, modoIdentificacao);
            this.Situacao = SituacoesTelaPDV.EntradaDadosVenda;
        }

        /// <summary>
        /// Item com preço especial (precoEspecial &gt; 0 substitui o preço unitário) e preço original de
        /// referência (precoOriginal &gt; 0 passa a ser a referência de cor do preço).
        /// </summary>
        public void AtribuirItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double quantidade, double precoUnitario, double precoCusto,
                                      TiposDescontoAcrescimo tipoDescontoAcrescimo, double valorDescontoAcrescimo, double? precoUnitarioFaturamento,
                                      double precoEspecial, double precoOriginal, ModosIdentificacaoEntidadeItemVenda modoIdentificacao, double percentualImpostoCombustivel)
        {
            // The original price is changed only when a positive one is given, and before the item
            // is set. A null precoUnitarioFaturamento goes in as 0.
            if (precoOriginal > 0)
                this.PainelVenda.AlterarPrecoUnitarioOriginal(precoOriginal);
            this.PainelVenda.AtribuirItemVenda(tipoEntidade, entidade, quantidade, precoUnitario, precoCusto, tipoDescontoAcrescimo, valorDescontoAcrescimo,
                                               precoEspecial, precoUnitarioFaturamento ?? 0, percentualImpostoCombustivel, modoIdentificacao);
            this.Situacao = SituacoesTelaPDV.EntradaDadosVenda;
        }

        public void AtribuirItemAfericao(TiposEntidadeItemVenda tipoEntidade, object entidade, double quantidade, double precoUnitario)
        {
            this.PainelVenda.AtribuirItemAfericao(tipoEntidade, entidade, quantidade, precoUnitario);
            // Calibration items set RegistrandoAfericao instead of EntradaDadosVenda.
            this.Situacao = SituacoesTelaPDV.RegistrandoAfericao;
        }

        public void AtualizarPainelItensVendidos()
        {
            this.PainelItensVendidos.Itens = Business.PDV.ListaItensGrid;
            // Without a current sale the total shown is 0.
            this.PainelItensVendidos.Atualizar(Business.PDV.VendaAtual != null ? Business.PDV.VendaAtual.ValorTotalLiquido : 0);
        }

        public void AlterarInformacaoFichaEmEdicao(FichaPreConta ficha)
        {
            this.PainelItensVendidos.AlterarInformacaoFichaEmEdicao(ficha);
        }

        /// <summary>Apresenta na tela uma venda recuperada (pré-conta ou venda salva).</summary>
        public void RecuperarVenda(Venda venda)
        {
            this.PainelClienteConveniadoVeiculo.AtribuirVenda(venda);
            // The panel's selection is set only when the sale has a customer, conveniado or
            // vehicle. venda.Cliente is converted with "as Cliente", so a value of another type
            // arrives as null.
            if (venda.Cliente != null || venda.Conveniado != null || venda.Veiculo != null)
                this.PainelClienteConveniadoVeiculo.Atribuir(venda.Cliente as Cliente, venda.Conveniado, venda.Veiculo);
            AtualizarPainelItensVendidos();
            // The item field is cleared and the customer panel stays visible.
            ModoAguardandoItemVenda(true, true);
        }

        #endregion

        #region Cliente, conveniado e veículo

        public void AtribuirClienteConveniadoVeiculo(Cliente cliente)
        {
            AtribuirClienteConveniadoVeiculo(cliente, null, null);
        }

        public void AtribuirClienteConveniadoVeiculo(Cliente cliente, Conveniado conveniado, Veiculo veiculo)
        {
            this.PainelClienteConveniadoVeiculo.Atribuir(cliente, conveniado, veiculo);
        }

        public void AtribuirCPFCNPJNaoCadastrado(string cpfCnpj)
        {
            this.PainelClienteConveniadoVeiculo.AtribuirCPFCNPJNaoCadastrado(cpfCnpj, string.Empty);
        }

        public void AtribuirCPFCNPJNaoCadastrado(string cpfCnpj, string nome)
        {
            this.PainelClienteConveniadoVeiculo.AtribuirCPFCNPJNaoCadastrado(cpfCnpj, nome);
        }

        public void AtribuirCPFCNPJNaoCadastrado(string cpfCnpj, string nome, bool habilitarBotaoPesquisaCliente)
        {
            this.PainelClienteConveniadoVeiculo.AtribuirCPFCNPJNaoCadastrado(cpfCnpj, nome, habilitarBotaoPesquisaCliente);
        }

        /// <summary>Cliente identificado pelo POS: apresenta a área de cliente preferencial.</summary>
        public void AtribuirIdentificacaoClientePreferencial()
        {
            // The customer panel is shown directly, without definirModo, so the situation and the
            // other areas are unchanged.
            this.PainelClienteConveniadoVeiculo.Visibility = Visibility.Visible;
            this.PainelClienteConveniadoVeiculo.ModoSelecaoClientePreferencial(true);
        }

        /// <summary>
        /// Limpa cliente, conveniado e veículo (com o CPF/CNPJ não cadastrado); com
        /// desconectarCondutor limpa também o condutor.
        /// </summary>
        public void LimparClienteConveniadoVeiculo(bool desconectarCondutor = false)
        {
            this.PainelClienteConveniadoVeiculo.LimparSelecao(true);
            // desconectarCondutor makes a second call with all nulls, an empty text and true,
            // after the selection has been cleared.
            if (desconectarCondutor)
                this.PainelClienteConveniadoVeiculo.Atribuir(null, null, null, string.Empty, true);
        }

        public void AtualizarCamposSaldoCreditoTempoReal()
        {
            this.PainelClienteConveniadoVeiculo.AtualizarCamposSaldoCreditoTempoReal();
        }

        public void AtualizarCamposSaldoFrequencia()
        {
            this.PainelClienteConveniadoVeiculo.AtualizarCamposSaldoFrequencia();
        }

        #endregion

        #region Abastecimentos

        public void OcultarPainelAbastecimentos()
        {
            this.PainelAbastecimentos.Visibility = Visibility.Collapsed;
        }

        public void SolicitarSelecaoAbastecimentosTodos()
        {
            this.PainelAbastecimentos.SolicitarSelecaoAbastecimentosTodos();
        }

        public void SolicitarSelecaoAbastecimentosPorFuncionario()
        {
            this.PainelAbastecimentos.SolicitarSelecaoAbastecimentosTodosFuncionarios();
        }

        public void SolicitarSelecaoAbastecimentosPorFuncionario(Funcionario funcionario)
        {
            this.PainelAbastecimentos.SolicitarSelecaoAbastecimentosFuncionario(funcionario);
        }

        public void SolicitarSelecaoAbastecimentosPorClienteConveniado()
        {
            this.PainelAbastecimentos.SolicitarSelecaoAbastecimentosTodosClientesConveniados();
        }

        public void SolicitarSelecaoAbastecimentosPorClienteConveniado(Pessoa pessoa)
        {
            this.PainelAbastecimentos.SolicitarSelecaoAbastecimentosClienteConveniado(pessoa);
        }

        #endregion

        #region Pagamento

        /// <summary>Tela de pagamento do saldo da venda.</summary>
        public void IniciarPagamento()
        {
            // Does nothing when there is no current sale.
            if (Business.PDV.VendaAtual != null)
                ApresentarTelaPagamento(Business.PDV.VendaAtual);
        }

        public void ApresentarTelaPagamento(Venda venda)
        {
            // For a sale, the amount is the balance still to pay, the entry box is shown and the
            // panels stay enabled. A null sale gives 0.
            ApresentarTelaPagamento(false, venda, venda != null ? venda.SaldoAPagar : 0, false, true);
        }

        public void ApresentarTelaPagamento(bool finalizandoOperacao, double valorPagamento, bool ocultarValores, bool aguardarPagamento, Quitacao quitacao)
        {
            ApresentarTelaPagamento(finalizandoOperacao, null, valorPagamento, ocultarValores, aguardarPagamento, null, quitacao);
        }

        public void ApresentarTelaPagamento(bool finalizandoOperacao, double valorPagamento, bool ocultarValores = false, bool trocaFormaPgto = false, TrocaFormasPagamento trocaFormaPgtoAtual = null)
        {
            // trocaFormaPgto goes into the aguardarPagamento slot, so an exchange of payment
            // methods shows the amount entry. The title is fixed.
            ApresentarTelaPagamento(finalizandoOperacao, null, valorPagamento, ocultarValores, trocaFormaPgto, null, null, "Troca de formas de pagamento", trocaFormaPgtoAtual);
        }

        /// <summary>
        /// Apresenta a área de pagamento da venda, receita, quitação ou troca de formas de pagamento.
        /// finalizandoOperacao: o pagamento já foi escolhido e a janela finaliza a operação (a área só
        /// é apresentada); aguardarPagamento: o valor é digitado aqui (Enter informa o pagamento);
        /// ocultarValores: operação sem valor (funções TEF), apenas mensagens e menus.
        /// </summary>
        public void ApresentarTelaPagamento(bool finalizandoOperacao, Venda venda, double valorPagamento = 0, bool ocultarValores = false, bool aguardarPagamento = false,
                                            Receita receita = null, Quitacao quitacao = null, string titulo = null, TrocaFormasPagamento trocaFormasPagamento = null)
        {
            this.vendaPagamento = venda;
            this.receitaPagamento = receita;
            this.quitacaoPagamento = quitacao;
            this.trocaFormasPagamento = trocaFormasPagamento;

            // With finalizandoOperacao true the panels are disabled while the operation is
            // finished.
            definirModo(SituacoesTelaPDV.AguardandoOutrasFormasPagamento, false, false, true, false, !finalizandoOperacao);

            // The title comes from the given title first, then Receita, Quitação, or finally
            // Pagamento.
            this.textBlockTituloPagamento.Text = titulo ?? (receita != null ? "Receita" : quitacao != null ? "Quitação" : "Pagamento");
            this.textBlockValoresPagamento.Visibility = ocultarValores ? Visibility.Collapsed : Visibility.Visible;
            this.textBlockInstrucao.Text = string.Empty;
            this.listBoxOpcoes.Visibility = Visibility.Collapsed;
            // The amount is prefilled only when it is typed here and is positive. For example 25.5
            // becomes "25.50", using the current culture's decimal separator.
            this.textBoxEntrada.Text = aguardarPagamento && valorPagamento > 0 ? valorPagamento.ToString("0.00") : string.Empty;
            this.textBoxEntrada.Visibility = aguardarPagamento && !finalizandoOperacao ? Visibility.Visible : Visibility.Collapsed;
            // The payment-method list follows the entry box and is reloaded each time it is made
            // visible.
            this.listBoxFormasPagamento.Visibility = this.textBoxEntrada.Visibility;
            if (this.listBoxFormasPagamento.Visibility == Visibility.Visible)
                carregarFormasPagamento();
            // This generic total is overwritten below when a sale, receipt, settlement or exchange
            // is given, checked in that order.
            this.textBlockValoresPagamento.Text = "Total: " + valorPagamento.ToString("c");

            if (venda != null)
                AtualizarValoresTelaPagamento(venda);
            else if (receita != null)
                AtualizarValoresTelaPagamento(receita);
            else if (quitacao != null)
                AtualizarValoresTelaPagamento(quitacao);
            else if (trocaFormasPagamento != null)
                AtualizarValoresTelaPagamento(trocaFormasPagamento);

            if (this.textBoxEntrada.Visibility == Visibility.Visible)
            {
                this.textBoxEntrada.Focus();
                // The prefilled amount is selected so the first keystroke replaces it.
                this.textBoxEntrada.SelectAll();
            }
        }

        /// <summary>
        /// Refreshes the totals line for a sale. The receipt overload shows only its value, while
        /// the others also show the balance.
        /// </summary>
        public void AtualizarValoresTelaPagamento(Venda venda)
        {
            this.textBlockValoresPagamento.Text = string.Format("Total: {0:c}   Saldo a pagar: {1:c}", venda.ValorTotalLiquido, venda.SaldoAPagar);
        }

        public void AtualizarValoresTelaPagamento(Receita receita)
        {
            this.textBlockValoresPagamento.Text = string.Format("Total: {0:c}", receita.Valor);
        }

        public void AtualizarValoresTelaPagamento(Quitacao quitacao)
        {
            this.textBlockValoresPagamento.Text = string.Format("Total: {0:c}   Saldo a pagar: {1:c}", quitacao.ValorTotal, quitacao.SaldoAPagar);
        }

        public void AtualizarValoresTelaPagamento(TrocaFormasPagamento trocaFormasPagamento)
        {
            this.textBlockValoresPagamento.Text = string.Format("Total: {0:c}   Saldo a pagar: {1:c}", trocaFormasPagamento.ValorTotal, trocaFormasPagamento.SaldoAPagar);
        }

        private void limparPagamento()
        {
            // This only hides the area and drops the references, image and logos. The entry box
            // and texts are set again by the next ApresentarTelaPagamento.
            this.painelPagamento.Visibility = Visibility.Collapsed;
            this.vendaPagamento = null;
            this.receitaPagamento = null;
            this.quitacaoPagamento = null;
            this.trocaFormasPagamento = null;
            this.imagemPagamento.Visibility = Visibility.Collapsed;
            this.painelLogotiposWallets.Children.Clear();
        }

        /// <summary>Forma de pagamento oferecida na tela de pagamento, com a condição ou o gerenciador TEF que a acompanha.</summary>
        private class OpcaoFormaPagamento
        {
            public string Descricao;
            public FormaPagamento FormaPagamento;
            public CondicaoPagamento CondicaoPagamento;
            /// <summary>
            /// Set only for TEF managers used as a payment method, whose FormaPagamento is the
            /// default card method.
            /// </summary>
            public GerenciadorTEF GerenciadorTEF;

            /// <summary>
            /// The list shows each option through ToString, since listBoxFormasPagamento has no
            /// DisplayMemberPath.
            /// </summary>
            public override string ToString()
            {
                return Descricao;
            }
        }

        /// <summary>
        /// Apresenta as formas de pagamento do PDV (as formas padrão em cache; o cheque também com cada
        /// condição de pagamento de cheque; os gerenciadores TEF usados como forma de pagamento), com o
        /// dinheiro selecionado.
        /// </summary>
        private void carregarFormasPagamento()
        {
            // The default payment methods cache is filled on first use.
            if (CacheDados.FormasPagamentoPadrao == null)
                Business.FormaPagamento.DefinirFormasPagamentoPadrao();

            List<OpcaoFormaPagamento> opcoes = new List<OpcaoFormaPagamento>();
            // Each default method gets one entry, and the cheque class gets one more per cheque
            // payment condition. Cash plus cheque with two conditions gives four lines: cash,
            // cheque, cheque - first condition, cheque - second condition.
            foreach (FormaPagamentoPadrao padrao in CacheDados.FormasPagamentoPadrao)
            {
                opcoes.Add(new OpcaoFormaPagamento { Descricao = padrao.FormaPagamento.Descricao, FormaPagamento = padrao.FormaPagamento });
                if (padrao.Classe == ClassesFormaPagamento.Cheque)
                    foreach (CondicaoPagamento condicao in Business.CondicaoPagamento.RecuperarListaCondicoesPagamento(TiposCondicaoPagamento.Cheque))
                        opcoes.Add(new OpcaoFormaPagamento { Descricao = padrao.FormaPagamento.Descricao + " - " + condicao.Descricao, FormaPagamento = padrao.FormaPagamento, CondicaoPagamento = condicao });
            }
            if (CacheDados.GerenciadoresTEFUsadosComoFormaPagamento != null)
                foreach (GerenciadorTEF gerenciador in CacheDados.GerenciadoresTEFUsadosComoFormaPagamento)
                    opcoes.Add(new OpcaoFormaPagamento { Descricao = gerenciador.Descricao, FormaPagamento = Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cartao), GerenciadorTEF = gerenciador });

            this.listBoxFormasPagamento.ItemsSource = opcoes;
            // The first cash entry is preselected. With none, FindIndex gives -1 and nothing is
            // selected, which informarValorPagamento treats as cash.
            this.listBoxFormasPagamento.SelectedIndex = opcoes.FindIndex(o => o.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro);
        }

        /// <summary>Valor confirmado na tela de pagamento: pago na forma de pagamento selecionada (dinheiro quando nenhuma).</summary>
        private void informarValorPagamento()
        {
            // "R$" is removed before parsing. A result of zero or less, or no subscriber to the
            // event, leaves the box as it is.
            double valor = Util.ToDouble(this.textBoxEntrada.Text.Replace("R$", string.Empty).Trim(), 0);
            if (valor <= 0 || EventoValorPagamentoInformado == null)
                return;

            OpcaoFormaPagamento opcao = this.listBoxFormasPagamento.SelectedItem as OpcaoFormaPagamento;
            EventArgsValorPagamentoInformado eventArgs = new EventArgsValorPagamentoInformado();
            eventArgs.Valor = valor;
            // With no method selected, the payment is cash with no condition and no preselected
            // TEF manager.
            eventArgs.FormaPagamento = opcao != null ? opcao.FormaPagamento : Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro);
            eventArgs.CondicaoPagamento = opcao != null ? opcao.CondicaoPagamento : null;
            eventArgs.GerenciadorTEFPreSelecionado = opcao != null ? opcao.GerenciadorTEF : null;
            eventArgs.Venda = this.vendaPagamento;
            eventArgs.Receita = this.receitaPagamento;
            eventArgs.Quitacao = this.quitacaoPagamento;
            EventoValorPagamentoInformado(ref eventArgs);

            // The box is cleared after the handler returns, ready for the next amount.
            this.textBoxEntrada.Clear();
        }

        /// <summary>Tecla na tela de pagamento; verdadeiro quando a tela tratou a tecla.</summary>
        public bool TratarTeclaTelaPagamento(KeyEventArgs e, PresentationSource origem, ref bool tratada)
        {
            // Only Enter with the payment area visible is handled. Returning false lets the caller
            // process any other key.
            if (this.painelPagamento.Visibility != Visibility.Visible || e.Key != Key.Return)
                return false;

            // While a prompt is waiting, Enter confirms the menu choice or the typed data. With no
            // prompt, it informs a payment if the entry box is visible, and otherwise the key is
            // left unhandled.
            if (frameEntrada != null)
            {
                if (this.listBoxOpcoes.Visibility == Visibility.Visible)
                    confirmarOpcaoSelecionada();
                else
                    ConfirmarDigitacaoDadoTelaPagamento();
            }
            else if (this.textBoxEntrada.Visibility == Visibility.Visible)
                informarValorPagamento();
            else
                return false;

            tratada = true;
            return true;
        }

        private void textBoxEntrada_KeyDown(object sender, KeyEventArgs e)
        {
            bool tratada = false;
            // The event is marked handled only when the payment screen took the Enter key.
            if (TratarTeclaTelaPagamento(e, e.KeyboardDevice.ActiveSource, ref tratada))
                e.Handled = tratada;
        }

        #endregion

        #region Entradas durante transações (TEF, periféricos)

        /// <summary>Espera a resposta do operador numa frame aninhada; a situação anterior é restaurada no fim.</summary>
        private RetornoComunicacaoUsuario aguardarEntrada(SituacoesTelaPDV situacao, bool aceitaTeclas)
        {
            // A prompt can arrive while the payment area is hidden. The area is then opened with
            // the values hidden and the panels enabled.
            if (this.painelPagamento.Visibility != Visibility.Visible)
                ApresentarTelaPagamento(false, null, 0, true, false);

            // State is saved and the flags are set before PushFrame, because PushFrame blocks here
            // while the dispatcher keeps processing input until encerrarEntrada sets Continue to
            // false.
            situacaoAntesEntrada = this.Situacao;
            this.Situacao = situacao;
            AguardandoEntradaDadoDuranteTransacao = true;
            ContinuarAguardandoEntradaDadoDuranteTransacao = aceitaTeclas;
            DesconsiderarTeclaPressionada = false;
            // The result starts as Cancelar, so a frame that ends without encerrarEntrada
            // replacing it reports a cancel.
            retornoEntrada = new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Cancelar, null);
            frameEntrada = new DispatcherFrame();
            Dispatcher.PushFrame(frameEntrada);
            // The frame is cleared right after it ends, so later Enter presses and encerrarEntrada
            // calls see no open prompt.
            frameEntrada = null;

            AguardandoEntradaDadoDuranteTransacao = false;
            ContinuarAguardandoEntradaDadoDuranteTransacao = false;
            // The situation is restored and the menu, instruction and typed text are cleared for
            // the next prompt. The result is the one stored by encerrarEntrada.
            this.Situacao = situacaoAntesEntrada;
            this.listBoxOpcoes.Visibility = Visibility.Collapsed;
            this.textBlockInstrucao.Text = string.Empty;
            this.textBoxEntrada.Clear();
            return retornoEntrada;
        }

        private void encerrarEntrada(TiposRetornoComunicacaoUsuario resultado, object conteudo)
        {
            // The call is ignored when no prompt is open, so a confirmation that comes late or
            // twice has no effect.
            if (frameEntrada == null)
                return;
            retornoEntrada = new RetornoComunicacaoUsuario(resultado, conteudo);
            // Setting Continue to false makes PushFrame in aguardarEntrada return once the current
            // handler finishes.
            frameEntrada.Continue = false;
        }

        public void AguardarQualquerTeclaSiTef(string mensagem)
        {
            this.textBlockInstrucao.Text = mensagem;
            this.textBoxEntrada.Visibility = Visibility.Collapsed;
            // aceitaTeclas is false here. The wait ends through
            // LiberarAposAguardarQualquerTeclaSiTef or any other encerrarEntrada, such as Enter
            // via TratarTeclaTelaPagamento, and the result is discarded.
            aguardarEntrada(SituacoesTelaPDV.AguardandoSiTef, false);
        }

        public void LiberarAposAguardarQualquerTeclaSiTef()
        {
            encerrarEntrada(TiposRetornoComunicacaoUsuario.OK, null);
        }

        public RetornoComunicacaoUsuario ApresentarMenuOpcoes(string titulo, List<ItemListaOpcoes> listaOpcoes, bool permitirVoltarPasso)
        {
            this.permitirVoltarPasso = permitirVoltarPasso;
            this.opcoesApresentadas = listaOpcoes;
            this.textBlockInstrucao.Text = titulo;
            this.textBoxEntrada.Visibility = Visibility.Collapsed;
            this.listBoxOpcoes.ItemsSource = listaOpcoes;
            // The first option is selected so Enter alone picks it. A null or empty list leaves
            // nothing selected, and Enter then does nothing.
            this.listBoxOpcoes.SelectedIndex = listaOpcoes != null && listaOpcoes.Count > 0 ? 0 : -1;
            this.listBoxOpcoes.Visibility = Visibility.Visible;
            this.listBoxOpcoes.Focus();
            // The result is ReceberDados with the chosen ItemListaOpcoes, or Cancelar, or Voltar.
            RetornoComunicacaoUsuario retorno = aguardarEntrada(SituacoesTelaPDV.AguardandoSelecaoMenuOpcoesTelaPagamento, true);
            // Stepping back is allowed only while this menu is open.
            this.permitirVoltarPasso = false;
            return retorno;
        }

        private void confirmarOpcaoSelecionada()
        {
            ItemListaOpcoes opcao = this.listBoxOpcoes.SelectedItem as ItemListaOpcoes;
            // Without a selection nothing happens and the prompt keeps waiting.
            if (opcao != null)
                encerrarEntrada(TiposRetornoComunicacaoUsuario.ReceberDados, opcao);
        }

        /// <summary>
        /// Ends an open menu or typed prompt with Cancelar.
        /// </summary>
        public void CancelarSelecaoMenuOpcoesTelaPagamento()
        {
            encerrarEntrada(TiposRetornoComunicacaoUsuario.Cancelar, null);
        }

        /// <summary>Volta um passo no fluxo do TEF, quando a entrada em curso o permite.</summary>
        public void VoltarPassoSiTef()
        {
            // Ignored unless the current prompt allowed stepping back.
            if (permitirVoltarPasso)
                encerrarEntrada(TiposRetornoComunicacaoUsuario.Voltar, null);
        }

        /// <summary>
        /// Repeats the prompt until the typed value passes every limit given.
        /// </summary>
        public RetornoComunicacaoUsuario AguardarDigitacaoDadoNumerico(string instrucao, bool monetario, int numeroCasasDecimais, double? valorMinimo, double? valorMaximo,
                                                                       int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool permitirVoltarPasso, bool manterZeroEsquerda, double? valorSugerido)
        {
            this.permitirVoltarPasso = permitirVoltarPasso;
            this.entradaNumerica = true;
            this.entradaMonetaria = monetario;
            this.textBlockInstrucao.Text = instrucao;
            // A positive suggested value is prefilled with numeroCasasDecimais decimals. For
            // example 2 gives the format "0.00", so 3.5 shows as "3.50", while 0 decimals gives
            // "0".
            this.textBoxEntrada.Text = valorSugerido.HasValue && valorSugerido.Value > 0 ? valorSugerido.Value.ToString(numeroCasasDecimais > 0 ? "0." + new string('0', numeroCasasDecimais) : "0") : string.Empty;
            // Length is limited only for non-monetary whole numbers, to numeroMaximoDigitos. A
            // MaxLength of 0 means no limit for a TextBox.
            this.textBoxEntrada.MaxLength = !monetario && numeroCasasDecimais == 0 ? numeroMaximoDigitos ?? 0 : 0;
            this.textBoxEntrada.Visibility = Visibility.Visible;
            this.textBoxEntrada.Focus();
            this.textBoxEntrada.SelectAll();

            // After each invalid answer the prompt waits again, keeping the typed text. Any result
            // other than ReceberDados, such as cancel or back, returns at once.
            while (true)
            {
                RetornoComunicacaoUsuario retorno = aguardarEntrada(SituacoesTelaPDV.ProcessandoSelecaoMenuOpcoesTelaPagamento, true);
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.ReceberDados)
                    return retorno;

                string texto = (string)retorno.Conteudo;
                // Digits are counted without ',' and '.', so "1.234,50" counts 6.
                int digitos = texto.Replace(",", string.Empty).Replace(".", string.Empty).Length;
                double valor = Util.ToDouble(texto, double.NaN);
                bool valido = !double.IsNaN(valor)
                              && (!numeroMinimoDigitos.HasValue || digitos >= numeroMinimoDigitos.Value)
                              && (!numeroMaximoDigitos.HasValue || numeroMaximoDigitos.Value <= 0 || digitos <= numeroMaximoDigitos.Value)
                              && (!valorMinimo.HasValue || valor >= valorMinimo.Value)
                              && (!valorMaximo.HasValue || valor <= valorMaximo.Value);
                if (valido)
                {
                    // As in the numeric entry window, the typed text is returned (leading zeros dropped unless kept).
                    this.textBoxEntrada.MaxLength = 0;
                    if (!manterZeroEsquerda && numeroCasasDecimais == 0 && !monetario)
                        texto = valor.ToString("0");
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, texto);
                }

                // The base instruction is reused each time, so the warning is never appended
                // twice.
                this.textBlockInstrucao.Text = instrucao + " (valor inválido)";
                this.textBoxEntrada.Text = texto;
                this.textBoxEntrada.SelectAll();
            }
        }

        /// <summary>
        /// A text prompt that returns the typed text as soon as it meets the minimum length.
        /// </summary>
        public RetornoComunicacaoUsuario AguardarDigitacaoDadoAlfanumerico(string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool permitirVoltarPasso, string conteudoSugerido)
        {
            this.permitirVoltarPasso = permitirVoltarPasso;
            this.entradaNumerica = false;
            this.textBlockInstrucao.Text = instrucao;
            this.textBoxEntrada.Text = conteudoSugerido ?? string.Empty;
            this.textBoxEntrada.MaxLength = numeroMaximoDigitos ?? 0;
            this.textBoxEntrada.Visibility = Visibility.Visible;
            this.textBoxEntrada.Focus();

            while (true)
            {
                RetornoComunicacaoUsuario retorno = aguardarEntrada(SituacoesTelaPDV.ProcessandoSelecaoMenuOpcoesTelaPagamento, true);
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.ReceberDados)
                    return retorno;

                string texto = (string)retorno.Conteudo;
                // Only the minimum length is checked here. The maximum is enforced by MaxLength
                // while typing.
                if (!numeroMinimoDigitos.HasValue || texto.Length >= numeroMinimoDigitos.Value)
                {
                    this.textBoxEntrada.MaxLength = 0;
                    return retorno;
                }

                this.textBlockInstrucao.Text = instrucao + " (mínimo " + numeroMinimoDigitos.Value + " caracteres)";
                this.textBoxEntrada.Text = texto;
            }
        }

        /// <summary>Confirma o dado digitado na tela de pagamento durante uma transação.</summary>
        public void ConfirmarDigitacaoDadoTelaPagamento()
        {
            // With a menu open, confirming picks the selected option instead of the typed text.
            if (this.listBoxOpcoes.Visibility == Visibility.Visible)
            {
                confirmarOpcaoSelecionada();
                return;
            }
            string texto = this.textBoxEntrada.Text.Trim();
            // "R$" is stripped only for monetary numeric prompts. The flags keep the values of the
            // last typed prompt.
            if (entradaNumerica && entradaMonetaria)
                texto = texto.Replace("R$", string.Empty).Trim();
            encerrarEntrada(TiposRetornoComunicacaoUsuario.ReceberDados, texto);
        }

        /// <summary>
        /// Chamado repetidamente enquanto se espera um periférico: apresenta a opção Cancelar,
        /// processa as teclas pendentes e diz se o operador cancelou a espera.
        /// </summary>
        public bool ApresentarOpcaoCancelarEsperaPeriferico()
        {
            // The first call of a wait switches the situation and shows Cancel. Later calls skip
            // this step.
            if (this.Situacao != SituacoesTelaPDV.EsperaPerifericoResposta)
            {
                this.Situacao = SituacoesTelaPDV.EsperaPerifericoResposta;
                AcertarBotaoCancelar();
            }

            DispatcherFrame frame = new DispatcherFrame();
            // The frame ends when a Background priority callback runs, which is after pending
            // input and rendering have been processed, so a Cancel click can register between
            // calls.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);

            // Returns the flag set by the Cancel button.
            return CacheDados.UsuarioCancelouEsperaPeriferico;
        }

        #endregion

        #region Mensagens e imagens

        public void ApresentarMensagemTela(string mensagem, bool alerta, bool limparOutraMsg)
        {
            // limparOutraMsg also clears the payment instruction line.
            if (limparOutraMsg)
                this.textBlockInstrucao.Text = string.Empty;
            this.textBlockMensagem.Text = mensagem;
            this.textBlockMensagem.Foreground = alerta ? Brushes.Red : Brushes.Black;
        }

        public void LimparMensagemTela()
        {
            this.textBlockMensagem.Text = string.Empty;
        }

        public void ApresentarImagemTela(System.Drawing.Bitmap imagem)
        {
            // A null image empties and hides the picture.
            if (imagem == null)
            {
                this.imagemPagamento.Source = null;
                this.imagemPagamento.Visibility = Visibility.Collapsed;
                return;
            }
            this.imagemPagamento.Source = Util.ImageToBitmapSource(imagem);
            this.imagemPagamento.Visibility = Visibility.Visible;
        }

        public void ApresentarLogotiposWalletsQRBeltaro(List<string> linksLogotipos)
        {
            // The logos are replaced on each call, and null just clears them.
            this.painelLogotiposWallets.Children.Clear();
            if (linksLogotipos == null)
                return;
            foreach (string link in linksLogotipos)
            {
                // Blank entries are skipped. Every other entry is loaded as an image from its URI,
                // 48 units high.
                if (Util.IsNullOrTrimEmpty(link))
                    continue;
                this.painelLogotiposWallets.Children.Add(new Image { Source = new BitmapImage(new Uri(link)), Height = 48, Margin = new Thickness(4) });
            }
        }

        public void ApresentarMensagemSituacaoFilaSAT(string mensagem)
        {
            this.textBlockSituacaoFilaSAT.Text = mensagem;
        }

        public void ApresentarMensagemSituacaoFilasImpressao(string mensagem)
        {
            this.textBlockSituacaoFilasImpressao.Text = mensagem;
        }

        private void apresentarAlerta(string chave, string mensagem)
        {
            this.alertas[chave].Text = mensagem;
            // An empty or blank message hides the line, so passing one clears that alert.
            this.alertas[chave].Visibility = Util.IsNullOrTrimEmpty(mensagem) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void ApresentarMensagemAlertaNFCeContingencia(string mensagem)
        {
            apresentarAlerta("NFCe", mensagem);
        }

        public void ApresentarMensagemAlertaNFe(string mensagem)
        {
            apresentarAlerta("NFe", mensagem);
        }

        public void ApresentarMensagemAlertaRPSContingencia(string mensagem)
        {
            apresentarAlerta("RPS", mensagem);
        }

        public void ApresentarMensagemAlertaValidadeCertificadoDigitalInvoiCy(string mensagem)
        {
            apresentarAlerta("Certificado", mensagem);
        }

        #endregion
    }
}
