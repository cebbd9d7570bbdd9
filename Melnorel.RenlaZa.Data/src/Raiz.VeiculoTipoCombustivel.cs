/*
 * Links a vehicle to a fuel type with an optional capacity and default-fuel flag. Equality and
 * hashing use the same reflective filter as the other entities. Here that filter keeps only Id,
 * because the remaining fields are nullable or entity references.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{    
    public class VeiculoTipoCombustivel
    {
        public virtual int Id { get; set; }

        public virtual int? Capacidade { get; set; }

        public virtual bool? CombustivelPadrao { get; set; }

        public virtual TipoCombustivel TipoCombustivel { get; set; }

        public virtual Veiculo Veiculo { get; set; }

        #region Conformidade para o NHibernate
        public override bool Equals(object obj)
        {
            // A reference to the same instance short-circuits before any reflection runs.
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
            // Only Id passes the filter, so two links with the same Id are equal whatever their
            // capacity, fuel type or vehicle. An unsaved link (Id 0) is equal only to itself.
            if (Id == 0 || ((VeiculoTipoCombustivel)obj).Id == 0)
                return false;
            System.Reflection.PropertyInfo[] properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var p in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        private int? cachedHashCode;

        public override int GetHashCode()
        {
            if (cachedHashCode.HasValue)
                return cachedHashCode.Value;
            // Only Id passes the filter, so the pattern is "{0}|" and an Id of 12 hashes the
            // string "12|".
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        .Cast<System.Reflection.PropertyInfo>()
                        .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                        .OrderBy(p => p.Name);

            String full = String.Empty;
            Object[] values = new Object[properties.Count()];
            int i = 0;
            foreach (var item in properties)
            {
                full += "{" + i + "}|";
                values[i] = item.GetValue(this, null);
                i++;
            }
            var hashCode = String.Format(full, values).GetHashCode();
            cachedHashCode = hashCode;
            return hashCode;
        }
        #endregion
    }
}
