/*
 * Stores the counters, dates and type of an ECF document for one ECF. Equality and hashing are
 * computed by reflection over properties typed primitive, string, DateTime or TimeSpan. Tipo is
 * compared through its short mirror TipoNumerico, and the ECF reference is not compared.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DocumentoECF
    {
        public DocumentoECF()
        {
        }

        public virtual int Id { get; set; }
        public virtual Melnorel.RenlaZa.Data.Enum.TiposDocumentoECF Tipo { get; set; }
        /// <summary>
        /// Short mirror of Tipo; the setter accepts any short without checking that it is a defined
        /// TiposDocumentoECF. Enums are not primitive, so Equals and GetHashCode see this property,
        /// not Tipo.
        /// </summary>
        public virtual short TipoNumerico
        {
            get { return (short)Tipo; }
            set { Tipo = (Melnorel.RenlaZa.Data.Enum.TiposDocumentoECF)value; }
        }
        public virtual int ContadorOrdemOperacao { get; set; }
        public virtual int ContadorRelatorioGerencial { get; set; }
        public virtual int ContadorEspecificoRelatorioGerencial { get; set; }
        public virtual int ContadorOperacaoNaoFiscal { get; set; }
        public virtual int ContadorComprovanteCreditoDebito { get; set; }
        public virtual ECF ECF { get; set; }
        public virtual DateTime DataMovimentoECF { get; set; }
        public virtual DateTime DataHoraEncerramentoDocumento { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Compares the five counters, both dates, HashCodePAFECF, Id and TipoNumerico.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The ten compared names sort from ContadorComprovanteCreditoDebito to TipoNumerico,
        /// giving slots {0} to {9}. HashCodePAFECF is a stored property and enters here only as one
        /// formatted value.
        /// </summary>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var hash = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var prop in props)
            {
                hash += "{" + i + "}|";
                values[i++] = prop.GetValue(this, null);
            }

            return string.Format(hash, values).GetHashCode();
        }

    }
}
