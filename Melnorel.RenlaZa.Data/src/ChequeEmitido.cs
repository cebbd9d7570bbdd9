/*
 * Holds one issued cheque with its movement date, shift, PDV number, account, dates, status flags,
 * value and change-closing data, and gives it value-based equality. Equals and GetHashCode both
 * use reflection to read only the public properties whose type is primitive, string, DateTime or
 * TimeSpan. So ContaCorrente and ItemTrocoOperacao never take part, while CodigoContaCorrente,
 * DescricaoContaCorrente and Id do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ChequeEmitido
    {
        /// <summary>
        /// Identificacao do cheque no CF WIN.
        /// </summary>
        public virtual int Id { get; set; }

        public virtual DateTime DataMovimento { get; set; }

        public virtual Int32 Turno { get; set; }

        public virtual Int16 NumeroPDV { get; set; }

        public virtual ContaCorrente ContaCorrente { get; set; }

        public virtual string NumeroCheque { get; set; }

        /// <summary>
        /// DataDeposito and DataCompensado are non-nullable, so a cheque not yet deposited or
        /// cleared holds DateTime.MinValue here, and that value is compared like any other.
        /// </summary>
        public virtual DateTime DataDeposito { get; set; }

        public virtual DateTime DataCompensado { get; set; }

        public virtual string Tipo { get; set; }

        public virtual bool Pendente { get; set; }

        public virtual bool Cancelado { get; set; }

        public virtual bool Impresso { get; set; }

        public virtual string Nominal { get; set; }

        public virtual string Observacao { get; set; }

        public virtual Double ValorTotal { get; set; }

        public virtual DateTime DataInclusao { get; set; }

        public virtual bool PreenchidoCFWIN { get; set; }

        public virtual Int32 PFWinId { get; set; }

        #region Troco
        /// <summary>
        /// Fechamento de troco
        /// </summary>
        public virtual ItemTrocoOperacao ItemTrocoOperacao { get; set; }

        /// <summary>
        /// CMC7 do cheque caso essa informação esteja preenchida.
        /// </summary>
        public virtual string CMC7 { get; set; }

        public virtual int CodigoContaCorrente { get; set; }

        public virtual string DescricaoContaCorrente { get; set; }

        #endregion


        #region Sobrescrita de propriedades
        /// <summary>
        /// Two instances are equal when their runtime types are exactly the same and every selected
        /// property matches by the value's own Equals. Id is among those properties, so objects
        /// with different Id values are never equal. Two null strings count as equal; a null
        /// against an empty string does not.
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
        /// Sorts the selected properties by name so the result does not depend on reflection order.
        /// It then builds a mask "{0}|{1}|..." with one slot per property, formats the current
        /// values into it and hashes that string; null strings format as empty. The hash follows
        /// the current values, so it changes whenever one of those properties is set.
        /// </summary>
        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                                                (p.PropertyType.IsPrimitive) ||
                                                (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                                                .OrderBy(p=>p.Name);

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
        #endregion
    }
}
