/*
 * Describes a payment condition: description, post-dating days, number of installments, interval
 * between them, a flag for the first installment and a type held as an enum with a short-valued
 * mirror. The OuNulo getters turn zero or negative counts into null, or into false for the flag,
 * so callers receive an absent value instead of zero. Equality and hash use reflection over the
 * primitive and string properties. The enum and every nullable getter are skipped, so the type
 * takes part only through TipoCondicaoPagamentoNumerico.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class CondicaoPagamento
    {
        public virtual int Id { get; set; }
        public virtual String Descricao { get; set; }
        public virtual short DiasPreDatado { get; set; }

        public virtual short NumeroParcelas { get; set; }

        public virtual short IntervaloDiasEntreParcelas { get; set; }

        public virtual bool PrimeiraParcelaAVista { get; set; }

        public virtual TiposCondicaoPagamento TipoCondicaoPagamento { get; set; }

        /// <summary>
        /// A short view of the same field. The setter casts without checking, so a number with no
        /// matching TiposCondicaoPagamento member is stored as is.
        /// </summary>
        public virtual short TipoCondicaoPagamentoNumerico
        {
            get { return (short)this.TipoCondicaoPagamento; }
            set { this.TipoCondicaoPagamento = (TiposCondicaoPagamento)value; }
        }

        /// <summary>
        /// Propriedade calculada que retorna os dias de calculo de credito/debito como nulo caso ele esteja zerado ou nulo.
        /// </summary>
        public virtual int? DiasPreDatadoOuNulo
        {
            get
            {
                // Negative values return null as well as zero: 30 gives 30, while 0 or -1 gives
                // null.
                if (this.DiasPreDatado <= 0)
                    return null;
                return this.DiasPreDatado;
            }

        }

        /// <summary>
        /// Propriedade calculada que retorna o numero de parcelas como nulo caso ele esteja zerado ou nulo.
        /// </summary>
        public virtual int? NumeroParcelasOuNulo
        {
            get
            {
                // The same rule applies to NumeroParcelas: 3 gives 3, and 0 or any negative gives
                // null.
                if (this.NumeroParcelas <= 0)
                    return null;
                return this.NumeroParcelas;
            }

        }

        /// <summary>
        /// Propriedade calculada que retorna o intervalo de dias como nulo caso ele esteja zerado ou nulo.
        /// </summary>
        public virtual int? IntervaloDiasEntreParcelasOuNulo
        {
            get
            {
                // For example, 30 gives 30, and 0 gives null.
                if (IntervaloDiasEntreParcelas <= 0)
                    return null;

                return IntervaloDiasEntreParcelas;
            }
        }

        /// <summary>
        /// Propriedade calculada que retorna a primeira parcela a vista como falso caso o numero de parcelas esteja zerado
        /// </summary>
        public virtual bool? PrimeiraParcelaAVistaOuNulo
        {
            get
            {
                // Negative counts are treated like zero. The getter can never yield null, despite
                // its nullable type.
                if (this.NumeroParcelas <= 0)
                    return false;

                return PrimeiraParcelaAVista;
            }
        }

        #region Metodos padrao

        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // Runtime types must match exactly, so a derived-type instance never equals an
            // instance of this type.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Compares Id, Descricao, DiasPreDatado, NumeroParcelas, IntervaloDiasEntreParcelas,
            // PrimeiraParcelaAVista and TipoCondicaoPagamentoNumerico. TipoCondicaoPagamento is an
            // enum and the four OuNulo getters are nullable, so none of them pass this filter.
            foreach (var property in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object ownValue = property.GetValue(this, null);
                object otherValue = property.GetValue(obj, null);

                // Short and bool values box and compare by value. Only Descricao can be null here.
                if (ownValue != null && otherValue != null)
                {
                    if (!ownValue.Equals(otherValue))
                        return false;

                    continue;
                }

                if ((ownValue == null && otherValue != null) || (ownValue != null && otherValue == null))
                {
                    return false;
                }
            }

            return true;
        }
        #endregion

        public override int GetHashCode()
        {
            // Sorted by name: Descricao, DiasPreDatado, Id, IntervaloDiasEntreParcelas,
            // NumeroParcelas, PrimeiraParcelaAVista, TipoCondicaoPagamentoNumerico.
            var properties = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            String format = String.Empty;

            var args = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                // With Descricao "30/60", DiasPreDatado 0 and Id 4, the text starts "30/60|0|4|".
                // A null Descricao leaves an empty slot.
                format += "{" + i + "}|";
                args[i] = property.GetValue(this, null);
                i++;
            }

            return String.Format(format, args).GetHashCode();
        }
    }
}
