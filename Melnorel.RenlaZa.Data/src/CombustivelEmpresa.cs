/*
 * Links a company to a fuel with a biodiesel blend percentage and gives it value-based equality.
 * Only Id and PerMisturaB100 are read by Equals and GetHashCode, because Empresa and Combustivel
 * are reference types outside the accepted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Combustiveis que uma determinada empresa possui. Tem a função de poder mandar apenas alguns tanques para alguns postos.
    /// </summary>
    public class CombustivelEmpresa
    {
        public virtual int Id { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        /// <summary>
        /// Percentual de mistura de BioDiesel.
        /// </summary>
        public virtual double PerMisturaB100 { get; set; }
        /// <summary>
        /// Two rows with the same Id and blend percentage are equal even if they point to different
        /// Empresa or Combustivel objects. The percentage is compared exactly with Double.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            if ((obj == null) || (obj.GetType() != GetType())) return false;

            System.Reflection.PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo p in props.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object value1 = p.GetValue(this, null);
                object value2 = p.GetValue(obj, null);
                if (value1 != null && value2 != null)
                {
                    if (value1.Equals(value2) == false)
                    {
                        return false;
                    }
                }
                else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Orders Id before PerMisturaB100 and hashes their text. Id 3 with 0.12 gives "3|0.12|"
        /// under a dot-decimal culture and "3|0,12|" under a comma-decimal one, so the hash number
        /// depends on the current culture.
        /// </summary>
        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                                                (p.PropertyType.IsPrimitive) ||
                                                (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                                                .OrderBy(p => p.Name);

            string mask = string.Empty;
            object[] maskObjects = new object[props.Count()];
            int j = 0;
            foreach (PropertyInfo p in props)
            {
                mask += "{" + j.ToString() + "}|";
                maskObjects[j] = p.GetValue(this, null);
                j++;
            }

            return string.Format(mask, maskObjects).GetHashCode();
        }
    }
}
