/*
 * Shows the settlement totals for the selected invoices and customer credits, takes the amount to
 * receive or refund, and hands it back to the caller. The constructor only stores the notes total,
 * the credits total and the edit permission. Window_Loaded then fills the screen, decides whether
 * the operation is a refund and sets isDevolucao. The OK handler relies on that flag to validate
 * the typed amount against the total and the profile rules. On success the amount goes back in Tag
 * with DialogResult true; on cancel Tag holds decimal.MinValue and DialogResult is false.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para InformacoesQuitacao.xaml
    /// </summary>
    public partial class InformacoesQuitacao : BaseWindow
    {
        /// <summary>
        /// Set only in Window_Loaded, when the credits exceed the notes. The OK handler reads it to
        /// pick the zero-amount message and to refuse refunding more than is due.
        /// </summary>
        private bool isDevolucao = false;

		private decimal valorHaveres = decimal.Zero;
		private decimal valorNotas = decimal.Zero;
        /// <summary>
        /// When false, Window_Loaded makes the amount box read-only and unfocusable, shows it in
        /// currency format and puts focus on OK, so the user can only confirm or cancel.
        /// </summary>
        private bool permitirEdicaoValorAPagar = true;

		/// <summary>
		/// Only stores the values and wires the OK and Cancel buttons of the user control. All
		/// text, visibility and colours are set later in Window_Loaded.
		/// </summary>
		public InformacoesQuitacao(decimal _valorHaveres, decimal _valorNotas, bool _permitirEdicaoValorAPagar)
		{
			InitializeComponent();

            // atribuir eventos da usercontrol
            telaInformacoesQuitacao.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_eventoCancelarClick);
            telaInformacoesQuitacao.BarraBotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOKCancelar_eventoOKClick);

			valorHaveres = _valorHaveres;
			valorNotas = _valorNotas;
            permitirEdicaoValorAPagar = _permitirEdicaoValorAPagar;			
		}

		/// <summary>
		/// Parses both boxes and applies the checks in order: zero amount, refund above total, then
		/// the profile rules for paying more or less. Each failing check shows an error and puts
		/// focus back on the amount box.
		/// </summary>
		private void BarraBotoesOKCancelar_eventoOKClick()
		{
            {
				// The currency symbol is stripped, an empty box counts as zero, and the rest is
				// parsed with the current culture. An amount that is not a decimal is
				// rejected with an error message.
				string totalPagarTextBox = ((TextBox)telaInformacoesQuitacao.TextBoxTotalPagar).Text.Replace("R$", "").Trim();
				if (totalPagarTextBox.Length == 0)
					totalPagarTextBox = "0";

				decimal totalPagar = Convert.ToDecimal(totalPagarTextBox);

				string valorPagamentoTextBox = ((TextBox)telaInformacoesQuitacao.TextBoxValorPagamento).Text.Replace("R$", "").Trim();
				if (valorPagamentoTextBox.Length == 0)
					valorPagamentoTextBox = "0";

                decimal valorPagamento;
                if (!decimal.TryParse(valorPagamentoTextBox, out valorPagamento))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor informado não é válido.", TiposMensagem.Erro);
                    FocusHelper.Focus(telaInformacoesQuitacao.TextBoxValorPagamento);
                    return;
                }

				// A zero amount is rejected only when one of the two totals is zero. With both
				// non-zero, for example notes 100 and credits 100, a zero amount passes this
				// check.
				if (valorPagamento == decimal.Zero)
				{
					if (valorHaveres == decimal.Zero || valorNotas == decimal.Zero)
					{
						if (isDevolucao)
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor a devolver não pode ser zero.", TiposMensagem.Erro);
						else
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor a receber não pode ser zero.", TiposMensagem.Erro);

                        FocusHelper.Focus(telaInformacoesQuitacao.TextBoxValorPagamento);

                        return;
					}
				}

                // This branch shows the error but does not return. The method then ends without
                // setting DialogResult, so the dialog stays open.
                if (valorPagamento > totalPagar && isDevolucao)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor da devolução não pode ser maior que o total a devolver.", TiposMensagem.Erro);

                    FocusHelper.Focus(telaInformacoesQuitacao.TextBoxValorPagamento);
                }
                else
                {
                    // verificar regras de perfil caso valor a pagar seja diferente de 0 (zero)
                    if (valorPagamento > totalPagar)
                    {
                        // perfil impede que recebam a mais?
                        string permitirReceberMaisNotas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_RECEBER_MAIS_NOTAS);
                        string diferencaReceberMaisNotas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DIFERENCA_AUMENTAR_VALOR_RECEBER_NOTAS);

                        // Blocks when receiving more is set to "n" and the amount exceeds the total
                        // by more than the allowed difference; for example, with a difference of
                        // "5", 106 on a total of 100 is refused and 105 passes.
                        if (valorPagamento - totalPagar > (decimal)Util.ToDouble(diferencaReceberMaisNotas) && // ultrapassou o ±valor limite?
                            permitirReceberMaisNotas == "n")
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido receber um valor maior que o total dos documentos selecionados.", TiposMensagem.Erro);

                            FocusHelper.Focus(telaInformacoesQuitacao.TextBoxValorPagamento);

                            return;
                        }
                    }

                    // Same rule for paying less: blocked when the profile is "n" and the amount
                    // falls short of the total by more than the allowed difference.
                    if (valorPagamento < totalPagar)
                    {
                        // perfil impede que recebam a menor?
                        string permitirReceberMenorNotas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_RECEBER_MENOR_NOTAS);
                        string diferencaReceberMenorNotas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DIFERENCIA_REDUZIR_VALOR_RECEBER_NOTAS);

                        if (permitirReceberMenorNotas == "n" && // configurou para NÃO permitir receber menor que o valor dos documentos selecionados?
                            totalPagar - valorPagamento > (decimal)Util.ToDouble(diferencaReceberMenorNotas))  // ultrapassou o ±valor limite?
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido receber um valor menor que o total dos documentos selecionados.", TiposMensagem.Erro);
                            FocusHelper.Focus(telaInformacoesQuitacao.TextBoxValorPagamento);

                            return;
                        }
                    }

                    // The caller reads the accepted amount from Tag as a boxed decimal. Setting
                    // DialogResult to true closes a window opened with ShowDialog.
                    Tag = valorPagamento;

                    this.DialogResult = true;
				}
			}
		}

		private void BarraBotoesOKCancelar_eventoCancelarClick()
		{
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Interrogacao))
                return;

            // decimal.MinValue marks a cancelled dialog, because no valid amount can take that
            // value. The sentinel is set only after the user confirms the cancel question.
            Tag = decimal.MinValue;

            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
			if (valorNotas > decimal.Zero)
			{
				((TextBox)telaInformacoesQuitacao.TextBoxTotalNotas).Text = valorNotas.ToString("c");
				telaInformacoesQuitacao.StackPanelValorNotas.Visibility = Visibility.Visible;
			}
			else
			{
				((TextBox)telaInformacoesQuitacao.TextBoxTotalNotas).Text = string.Empty;
				telaInformacoesQuitacao.StackPanelValorNotas.Visibility = Visibility.Collapsed;
			}

			if (valorHaveres > decimal.Zero)
			{
				((TextBox)telaInformacoesQuitacao.TextBoxTotalHaver).Text = valorHaveres.ToString("c");
				telaInformacoesQuitacao.StackPanelValorHaveres.Visibility = Visibility.Visible;
			}
			else
			{
				((TextBox)telaInformacoesQuitacao.TextBoxTotalHaver).Text = string.Empty;
				telaInformacoesQuitacao.StackPanelValorHaveres.Visibility = Visibility.Collapsed;
			}

			// Worked example: notes 100 and credits 150 give -50. The labels switch to refund
			// wording, the total becomes 50, and isDevolucao is set. With notes 150 and credits
			// 100 the total is 50 to receive.
			decimal totalPagar = valorNotas - valorHaveres;
			if (totalPagar < decimal.Zero)
			{
				telaInformacoesQuitacao.TextBlockPagtoDevolucao.Text = "Valor da devolução";
				telaInformacoesQuitacao.TextBlockPagtoRecebimento.Text = "Total a devolver";
				
                totalPagar *= -1;
				isDevolucao = true;
			}
			else
			{
				telaInformacoesQuitacao.TextBlockPagtoDevolucao.Text = "Valor do recebimento";
				telaInformacoesQuitacao.TextBlockPagtoRecebimento.Text = "Total a receber";
			}

			// The net row is shown only when both notes and credits are present; with just one of
			// them the total already matches its own line.
			if (valorNotas > decimal.Zero &&
				valorHaveres > decimal.Zero)
				telaInformacoesQuitacao.StackPanelValorAPagarReceber.Visibility = Visibility.Visible;
			else
				telaInformacoesQuitacao.StackPanelValorAPagarReceber.Visibility = Visibility.Collapsed;

			((TextBox)telaInformacoesQuitacao.TextBoxTotalPagar).Text = totalPagar.ToString("c");
            
			// The editable box gets plain "0.00" text so the user edits a bare number. The
			// read-only box gets currency text, which the OK handler strips back to a number
			// before parsing.
			if (permitirEdicaoValorAPagar)
				((TextBox)telaInformacoesQuitacao.TextBoxValorPagamento).Text = totalPagar.ToString("0.00");
			else
				((TextBox)telaInformacoesQuitacao.TextBoxValorPagamento).Text = totalPagar.ToString("c");

            ((TextBox)telaInformacoesQuitacao.TextBoxValorPagamento).IsReadOnly = !permitirEdicaoValorAPagar;
            ((TextBox)telaInformacoesQuitacao.TextBoxValorPagamento).Focusable = permitirEdicaoValorAPagar;

			if (isDevolucao)
			{
				telaInformacoesQuitacao.TextBoxValorPagamento.Foreground = System.Windows.Media.Brushes.Red;
				telaInformacoesQuitacao.TextBoxTotalPagar.Foreground = System.Windows.Media.Brushes.Red;
			}
			else
			{
				telaInformacoesQuitacao.TextBoxValorPagamento.Foreground = System.Windows.Media.Brushes.Blue;
				telaInformacoesQuitacao.TextBoxTotalPagar.Foreground = System.Windows.Media.Brushes.Blue;
            }

            // se valor não está habilitado, deixar usuário confirmar ou cancelar a janela
            if (permitirEdicaoValorAPagar)
            {
                // só deixa estilo do label para valor habilitado
                telaInformacoesQuitacao.TextBlockPagtoDevolucao.Text += " (R$)";
            }
            else
            {
                // Focus goes to OK because the amount box is unfocusable in this mode.
                telaInformacoesQuitacao.BarraBotoesOKCancelar.ButtonOKSetFocus();
            }
        }

        /// <summary>
        /// Interceptar teclas de atalho para cada janela
        /// </summary>
        /// <param name="sender">sender da KeyDown</param>
        /// <param name="e">evento da KeyDown</param>
        private void InformacoesQuitacao_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Passar teclas de atalho para usercontrol dos botões
            telaInformacoesQuitacao.BarraBotoesOKCancelar.TratarTeclaAtalho(e);
        }
    }
}
