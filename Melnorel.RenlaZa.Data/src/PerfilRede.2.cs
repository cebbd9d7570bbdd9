/*
 * Holds one profile value of a network, a PerfilId with a text Valor. Its Equals and GetHashCode
 * read the Id, PerfilId and Valor properties through reflection and treat two instances with the
 * same three values as the same record.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa o perfil da rede
    /// </summary>
    public class PerfilRede
    {
        /// <summary>
        /// Id da tabela
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Perfil da rede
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
            // GetType is compared instead of using is, so a subclass instance, or a PerfilEmpresa
            // with the same values, returns false.
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType));

            // Returns false at the first property that differs, so the order GetProperties gives
            // does not change the result here.
            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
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
            // Sorting by name gives Id, PerfilId, Valor, so each value keeps the same slot number
            // across calls and instances.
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

            // Example: Id 3, PerfilId 1 and Valor "A" give "3|1|A|", while a null Valor would give
            // "3|1||".
            return string.Format(str, values).GetHashCode();
        }
    }
}
