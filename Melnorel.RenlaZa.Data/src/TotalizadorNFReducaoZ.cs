/*
 * Stores one totalizer row, with its operation count and total, linked to a ReducaoZ, and gives it
 * value equality by reflection. Equals and GetHashCode use only properties typed primitive,
 * string, DateTime or TimeSpan, so the ReducaoZ reference plays no part in either.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TotalizadorNFReducaoZ
    {
        public virtual int Id { get; set; }
        public virtual int IndiceECF { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int ContadorOperacoes { get; set; }
        public virtual double TotalOperacoes { get; set; }
        public virtual ReducaoZ ReducaoZ { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            // The compared properties are ContadorOperacoes, Descricao, Id, IndiceECF and
            // TotalOperacoes. The double total must match exactly, so 10.1 and 10.100000000001 are
            // unequal.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
                    p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                // Both null is a match. A null on one side only, such as a missing Descricao,
                // makes the objects unequal.
                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name gives the key
            // ContadorOperacoes|Descricao|Id|IndiceECF|TotalOperacoes|. Each value is formatted
            // with the current culture before the string is hashed.
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                     p.PropertyType.IsPrimitive ||
                     new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string stringFormat = string.Empty;
            object[] stringObjects = new object[props.Count()];

            int i = 0;
            foreach (PropertyInfo prop in props)
            {
                stringFormat += "{" + i.ToString() + "}|";
                stringObjects[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = string.Format(stringFormat, stringObjects).GetHashCode();
            return hash;
        }

    }
}
