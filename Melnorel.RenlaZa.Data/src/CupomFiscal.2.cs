/*
 * Extends DocumentoFiscal with the coupon and operation-order counters, the ECF opening date and
 * time, and the ECF it came from. It compares instances by value through reflection over public
 * properties of primitive, string, DateTime or TimeSpan type. GetProperties also returns inherited
 * public properties, so qualifying properties declared on DocumentoFiscal take part as well, while
 * the ECF reference does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CupomFiscal : DocumentoFiscal
    {
        #region Atributos

        public virtual int ContadorCuponsFiscais {
            get;
            set;
        }
        public virtual int ContadorOrdemOperacao {
            get;
            set;
        }
        public virtual DateTime DataHoraAberturaECF {
            get;
            set;
        }
        public virtual ECF ECF {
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
            // Because the runtime types must match, a CupomFiscal never equals a plain
            // DocumentoFiscal or another subclass, even with identical values.
            IEnumerable<System.Reflection.PropertyInfo> propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));
            foreach (var propriedade in propriedades) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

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
                // Each slot is filled with one property value in name order across this class and
                // its base, so adding a qualifying property to either class changes the hash of
                // every instance.
                mascara += "{" + i + "}" + "|";
                argumentos[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(mascara, argumentos).GetHashCode();
        }
        
        #endregion

    }
}
