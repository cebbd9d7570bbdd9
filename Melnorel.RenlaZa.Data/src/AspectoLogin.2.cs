/*
 * Holds a field name and value pair tied to a Usuario, with its own Id. Equals and GetHashCode
 * compare by reflection over public properties of primitive, string, DateTime or TimeSpan type,
 * here Id, Campo, Valor and IdUsuario. The Usuario reference is skipped and takes part only
 * through IdUsuario.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class AspectoLogin
    {
        public virtual int Id { get; set; }
        public virtual string Campo { get; set; }
        public virtual string Valor { get; set; }
        public virtual Usuario Usuario { get; set; }

        /// <summary>
        /// Yields 0 when Usuario is null, so Equals and GetHashCode, which read this property by
        /// reflection, do not dereference a missing Usuario.
        /// </summary>
        public virtual int IdUsuario
        {
            get
            {
                if (Usuario == null)
                    return 0;
                else
                    return Usuario.Id;
            }
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return (true);
            else if (obj == null || obj.GetType() != GetType())
                return (false);

            // Id is part of the comparison, so two instances with equal Campo and Valor but
            // different Id are not equal.
            var instanceProps = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in instanceProps)
            {
                object obj1Value = prop.GetValue(this, null);
                object obj2Value = prop.GetValue(obj, null);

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
            // Name order Campo, Id, IdUsuario, Valor gives the format "{0}|{1}|{2}|{3}|"; for
            // Campo "a", Id 5, no Usuario and Valor null the hashed string is "a|5|0||".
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
