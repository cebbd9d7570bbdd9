/*
 * Holds a country as an Id and a name. It compares and hashes by those two values through
 * reflection over its scalar properties. Equals and GetHashCode use the same two properties, so
 * equal countries always share a hash.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Pais
    {

        #region CONSTRUCTORS
        public Pais(){}

        #endregion


        #region PROPERTIES
        
        /// <summary>
        /// Propriedade para mapeamento com [PAIS].[PAI_ID]
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Propriedade para mapeamento com [PAIS].[PAI_NOME]
        /// </summary>
        public virtual string Nome { get; set; }
        
        #endregion


        #region METHODS

        /// <summary>
        /// Id and Nome are the only properties that qualify, so two Pais objects are equal when
        /// both match. A null Nome matches only another null Nome. The name comparison is
        /// case-sensitive, so "Brasil" and "BRASIL" differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in properties)
            {
                var thisValue = p.GetValue(this);
                var objValue = p.GetValue(obj);

                if (thisValue != null)
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if (objValue != null || (thisValue != null && objValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sorting by name puts Id before Nome. For example, Id 1 with Nome "Brasil" hashes the
        /// text "1|Brasil|", and Id 1 with a null Nome hashes "1||".
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.Instance).Cast<System.Reflection.PropertyInfo>()
                                                                                             .Where(p => p.PropertyType.IsPrimitive ||
                                                                                                         new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                                                                                             .OrderBy(p => p.Name);

            var strSomaPropriedades = string.Empty;
            var strParametrosFormatacao = new object[properties.Count()];
            var ix = 0;
            foreach (var p in properties)
            {
                strSomaPropriedades = $"{strSomaPropriedades}{{{ix}}}|";
                strParametrosFormatacao[ix] = p.GetValue(this);
                ix++;
            }

            // The same text always gives the same hash, which keeps this consistent with Equals as
            // long as neither property changes while the object is in a hash-based collection.
            var hashCode = string.Format(strSomaPropriedades, strParametrosFormatacao).GetHashCode();

            return hashCode;
        }

        #endregion

    }
}
