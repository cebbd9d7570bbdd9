/*
 * Records one piece of change handed back in an operation: its form, amount and receipt number. It
 * links to the sale, receipt, settlement, payment-method exchange or advance it came from, and to
 * any cheques issued for it. Equality and hashing use only simple values, so these links and the
 * cheque set never affect them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data {
    public class ItemTrocoOperacao {
        /// <summary>
        /// Every new instance starts with an empty insertion-ordered cheque set, so code can add
        /// cheques without a null check until the setter replaces the set.
        /// </summary>
        public ItemTrocoOperacao() {
            this.ChequesEmitidos = new OrderedSet<ChequeEmitido>();
        }
        public virtual int Id { get; set; }
        public virtual Venda Venda { get; set; }
        public virtual Receita Receita { get; set; }
        public virtual Quitacao Quitacao { get; set; }
        public virtual TrocaFormasPagamento TrocaFormasPgto { get; set; }
        public virtual HaverAdiantamento AdiantamentoVale { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ChequeEmitido> ChequesEmitidos { get; set; }
        public virtual int NumeroComprovante { get; set; }

        public virtual FormasTroco FormaTroco { get; set; }
        /// <summary>
        /// The cast to FormasTroco is not validated. This short is the only way the change form
        /// enters equality, because the enum type itself is excluded.
        /// </summary>
        public virtual short FormaTrocoNumerica {
            get { return (short)FormaTroco; }
            set { FormaTroco = (FormasTroco)value; }
        }

        public virtual Double Valor { get; set; }

        #region Overrides
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
            // The compared properties are Id, NumeroComprovante, FormaTrocoNumerica and Valor.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                    new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));
            foreach (PropertyInfo info in properties) {
                object value1 = info.GetValue(this, null);
                object value2 = info.GetValue(obj, null);
                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2))
                        return false;
                } else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode() {
            // For example, FormaTrocoNumerica 2, Id 0, NumeroComprovante 15 and Valor 12.5 hash
            // the text "2|0|15|12.5|", with the current culture's decimal separator. Changing any
            // of these changes the hash.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string format = String.Empty;
            object[] values = new object[properties.Count()];
            var index = 0;
            foreach (PropertyInfo info in properties) {
                format += "{" + index + "}|";
                values[index] = info.GetValue(this, null);
                index++;
            }

            int hashCode = String.Format(format, values).GetHashCode();
            return hashCode;
        }
        #endregion
    }
}
