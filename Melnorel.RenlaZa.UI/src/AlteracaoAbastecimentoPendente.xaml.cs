/*
 * Hosts the embedded screen for repricing one pending fuel or product sale, and decides whether
 * the new price can be accepted. On load it passes the screen the pending sale and the item's
 * calculated quantity. On OK it recalculates and validates the new unit price. It then reads
 * percentage limits from profile settings, per fuel or generic for products, and rejects any
 * discount or surcharge beyond the limit applied to the sale's current total. An accepted value is
 * written to the matching cached pending sale, and the dialog closes with true so callers can read
 * ValorDescontoAcrescimo and ValorTotal.
 */
namespace Melnorel.RenlaZa.UI
{
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using System.Windows;
    using System.Windows.Input;

    public partial class AlteracaoAbastecimentoPendente : BaseWindow
    {
        private ItemAbastecimento itemAbastecimento;
        private AbastecimentoPendente abastecimento;

        /// <summary>
        /// Negative means discount and positive means surcharge. It is copied from the screen on
        /// every OK attempt before the limit checks, so it can still hold a value that was then
        /// rejected.
        /// </summary>
        public double ValorDescontoAcrescimo { get; set; }
        public double ValorTotal { get; set; }

        public AlteracaoAbastecimentoPendente(ItemAbastecimento _itemAbastecimento)
        {
            InitializeComponent();
            this.itemAbastecimento = _itemAbastecimento;
            this.abastecimento = this.itemAbastecimento.Abastecimento;

            telaAlteracaoAbastecimentoPendente.BarraBotoesOkCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOkCancelar_eventoOKClick);
            telaAlteracaoAbastecimentoPendente.BarraBotoesOkCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOkCancelar_eventoCancelarClick);
        }

        private void BarraBotoesOkCancelar_eventoCancelarClick()
        {
            this.DialogResult = false;
        }

        private void BarraBotoesOkCancelar_eventoOKClick()
        {
            // Runs before the screen's ValorDescontoAcrescimo and ValorTotal are copied below, so
            // both reflect the price now typed.
            telaAlteracaoAbastecimentoPendente.CalcularNovoValorTotal();

            if (Util.IsNullOrEmpty(telaAlteracaoAbastecimentoPendente.TextBoxNovoPrecoUnitario.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Preencha corretamente o novo preço");
                FocusHelper.Focus(telaAlteracaoAbastecimentoPendente.TextBoxNovoPrecoUnitario);
                return;
            }

            var novoPrecoUnitario = telaAlteracaoAbastecimentoPendente.TextBoxNovoPrecoUnitario.Text.ToDouble();
            // Zero and negative prices are rejected by this check.
            if (novoPrecoUnitario <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O novo preço deve ser maior que zero");
                FocusHelper.Focus(telaAlteracaoAbastecimentoPendente.TextBoxNovoPrecoUnitario);
                return;
            }

            this.ValorDescontoAcrescimo = telaAlteracaoAbastecimentoPendente.ValorDescontoAcrescimo;
            this.ValorTotal = telaAlteracaoAbastecimentoPendente.ValorTotal;

            // Both limits are percentages. A limit read as 0 means no discount or surcharge is
            // allowed at all, which the message branches below rely on.
            var descontoMaximo = 0d;
            var acrescimoMaximo = 0d;
            string nomeProduto;

            if (Business.Abastecimento.AbastecimentoPendenteContemCombustivel(this.abastecimento))
            {
                descontoMaximo = LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.DescontoMaximo, this.abastecimento.Combustivel.Id).ToDouble();
                acrescimoMaximo = LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.AcrescimoMaximo, this.abastecimento.Combustivel.Id).ToDouble();
                nomeProduto = "combustível";
            }
            else
            {
                descontoMaximo = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DescontoMaximoProdutos).ToDouble();
                acrescimoMaximo = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AcrescimoMaximoProdutos).ToDouble();
                nomeProduto = "produto";
            }

            if (this.ValorDescontoAcrescimo < 0)
            {
                // The limit is applied to the pending sale's own total. For example, a total of
                // 200 with a 5 percent limit allows a discount of 10, so a value of -12 (12 > 10)
                // is rejected.
                double descontoMaximoValor = this.abastecimento.ValorTotal * (descontoMaximo / 100);
                if ((-1 * this.ValorDescontoAcrescimo) > descontoMaximoValor)
                {
                    // A zero limit produces the 'not allowed' message instead of quoting a
                    // percentage.
                    if (descontoMaximoValor > 0)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0}\r\n\r\nO valor informado ultrapassa o limite máximo de desconto permitido para esse {1} ({2}%)", this.abastecimento.Descricao, nomeProduto, descontoMaximo));
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0}\r\n\r\nNão é permitido conceder descontos para esse {1}", this.abastecimento.Descricao, nomeProduto));
                    FocusHelper.Focus(telaAlteracaoAbastecimentoPendente.TextBoxNovoPrecoUnitario);
                    return;
                }
            }

            if (this.ValorDescontoAcrescimo > 0)
            {
                // For example, a total of 100 with a 2 percent limit allows a surcharge of 2, so a
                // value of 3 is rejected. A value of exactly 0 skips both checks.
                double acrescimoMaximoValor = this.abastecimento.ValorTotal * (acrescimoMaximo / 100);
                if (this.ValorDescontoAcrescimo > acrescimoMaximoValor)
                {
                    if (acrescimoMaximoValor > 0)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0}\r\n\r\nO valor informado ultrapassa o limite máximo de acréscimo permitido para esse {1} ({2}%)", this.abastecimento.Descricao, nomeProduto, acrescimoMaximo));
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0}\r\n\r\nNão é permitido aplicar acréscimos para esse {1}", this.abastecimento.Descricao, nomeProduto));
                    FocusHelper.Focus(telaAlteracaoAbastecimentoPendente.TextBoxNovoPrecoUnitario);
                    return;
                }
            }

            // Updates only the first cached entry with the same Id. If the list is null or has no
            // match, nothing is stored, but the dialog still closes with true.
            if (CacheDados.ListaAbastecimentos != null)
            {
                foreach (AbastecimentoPendente ap in CacheDados.ListaAbastecimentos)
                {
                    if (ap.Id == this.abastecimento.Id)
                    {
                        ap.ValorDescontoAcrescimo = this.ValorDescontoAcrescimo;
                        break;
                    }
                }
            }

            this.DialogResult = true;
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a pending sale the screen is left without values.
            if (this.abastecimento == null) return;

            telaAlteracaoAbastecimentoPendente
                .AtribuirValores(this.abastecimento, this.itemAbastecimento.QuantidadeCalculada);
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Forwards every key press, before the focused control handles it, to the button bar
            // so its shortcut keys work anywhere in the window.
            telaAlteracaoAbastecimentoPendente.BarraBotoesOkCancelar.TratarTeclaAtalho(e);
        }
    }
}
