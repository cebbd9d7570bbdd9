/*
 * Holds a field name and value pair tied to a Funcionario, with equality and hashing done by
 * reflection over public properties of primitive, string, DateTime or TimeSpan type. Because
 * IdFuncionario is an int, the linked Funcionario takes part through its Id, while the Funcionario
 * reference itself is skipped.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class AspectoFuncionario
    {
        public virtual string Campo { get; set; }
        public virtual string Valor { get; set; }
        public virtual Funcionario Funcionario { get; set; }

        /// <summary>
        /// Returns 0 when no Funcionario is set, so an unlinked aspect matches, on this property,
        /// one whose Funcionario has Id 0.
        /// </summary>
        public virtual int IdFuncionario
        {
            get
            {
                if (Funcionario == null)
                    return 0;
                else
                    return Funcionario.Id;
            }
        }

        public override bool Equals(object obj)
        {
            // A reference match returns true at once; otherwise the exact runtime types must
            // match, so a subclass instance never equals a base instance.
            if (this == obj)
                return (true);
            else if (obj == null || obj.GetType() != GetType())
                return (false);

            var instanceProps = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in instanceProps)
            {
                object obj1Value = prop.GetValue(this, null);
                object obj2Value = prop.GetValue(obj, null);

                // Null on both sides falls through every branch and counts as a match.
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
            // Sorted by name the order is Campo, IdFuncionario, Valor; with values "x", 7 and "y"
            // the format "{0}|{1}|{2}|" yields "x|7|y|", and that string's hash is returned.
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

            return string.Format(format, values).GetHashCode();
        }
    }
}
