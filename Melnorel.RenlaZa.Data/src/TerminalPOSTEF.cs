/*
 * Holds one POS TEF terminal record with value equality. Equals and GetHashCode both use
 * reflection over the public Id and Terminal properties, so two records with the same id and
 * terminal text are equal and share a hash.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class TerminalPOSTEF
	{
        public virtual int Id { get; set; }
		public virtual string Terminal { get; set; }

        public override bool Equals(object obj)
        {
            // A reference to the same instance returns true before any reflection runs.
            if (this == obj)
                return true;
            // Requires the exact runtime type, so instances of different types are never equal
            // even when their values match.
            if (obj == null || obj.GetType() != GetType())
                return false;
            var atributosClasse = GetType().GetProperties(System.Reflection.BindingFlags.Instance |
                                                              System.Reflection.BindingFlags.Public);
            foreach (var atributo in atributosClasse.Cast<System.Reflection.PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var firstObj = atributo.GetValue(this, null);
                var secondObj = atributo.GetValue(obj, null);
                // Each pair counts as matching when both values are null, or when both are
                // non-null and equal.
                if (firstObj != null && secondObj != null)
                {
                    if (!firstObj.Equals(secondObj))
                        return false;
                }
                else if ((firstObj == null && secondObj != null) || (firstObj != null && secondObj == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The properties are sorted by name into slots, so here the format is always "{0}|{1}|"
        /// with Id first. For example, Id 3 and Terminal "T1" give the text "3|T1|", which is then
        /// hashed. A null Terminal gives "3||", the same text as an empty Terminal.
        /// </summary>
        public override int GetHashCode()
        {
            var atributosClasse = GetType().GetProperties(System.Reflection.BindingFlags.Instance |
                                                              System.Reflection.BindingFlags.Public).
                Cast<System.Reflection.PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).
                OrderBy(p => p.Name);
            var formatHashString = String.Empty;
            var hashString = new object[atributosClasse.Count()];
            var atributoIndice = 0;
            foreach (var atributo in atributosClasse)
            {
                formatHashString += "{" + atributoIndice + "}|";
                hashString[atributoIndice] = atributo.GetValue(this, null);
                atributoIndice++;
            }
            // The hash follows the current values, so changing Id or Terminal changes it.
            var hashCode = String.Format(formatHashString, hashString).GetHashCode();
            return hashCode;

        }
    }
}
