/*
 * Stores one fiscal XML file tied to a ReducaoZ, with its type, reference date, situation,
 * content, SEFAZ response, receipt guid and next query time. Here the enums hold the state and the
 * short properties are cast views of them. The reflective Equals and GetHashCode see only those
 * short views, because enum types are not primitive and are skipped. Comparison covers Id, the two
 * short views, both dates and the three strings, and ReducaoZ is ignored.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ArquivoBlocoXPAFECF
    {
        public virtual int Id { get; set; }

        public virtual Enum.TiposArquivoXmlPAF TipoArquivo { get; set; }
        /// <summary>
        /// Casts go both ways without a check, so any short read back becomes an enum value even if
        /// no member matches it.
        /// </summary>
        public virtual short TipoArquivoNumerico
        {
            get => (short)TipoArquivo;
            set => TipoArquivo = (Enum.TiposArquivoXmlPAF)value;
        }

        public virtual DateTime DataReferencia { get; set; }

        public virtual Data.ReducaoZ ReducaoZ { get; set; }

        public virtual Enum.SituacoesArquivoBlocoXPAFECF Situacao { get; set; }
        public virtual short SituacaoNumerica
        {
            get => (short)Situacao;
            set => Situacao = (Enum.SituacoesArquivoBlocoXPAFECF)value;
        }

        public virtual string Conteudo { get; set; }

        public virtual string RetornoSefaz { get; set; }

        public virtual string GuidRecibo { get; set; }

        public virtual DateTime DataHoraProximaConsulta { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Conteudo is compared in full, so two records whose file content differs by one
            // character are unequal.
            foreach (var property in properties.Cast<PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive
                || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var outro = property.GetValue(obj, null);
                if (value != null && outro != null)
                {
                    if (!value.Equals(outro))
                        return false;
                }
                else if ((value == null && outro != null) || (value != null && outro == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The hash text includes the whole Conteudo string, so the cost of hashing grows with
            // the size of the file.
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            var format = string.Empty;
            var list = new object[properties.Count()];
            var index = 0;
            foreach (var property in properties)
            {
                format += $"{{{index}}}|";
                list[index] = property.GetValue(this, null);
                index++;
            }

            return string.Format(format, list).GetHashCode();
        }
    }
}
