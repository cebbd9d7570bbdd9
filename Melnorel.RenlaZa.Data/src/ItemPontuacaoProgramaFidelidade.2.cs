/*
 * Holds one item of a PontuacaoProgramaFidelidade, tied to an ItemVenda, with a point quantity,
 * item number and promotion code. Equals and GetHashCode look only at the primitive, string,
 * DateTime and TimeSpan properties. Here that means CodigoPromocao, Id, NumeroItem and QtdPontos
 * decide equality, and both references are ignored.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ItemPontuacaoProgramaFidelidade
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual PontuacaoProgramaFidelidade PontuacaoProgramaFidelidade { get; set; }
        public virtual ItemVenda ItemVenda { get; set; }
        public virtual double QtdPontos { get; set; }
        public virtual short NumeroItem { get; set; }
        public virtual int CodigoPromocao { get; set; }
        #endregion

        #region Overrides
        /// <summary>
        /// Returns true at once for the same reference and false for null or a different runtime
        /// type. It then requires each selected property to match by Equals, so the double
        /// QtdPontos must match exactly.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            foreach (PropertyInfo propInfo in from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance) where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) select p)
            {
                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2))
                    {
                        return false;
                    }
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The hash input is built in name order. CodigoPromocao 7, Id 12, NumeroItem 2 and
        /// QtdPontos 1.5 give "7|12|2|1.5|", or "7|12|2|1,5|" under a comma culture, since
        /// String.Format uses the current culture.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            string format = string.Empty;
            object[] args = new object[properties.Count()];
            int counter = 0;

            foreach (PropertyInfo propInfo in properties)
            {
                format += "{" + counter + "}|";
                args[counter] = propInfo.GetValue(this, null);
                counter++;
            }

            return String.Format(format, args).GetHashCode(); ;
        }
        #endregion
    }
}
