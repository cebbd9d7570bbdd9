/*
 * Stores the final meter reading typed in for one sale item when there is no pump automation. Only
 * Id and the double EncerranteFinal enter equality and hashing. The ItemVenda reference is skipped
 * because it is a class type.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class EncerranteAbastecimentoSemAutomacao
    {
        public virtual int Id { get; set; }
        public virtual double EncerranteFinal { get; set; }
        public virtual ItemVenda ItemVenda { get; set; }


        //Implementação dos métodos Equals() e GetHashCode() para realizar uma comparação entre instâncias do objeto baseada nos valores do objeto
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            // Requires the exact same runtime type; a null argument is never equal.
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            foreach (var prop in props.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                          (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object valOriginal = prop.GetValue(this, null);
                object valOutroObj = prop.GetValue(obj, null);

                if (valOriginal != null && valOutroObj != null)
                {
                    // Doubles are compared exactly, so readings of 1234.5 and 1234.5000001 are
                    // different.
                    if (!valOriginal.Equals(valOutroObj))
                        return false;
                }
                else if (!(valOriginal == null && valOutroObj == null) || (valOriginal != null && valOutroObj == null)) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The format becomes "{0}|{1}|" for EncerranteFinal and Id in name order. A reading of
            // 1234.5 with Id 3 hashes the text "1234.5|3|" in a culture that uses a dot separator.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                        .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                      (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                        .OrderBy(x => x.Name);

            string format = string.Empty;
            object[] args = new object[props.Count()];

            int i = 0;

            foreach (System.Reflection.PropertyInfo p in props)
            {
                format += "{" + i.ToString() + "}|";
                args[i] = p.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(format, args).GetHashCode();

            return hashCode;
        }
    }
}
