/*
 * Holds the checkout-closing steps of the static PDV class, which all share its static state: the
 * current sale, the other operation kinds and each payment provider's transaction set. A loss or
 * own-use record is attached to its sale and queued as an insert command in a list the caller
 * owns. A failed card or QR payment either cancels the active operation's payments or closes and
 * clears that provider's transaction set, depending on how many transactions the set holds.
 * Payments are sent to the fiscal printer, the drawer opens by profile rules, and the automatic
 * finish runs through the fuller FinalizarOperacao overloads.
 */
using System;
using System.Collections.Generic;

using NHibernate;
using NHibernate.Criterion;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using System.Windows;
using Melnorel.RenlaZa.SAT;

namespace Melnorel.RenlaZa.Business
{
	public static partial class PDV
	{
		internal static void FinalizarOperacaoPerdaConsumoProprio(Data.Venda venda
			, ref List<ComandoBD> comandosBD)
		{
			// Reuses the pending record if there is one, so repeated calls queue the same instance
			// again.
			PerdaConsumoProprioAtual = PerdaConsumoProprioAtual ?? new PerdaConsumoProprio();

			PerdaConsumoProprioAtual.Situacao = Data.Enum.SituacoesVenda.Finalizada;

			PerdaConsumoProprioAtual.RegistroVendaRespectivo = venda;

			// The insert is only added to comandosBD and is not executed here.
			comandosBD.Add(new ComandoBD(PerdaConsumoProprioAtual, TipoComandoBD.Incluir));
		}

		#region Métodos

		private static void tratarFalhaPagamentoSiTef()
		{
			// With more than one transaction, payments are cancelled on the first active operation
			// in this order: started sale, revenue, settlement, payment-method exchange. If none
			// matches, nothing happens and the set stays. With zero or one transaction, the set is
			// finalized with false and the field becomes null. VendaAtual is read first, so it
			// must not be null.
			if (ConjuntoTransacoesCliSiTef.Transacoes.Count > 1)
			{
				if (VendaAtual.Iniciada)
					Venda.CancelarPagamentos(VendaAtual);
				else if (ReceitaAtual != null)
					CancelarPagamentos(ReceitaAtual);
				else if (QuitacaoAtual != null)
					CancelarPagamentos(QuitacaoAtual);
				else if (TrocaFormasPgtoAtual != null)
					CancelarPagamentos(TrocaFormasPgtoAtual);
			}
			else
			{
				TEF.FinalizarConjuntoTransacoesSiTef(ConjuntoTransacoesCliSiTef, false);

				ConjuntoTransacoesCliSiTef = null;
			}
		}
		private static void tratarFalhaPagamentoAuttar()
		{
			// Same rule as the SiTef handler, applied to the Auttar set.
			if (ConjuntoTransacoesAuttar.Transacoes.Count > 1)
			{
				if (VendaAtual.Iniciada)
					Venda.CancelarPagamentos(VendaAtual);
				else if (ReceitaAtual != null)
					CancelarPagamentos(ReceitaAtual);
				else if (QuitacaoAtual != null)
					CancelarPagamentos(QuitacaoAtual);
				else if (TrocaFormasPgtoAtual != null)
					CancelarPagamentos(TrocaFormasPgtoAtual);
			}
			else
			{
				TEF.FinalizarConjuntoTransacoesAuttar(ConjuntoTransacoesAuttar, false);

				ConjuntoTransacoesAuttar = null;
			}
		}
		private static void tratarFalhaPagamentoDTEF()
		{
			// Same rule as the SiTef handler, applied to the DTEF set.
			if (ConjuntoTransacoesDTEF.Transacoes.Count > 1)
			{
				if (VendaAtual.Iniciada)
					Venda.CancelarPagamentos(VendaAtual);
				else if (ReceitaAtual != null)
					CancelarPagamentos(ReceitaAtual);
				else if (QuitacaoAtual != null)
					CancelarPagamentos(QuitacaoAtual);
				else if (TrocaFormasPgtoAtual != null)
					CancelarPagamentos(TrocaFormasPgtoAtual);
			}
			else
			{
				TEF.FinalizarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, false);

				ConjuntoTransacoesDTEF = null;
			}
		}
		private static void tratarFalhaPagamentoQRBeltaro()
		{
			if (ConjuntoTransacoesQRBeltaro.Transacoes.Count > 1)
			{
				if (VendaAtual.Iniciada)
					Venda.CancelarPagamentos(VendaAtual);
				else if (ReceitaAtual != null)
					CancelarPagamentos(ReceitaAtual);
				else if (QuitacaoAtual != null)
					CancelarPagamentos(QuitacaoAtual);
				else if (TrocaFormasPgtoAtual != null)
					CancelarPagamentos(TrocaFormasPgtoAtual);
			}
			else
			{
				// The QR set is finalized under the current sale's Guid even when another
				// operation kind failed, so VendaAtual must be set here too.
				QrBeltaro.FinalizarConjuntoTransacoesQRBeltaro(VendaAtual.Guid.ToString(), ConjuntoTransacoesQRBeltaro, false);

				ConjuntoTransacoesQRBeltaro = null;
			}
		}
		private static bool efetivarPagamentoECF(Data.FormaPagamento formaPgto, double valor)
		{
			// Training sales never reach the printer and count as paid.
			if (VendaAtual.TipoVenda == Data.Enum.TiposVenda.Treinamento) return true;

			InformacaoPagamento acaoPagamento = new InformacaoPagamento()
			{
				IdentificacaoFormaPagamento = formaPgto.DescricaoECF,
				Valor = valor
			};

			// Cheque payments carry an extra printed line saying the coupon is not a receipt.
			if (formaPgto.Classe == Data.Enum.ClassesFormaPagamento.Cheque)
				acaoPagamento.InformacaoAdicional = "NAO VALE COMO RECIBO";

			// The full printer reply stays in the shared retornoECF field for callers, and only
			// its success flag is returned.
			retornoECF = ControleECF.Realizar(acaoPagamento, true);

			return retornoECF.SucessoComando;
		}

