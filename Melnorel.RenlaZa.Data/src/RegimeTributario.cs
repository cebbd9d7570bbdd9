/*
 * Records the tax regime for a year, keeps it both as an enum and as a short mirror of that enum,
 * and compares and hashes instances by their simple values.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RegimeTributario
    {
        public virtual int Id { get; set; }
        public virtual int Ano { get; set; }
        public virtual RegimesTributarios TipoRegimeTributario { get; set; }
        /// <summary>
        /// The enum is not a primitive type, so Equals and GetHashCode see only this short. Its
        /// setter casts any short without checking that the enum defines it.
        /// </summary>
        public virtual short TipoRegimeTributarioNumerico { get { return (short)TipoRegimeTributario; } set { TipoRegimeTributario = (RegimesTributarios)value; } }

        /// <summary>
        /// Equal when the runtime type is the same and Id, Ano and the regime number all match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            { return true; }

            if ((obj == null) || (obj.GetType() != GetType()))
            { return false; }

            PropertyInfo[] propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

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
            // Sorted by name, the values are Ano, Id and TipoRegimeTributarioNumerico. Ano 1, Id 2
            // and regime 3 would give "1|2|3|", which is then hashed.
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
