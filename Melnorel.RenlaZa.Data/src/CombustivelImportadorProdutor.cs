/*
 * Records, per company and fuel, whether the fuel is imported or produced, together with a state
 * code and an original percentage, and gives it value-based equality. The origin is kept as an
 * OrigemCombustivel enum with an Int16 view over it. Enum types are not primitive, so Equals and
 * GetHashCode see the origin only through IndicadorImportacaoNumerico.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Informação de como é o combustivel de acordo com a origem: importado ou produzido.
    /// </summary>
    public class CombustivelImportadorProdutor
    {
        public virtual int Id { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual OrigemCombustivel IndicadorImportacao { get; set; }
        /// <summary>
        /// Reads and writes the same IndicadorImportacao value through casts, so only one origin is
        /// stored. The cast does not check the value: setting 9 stores an OrigemCombustivel of 9
        /// whether or not the enum defines that member.
        /// </summary>
        public virtual Int16 IndicadorImportacaoNumerico
        {
            get
            {
                return (Int16)IndicadorImportacao;
            }
            set
            {
                IndicadorImportacao = (OrigemCombustivel)value;
            }
        }
        public virtual string UF { get; set; }
        /// <summary>
        /// Percentual Originário.
        /// </summary>
        public virtual double PerOriginario { get; set; }
        /// <summary>
        /// Compares Id, IndicadorImportacaoNumerico, UF and PerOriginario by exact value, skipping
        /// Empresa, Combustivel and the enum property itself.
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
        /// Name order gives Id, IndicadorImportacaoNumerico, PerOriginario, UF. For Id 7, origin 1,
        /// percentage 0.5 and UF "MG", the hashed text is "7|1|0.5|MG|" under a dot-decimal
        /// culture.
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