		private static bool tratarAberturaGaveta(double valorTroco, List<Data.Pagamento> pagamentosOperacao)
		{
			#region Acionar gaveta 

			bool sucessoComandoGaveta = false;

			// Returns true only when the drawer is already open or a drawer command succeeds. With
			// no drawer configured it returns false.
			if (Sistema.UtilizaGaveta)
			{
				sucessoComandoGaveta = verificarGavetaAberta();

				if (!sucessoComandoGaveta)
				{
					bool executarComando = true;

					// With no change due and the profile set to "n", the drawer opens only if some
					// payment has a class other than TEFDebito or TEFCredito. For example, a
					// single TEFCredito payment of 50 with change 0 sends no command and returns
					// false, while adding a payment of any other class sends the command.
					if ((valorTroco <= 0) && LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.AcionarGavetaDeDinheiroQuitacaoDocumentosApenasSeForDinheiro) == "n")
					{
						bool existePagtoNaoTEF = false;

						foreach (Data.Pagamento pagtoTotal in pagamentosOperacao)
						{
							if (pagtoTotal.FormaPagamento.Classe != Data.Enum.ClassesFormaPagamento.TEFDebito &&
								pagtoTotal.FormaPagamento.Classe != Data.Enum.ClassesFormaPagamento.TEFCredito)
							{
								existePagtoNaoTEF = true;
								break;
							}
						}

						if (!existePagtoNaoTEF) executarComando = false;
					}

					if (executarComando)
					{
						RetornoFuncaoGaveta retorno = gaveta.Acionar();

						sucessoComandoGaveta = retorno.Sucesso;
					}
				}
			}

			return sucessoComandoGaveta;

			#endregion Acionar gaveta
		}

		public static bool FinalizarVendaCupomAutomatico()
		{
			return FinalizarVendaCupomAutomatico(true);
		}

		public static bool FinalizarVendaCupomAutomatico(bool limparSessao)
		{
			bool indicador = false;

			// All three ref arguments alias this one local, so anything the callee writes to any
			// of them lands in the same variable, and the value is then discarded.
			bool retorno = FinalizarOperacao(ref indicador, ref indicador, ref indicador, limparSessao);

			// Unlocks the keyboard and mouse after finishing, whether or not it succeeded.
			if (Sistema.TecladoMouseTravados)
				Sistema.TravarTecladoMouse(false);

			return retorno;
		}

		public static bool FinalizarOperacao(ref bool subtotalizouCupom, ref bool ocorreuFalha, ref bool retornarCaixaLivreMesmoEmCasoDeErro)
		{
			string chaveAcesso;
			// The access key output is dropped. The two shorter overloads differ only in clearing
			// the session, which is true by default.
			return FinalizarOperacao(ref subtotalizouCupom, ref ocorreuFalha, ref retornarCaixaLivreMesmoEmCasoDeErro, true, out chaveAcesso);
		}

		public static bool FinalizarOperacao(ref bool subtotalizouCupom, ref bool ocorreuFalha, ref bool retornarCaixaLivreMesmoEmCasoDeErro, bool limparSessao)
		{
			string chaveAcesso;
			return FinalizarOperacao(ref subtotalizouCupom, ref ocorreuFalha, ref retornarCaixaLivreMesmoEmCasoDeErro, limparSessao, out chaveAcesso);
		}
		#endregion Métodos

	}
}
