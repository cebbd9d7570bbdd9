/*
 * Holds a card network's Id and description, shows the description as its text, and compares and
 * hashes by those two values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RedeAdministradoraCartao
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Returns null when Descricao is unset.
        /// </summary>
        public override string ToString()
        {
            return Descricao;
        }

        /// <summary>
        /// Two networks are equal when they have the same runtime type, the same Id and the same
        /// Descricao. A null Descricao equals only another null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            { return true; }

            if ((obj == null) || (obj.GetType() != GetType()))
            { return false; }

            PropertyInfo[] propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Both properties pass this filter, being an int and a string.
            foreach (PropertyInfo propriedade in propriedades.Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorEsta = propriedade.GetValue(this, null);
                object valorOutro = propriedade.GetValue(obj, null);

                if (valorEsta != null && valorOutro != null)
                {
                    if (!valorEsta.Equals(valorOutro))
                    {
                        return false;
                    }
                }
                else if ((valorEsta == null && valorOutro != null) || (valorEsta != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name gives the format "{0}|{1}|". With Id 3 and Descricao "Rede A" the
            // string is "Rede A|3|", and its hash is returned. A null Descricao formats as empty
            // and gives "|3|", the same as an empty description.
            IEnumerable<PropertyInfo> propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string format = string.Empty;
            object[] values = new object[propriedades.Count()];

            int i = 0;
            foreach (PropertyInfo propriedade in propriedades)
            {
                format += "{" + i + "}|";
                values[i] = propriedade.GetValue(this, null);
                i++;
            }

            int hash = String.Format(format, values).GetHashCode();

            return hash;
        }
    }
}
