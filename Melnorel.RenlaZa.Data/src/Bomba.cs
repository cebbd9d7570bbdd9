/*
 * Describes a fuel pump as a persisted entity, with virtual members for NHibernate proxies. The
 * measurement type is held as the enum TipoMedicao, and TipoMedicaoNumerico mirrors it as a short
 * for the stored column. Equals and GetHashCode both reflect over the public properties of
 * primitive, string, DateTime or TimeSpan type, so both see the same set of values.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class Bomba
    {
        public virtual int Id { get; set; }

        public virtual string NumeroSerie { get; set; }

        public virtual string NomeFabricante { get; set; }

        public virtual string Modelo { get; set; }

        public virtual TiposMedicaoBomba TipoMedicao { get; set; }

        public virtual bool Ativa { get; set; }

        /// <summary>
        /// Both accessors go through TipoMedicao; the setter accepts any short, including numbers
        /// with no named member.
        /// </summary>
        public virtual short TipoMedicaoNumerico
        {
            get => (short)TipoMedicao;
            set => TipoMedicao = (TiposMedicaoBomba)value;
        }

        /// <summary>
        /// Compares Id, NumeroSerie, NomeFabricante, Modelo, Ativa and TipoMedicaoNumerico;
        /// TipoMedicao is an enum and not primitive, so it is compared only through its number.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            // Runtime types must match exactly before any value is read.
            if (obj == null || obj.GetType() != this.GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // Strings compare by value here, so equal serial numbers held in different string
                // instances still match.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                }
                else if (v1 == null && v2 != null || v1 != null && v2 == null)
                {
                        return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Ordering by name fixes the position of each value in the format string.
            var stringFormat = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            var values = new object[stringFormat.Count()];
            int i = 0;
            foreach (var property in stringFormat)
            {
                // Null strings format as empty text; NumeroSerie null and NumeroSerie "" therefore
                // give the same string and the same hash, though Equals treats them as different.
                formatString += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }

            var hash = string.Format(formatString, values).GetHashCode();
            return hash;
        }
    }
}
