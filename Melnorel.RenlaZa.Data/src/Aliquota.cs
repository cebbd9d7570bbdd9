/*
 * Holds a tax rate: an Id, an ISS flag, a Percentual and a count of products and services.
 * Equality and hash code are computed by reflection from all four values.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Aliquota
    {
        #region Members

        public virtual Int32 Id
        { get; set; }

        public virtual Boolean ISS
        { get; set; }

        public virtual Double Percentual
        { get; set; }

        public virtual Int32 QtdProdutosServicos
        { get; set; }

        #endregion

        #region Equals / GetHashCode

        public override bool Equals(object obj)
        {
            #region Igualdade baseando em todas as propriedades usando Reflectioon
            // Equal references return true at once, and instances of different exact types are
            // never equal.
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // All four properties are primitive, so all of them are compared. Percentual is a
            // double and must match exactly, so 18.0 and a computed 17.999999 differ.
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = prop.GetValue(this, null);
                object thatValue = prop.GetValue(obj, null);

                if (thisValue != null && thatValue != null)
                {
                    if (!thisValue.Equals(thatValue))
                        return false;
                }
                else if (!(thisValue == null && thatValue == null) && (thisValue != null || thatValue != null))
                    return false;
            }
            #endregion

            return true;
        }

        public override int GetHashCode()
        {
            #region HashCode baseando em todas as propriedades usando Reflectioon
            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // Sorting by name keeps the order of values in the formatted string the same between
            // calls, whatever order GetProperties returns.
            var filtered = from p in props.Cast<PropertyInfo>()
                           where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                           orderby p.Name
                           select p;

            String results = String.Empty;
            Object[] objs = new Object[filtered.Count()];

            int i = 0;

            foreach (PropertyInfo prop in filtered)
            {
                results += "{" + i + "}|";
                objs[i] = prop.GetValue(this, null);
                i++;
            }

            // Each value is formatted in the current culture, joined with "|", and the string's
            // hash is returned. Changing any of the four properties changes the hash.
            int hc = String.Format(results, objs).GetHashCode();

            return hc;
            #endregion
        }
        #endregion
    }
}
