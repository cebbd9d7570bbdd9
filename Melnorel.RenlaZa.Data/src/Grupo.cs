/*
 * Permission group with an id, a name and a set of access permissions. Equals and GetHashCode
 * compare only Id and Nome, the only properties whose types pass their filter. Two groups with the
 * same id and name but different permission sets are therefore equal and hash alike.
 */
using System;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
	public class Grupo
	{
        public virtual int Id { get; set; }

        public virtual string Nome { get; set; }

        /// <summary>
        /// Json.NET cannot create an instance of an interface such as ISet on its own. The
        /// converter attribute is given OrderedSet&lt;PermissaoAcesso&gt; as the concrete type for
        /// this property.
        /// </summary>
        [JsonConverter(typeof(JsonConcreteTypeConverter<OrderedSet<PermissaoAcesso>>))]
        public virtual ISet<PermissaoAcesso> Permissoes { get; set; }

        #region HashCode e Equals

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if ((obj == null) || (obj.GetType() != GetType()))
                return false;

            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var p in props
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var valorUm = p.GetValue(this, null);
                var valorDois = p.GetValue(obj, null);

                // Values are compared with their own Equals, so the Nome comparison is ordinal and
                // case-sensitive.
                if (valorUm != null && valorDois != null)
                {
                    if (!valorUm.Equals(valorDois))
                        return false;
                }
                else if (valorUm == null && valorDois != null || valorUm != null && valorDois == null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // For Id 4 and Nome "Caixa", sorting gives Id then Nome. That produces the template
            // {0}|{1}| and the hashed text "4|Caixa|".
            var propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan)}).Contains(p.PropertyType)).OrderBy(p => p.Name);
            var s = String.Empty;
            var d = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                s += "{" + i + "}|";
                d[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(s, d).GetHashCode();
        }

        #endregion
    }
}
