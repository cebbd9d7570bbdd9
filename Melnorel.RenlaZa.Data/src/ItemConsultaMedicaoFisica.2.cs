/*
 * Holds one item of a ConsultaMedicaoFisica and gives it value equality by reflection. Equals and
 * GetHashCode pick the same set of public instance properties, those typed as primitive, string,
 * DateTime or TimeSpan. As a result, the Tanque, Combustivel and ConsultaMedicaoFisica references
 * never take part in comparison or hashing. Two items with the same Id, code, volumes, reading
 * time and sequence are equal even when they point at different tanks.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ItemConsultaMedicaoFisica
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual string CodigoAutomacao { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual double Volume { get; set; }
        public virtual double VolumeComplementar { get; set; }
        public virtual DateTime DataHoraLeitura { get; set; }
        public virtual ConsultaMedicaoFisica ConsultaMedicaoFisica { get; set; }
        public virtual int SequenciaItem { get; set; }
        #endregion

        #region Overrides
        /// <summary>
        /// The same reference is equal at once, while null or an object of another runtime type (a
        /// subclass included) is not. Otherwise every selected property must match.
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

        public override int GetHashCode()
        {
            // Sorting by name fixes the argument order: CodigoAutomacao, DataHoraLeitura, Id,
            // SequenciaItem, Volume and VolumeComplementar fill {0}|{1}|{2}|{3}|{4}|{5}|, so equal
            // items format the same string and get the same hash.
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
