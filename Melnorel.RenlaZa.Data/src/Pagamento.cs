/*
 * Represents one payment entry linked to an owner: a sale, a receipt, a settlement (Quitacao), a
 * payment-method exchange or a manual sale entry, with optional cheque, card, credit-note and
 * freight-letter details. Its computed properties look through these owners in fixed orders to
 * report the movement date, the kind of document paid, the ECF counter, the register and the ECF
 * device. Other computed properties read the card details to build receipt texts. Equality and
 * hash codes use the same reflection scheme as Venda, so they evaluate those computed properties
 * too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Members are virtual so that NHibernate can proxy the entity, as with Venda.
    /// </summary>
    public class Pagamento
    {
        public virtual Int32 Id { get; set; }

        public virtual Double Valor { get; set; }

        public virtual Venda Venda { get; set; }

        public virtual VendaLancamentoManual VendaLancamentoManual { get; set; }

        public virtual TrocaFormasPagamento TrocaFormasPagamento { get; set; }

        public virtual DateTime DataMovimentoECF
        {
            get
            {
                // Owners are checked in the order Venda, Quitacao, Receita, TrocaFormasPagamento,
                // VendaLancamentoManual, and the first non-null one supplies the date. A manual
                // sale supplies only the date part of DataEmissao. With no owner,
                // DateTime.MinValue is returned.
                if (this.Venda != null)
                    return this.Venda.DataMovimentoECF;
                if (this.Quitacao != null)
                    return this.Quitacao.DataMovimentoECF;
                if (this.Receita != null)
                    return this.Receita.DataMovimentoECF;
                if (this.TrocaFormasPagamento != null)
                    return this.TrocaFormasPagamento.DataMovimentoECF;
                if (this.VendaLancamentoManual != null)
                    return this.VendaLancamentoManual.DataEmissao.Date;

                return DateTime.MinValue;
            }
            // Assigned values are discarded; the date is always derived from the owner.
            set
            {
                // Nada para fazer, pagamento sempre deve ser da venda
            }
        }

        public virtual TiposDocumentoReferentePagamento TipoDocumentoPago
        {
            get
            {
                // A sale under a fiscal coupon gives ComprovanteVendaECF. Receipts, settlements,
                // exchanges and RPS sales give the non-fiscal voucher. Everything else, including
                // a sale with an NFC-e or with no document, gives NotaFiscal. The coupon check
                // runs first, so an RPS sale holding a CupomFiscal still gets ComprovanteVendaECF.
                if (this.Venda != null && this.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                    return TiposDocumentoReferentePagamento.ComprovanteVendaECF;
                if (this.Receita != null || this.Quitacao != null || this.TrocaFormasPagamento != null || (this.Venda != null && this.Venda.TipoVenda == TiposVenda.VendaRPS))
                    return TiposDocumentoReferentePagamento.ComprovanteOperacoesNaoFiscaisECF;

                return TiposDocumentoReferentePagamento.NotaFiscal;
            }
        }

        public virtual PreConta PreConta { get; set; }

        public virtual Receita Receita { get; set; }

        public virtual Quitacao Quitacao { get; set; }

        public virtual FormaPagamento FormaPagamento { get; set; }

        public virtual Double ValorTroco { get; set; }

        public virtual Int32 IdCondicaoPagamento { get; set; }

        public virtual DetalhePagamentoCheque DetalhePgtoCheques { get; set; }

        public virtual DetalhePagamentoCartao DetalhePgtoCartao { get; set; }

        public virtual DetalhePagamentoNotaPrazo DetalhePgtoNotaPrazo { get; set; }

        public virtual DetalhePagamentoCartaFrete DetalhePgtoCartasFrete { get; set; }

        /// <summary>
        /// Indica quais itens de venda estão vinculados a esse determinado pagamento. Somente preenchido quando tem o cartao fidelidade na venda.
        /// </summary>
        public virtual List<Int32> IDsItensVendaReferentesEstePagamento { get; set; }

        public virtual String AvisoCancelamentoCartao
        {
            get
            {
                // The marker appears only when card details exist and their TEF transaction was
                // undone. Every other payment gets an empty string.
                if (DetalhePgtoCartao == null || !DetalhePgtoCartao.TransacaoTEFDesfeita)
                    return String.Empty;

                return "*** CANCELADO ***";
            }
        }

        public virtual String StatusPgtoQRBeltaro
        {
            get {
                // A dash is returned when there are no card details or no status text.
                if (DetalhePgtoCartao != null && DetalhePgtoCartao.SituacaoPgtoQRBeltaro != null)
                    return DetalhePgtoCartao.SituacaoPgtoQRBeltaro;
                return "-"; 
            }
        }

        public virtual String DescricaoCartao
        {
            get
            {
                if (DetalhePgtoCartao == null || DetalhePgtoCartao.Cartao == null)
                    return String.Empty;

                return DetalhePgtoCartao.Cartao.Descricao;
            }
        }

        public virtual String CodigoAutorizacaoTransacaoCartao
        {
            get
            {
                // A blank or whitespace-only code is returned as an empty string, as is a payment
                // without card details. NSUTransacaoCartao follows the same rule.
                if (DetalhePgtoCartao == null || Util.IsNullOrTrimEmpty(DetalhePgtoCartao.CodigoAutorizacao))
                    return String.Empty;

                return DetalhePgtoCartao.CodigoAutorizacao;
            }
        }

        public virtual String NSUTransacaoCartao
        {
            get
            {
                if (DetalhePgtoCartao == null || Util.IsNullOrTrimEmpty(DetalhePgtoCartao.NSUHost))
                    return String.Empty;

                return DetalhePgtoCartao.NSUHost;
            }
        }

        public virtual String DescricaoCartaoDefinitivo
        {
            get
            {
                // Unlike DescricaoCartao, the description is hidden for an undone TEF transaction
                // unless the definitive card was identified.
                if (DetalhePgtoCartao == null || DetalhePgtoCartao.Cartao == null || (DetalhePgtoCartao.TransacaoTEFDesfeita && !DetalhePgtoCartao.CartaoDefinitivoIdentificado))
                    return String.Empty;

                return DetalhePgtoCartao.Cartao.Descricao;
            }
        }

        public virtual Int32 NumeroCOODocumentoECF
        {
            get
            {
                // Only saved owners (Id above 0) count. They are checked in the order Venda,
                // Receita, Quitacao, TrocaFormasPagamento, which differs from DataMovimentoECF's
                // order. The result is 0 when there is no saved owner. Caixa below uses the same
                // order and returns null instead.
                if (this.Venda != null && this.Venda.Id > 0)
                    return this.Venda.NumeroCOO;
                if (this.Receita != null && this.Receita.Id > 0)
                    return this.Receita.NumeroCOO;
                if (this.Quitacao != null && this.Quitacao.Id > 0)
                    return this.Quitacao.NumeroCOO;
                if (this.TrocaFormasPagamento != null && this.TrocaFormasPagamento.Id > 0)
                    return this.TrocaFormasPagamento.NumeroCOO;

                return 0;
            }
        }

        public virtual Caixa Caixa
        {
            get
            {
                if (this.Venda != null && this.Venda.Id > 0)
                    return this.Venda.Caixa;
                if (this.Receita != null && this.Receita.Id > 0)
                    return this.Receita.Caixa;
                if (this.Quitacao != null && this.Quitacao.Id > 0)
                    return this.Quitacao.Caixa;
                if (this.TrocaFormasPagamento != null && this.TrocaFormasPagamento.Id > 0)
                    return this.TrocaFormasPagamento.Caixa;

                return null;
            }
        }

        public virtual Int32 HashCodePAFECF { get; set; }
        public virtual ECF ECF
        {
            get
            {
                // Each owner must be saved and must also hold a saved ECF. An owner whose ECF is
                // missing or unsaved is passed over and the next owner is tried; null is returned
                // when none qualifies.
                if (this.Venda != null && this.Venda.Id > 0 && this.Venda.ECF != null && this.Venda.ECF.Id > 0)
                    return this.Venda.ECF;

                if (this.Receita != null && this.Receita.Id > 0 && this.Receita.ECF != null && this.Receita.ECF.Id > 0)
                    return this.Receita.ECF;

                if (this.Quitacao != null && this.Quitacao.Id > 0 && this.Quitacao.ECF != null && this.Quitacao.ECF.Id > 0)
                    return this.Quitacao.ECF;

                if (this.TrocaFormasPagamento != null && this.TrocaFormasPagamento.Id > 0 && this.TrocaFormasPagamento.ECF != null && this.TrocaFormasPagamento.ECF.Id > 0)
                    return this.TrocaFormasPagamento.ECF;

                return null;
            }
        }
        public virtual string NumeroDocumento { get; set; }

        /// <summary>
        /// Compara todas propriedades básicas (primitivas e string) da instância atual (this) comparando com o objeto passado por parâmetro.
        /// Caso todas sejam iguais, retorna true.
        /// </summary>
        /// <param name="obj">Entidade a ser comparada com a atual</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires an exact type match, as in Venda.Equals.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            System.Reflection.PropertyInfo[] propriedades = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // Compares the same kinds of properties as Venda.Equals. Here these include computed
            // ones such as DataMovimentoECF, NumeroCOODocumentoECF and the card texts, so a
            // comparison reads the owners and the card details. List, enum and detail properties
            // are skipped.
            foreach (var prop in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor = prop.GetValue(this, null);
                var valorOutro = prop.GetValue(obj, null);

                if (valor != null && valorOutro != null)
                {
                    if (!valor.Equals(valorOutro))
                    {
                        return false;
                    }
                }
                else if ((valor != null && valorOutro == null) || (valor == null && valorOutro != null))
                {
                    return false;
                }
            }

            // The payment method is compared as well, so payments that differ only in method stay distinct.
            if (!Object.Equals(this.FormaPagamento, ((Pagamento)obj).FormaPagamento))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hash Code modificado para objetos do tipo entidade. Para cada propriedade do objeto é anexada ao hash final um catactere "|" - um PIPE.
        /// O hash é feito no final e utilizando string.Format.
        /// Exemplo de hashcode:
        ///
        /// .. = ("{0}|{1}|{2}|{3}", p1.GetValue(this, null), p2.GetValue(this, null), p3.GetValue(this, null), p4.GetValue(this, null)).GetHashCode();
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Same scheme as Venda.GetHashCode. Valor and ValorTroco are part of the hash, so they
            // must not change while the payment is held in a hashed set such as Venda.Pagamentos.
            var propriedadesOrdenadasPorNome = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var formatoHashcode = string.Empty;
            var valoresPropriedades = new Object[propriedadesOrdenadasPorNome.Count()];
            var i = 0;
            foreach (var prop in propriedadesOrdenadasPorNome)
            {
                formatoHashcode += "{" + i + "}|";
                valoresPropriedades[i] = prop.GetValue(this, null);
                i++;
            }
            var resultado = (String.Format(formatoHashcode, valoresPropriedades)).GetHashCode();

            return resultado;


        }
    }
}
