/*
 * Holds the loyalty points that one sale item earned within a loyalty scoring record, for
 * NHibernate persistence. Equals and GetHashCode both pick properties by reflection from the same
 * rule. Only the Id, point count, item number and promotion code take part. The linked scoring
 * record and sale item are ignored, so equal instances always hash alike.
 */
using System;
using System.Linq;
using System.Reflection;
namespace Melnorel.RenlaZa.Data {
    public class ItemPontuacaoProgramaFidelidade {
        public virtual int Id { get; set; }
        public virtual PontuacaoProgramaFidelidade PontuacaoProgramaFidelidade { get; set; }
        public virtual ItemVenda ItemVenda { get; set; }
        public virtual double QtdPontos { get; set; }
        public virtual short NumeroItem { get; set; }
        public virtual int CodigoPromocao { get; set; }
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
            // Only public instance properties typed as a primitive, String, DateTime or TimeSpan
            // are compared. Two items that point at different sale items are still equal when
            // these numbers match.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                    new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));
            foreach (PropertyInfo info in properties) {
                object value1 = info.GetValue(this, null);
                object value2 = info.GetValue(obj, null);
                // A null on both sides counts as equal, and a null on only one side makes the
                // objects unequal.
                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2))
                        return false;
                } else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                    return false;
            }

            return true;
        }
        public override int GetHashCode() {
            // Sorting by name keeps the hashed text stable. For example, CodigoPromocao 5, Id 1,
            // NumeroItem 2 and QtdPontos 10.5 build the format "{0}|{1}|{2}|{3}|" and the text
            // "5|1|2|10.5|", using the current culture's decimal separator.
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
}
