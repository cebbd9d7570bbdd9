/*
 * Holds the single-phase fuel taxation data for one sale item: import indicator, UF code and
 * perUfOrigComb. The enum indicator is mirrored as Int16. The reflective Equals and GetHashCode
 * compare only primitive, string, DateTime and TimeSpan properties, which here are Id,
 * IndicadorImportacaoNumerico, UF and perUfOrigComb. The ItemVenda reference and the enum property
 * itself are skipped.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ItemNfCombSujTribMono
    {
        public virtual Int32 Id { get; set; }
        public virtual ItemVenda ItemVenda { get; set; }
        public virtual OrigemCombustivel IndImportacao { get; set; }
        /// <summary>
        /// Casts both ways without a range check; this Int16 is all that equality sees of
        /// IndImportacao.
        /// </summary>
        public virtual Int16 IndicadorImportacaoNumerico { get => (Int16)IndImportacao; set => IndImportacao = (Enum.OrigemCombustivel)value; }
        public virtual Int16 UF { get; set; }
        /// <summary>
        /// Compared with Double.Equals, so values must match exactly.
        /// </summary>
        public virtual double perUfOrigComb { get; set; }

        //sobrescrevendo acessadores equals e hashcode para validação de dados duplicatas (com problema operador '=' == ainda funcionando como do referenceCode e não do GetHashCode(), ideal sobrescrever o operador '=' tb
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // A subclass or a different type never equals this item.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (var prop in (from p in properties.Cast<System.Reflection.PropertyInfo>()
                                  where p.PropertyType.IsPrimitive ||
                                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                  select p))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same filter as Equals, so equal items always give the same text and hash.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new Object[properties.Count()];
            var index = 0;

            foreach (var prop in properties)
            {
                // Name order puts Id, IndicadorImportacaoNumerico, perUfOrigComb and UF into {0}
                // to {3}.
                format += "{" + index + "}" + "|";
                args[index] = prop.GetValue(this, null);

                index++;
            }

            // Example: Id 1, indicator 0, perUfOrigComb 100 and UF 5 give "1|0|100|5|"; decimals
            // follow the current culture's separator.
            return String.Format(format, args).GetHashCode();
        }
    }
}
