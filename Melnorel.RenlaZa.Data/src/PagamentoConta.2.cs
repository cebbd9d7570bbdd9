/*
 * Holds a bill payment made through a banking correspondent and compares instances by value
 * through reflection. Equals and GetHashCode read the public primitive, string, DateTime and
 * TimeSpan properties. The three enum values enter only through their short mirrors, and the
 * Receita reference never takes part. Every method call rebuilds the property list by reflection.
 */
namespace Melnorel.RenlaZa.Data
{
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Linq;

    public class PagamentoConta
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual Receita Receita { get; set; }

        public virtual TipoOperacaoCorrespondenteBancario TipoOperacao { get; set; }
        /// <summary>
        /// Reads and writes TipoOperacao as a short, without checking that the number is a defined
        /// member.
        /// </summary>
        public virtual short TipoOperacaoNumerico
        {
            get { return (short)TipoOperacao; }
            set { TipoOperacao = (TipoOperacaoCorrespondenteBancario)value; }
        }
        public virtual TipoDocumentoPagamentoConta TipoDocumento { get; set; }
        /// <summary>
        /// Short mirror of TipoDocumento, which is the form compared by Equals and GetHashCode.
        /// </summary>
        public virtual short TipoDocumentoNumerico
        {
            get { return (short)TipoDocumento; }
            set { TipoDocumento = (TipoDocumentoPagamentoConta)value; }
        }
        public virtual string CodigoBarra { get; set; }
        public virtual DateTime DataVencimento { get; set; }
        public virtual DateTime DataContabilPagamento { get; set; }
        /// <summary>
        /// A plain DateTime, so it always holds a value and always takes part in equality, even for
        /// a payment with no reversal.
        /// </summary>
        public virtual DateTime DataEstorno { get; set; }
        /// <summary>
        /// These four doubles are compared exactly by Equals, so any rounding difference makes two
        /// payments unequal.
        /// </summary>
        public virtual double ValorOriginal { get; set; }
        public virtual double ValorDesconto { get; set; }
        public virtual double ValorAcrescimo { get; set; }
        public virtual double ValorPago { get; set; }
        public virtual SituacaoPagamentoConta Situacao { get; set; }

        /// <summary>
        /// Short mirror of Situacao, and the only form in which the payment situation affects
        /// equality.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)Situacao; }
            set { Situacao = (SituacaoPagamentoConta)value; }
        }
        public virtual string NSUTransacao { get; set; }
        public virtual string NSUTransacaoOriginal { get; set; }
        public virtual string NSUCorrespondenteBancario { get; set; }
        public virtual string NSUCorrespondenteBancarioOriginal { get; set; }
        public virtual string NumeroDocumentoParaEstorno { get; set; }
        #endregion

        #region Métodos

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type before any property is compared.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (System.Reflection.PropertyInfo info in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valOriginal = info.GetValue(this, null);
                var valComp = info.GetValue(obj, null);

                // Only the strings, such as the NSU fields or CodigoBarra, can be null here. Two
                // nulls count as equal.
                if (valOriginal != null && valComp != null)
                {
                    if (!valOriginal.Equals(valComp))
                        return false;
                }
                else if ((valOriginal == null && valComp != null) ||
                         (valOriginal != null && valComp == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Same filter as Equals, sorted by name so positions in the format stay stable between
            // calls.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Cast<System.Reflection.PropertyInfo>()
            .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
            .OrderBy(p => p.Name);


            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                // Each included property adds a placeholder, giving "{0}|{1}|…" with one slot per
                // property. A null NSU formats as empty text.
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // Dates and doubles format by the current culture before the resulting text is hashed.
            return string.Format(propsFormat, propsValues).GetHashCode();

        }

        #endregion
    }
}
