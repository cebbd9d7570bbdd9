/*
 * Builds the pre-sale output for the terminal: a warning notice for a sale that did not go
 * through, and the receipt text for a pending fueling. The receipt method writes fixed lines, then
 * asks AplicarDescontoAcrescimoClienteEspecial whether the customer's document earns an
 * adjustment; if so it prints subtotal, adjustment and the adjusted total. It returns an anonymous
 * object with the text and the same total as a 12-digit string for the payment transaction.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        #region Vendas

        #region Auxiliares

        private string obterMensagemPreVendaNaoFinalizada(string detalhe)
        {
            string mensagemVendaNaoFinalizada =
                "...A T E N Ç Ã O...\nVenda NÃO realizada";
            // The detail goes on its own line only when it has non-blank text; otherwise the
            // notice is just the two fixed lines.
            if (!detalhe.IsNullOrTrimEmpty())
                mensagemVendaNaoFinalizada +=
                    "\n" + detalhe;
            return mensagemVendaNaoFinalizada;
        }

        #region Impressoes

        #region Pré-venda

        private object obterDetalhesAbastecimento(AbastecimentoPendente abastecimento, string cpfCnpjCliente)
        {
            var detalhes = new StringBuilder();
            double descontoAcrescimo = 0;
            double valorAbastecimentoSemDesconto = 0;
            TiposDescontoAcrescimo tipoDescontoAcrescimo = default;
            double valorAbastecimento = abastecimento.ValorTotal;

            detalhes.AppendLine(abastecimento.Descricao.SubstringEx(19));
            detalhes.AppendLine(string.Format("Bico.: {0}", abastecimento.Bico.Id));
            detalhes.AppendLine(string.Format("Preço: R$ {0}", abastecimento.PrecoUnitario.ToString("0.000")));
            detalhes.AppendLine(string.Format("Qtde.: {0} {1}", abastecimento.Quantidade.ToString("0.000"), abastecimento.SiglaUnidadeMedida));

            // The bool result decides whether an adjustment applies; the out values carry its
            // signed amount and its type.
            var possuiDescontoAcrescimo = AplicarDescontoAcrescimoClienteEspecial(cpfCnpjCliente, abastecimento,
				out descontoAcrescimo, out tipoDescontoAcrescimo, out valorAbastecimentoSemDesconto);

			if (possuiDescontoAcrescimo)
            {
                detalhes.AppendLine(string.Format("Subtotal: R$ {0}", valorAbastecimento.ToString("0.00")));

                if (TiposDescontoAcrescimo.Desconto == tipoDescontoAcrescimo)
                {
					// A discount arrives as a negative amount and is negated only for display,
					// while the signed value is what gets added to the total below: subtotal
					// 100.00 with -5.00 prints Desconto 5.00 and Total 95.00.
					var valorDescontoAcrescimo = descontoAcrescimo * (-1);
					detalhes.AppendLine(string.Format("Desconto: R$ {0}", valorDescontoAcrescimo.ToString("0.00")));
				}
				else if (TiposDescontoAcrescimo.Acrescimo == tipoDescontoAcrescimo)
					detalhes.AppendLine(string.Format("Acréscimo: R$ {0}", descontoAcrescimo.ToString("0.00")));

                valorAbastecimento = valorAbastecimento + descontoAcrescimo;
                detalhes.AppendLine(string.Format("Total: R$ {0}", valorAbastecimento.ToString("0.00")));
            }
            else
            {
                detalhes.AppendLine(string.Format("Total: R$ {0}", valorAbastecimento.ToString("0.00")));
            }

			// The attendant line is printed only when an employee with a positive Id is linked.
			if (abastecimento.Funcionario != null && abastecimento.Funcionario.Id > 0)
                detalhes.AppendLine(string.Format("Atend: {0}", abastecimento.NomeAtendente));

            return new
            {
                detalheAbastecimento = detalhes.ToString(),
                valorTransacao = valorAbastecimento.ToString("0.00").Replace(",", "").Replace(".", "")
                                                                          .PadLeft(12, '0')
            };
        }

        #endregion
        #endregion Impressoes

        #endregion Auxiliares
        #endregion Vendas
    }
}
