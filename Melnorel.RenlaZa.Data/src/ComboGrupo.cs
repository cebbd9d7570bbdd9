/*
 * Holds one group of a combo promotion, with its parent ComboMix, description, value, quantity,
 * variable flag and item set. Equals and GetHashCode read only Id, Descricao, Valor, Quantidade
 * and GrupoVariavel, so neither the parent combo nor the items ever affect comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ComboGrupo
    {
        /// <summary>
        /// Identificador do grupo.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual ComboMix ComboMix { get; set; }
        public virtual string Descricao { get; set; }
        public virtual Double  Valor { get; set; }
        public virtual int Quantidade { get; set; }
        public virtual bool GrupoVariavel { get; set; }
        /// <summary>
        /// Itens do grupo que deve ser produtos.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ComboGrupoItem> Itens { get; set; }
        /// <summary>
        /// Equal when the runtime types match exactly and the five scalar properties match. Valor
        /// is compared with Double.Equals, so 10.0 and 10.000000001 differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            if ((obj == null) || (obj.GetType() != GetType())) return false;

            System.Reflection.PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo p in props.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object value1 = p.GetValue(this, null);
                object value2 = p.GetValue(obj, null);
                if (value1 != null && value2 != null)
                {
                    if (value1.Equals(value2) == false)
                    {
                        return false;
                    }
                }
                else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Orders the five properties by name (Descricao, GrupoVariavel, Id, Quantidade, Valor) and
        /// hashes their text joined with "|". For example, it produces "Bebidas|False|3|2|10.5|"
        /// when the culture uses a dot as the decimal separator.
        /// </summary>
        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                                                (p.PropertyType.IsPrimitive) ||
                                                (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                                                .OrderBy(p => p.Name);

            string mask = string.Empty;
            object[] maskObjects = new object[props.Count()];
            int j = 0;
            foreach (PropertyInfo p in props)
            {
                mask += "{" + j.ToString() + "}|";
                maskObjects[j] = p.GetValue(this, null);
                j++;
            }

            return string.Format(mask, maskObjects).GetHashCode();
        }
    }
}
