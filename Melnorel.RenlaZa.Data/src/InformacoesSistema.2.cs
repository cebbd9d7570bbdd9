/*
 * Stores a described system information value with an optional terminal number. Equals and
 * GetHashCode compare by reflection over public properties of primitive, string, DateTime or
 * TimeSpan type, which here are Id, DescricaoInformacao and Valor.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class InformacoesSistema
    {
        public virtual int Id { get; set; }
        public virtual string DescricaoInformacao { get; set; }
        public virtual string Valor { get; set; }
        public virtual Nullable<short> NumeroTerminal { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return (true);
            else if (obj == null || obj.GetType() != GetType())
                return (false);

            var instanceProps = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in instanceProps)
            {
                object obj1Value = prop.GetValue(this, null);
                object obj2Value = prop.GetValue(obj, null);

                // When both values are null no branch applies and the loop moves on, so the
                // property counts as equal.
                if (obj1Value != null && obj2Value != null)
                {
                    if (!obj1Value.Equals(obj2Value))
                        return false;
                    else
                        continue;
                }
                else if (obj1Value == null && obj2Value != null)
                {
                    return false;
                }
                else if (obj1Value != null && obj2Value == null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name puts DescricaoInformacao, Id and Valor in that order; values
            // "versao", 1 and "2" give the string "versao|1|2|".
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new Object[properties.Count()];

            int counter = 0;

            foreach (var prop in properties)
            {
                format += "{" + counter.ToString() + "}|";
                values[counter] = prop.GetValue(this, null);
                counter++;
            }

            // Null values print as empty text, so a null Valor and an empty Valor give the same
            // hash, while Equals still tells them apart.
            return string.Format(format, values).GetHashCode();
        }
    }
}
