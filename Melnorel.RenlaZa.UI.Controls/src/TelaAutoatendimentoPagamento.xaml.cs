/*
 * Self-service payment screen that lists the pre-account items, shows the total, and decides which
 * payment buttons and store-card installment options appear. The constructor subscribes the
 * caller's three callbacks and then runs four setup steps in a fixed order: Pix visibility from
 * the licence, the installment list, grid filling, and finally parameter and visual configuration.
 * Filling the grid also saves a recalculated quantity on every item and sets the pre-account
 * total, which feeds the installment labels. Each payment button raises IniciarPagamento with a
 * PagamentoAutoatendimentoEventArgs describing the choice, while the back and cancel buttons raise
 * their own events.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PreConta = Melnorel.RenlaZa.Data.PreConta;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAutoatendimentoPagamento : UserControl
    {
        /// <summary>
        /// The click handlers invoke these events directly, and the constructor is where the
        /// caller's delegates are subscribed.
        /// </summary>
        public delegate void EventoVoltar();
        public event EventoVoltar Voltar;

        public delegate void EventoCancelarOperacao();
        public event EventoCancelarOperacao CancelarOperacao;

        public delegate void EventoIniciarPagamento(PagamentoAutoatendimentoEventArgs e);
        public event EventoIniciarPagamento IniciarPagamento;

        /// <summary>
        /// May be null or empty; in that case AjustaComponentesTela treats the store-card payment
        /// as allowed.
        /// </summary>
        private List<ValorParametroAutoatendimento> parametrosAutoatendimento;
        /// <summary>
        /// Holds only the 2x and 3x entries; the 1x button is handled separately by
        /// tratarCartaoParcelado.
        /// </summary>
        private List<ItensTelaPagamentoParcelado> itensTelaPagamentoParcelado;
        private readonly ConfiguracaoAutoatendimento configuracaoAutoatendimento;
        /// <summary>
        /// Store-card controls are numbered 1 to this value and found by name with FindName, so the
        /// XAML names must follow the "btnCreditoLoja" + i pattern and its siblings.
        /// </summary>
        const int qtdBotoesParcelas = 3;


        public TelaAutoatendimentoPagamento(EventoVoltar voltar, EventoCancelarOperacao cancelarOperacao, EventoIniciarPagamento iniciarPagamento, ref PreConta preConta, ConfiguracaoAutoatendimento configuracaoAutoatendimento, List<ValorParametroAutoatendimento> parametrosAutoatendimento)
        {
            InitializeComponent();
            tbRazaoSocial.Text = Sistema.Empresa.RazaoSocialOuNomeFantasia;
            this.Voltar += voltar;
            this.configuracaoAutoatendimento = configuracaoAutoatendimento;
            this.parametrosAutoatendimento = parametrosAutoatendimento;
            this.CancelarOperacao += cancelarOperacao;
            this.IniciarPagamento += iniciarPagamento;
            // Only makes the Pix button visible. The AutorizarPagamentoQRBeltaro parameter, if
            // present, overrides this either way.
            VerificaLicencaQRBeltaro();
            // The list must exist before PreencherGrid, because VerificaParcelamentoLoja iterates
            // it. PreencherGrid must in turn run before AjustaComponentesTela, since
            // tratarCartaoParcelado reads tbValorTotal and the 2x/3x button visibility that it
            // sets.
            CarregaComponentesPagamentoParcelado();
            PreencherGrid(ref preConta);
            AjustaComponentesTela();
        }

        /// <summary>
        /// Enables or disables every control inside GridMain at once.
        /// </summary>
        public bool ControlesHabilitados
        {
            get
            {
                return GridMain.IsEnabled;
            }
            set
            {
                GridMain.IsEnabled = value;
            }
        }

        private void CarregaComponentesPagamentoParcelado()
        {
            // The guard keeps a second call from rebuilding the list.
            if (itensTelaPagamentoParcelado == null)
            {
                itensTelaPagamentoParcelado = new List<ItensTelaPagamentoParcelado>
                {
                    new ItensTelaPagamentoParcelado{
                        Button = btnCreditoLoja2,
                        TextBlock = tbParcelaCreditoLoja2,
                        Parcela = 2
                    },
                    new ItensTelaPagamentoParcelado{
                        Button = btnCreditoLoja3,
                        TextBlock = tbParcelaCreditoLoja3,
                        Parcela = 3
                    }
                };
            }
        }

        private void VerificaLicencaQRBeltaro()
        {
            // Only ever shows the button; when the licence is not initialized, the XAML visibility
            // stays.
            if (Sistema.QRBeltaroInicializado)
            {
                btnPixWallets.Visibility = Visibility.Visible;
            }
        }
        private void AjustaComponentesTela()
        {
            // Each parameter uses its own Valor, or the attribute's default when Valor is null.
            // Only "S" in any letter case makes its control visible, so "s" shows it while "N" or
            // any other text hides it. Items without ParametroAtributoLogico are skipped. A later
            // item of the same kind overrides an earlier one.
            if (parametrosAutoatendimento != null && parametrosAutoatendimento.Count > 0)
            {
                foreach (ValorParametroAutoatendimento item in parametrosAutoatendimento)
                {
                    if (item.ParametroAtributoLogico == null)
                        continue;

                    string valorParametro = (item.Valor ?? item.ParametroAtributoLogico.ValorPadrao);
                    Visibility visibility = valorParametro.ToUpper().Equals("S") ? Visibility.Visible : Visibility.Collapsed;

                    switch (item.ParametroLogicoPAA)
                    {
                        case ParametrosLogicosPAA.AutorizarPagamentoCartaoDebito:
                            btnDebito.Visibility = visibility;
                            break;
                        case ParametrosLogicosPAA.AutorizarPagamentoCartaoCredito:
                            btnCredito.Visibility = visibility;
                            break;
                        case ParametrosLogicosPAA.AutorizarPagamentoCartaoLojaParcelado:
                            // When allowed, tratarCartaoParcelado decides on the 1x label. When
                            // not allowed, all three store-card buttons are hidden, overriding
                            // what VerificaParcelamentoLoja set.
                            if (visibility.Equals(Visibility.Visible))
                            {
                                tratarCartaoParcelado();
                            }
                            else
                            {
                                btnCreditoLoja1.Visibility = btnCreditoLoja2.Visibility = btnCreditoLoja3.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case ParametrosLogicosPAA.AutorizarPagamentoQRBeltaro:
                            btnPixWallets.Visibility = visibility;
                            break;

                    }
                }
            }
            else
            {
                // Without parameters, debit, credit and Pix keep their earlier visibility, and
                // only the store-card 1x label is adjusted.
                tratarCartaoParcelado();
            }

            // Each configuration setting is applied only when its value is not empty, so missing
            // settings keep the XAML look.
            if (configuracaoAutoatendimento != null)
            {
                if (!configuracaoAutoatendimento.CorBotaoCartaoLojaHex.IsNullOrEmpty())
                {
                    aplicaCorFundoConfigBotoesPgto();
                }
                if (!configuracaoAutoatendimento.CorTextoBotaoCartaoLojaHex.IsNullOrEmpty())
                {
                    aplicaCorTextoConfigBotoesPgto();
                }
                if (!configuracaoAutoatendimento.NomeBotaoCartaoLoja.IsNullOrEmpty())
                {
                    aplicaNomeConfigBotoesPgto();
                }
                if (configuracaoAutoatendimento.ImagemBotaoCartaoLoja.IsNullOrEmpty())
                {
                    // Without a configured image, the text label of each store-card button is
                    // shown again. The inner panel is set to a height of 75 whenever its height
                    // differs from the outer panel's.
                    for (int i = 1; i <= qtdBotoesParcelas; i++)
                    {
                        (backgroundBotoes.FindName("tbCreditoLoja" + i) as TextBlock).Visibility = Visibility.Visible;
                        var innerBackground = backgroundBotoes.FindName("backgroundCreditoLoja" + i + "Conteudo") as StackPanel;
                        var background = backgroundBotoes.FindName("backgroundCreditoLoja" + i) as StackPanel;
                        if (!background.Height.Equals(innerBackground.Height))
                        {
                            innerBackground.Height = 75;
                        }

                    }
                }
                else
                {
                    // With a configured image, the buttons switch to the image design instead.
                    aplicaDesignConfigBotoesPgto();
                }
            }
        }
        private void aplicaCorFundoConfigBotoesPgto()
        {
            // One brush instance is shared by all three buttons.
            SolidColorBrush novaCorFundo = new SolidColorBrush(configuracaoAutoatendimento.CorBotaoCartaoLoja);
            for (int i = 1; i <= qtdBotoesParcelas; i++)
            {
                (backgroundBotoes.FindName("btnCreditoLoja" + i) as Button).Background = novaCorFundo;
            }
        }
        private void aplicaCorTextoConfigBotoesPgto()
        {
            // The same colour is applied to both the button label and its installment text.
            SolidColorBrush novaCorFundo = new SolidColorBrush(configuracaoAutoatendimento.CorTextoBotaoCartaoLoja);
            for (int i = 1; i <= qtdBotoesParcelas; i++)
            {
                (backgroundBotoes.FindName("tbCreditoLoja" + i) as TextBlock).Foreground = novaCorFundo;
                (backgroundBotoes.FindName("tbParcelaCreditoLoja" + i) as TextBlock).Foreground = novaCorFundo;
            }
        }
        private void aplicaNomeConfigBotoesPgto()
        {
            for (int i = 1; i <= qtdBotoesParcelas; i++)
            {
                (backgroundBotoes.FindName("tbCreditoLoja" + i) as TextBlock).Text = configuracaoAutoatendimento.NomeBotaoCartaoLoja;
            }
        }
        private void aplicaDesignConfigBotoesPgto()
        {
            var novaImagemBackground = configuracaoAutoatendimento.RetornaImagemBotaoCartaoLoja();
            // Alpha 0 makes the button background transparent. Together with zero margin and a
            // height of 120, this lets the background image take the button's place while the text
            // and card icon are hidden.
            var corBackground = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            var margemBackground = new Thickness(0);
            var alturaBackground = 120;
            for (int i = 1; i <= qtdBotoesParcelas; i++)
            {
                (backgroundBotoes.FindName("btnCreditoLoja" + i) as Button).Background = corBackground;
                (backgroundBotoes.FindName("backgroundCreditoLoja" + i) as StackPanel).Margin = margemBackground;
                (backgroundBotoes.FindName("backgroundCreditoLoja" + i) as StackPanel).Height = alturaBackground;
                (backgroundBotoes.FindName("tbCreditoLoja" + i) as TextBlock).Visibility = Visibility.Collapsed;
                (backgroundBotoes.FindName("imagemCartaoCreditoLoja" + i) as Image).Visibility = Visibility.Collapsed;
                (backgroundBotoes.FindName("imagemBackgroundCreditoLoja" + i) as Image).Source = novaImagemBackground;
                (backgroundBotoes.FindName("imagemBackgroundCreditoLoja" + i) as Image).Visibility = Visibility.Visible;
            }
        }
        private void tratarCartaoParcelado()
        {
            // If neither the 2x nor the 3x button is visible, the 1x installment text is hidden
            // and the content panel takes the outer panel's height. Otherwise the text reads "1x "
            // followed by whatever tbValorTotal currently shows.
            if (itensTelaPagamentoParcelado == null || itensTelaPagamentoParcelado.Where(x => x.Button.Visibility == Visibility.Visible).ToList().Count == 0)
            {
                backgroundCreditoLoja1Conteudo.Height = backgroundCreditoLoja1.Height;
                tbParcelaCreditoLoja1.Visibility = Visibility.Collapsed;
            }
            else
            {
                tbParcelaCreditoLoja1.Text = $"1x {tbValorTotal.Text}";
                tbParcelaCreditoLoja1.Visibility = Visibility.Visible;
            }
        }

        public void PreencherGrid(ref PreConta preConta)
        {
            // A null pre-account leaves the grid, the total and the installment buttons untouched.
            if (preConta == null)
                return;

            List<Consumo> itens = new List<Consumo>();
            itens.AddRange(
                preConta.Itens.Select(x =>
                    {
                        // The quantity is recomputed from the total and unit price by
                        // Business.PDV. It is used for the displayed row and also written back to
                        // the source item, which is saved through Business.DAO.Salvar. AddRange
                        // enumerates the Select immediately, so every item is saved during this
                        // call.
                        var calcularQuantidadeUsandoTruncamentoValores = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(x.ValorTotal, x.PrecoUnitario);
                        var itemPreContaPreenchido = new Consumo
                        {
                            NumeroItem = x.NumeroItem,
                            CodigoFiscal = x.CodigoFiscal,
                            Descricao = x.DescricaoItem,
                            Quantidade = calcularQuantidadeUsandoTruncamentoValores,
                            PrecoUnitario = x.PrecoUnitario,
                            ValorTotal = x.ValorTotal,
                            TipoCombustivelNumerico = x.Combustivel.Tipo.Id
                        };

                        x.Quantidade = calcularQuantidadeUsandoTruncamentoValores;
                        Business.DAO.Salvar(x);

                        return itemPreContaPreenchido;
                    })
            );
            dataGridItensVenda.ItemsSource = itens;
            // Row details stay visible so each row's Detalhes text is always shown.
            dataGridItensVenda.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Visible;
            dataGridItensVenda.Items.Refresh();

            // Overwrites the pre-account's ValorTotalLiquido with the sum of the items'
            // ValorTotal, passed through Util.TruncarValor to 2 decimals.
            preConta.ValorTotalLiquido = Util.TruncarValor(itens.Sum(x => x.ValorTotal), 2);
            tbValorTotal.Text = preConta.ValorTotalLiquido.ToString("C") ?? "";
            VerificaParcelamentoLoja(preConta);
        }
        private void VerificaParcelamentoLoja(PreConta preConta)
        {
            if (configuracaoAutoatendimento == null)
            {
                CacheDados.gravaLogPaa("Não possui configuração das parcelas para continuar");
                return;
            }
            // Without the settings, the fallbacks allow at most 1 installment with no minimum
            // value, which hides both 2x and 3x.
            int qtdMaximaParcelas = configuracaoAutoatendimento?.QuantidadeMaximaParcelas ?? 1;
            double valorMinimoParcela = configuracaoAutoatendimento?.ValorMininoParcela ?? 0;
            foreach (var itenModal in itensTelaPagamentoParcelado)
            {
                // Each option is shown only if its count is within the maximum and its truncated
                // value meets the minimum. For example, a total of 100.00 with a maximum of 3 and
                // a minimum of 40 shows 2x at 50.00 and hides 3x at 33.33.
                double valorParcela = Util.TruncarValor(preConta.ValorTotalLiquido / itenModal.Parcela, 2);
                if (itenModal.Parcela <= qtdMaximaParcelas && valorParcela >= valorMinimoParcela)
                {
                    itenModal.TextBlock.Text = $"{itenModal.Parcela}x {valorParcela.ToString("C")}";
                    itenModal.Button.Visibility = Visibility.Visible;
                    itenModal.TextBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    itenModal.Button.Visibility = Visibility.Collapsed;
                    itenModal.TextBlock.Visibility = Visibility.Collapsed;
                }
            }

        }
        private void BtnVoltar_Click(object sender, RoutedEventArgs e)
        {
            Voltar();
        }
        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            CancelarOperacao();
        }
        private void BtnCredito_Click(object sender, RoutedEventArgs e)
        {
            // Sends no installment count, so QuantidadeParcelas is 0 and IsParcelado is false.
            IniciarPagamento(new PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA.CartaoCreditoVista));
        }
        private void BtnDebito_Click(object sender, RoutedEventArgs e)
        {
            IniciarPagamento(new PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA.Debito));
        }

        private void BtnPixWallets_Click(object sender, RoutedEventArgs e)
        {
            IniciarPagamento(new PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA.QRBeltaro));
        }

        private void BtnCreditoLoja1_Click(object sender, RoutedEventArgs e)
        {
            // Passes 1, so IsParcelado is false; the 2x and 3x handlers below produce true.
            IniciarPagamento(new PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA.CartaoCreditoLoja, 1));
        }
        private void BtnCreditoLoja2_Click(object sender, RoutedEventArgs e)
        {
            IniciarPagamento(new PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA.CartaoCreditoLoja, 2));
        }
        private void BtnCreditoLoja3_Click(object sender, RoutedEventArgs e)
        {
            IniciarPagamento(new PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA.CartaoCreditoLoja, 3));
        }

    }
}
