/*
 * One tank line of a physical measurement query, tying a Tanque and Combustivel to the volume,
 * complementary volume and reading time reported under CodigoAutomacao. Equality and hashing
 * compare by value through reflection. They cover only Id, CodigoAutomacao, Volume,
 * VolumeComplementar, DataHoraLeitura and SequenciaItem; the Tanque, Combustivel and parent
 * ConsultaMedicaoFisica references are left out.
 */
namespace Melnorel.RenlaZa.Data {
    using System;
    using System.Linq;
    public class ItemConsultaMedicaoFisica {
        public virtual int Id { get; set; }
        public virtual String CodigoAutomacao { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Double Volume { get; set; }
        public virtual Double VolumeComplementar { get; set; }
        public virtual DateTime DataHoraLeitura { get; set; }
        public virtual ConsultaMedicaoFisica ConsultaMedicaoFisica { get; set; }
        public virtual Int32 SequenciaItem { get; set; }

        #region Sobrescritas & Derivados
        /// <summary>
        /// Id is among the compared values, so lines with different Id values are never equal even
        /// when their readings match.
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

            foreach (var property in properties) {
                var v1 = property.GetValue(this, null);
                var v2 = property.GetValue(obj, null);

                if (v1 != null && v2 != null) {
                    // Doubles are compared exactly through Equals, so a Volume of 1000.0 and one
                    // of 1000.0000001 differ.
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

            // With the names sorted, the format string is "{0}|{1}|{2}|{3}|{4}|{5}|" for
            // CodigoAutomacao, DataHoraLeitura, Id, SequenciaItem, Volume and VolumeComplementar.
            // A null CodigoAutomacao formats as empty, so the text then starts with "|". Numbers
            // and dates are written in the current culture.
            return String.Format(fixedString, propertyValues).GetHashCode();
        }
        #endregion
    }
}
