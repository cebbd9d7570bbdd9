/*
 * Holds one tank reading from a RespostaPedidoLeituraTanques: tank, reading time, volumes,
 * temperature and density. Equals and GetHashCode reflect over the primitive, string, DateTime and
 * TimeSpan properties. Here those are Id, DataHoraLeitura and the four doubles, leaving out the
 * tank and parent references.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ItemRespostaPedidoLeituraTanques
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual RespostaPedidoLeituraTanques RespostaPedidoLeituraTanques { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual DateTime DataHoraLeitura { get; set; }
        public virtual double Volume { get; set; }
        public virtual double VolumeComplementar { get; set; }
        public virtual double Temperatura { get; set; }
        public virtual double Densidade { get; set; }
        #endregion

        #region Overrides
        /// <summary>
        /// Doubles must be exactly equal by Equals, and DateTime compares ticks. Readings that
        /// differ by a millisecond, or in the last bit of a volume, are therefore unequal.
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
        /// Sorted names put DataHoraLeitura, Densidade, Id, Temperatura, Volume and
        /// VolumeComplementar in slots {0} to {5}. The default DateTime format drops milliseconds,
        /// so two readings a millisecond apart are unequal yet may share a hash, which hashing
        /// allows.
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
