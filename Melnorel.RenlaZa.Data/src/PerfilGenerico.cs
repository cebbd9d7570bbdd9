/*
 * A profile type that extends PerfilLogico with a set of ValorPerfil values, compared and hashed
 * by reflection over its simple-typed public properties. GetProperties is called without
 * DeclaredOnly, so public simple properties inherited from PerfilLogico are compared and hashed
 * too. The Valores set is skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    public class PerfilGenerico : PerfilLogico
    {
        #region "Propriedades"
        
        /// <summary>
        /// No constructor assigns this set, so it stays null on a new instance until something sets
        /// it.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ValorPerfil> Valores { get; set; }

        #endregion "Propriedades"


        public override bool Equals(object obj)
        {
            bool equals;
            // Runtime types must match exactly, so a PerfilGenerico never equals a PerfilLogico or
            // an instance of another subclass, even when every value is the same.
            if (ReferenceEquals(this, obj)) equals = true;
            else if (ReferenceEquals(null, obj) || obj.GetType() != GetType()) equals = false;
            else
            {
                PropertyInfo[] fields = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

                foreach (PropertyInfo field in fields.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
                {
                    Object thisFieldValue = field.GetValue(this, null);
                    Object otherFieldValue = field.GetValue(obj, null);

                    // When both values are null the property is treated as a match. Only a null on
                    // one side alone is a mismatch.
                    if (thisFieldValue != null && otherFieldValue != null)
                    {
                        if (!thisFieldValue.Equals(otherFieldValue))
                        {
                            return false;
                        }
                    }
                    else if (thisFieldValue != null && otherFieldValue == null || thisFieldValue == null && otherFieldValue != null)
                    {
                        return false;
                    }

                }
                equals = true;
            }

            return equals;
        }

        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> fields = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                .OrderBy(p => p.Name);

            String formatString = String.Empty;
            Object[] fieldValues = new Object[fields.Count()];

            int i = 0;
            foreach (PropertyInfo field in fields)
            {
                // i is already 1 when the store runs, so the first value goes to index 0, right
                // after "{0}|" is appended.
                formatString += "{" + i++ + "}|";
                fieldValues[i - 1] = field.GetValue(this, null);
            }

            int hashCode = String.Format(formatString, fieldValues).GetHashCode();

            return hashCode;
        }
    }
}
