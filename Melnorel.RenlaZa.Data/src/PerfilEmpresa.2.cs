/*
 * Stores one profile value of a company, a PerfilId paired with a text Valor, and gives it value
 * equality through reflection over its public int and string properties, Id included. Equals
 * compares them one by one, and GetHashCode formats them into one text and hashes it, so two
 * instances that are equal under Equals get the same hash.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa o perfil da empresa
    /// </summary>
    public class PerfilEmpresa
    {
        /// <summary>
        /// Id da tabela
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Perfil da empresa
        /// </summary>
        public virtual int PerfilId { get; set; }

        /// <summary>
        /// Valor
        /// </summary>
        public virtual string Valor { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so a PerfilRede holding the same three values is
            // never equal to this.
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // Only Valor can be null here. Two null Valor values count as equal, but null
                // against text does not.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                } else if (v1 == null && v2 != null || v1 != null && v2 == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var str = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var p in props)
            {
                str += "{" + i + "}|";
                values[i++] = p.GetValue(this, null);
            }

            // Example: Id 7, PerfilId 2 and a null Valor fill "{0}|{1}|{2}|" to give "7|2||",
            // since string.Format writes null as empty.
            return string.Format(str, values).GetHashCode();
        }
    }
}
