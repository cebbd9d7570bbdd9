/*
 * Describes a kind of cash-register movement, holding its financial nature as an enum that is also
 * exposed as a short for storage and as a one-letter code for display. Equality and hashing work
 * by reflection over the public properties whose type is primitive, string, DateTime or TimeSpan.
 * That set skips the enum itself but includes its short mirror, the derived letter, Id, Descricao
 * and Utilizado. Both methods read the same property set, so two instances that compare equal also
 * format to the same hash text.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TipoModalidadeCaixa
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual String Descricao
        {
            get;
            set;
        }

        public virtual NaturezasFinanceiras NaturezaFinanceira
        {
            get;
            set;
        }

        /// <summary>
        /// Reads and writes the same NaturezaFinanceira value; the cast in the setter does not
        /// check that the short names a defined member, so any short is accepted.
        /// </summary>
        public virtual short NaturezaFinanceiraNumerica
        {
            get
            {
                return (short)this.NaturezaFinanceira;
            }
            set
            {
                this.NaturezaFinanceira = (NaturezasFinanceiras)value;
            }
        }

        public virtual Boolean Utilizado
        {
            get;
            set;
        }

        public virtual String DescricaoNatureza
        {
            get
            {
                // Only CREDITO gives "C"; every other nature, including undefined numeric values,
                // gives "D".
                return (this.NaturezaFinanceira == NaturezasFinanceiras.Credito) ? "C" : "D";
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if ((obj == null) ||
                (obj.GetType() != this.GetType()))
            {
                return false;
            }

            // Both objects have the same runtime type by now, so each property read from this also
            // exists on obj.
            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                    {
                        return false;
                    }
                }
                else if ((v1 == null && v2 != null) ||
                         (v1 != null && v2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Names sort as Descricao, DescricaoNatureza, Id, NaturezaFinanceiraNumerica,
            // Utilizado. With Descricao "A", a debit nature stored as n, Id 3 and Utilizado false,
            // the hashed text is "A|D|3|n|False|", and a null Descricao formats as empty.
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                              .Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)).
                                     OrderBy(p => p.Name);
            string formatPipes = string.Empty;
            object[] values = new object[props.Count()];
            int i = 0;

            foreach (PropertyInfo prop in props)
            {
                formatPipes += "{" + i + "}" + "|";
                values[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }
    }
}
