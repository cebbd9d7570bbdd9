/*
 * Price group holding only an id and a description. It is compared and hashed by those two values
 * through reflection, so two instances with equal Id and Descricao are equal and share a hash.
 */
using System;
using System.Linq;
using System.Reflection;
namespace Melnorel.RenlaZa.Data
{
	public class GrupoPreco
	{
        #region Properties

        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        #endregion
        #region HashCode e Equals

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // A null argument, or one of another runtime type, is never equal.
            if ((obj == null) || (obj.GetType() != GetType()))
                return false;

            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var p in props
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var valorUm = p.GetValue(this, null);
                var valorDois = p.GetValue(obj, null);

                // Both values present: compared with their own Equals. Exactly one null: unequal.
                // Both null: equal.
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
            // Properties sort as Descricao then Id, so the template is {0}|{1}|. Id 3 with
            // Descricao "Diesel" yields the text "Diesel|3|", whose string hash is returned.
            var propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan)}).Contains(p.PropertyType)).OrderBy(p => p.Name);
            var s = String.Empty;
            var d = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                // Each pass appends one placeholder and stores the matching value at the same
                // index, so slot i always formats property i.
                s += "{" + i + "}|";
                d[i] = propriedade.GetValue(this, null);
                i++;
            }

            return String.Format(s, d).GetHashCode();
        }

        #endregion
    }
}
