/*
 * Stores one line of a card pre-sale, which can be a dispense, fuel, product or service, with its
 * quantity, prices, discount or surcharge and total. The discount type is held as an enum with a
 * short mirror for persistence. Equality and hashing use reflection over simple-typed public
 * properties, so the linked pre-sale and entities never take part.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.Data {
    public class ItemPreVendaTEF {
        public virtual int Id { get; set; }
        public virtual short NumeroItem { get; set; }
        public virtual PreVendaTEF PreVendaTEF { get; set; }
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Servico Servico { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual double PrecoUnitario { get; set; }
        public virtual double PrecoEspecial { get; set; }
        public virtual double ValorDescontoAcrescimento { get; set; }
        public virtual TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }
        public virtual double ValorTotal { get; set; }
        /// <summary>
        /// The cast is not range checked, so any stored number is accepted. Because enums are not
        /// primitive, this short is how the discount type enters Equals and GetHashCode.
        /// </summary>
        public virtual short TipoDescontoAcrescimoNumerico {
            get { return (short)TipoDescontoAcrescimo; }
            set { TipoDescontoAcrescimo = (TiposDescontoAcrescimo)value; }
        }

        /// <summary>
        /// This is true only when Produto and its ProdutoNivel1 are both set and that level is
        /// flagged.
        /// </summary>
        public virtual bool AditivoReagente {
            get {
                return (this.Produto != null) && (this.Produto.ProdutoNivel1 != null) && (this.Produto.ProdutoNivel1.AditivoReagente);
            }
        }

        #region Overrides
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
            // The compared values are Id, NumeroItem, quantity, prices, discount value, total, the
            // numeric discount type and AditivoReagente. AditivoReagente reads through Produto
            // even though Produto itself is skipped.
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
            // The text joins the values in name order, for example "False|1|3|..." starting with
            // AditivoReagente. Equal objects therefore always produce the same hash.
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
