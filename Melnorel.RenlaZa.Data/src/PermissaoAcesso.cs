/*
 * Describes one access permission by a code, a description and an active flag. All three
 * properties are simple types, so all of them decide equality and feed the hash. The class has no
 * Id, so two permissions with the same code but a different description or flag are distinct
 * values.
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
    public class PermissaoAcesso
    {
        #region "Propriedades"

        public virtual String Codigo { get; set; }
        
        public virtual String Descricao { get; set; }
        
        public virtual Boolean Ativo { get; set; }
        

        #endregion "Propriedades"

        public override bool Equals(object obj)
        {
            bool equals;
            if (ReferenceEquals(this, obj)) equals = true;
            else if (ReferenceEquals(null, obj) || obj.GetType() != GetType()) equals = false;
            else
            {
                PropertyInfo[] fields = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

                foreach (PropertyInfo field in fields.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
                {
                    Object thisFieldValue = field.GetValue(this, null);
                    Object otherFieldValue = field.GetValue(obj, null);

                    // Codigo and Descricao are the only properties that can be null. A null on one
                    // side against text on the other ends the comparison as unequal.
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
            // Sorted by name, the properties are Ativo, Codigo, Descricao, which gives the format
            // "{0}|{1}|{2}|".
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
                formatString += "{" + i++ + "}|";
                fieldValues[i - 1] = field.GetValue(this, null);
            }

            // With Ativo true, Codigo "A1" and Descricao null, the text is "True|A1||". A
            // Descricao of "" produces the same text and hash, though Equals still tells the two
            // apart.
            int hashCode = String.Format(formatString, fieldValues).GetHashCode();

            return hashCode;
        }
    }
}
