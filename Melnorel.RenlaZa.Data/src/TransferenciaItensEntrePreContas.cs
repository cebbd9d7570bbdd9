/*
 * Logs one item moved from a source tab to a destination tab, with the time of the move, and gives
 * these records value equality by reflection. Equals and GetHashCode use only properties typed
 * primitive, string, DateTime or TimeSpan, so both leave out the ItemTransferido reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TransferenciaItensEntrePreContas
    {
        public virtual int Id { get; set; }
        public virtual int IdFichaOrigem { get; set; }
        public virtual int IdFichaDestino { get; set; }
        public virtual ItemPreConta ItemTransferido { get; set; }
        public virtual DateTime DataHoraTransferencia { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // A record can equal only another record of exactly the same runtime type.
            if (obj == null || obj.GetType() != GetType())
                return false;

            // The compared properties are DataHoraTransferencia, Id, IdFichaDestino and
            // IdFichaOrigem. The DateTime must match to the tick.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
                    p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // The key order is DataHoraTransferencia, Id, IdFichaDestino, IdFichaOrigem. The
            // DateTime is formatted with the current culture's default pattern, which drops
            // fractions of a second. Moves made milliseconds apart can therefore share a hash
            // while Equals still tells them apart.
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                     p.PropertyType.IsPrimitive ||
                     new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string stringFormat = string.Empty;
            object[] stringObjects = new object[props.Count()];

            int i = 0;
            foreach (PropertyInfo prop in props)
            {
                stringFormat += "{" + i.ToString() + "}|";
                stringObjects[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = string.Format(stringFormat, stringObjects).GetHashCode();
            return hash;
        }

    }
}
