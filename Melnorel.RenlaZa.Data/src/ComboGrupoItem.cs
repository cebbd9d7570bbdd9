/*
 * Holds one product entry of a combo group, with links to the combo, the group and an optional
 * Produto, plus the product's id, description, barcode and quantity. Equality and hashing use only
 * ProdutoId, DescricaoProduto, CodBarras and Quantidade, since the class has no Id of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ComboGrupoItem
    {
        public virtual ComboMix ComboMix { get; set; }
        public virtual ComboGrupo ComboGrupo { get; set; }
        /// <summary>
        /// Identificador do produto.
        /// </summary>
        public virtual int ProdutoId { get; set; }
        public virtual string DescricaoProduto { get; set; }
        public virtual string CodBarras { get; set; }
        /// <summary>
        /// Objeto/Model de produto. Pode ser nulo.
        /// </summary>
        public virtual Produto Produto { get; set; }
        public virtual int Quantidade { get; set; }
        /// <summary>
        /// Because ComboMix and ComboGrupo are skipped, the same product with the same quantity
        /// placed in two different groups gives two items that are equal and share a hash.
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
        /// Orders CodBarras, DescricaoProduto, ProdutoId and Quantidade by name and hashes their
        /// "|"-joined text, e.g. "789|Agua|15|1|". A null barcode writes nothing, giving
        /// "|Agua|15|1|".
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
