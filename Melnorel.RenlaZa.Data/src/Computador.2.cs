using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// The Computador entity.
    /// </summary>
    public class Computador
    {
        /// <summary>
        /// Gets or sets the ID.
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        public virtual int Id { get; set; }

        /// <summary>
        /// Gets or sets the serial HD.
        /// </summary>
        /// <value>
        /// The serial HD.
        /// </value>
        public virtual string SerialHD { get; set; }

        /// <summary>
        /// Gets or sets the PDV.
        /// </summary>
        /// <value>
        /// The PDV.
        /// </value>
        public virtual PDV PDV { get; set; }

        /// <summary>
        /// Gets or sets the PDA.
        /// </summary>
        /// <value>
        /// The PDA.
        /// </value>
        public virtual PDA PDA { get; set; }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>True if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Reference check first avoids the reflection pass.
            if (this == obj)
            {
                return true;
            }

            // Runtime type must match exactly, so a proxy and a plain instance compare unequal.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // PDV and PDA are references and are ignored; only Id and SerialHD decide equality.
            foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = prop.GetValue(this, null);
                object b = prop.GetValue(obj, null);

                if (a != null && b != null)
                {
                    if (a.Equals(b))
                    {
                        continue;
                    }

                    return false;
                }

                // Exactly one side null means unequal; both null counts as a match.
                if (a == null && b != null || a != null && b == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current System.Object.</returns>
        public override int GetHashCode()
        {
            // Ordered by name, e.g. Id then SerialHD, so the format is always "{0}|{1}|".
            var props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string fStr = string.Empty;
            object[] fObj = new object[props.Count()];
            int count = 0;

            foreach (var prop in props)
            {
                fStr += "{" + count + "}|";
                fObj[count] = prop.GetValue(this, null);
                count = count + 1;
            }

            // A null serial formats as empty text, so null and "" hash alike.
            return string.Format(fStr, fObj).GetHashCode();
        }
    }
}
