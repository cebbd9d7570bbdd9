/*
 * Holds the PIS and COFINS rates for a period, and compares and hashes instances by those rates,
 * the period and Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RegimeTributarioAliquota
    {
        public virtual int Id { get; set; }
        public virtual DateTime Periodo { get; set; }
        public virtual double AliquotaPIS { get; set; }
        public virtual double AliquotaCOFINS { get; set; }

        /// <summary>
        /// Rates are compared with exact double equality, so 7.6 and 7.60000001 differ. Periodo
        /// must match to the tick.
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
            // Sorted by name, the order is AliquotaCOFINS, AliquotaPIS, Id, Periodo. The doubles
            // and the DateTime are formatted with the current culture, so rates 7.6 and 1.65 read
            // "7.6|1.65|..." where the decimal separator is a point and "7,6|1,65|..." where it is
            // a comma. Within one process, equal objects still hash alike.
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
