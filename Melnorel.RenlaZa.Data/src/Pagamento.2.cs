/*
 * Represents one payment and derives its fiscal context from whichever document it is linked to: a
 * sale, a settlement, a receipt, a payment-method exchange or a manual sale. The derived getters
 * check those links in fixed orders, so when several are set the first one in each order wins, and
 * the orders differ between getters. The card getters read only the card detail and return an
 * empty string when it is absent. Equality and hashing compare values over the simple-typed public
 * properties, including the derived ones, so they read through the linked documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data {
	public class Pagamento {
		public virtual int Id { get; set; }

		public virtual double Valor { get; set; }

		public virtual Venda Venda { get; set; }
		public virtual VendaLancamentoManual VendaLancamentoManual { get; set; }
		public virtual TrocaFormasPagamento TrocaFormasPagamento { get; set; }

		/// <summary>
		/// Returns the movement date of the first linked document in the order sale, settlement,
		/// receipt, exchange, manual sale, or DateTime.MinValue when none is linked. A manual sale
		/// contributes its emission date with the time removed, so an emission at 14:30 gives that
		/// day at 00:00. The setter discards assignments, so the value is always recomputed.
		/// </summary>
		public virtual DateTime DataMovimentoECF {
			get {
				if (Venda != null) {
					return Venda.DataMovimentoECF;
				}
				if (Quitacao != null) {
					return Quitacao.DataMovimentoECF;
				}
				if (Receita != null) {
					return Receita.DataMovimentoECF;
				}
				if (TrocaFormasPagamento != null) {
					return TrocaFormasPagamento.DataMovimentoECF;
				}
				if (VendaLancamentoManual != null) {
					return VendaLancamentoManual.DataEmissao.Date;
				}
				return DateTime.MinValue;
			}
			set { }
		}

		/// <summary>
		/// The CupomFiscal test on the sale runs first, so such a sale wins even when a settlement
		/// is also linked. Anything unmatched, including a manual sale or no link at all, falls
		/// through to NotaFiscal.
		/// </summary>
		public virtual Enum.TiposDocumentoReferentePagamento TipoDocumentoPago {
			get {
				if (Venda != null && Venda.TipoDocumentoFiscal == Enum.TiposDocumentoFiscal.CupomFiscal) {
					return Enum.TiposDocumentoReferentePagamento.ComprovanteVendaECF;
				}
				if (Receita != null || Quitacao != null || TrocaFormasPagamento != null || (Venda != null && Venda.TipoVenda == Enum.TiposVenda.VendaRPS)) {
					return Enum.TiposDocumentoReferentePagamento.ComprovanteOperacoesNaoFiscaisECF;
				}
				return Enum.TiposDocumentoReferentePagamento.NotaFiscal;
			}
		}

		public virtual Receita Receita { get; set; }
		public virtual Quitacao Quitacao { get; set; }
		public virtual FormaPagamento FormaPagamento { get; set; }
		public virtual double ValorTroco { get; set; }
		public virtual int IdCondicaoPagamento { get; set; }

		public virtual DetalhePagamentoCheque DetalhePgtoCheques { get; set; }
		public virtual DetalhePagamentoCartao DetalhePgtoCartao { get; set; }
		public virtual DetalhePagamentoNotaPrazo DetalhePgtoNotaPrazo { get; set; }
		public virtual DetalhePagamentoCartaFrete DetalhePgtoCartasFrete { get; set; }

		public virtual List<int> IDsItensVendaReferentesEstePagamento { get; set; }

		public virtual string AvisoCancelamentoCartao {
			get {
				if (DetalhePgtoCartao == null || !DetalhePgtoCartao.TransacaoTEFDesfeita) {
					return string.Empty;

				} else {
					return "*** CANCELADO ***";
				}
			}
		}

		public virtual string DescricaoCartao {
			get {
				if (DetalhePgtoCartao == null || DetalhePgtoCartao.Cartao == null) {
					return string.Empty;

				} else {
					return DetalhePgtoCartao.Cartao.Descricao;
				}
			}
		}

		public virtual string CodigoAutorizacaoTransacaoCartao {
			get {
				if (DetalhePgtoCartao == null || Util.IsNullOrTrimEmpty(DetalhePgtoCartao.CodigoAutorizacao)) {
					return string.Empty;

				} else {
					return DetalhePgtoCartao.CodigoAutorizacao;
				}
			}
		}

		public virtual string NSUTransacaoCartao {
			get {
				if (DetalhePgtoCartao == null || Util.IsNullOrTrimEmpty(DetalhePgtoCartao.NSUHost)) {
					return string.Empty;

				} else {
					return DetalhePgtoCartao.NSUHost;
				}
			}
		}

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the description is hidden only when the TEF
		/// transaction was undone and no definitive card was identified. An undone transaction
		/// whose definitive card was identified still shows it.
		/// </summary>
		public virtual string DescricaoCartaoDefinitivo {
			get {
				if (DetalhePgtoCartao == null || DetalhePgtoCartao.Cartao == null || DetalhePgtoCartao.TransacaoTEFDesfeita && !DetalhePgtoCartao.CartaoDefinitivoIdentificado) {
					return string.Empty;

				} else {
					return DetalhePgtoCartao.Cartao.Descricao;
				}
			}
		}

		/// <summary>
		/// Only persisted documents (Id &gt; 0) count here, in the order sale, receipt, settlement,
		/// exchange. The manual sale is never consulted, so a payment linked only to one yields 0;
		/// ECF and Caixa follow the same order.
		/// </summary>
		public virtual int NumeroCOODocumentoECF {
			get {
				if (Venda != null && Venda.Id > 0) {
					return Venda.NumeroCOO;

				} else if (Receita != null && Receita.Id > 0) {
					return Receita.NumeroCOO;

				} else if (Quitacao != null && Quitacao.Id > 0) {
					return Quitacao.NumeroCOO;

				} else if (TrocaFormasPagamento != null && TrocaFormasPagamento.Id > 0) {
					return TrocaFormasPagamento.NumeroCOO;

				} else {
					return 0;
				}
			}
		}

		/// <summary>
		/// Each candidate also needs an ECF with Id &gt; 0. A persisted sale whose ECF is missing
		/// or unsaved is skipped, and the next document is tried.
		/// </summary>
		public virtual ECF ECF {
			get {
				if (Venda != null && Venda.Id > 0 && Venda.ECF != null && Venda.ECF.Id > 0) {
					return Venda.ECF;

				} else if (Receita != null && Receita.Id > 0 && Receita.ECF != null && Receita.ECF.Id > 0) {
					return Receita.ECF;

				} else if (Quitacao != null && Quitacao.Id > 0 && Quitacao.ECF != null && Quitacao.ECF.Id > 0) {
					return Quitacao.ECF;

				} else if (TrocaFormasPagamento != null && TrocaFormasPagamento.Id > 0 && TrocaFormasPagamento.ECF != null && TrocaFormasPagamento.ECF.Id > 0) {
					return TrocaFormasPagamento.ECF;

				} else {
					return null;
				}
			}
		}

		public virtual Caixa Caixa {
			get {
				if (Venda != null && Venda.Id > 0) {
					return Venda.Caixa;

				} else if (Receita != null && Receita.Id > 0) {
					return Receita.Caixa;

				} else if (Quitacao != null && Quitacao.Id > 0) {
					return Quitacao.Caixa;

				} else if (TrocaFormasPagamento != null && TrocaFormasPagamento.Id > 0) {
					return TrocaFormasPagamento.Caixa;

				} else {
					return null;
				}
			}
		}

		public virtual int HashCodePAFECF { get; set; }

		public virtual string NumeroDocumento { get; set; }

		#region Sobrescrita de Métodos
		/// <summary>
		/// Compares only public properties typed as a primitive (double, int, bool), string,
		/// DateTime or TimeSpan. Derived getters such as DataMovimentoECF and NumeroCOODocumentoECF
		/// take part. References, the enum TipoDocumentoPago and the id list are ignored.
		/// </summary>
		public override bool Equals(Object obj) {
			if (this == obj) {
				return true;
			}
			if (obj == null || obj.GetType() != this.GetType()) {
				return false;
			}

			var properties = this.GetType()
				.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));


			foreach (var item in properties) {
				var value1 = item.GetValue(this, null);
				var value2 = item.GetValue(obj, null);

				// A pair that is null on both sides counts as a match; a value that is null on
				// only one side counts as a difference.
				if (value1 != null && value2 != null) {
					if (!value1.Equals(value2)) {
						return false;
					}
				} else {
					if ((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Properties are sorted by name so that placeholders and arguments line up the same way on
		/// every call. If Id = 5 and Valor = 10.5 were the only properties, the text hashed would
		/// be "5|10.5|". Nulls format as empty text, and numbers are formatted with the current
		/// culture.
		/// </summary>
		public override int GetHashCode() {
			var properties = this.GetType()
				  .GetProperties(BindingFlags.Instance | BindingFlags.Public)
				  .Cast<PropertyInfo>()
				  .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
				  .OrderBy(p => p.Name);

			string items = string.Empty;
			object[] objArray = new object[properties.Count()];
			int i = 0;
			foreach (var item in properties) {
				items += "{" + i.ToString() + "}|";
				objArray[i] = item.GetValue(this, null);
				i++;
			}

			return string.Format(items, objArray).GetHashCode();
		}
		#endregion
	}
}
