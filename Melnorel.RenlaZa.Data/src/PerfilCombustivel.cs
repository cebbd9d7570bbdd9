/*
 * Models a fuel profile that adds a set of price and surcharge values to what it inherits from
 * PerfilLogico. Equality and hashing reflect over the public scalar properties, inherited ones
 * included, because GetProperties returns inherited public properties too. The Valores set is not
 * scalar, so its contents never affect Equals or GetHashCode.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// --
    /// <para>Linked to Modules: [PostoFacil], [RenlaZa] > Locais de Armazenamento.</para>
    /// <para>ID: 0xC003E</para>
    /// </summary>
    public class PerfilCombustivel : PerfilLogico /* [PERFIL_COMBUSTIVEL] */
    {
        #region CONSTRUCTORS
        public PerfilCombustivel() { }
        #endregion CONSTRUCTORS


        /// <summary>
        /// --
        /// <para>Valores de um perfil de combustível,eg. preços e percentuais de acréscimo a seres inseridos no tanque.</para>
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ValorPerfilCombustivel> Valores { get; set; }

        /// <summary>
        /// Two profiles with the same scalar values compare equal even when their Valores sets hold
        /// different prices, because Valores is skipped by the type filter. An Iesi ISet is neither
        /// primitive nor string, DateTime or TimeSpan.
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

            // The property list is taken from the runtime type, so every public scalar property
            // declared on PerfilLogico counts as well.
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
        /// Builds a text such as "x|y|" from the qualifying values in name order and hashes it.
        /// Changing any inherited scalar property changes the hash, while adding or removing
        /// entries in Valores does not.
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

            // Values go through string.Format with the current culture, and nulls become empty
            // segments.
            var hashCode = string.Format(strSomaPropriedades, strParametrosFormatacao).GetHashCode();

            return hashCode;
        }

    }
}
