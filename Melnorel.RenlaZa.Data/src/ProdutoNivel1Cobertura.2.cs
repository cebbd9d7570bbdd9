/*
 * Entity that links a ProdutoNivel1 to a Cobertura, with value equality worked out by reflection.
 * Equals and GetHashCode both pick the public properties typed as a primitive, string, DateTime or
 * TimeSpan. Here that is only Id, because the two references are class types and fall outside the
 * filter.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ProdutoNivel1Cobertura
    {
        public virtual int Id { get; set; }
        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }
        public virtual Cobertura Cobertura { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) { return true; }
            if (obj == null || obj.GetType() != GetType()) { return false; }

            // Because the properties are read through reflection, a property added later with a
            // qualifying type joins the comparison without any edit here.
            foreach (var propertyInfo in GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueOfThisObject = propertyInfo.GetValue(this, null);
                var valueToCompareTo = propertyInfo.GetValue(obj, null);

                if (valueOfThisObject != null && valueToCompareTo != null)
                {
                    if (valueOfThisObject.Equals(valueToCompareTo)) { continue; }
                    return false;
                }

                // This is reached only when at least one side is null; two nulls count as equal
                // and the loop moves on.
                if ((valueOfThisObject == null && valueToCompareTo != null) || (valueOfThisObject != null && valueToCompareTo == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            var stringFormatCode = string.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var pi in properties)
            {
                // For Id 7 the pattern is "{0}|" and the formatted text is "7|", and the hash of
                // that string is returned.
                stringFormatCode += "{" + i + "}|";
                values[i] = pi.GetValue(this, null);
                i++;
            }

            return string.Format(stringFormatCode, values).GetHashCode();
        }
    }
}
