/*
 * Describes a fuel item under single-phase taxation, with two nullable enums mirrored as Int16
 * values, and gives it value equality. Equals and GetHashCode walk the public properties by
 * reflection and keep only primitive, string, DateTime and TimeSpan ones. Here that means only Id,
 * CodigoANP, Descricao, TemMisturaBiodiesel and InicioVigencia decide equality. The enums, their
 * Int16? mirrors, AliquotaICMS (Decimal is not primitive) and FimVigencia are ignored. Because the
 * hash follows current values, a record must not change while it sits in a hashed set.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class CombustivelSujeitoTribMonofasica
    {
        public virtual Int32 Id { get; set; }
        public virtual String CodigoANP { get; set; }
        public virtual String Descricao { get; set; }
        public virtual Boolean TemMisturaBiodiesel { get; set; }
        public virtual OrigemCombustivel? Origem { get; set; }
        /// <summary>
        /// The getter yields null when Origem is unset and its number otherwise; the setter ignores
        /// null, so assigning null leaves Origem as it was.
        /// </summary>
        public virtual Int16? OrigemNumerico
        {
            get
            {
                if (Origem != null) return (Int16)Origem;
                else return null;
            }
            set
            {
                if (value != null) Origem = (OrigemCombustivel)value;
            }
        }
        public virtual Enum.UnidadeMedida? UnTributaria { get; set; }
        /// <summary>
        /// Same scheme as OrigemNumerico: reading gives null for an unset unit, and writing null
        /// changes nothing.
        /// </summary>
        public virtual Int16? UnTributariaNumerico
        {
            get
            {
                if (UnTributaria != null) return (Int16)UnTributaria;
                else return null;
            }
            set
            {
                if (value != null) UnTributaria = (Enum.UnidadeMedida)value;
            }
        }

        public virtual Decimal AliquotaICMS { get; set; }
        public virtual DateTime InicioVigencia { get; set; }
        public virtual DateTime? FimVigencia { get; set; }

        //sobrescrevendo acessadores equals e hashcode para validação de dados duplicatas (com problema operador '=' == ainda funcionando como do referenceCode e não do GetHashCode(), ideal sobrescrever o operador '=' tb
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Runtime types must match exactly, so a subclass instance never equals a base
            // instance.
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
                    // Reached only when exactly one side is null, so this always returns false;
                    // two nulls count as equal.
                    if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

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
                // Builds one placeholder per property in name order, giving "{0}|{1}|{2}|{3}|{4}|"
                // for CodigoANP, Descricao, Id, InicioVigencia and TemMisturaBiodiesel.
                format += "{" + index + "}" + "|";
                args[index] = prop.GetValue(this, null);

                index++;
            }

            // Null values format as empty text, and numbers and dates use the current culture; the
            // result is the hash of the joined text.
            return String.Format(format, args).GetHashCode();
        }
    }
}
