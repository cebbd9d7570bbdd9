/*
 * Groups the items of one tank reading response under an Id and a start and end time. The
 * constructor seeds Itens with an empty ordered set, so a new instance can take items at once.
 * Equality and hashing use reflection over Id and the two DateTime values only. The Itens set is
 * left out, so responses with equal times but different items are equal.
 */
using Iesi.Collections.Generic;

using Melnorel.RenlaZa.Data.Enum;

using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RespostaPedidoLeituraTanques
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataHoraInicio { get; set; }
        public virtual DateTime DataHoraFim { get; set; }
        public virtual ISet<ItemRespostaPedidoLeituraTanques> Itens { get; set; }

        /// <summary>
        /// OrderedSet keeps items in insertion order. The setter is public, so Itens can still be
        /// replaced, or set to null, afterwards.
        /// </summary>
        public RespostaPedidoLeituraTanques()
        {
            Itens = new OrderedSet<ItemRespostaPedidoLeituraTanques>();
        }

        #region Sobrescrita de métodos

        /// <summary>
        /// Compares Id, DataHoraInicio and DataHoraFim by exact value. DateTime equality compares
        /// ticks only and ignores Kind.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(ReferenceEquals(this, obj))
                return true;
            if(obj == null || obj.GetType() != GetType())
                return false;

            foreach(var propertyInfo in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = propertyInfo.GetValue(this, null);
                object b = propertyInfo.GetValue(obj, null);

                if(a != null && b != null)
                {
                    if(a.Equals(b))
                        continue;
                    return false;
                }

                if((a == null && b != null) || (a != null && b == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Formats DataHoraFim, DataHoraInicio and Id, in that name order and separated by "|",
        /// with the current culture, then hashes the resulting text.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string formatString = string.Empty;
            var values            = new object[properties.Count()];

            int i = 0;
            foreach(var pi in properties)
            {
                formatString += "{" + i + "}|";
                values[i]     = pi.GetValue(this, null);
                i++;
            }
            return string.Format(formatString, values).GetHashCode();
        }

        #endregion
    }
}
