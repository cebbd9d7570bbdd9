/*
 * Stores the next number of a numbered sequence for one TipoNumeroSequencial and Referencia pair,
 * with value-based equality. Equals and GetHashCode reflect over public properties of primitive,
 * string, DateTime or TimeSpan type. An enum type is not primitive, so TipoNumeroSequencial itself
 * is skipped, while its short mirror TipoNumeroSequencialNumerico carries the same information
 * into both overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ControleNumeroSequencial
    {
        #region Atributos

        public virtual int Id {
            get;
            set;
        }

        public virtual TiposNumeroSequencial TipoNumeroSequencial {
            get;
            set;
        }

        /// <summary>
        /// Exposes the enum as its underlying short so it can be stored and compared as a number.
        /// The setter casts without a range check, so a short with no matching enum member is kept
        /// as is.
        /// </summary>
        public virtual short TipoNumeroSequencialNumerico {
            get { return (short)TipoNumeroSequencial; }
            set { TipoNumeroSequencial = (TiposNumeroSequencial)value; }
        }

        public virtual short Referencia {
            get;
            set;
        }

        public virtual int ProximoNumero {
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
            // The selected properties are Id, TipoNumeroSequencialNumerico, Referencia and
            // ProximoNumero. Two sequences with the same type and reference but different
            // ProximoNumero are therefore not equal.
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
                // For example, sorting by name gives Id, ProximoNumero, Referencia,
                // TipoNumeroSequencialNumerico. Values 1, 42, 0, 2 then format to "1|42|0|2|".
                mascara += "{" + i + "}" + "|";
                argumentos[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(mascara, argumentos).GetHashCode();
        }

        #endregion

    }
}
