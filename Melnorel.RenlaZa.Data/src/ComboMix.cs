/*
 * Holds a combo promotion with its validity dates, optional custom total, mix codes, printer
 * transaction, status, change date and groups. Equals and GetHashCode read only Id, Descricao,
 * CodigoMix, DescricaoMix, TransacaoMix, Status and DataAlteracao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ComboMix
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        /// <summary>
        /// These two dates and the total below are Nullable&lt;T&gt;, which is neither primitive
        /// nor in the accepted type list, so none of the three takes part in Equals or GetHashCode.
        /// </summary>
        public virtual DateTime? DataInicioPromocao { get; set; }
        public virtual DateTime? DataFinalPromocao { get; set; }
        public virtual double? ValorTotalComboCustomizado { get; set; }
        public virtual string CodigoMix { get; set; }
        public virtual string DescricaoMix { get; set; }
        /// <summary>
        /// Transacao da venda na impressora.
        /// </summary>
        public virtual string TransacaoMix { get; set; }
        /// <summary>
        /// A char is a primitive type, so Status is compared and hashed like the other scalar
        /// fields.
        /// </summary>
        public virtual char Status { get; set; }
        public virtual DateTime DataAlteracao { get; set; }
        /// <summary>
        /// Grupos de itens.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ComboGrupo> Grupos { get; set; }
        /// <summary>
        /// Two combos that differ only in DataInicioPromocao, DataFinalPromocao,
        /// ValorTotalComboCustomizado or Grupos are equal, since the property filter skips them.
        /// Everything else must match exactly, and the runtime types must be identical.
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
        /// Joins the name-ordered values of the seven selected properties into a "{0}|...|{6}|"
        /// mask and hashes that string. Changing DataAlteracao changes the hash, while changing the
        /// promotion dates does not.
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
