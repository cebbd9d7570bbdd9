/*
 * Represents a deposit into a safe, including the employee name, receipt number, amount, safe
 * serial, time, shift, transaction ids and deposit type. It links to a Sangria and an
 * ExclusaoDepositoCofre and compares instances by value. Equals and GetHashCode reflect over
 * public properties of primitive, string, DateTime or TimeSpan type, so the two linked objects are
 * left out of both.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Melnorel.RenlaZa.Data
{
    public class DepositoCofre
    {
        #region Atributos

        public virtual int Id {
            get;
            set;
        }

        public virtual string NomeFuncionario {
            get;
            set;
        }

        public virtual int NumeroRecibo {
            get;
            set;
        }

        /// <summary>
        /// Valor is a double and takes part in Equals through double.Equals, so amounts must match
        /// bit for bit. For example, 0.1 + 0.2 does not equal 0.3.
        /// </summary>
        public virtual double Valor {
            get;
            set;
        }

        public virtual string NumeroSerialCofre {
            get;
            set;
        }

        public virtual DateTime DataHoraDeposito {
            get;
            set;
        }

        public virtual int Turno {
            get;
            set;
        }

        public virtual int IdDepositoLeitora {
            get;
            set;
        }

        public virtual int IdDepositoEnvelope {
            get;
            set;
        }

        public virtual string IdTransacao {
            get;
            set;
        }

        public virtual Sangria Sangria {
            get;
            set;
        }

        public virtual string TipoDeposito {
            get;
            set;
        }

        public virtual ExclusaoDepositoCofre ExclusaoDeposito {
            get;
            set;
        }

        #endregion

        #region Métodos


        public override bool Equals(System.Object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;
            // The selected properties are the three int ids, NumeroRecibo, Turno, Valor,
            // DataHoraDeposito and the four strings. A deposit that has an ExclusaoDeposito can
            // therefore still equal one that does not.
            IEnumerable<System.Reflection.PropertyInfo> propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));
            foreach (var propriedade in propriedades) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                // String properties compare by ordinal value, so differing case in NomeFuncionario
                // or TipoDeposito makes deposits unequal. A null on both sides is treated as a
                // match.
                if (valor1 != null && valor2 != null)
                    if (valor1.Equals(valor2))
                        continue;
                    else
                        return false;
                if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                    return false;
            }
            return true;
        }

        public override int GetHashCode() {
            IEnumerable<System.Reflection.PropertyInfo> propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string mascara = string.Empty;
            object[] argumentos = new object[propriedades.Count()];

            int i = 0;
            foreach (var propriedade in propriedades) {
                // DataHoraDeposito is written through the current culture's default date format.
                // That format may drop parts of the time, such as fractional seconds, and equal
                // values still format identically.
                mascara += "{" + i + "}" + "|";
                argumentos[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(mascara, argumentos).GetHashCode();
        }
        #endregion

    }
}
