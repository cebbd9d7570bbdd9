/*
 * Describes one fuel price tier of a promotion: a reference quantity, an optional maximum
 * quantity, a calculation factor and an order. It implements IEditableObject and
 * INotifyPropertyChanged for grid editing, and it signals changes only when an edit ends. The
 * nullable maximum is shared by a persistence view and a non-null view. Hashing prefers the Id,
 * then a key built from the promotion and fuel, then reflection.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
namespace Melnorel.RenlaZa.Data {
    /// <summary>
    /// Classe do item da tabela de preco relacionado a uma promoção de Combustivel.
    /// Usada com o HyperDescriptor.
    /// </summary>
    public class ItemPromocao : IEditableObject, INotifyPropertyChanged {
        #region Construtores
        public ItemPromocao() { }
        #endregion

        #region
        public virtual int Id { get; set; }
        public virtual Promocao Promocao { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Double QtdReferencia { get; set; }
        private Double? _QtdMaxima;
        /// <summary>
        /// This is the nullable view over the shared field. It is left out of Equals because
        /// Nullable types are not primitive.
        /// </summary>
        public virtual Double? QtdMaximaBD {
            get { return this._QtdMaxima; }
            set { this._QtdMaxima = value; }
        }
        /// <summary>
        /// Reading gives 0 when no maximum is stored, so a null maximum and a maximum of 0 compare
        /// as equal. Setting through this view always stores a value and clears the null.
        /// </summary>
        public virtual Double QtdMaxima {
            get { return this._QtdMaxima.GetValueOrDefault(); }
            set { this._QtdMaxima = value; }
        }
        public virtual Double FatorCalculo { get; set; }
        public virtual int Sequencia { get; set; }

        public virtual event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Overrides
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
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
            var other = (ItemPromocao)obj;
            if ((this.Promocao == null) != (other.Promocao == null) || (this.Combustivel == null) != (other.Combustivel == null))
                return false;
            if (this.Promocao != null && !object.Equals(this.Promocao.TipoPromocaoNumerico, other.Promocao.TipoPromocaoNumerico))
                return false;
            if (this.Combustivel != null && !object.Equals(this.Combustivel.Id, other.Combustivel.Id))
                return false;

            return true;
        }

        public override int GetHashCode() {
            // A saved tier hashes to its Id. An unsaved tier with a promotion and a saved fuel
            // hashes a composite string. For example, promotion type 1, fuel 3, reference 20, no
            // maximum, factor 0.1 and sequence 2 give "1|3|20|0|0.1|2". The decimal separator
            // follows the current culture.
            if (this.Id > 0) {
                return Id;
            } else if (this.Promocao != null && this.Combustivel != null && this.Combustivel.Id > 0) {
                return String.Format("{0}|{1}|{2}|{3}|{4}|{5}", this.Promocao.TipoPromocaoNumerico, this.Combustivel.Id, this.QtdReferencia, this.QtdMaxima, this.FatorCalculo, this.Sequencia).GetHashCode();
            } else {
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
        }
        #endregion

        #region IEditableObject Members

        public virtual void BeginEdit() {

        }

        public virtual void CancelEdit() {
        }

        /// <summary>
        /// The setters raise nothing, so listeners hear about FatorCalculo and QtdReferencia only
        /// here. The handler is copied to a local first, so an unsubscribe between the null check
        /// and the calls cannot leave it null.
        /// </summary>
        public virtual void EndEdit() {
            var handler = this.PropertyChanged;
            if (handler == null)
                return;
            handler(this, new PropertyChangedEventArgs("FatorCalculo"));
            handler(this, new PropertyChangedEventArgs("QtdReferencia"));
        }

        #endregion
    }
}
