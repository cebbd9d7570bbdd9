/*
 * Holds one Valor string against a PerfilId and compares instances by value rather than by Id
 * alone. Equals and GetHashCode both reflect over the public instance properties whose type is
 * primitive, string, DateTime or TimeSpan. Here those are all three properties: Id, PerfilId and
 * Valor. Because both methods read the same set, equal instances always hash alike.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class PerfilRede
    {
        public virtual int Id { get; set; }
        public virtual int PerfilId { get; set; }
        public virtual string Valor { get; set; }

        public override bool Equals(object obj)
        {
            PropertyInfo[] oPropriedades;

            if (ReferenceEquals(this, obj))
                return true;

            // The runtime types must match exactly, so a subclass instance never equals a
            // PerfilRede, even with identical values.
            if ((obj == null) || (obj.GetType() != GetType()))
                return false;

            oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo oPropriedade in oPropriedades.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
            {
                object oPropriedadeValorThis = oPropriedade.GetValue(this, null);
                object oPropriedadeValorObj = oPropriedade.GetValue(obj, null);

                // If both values are null, they count as a match and the loop moves on. If exactly
                // one is null, the method returns false; only Valor can be null.
                if (oPropriedadeValorThis != null && oPropriedadeValorObj != null)
                {
                    if (!oPropriedadeValorThis.Equals(oPropriedadeValorObj))
                        return false;
                }
                else if ((oPropriedadeValorThis == null && oPropriedadeValorObj != null) || (oPropriedadeValorThis != null && oPropriedadeValorObj == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                .OrderBy(p => p.Name);

            var oFormatoObjeto = string.Empty;
            var oValores = new object[oPropriedades.Count()];
            int iIndice = 0;

            // Sorted by name, the properties give the format "{0}|{1}|{2}|". With Id 3, PerfilId 7
            // and Valor "A", the hashed string is "3|7|A|".
            foreach (var oPropriedade in oPropriedades)
            {
                oFormatoObjeto += "{" + iIndice + "}" + "|";
                oValores[iIndice] = oPropriedade.GetValue(this, null);
                iIndice++;
            }

            return string.Format(oFormatoObjeto, oValores).GetHashCode();
        }
    }
}
