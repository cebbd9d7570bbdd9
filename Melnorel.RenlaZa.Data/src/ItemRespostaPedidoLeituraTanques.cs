/*
 * One tank's entry in a response to a tank reading request, holding reading time, volume,
 * complementary volume, temperature and density. Equality and hashing go by these values plus Id,
 * found through reflection on primitive, String, DateTime and TimeSpan properties. The Tanque and
 * parent response references are not compared.
 */
namespace Melnorel.RenlaZa.Data {
    using System;
    using System.Linq;
    public class ItemRespostaPedidoLeituraTanques {
        public virtual int Id { get; set; }
        public virtual RespostaPedidoLeituraTanques RespostaPedidoLeituraTanques { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual DateTime DataHoraLeitura { get; set; }
        public virtual Double Volume { get;set; }
        public virtual Double VolumeComplementar { get;set; }
        public virtual Double Temperatura { get;set; }
        public virtual Double Densidade { get; set; }

        #region Sobrescritas & Derivados
        /// <summary>
        /// Readings must match exactly. Each Double is compared with Equals, which treats NaN as
        /// equal to NaN but 15.0 and 15.0001 as different.
        /// </summary>
        public override bool Equals(object obj) {
            if (ReferenceEquals(obj, this))
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = GetType().GetProperties()
                                      .Cast<System.Reflection.PropertyInfo>()
                                      .Where(p => p.PropertyType.IsPrimitive ||
                                      new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            // Every property compared here is a value type, so the null branch below never fires
            // for this class.
            foreach (var property in properties) {
                var v1 = property.GetValue(this, null);
                var v2 = property.GetValue(obj, null);

                if (v1 != null && v2 != null) {
                    if (!v1.Equals(v2)) {
                        return false;
                    }
                } 
                else if (v1 == null && v2 != null || v1 != null && v2 == null) {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode() {
            // pegando apenas as propriedades que usaremos para hash
            var properties = GetType().GetProperties()
                                          .Cast<System.Reflection.PropertyInfo>()
                                          .Where(p => p.PropertyType.IsPrimitive ||
                                          new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                          .OrderBy(p => p.Name); // garantir ordem do hash

            // montando string fixa com placeholders e valores
            String fixedString = String.Empty;
            object[] propertyValues = new object[properties.Count()];
            for (int i = 0; i < properties.Count(); i++) {
                // placeholder
                fixedString += "{" + i + "}|";

                // obtendo valor da propriedade
                propertyValues[i] = properties.ElementAt(i).GetValue(this, null);
            }

            // Sorted, the values are DataHoraLeitura, Densidade, Id, Temperatura, Volume and
            // VolumeComplementar. For example, Id 3 with every double at 0 gives the reading time
            // followed by "|0|3|0|0|0|", written in the current culture.
            return String.Format(fixedString, propertyValues).GetHashCode();
        }
        #endregion
    }
}
