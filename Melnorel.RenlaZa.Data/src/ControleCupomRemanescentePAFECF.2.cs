/*
 * Holds, for one Bico, an Encerrante reading with its DataHoraEncerrante and six ids of the last
 * records of various kinds, and compares instances by value. Equals and GetHashCode pick
 * properties by reflection with the same filter: primitive types plus string, DateTime and
 * TimeSpan. As a result, objects that compare equal format to the same string and hash alike. The
 * Bico reference passes neither filter, so it plays no part in equality or hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ControleCupomRemanescentePAFECF
    {
        #region Atributos

        public virtual int Id {
            get;
            set;
        }

        public virtual Bico Bico {
            get;
            set;
        }

        public virtual double Encerrante {
            get;
            set;
        }

        public virtual DateTime DataHoraEncerrante {
            get;
            set;
        }

        public virtual int IdUltimaVendaCupomFiscal {
            get;
            set;
        }

        public virtual int IdUltimaVendaLancamentoManual {
            get;
            set;
        }

        public virtual int IdUltimaAfericao {
            get;
            set;
        }

        public virtual int IdUltimaManutencaoBico {
            get;
            set;
        }

        public virtual int IdUltimoAbastecimentoRecebidoAutomacao {
            get;
            set;
        }

        public virtual int IdVendaSaldoRemanescente {
            get;
            set;
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Returns true for the same instance, and false for null or any other runtime type, a
        /// subclass included. Otherwise it is true only if every selected property matches on both
        /// sides.
        /// </summary>
        public override bool Equals(System.Object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;
            IEnumerable<System.Reflection.PropertyInfo> propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));
            foreach (var propriedade in propriedades) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                // When both values are non-null, the value's own Equals decides, so Encerrante
                // must match exactly as a double. Two nulls pass both tests and the loop moves on.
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
            // Sorting by name fixes the placeholder order, so the hash does not depend on the
            // order in which reflection lists the properties.
            IEnumerable<System.Reflection.PropertyInfo> propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
                .Where(p=> p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p=>p.Name);
            string mascara = string.Empty;
            object[] argumentos = new object[propriedades.Count()];

            int i = 0;
            foreach(var propriedade in propriedades) {
                // Builds a mask like "{0}|{1}|…|" with one slot per property. string.Format fills
                // it using the current culture, and a null value becomes an empty slot.
                mascara += "{" + i + "}" + "|";
                argumentos[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(mascara, argumentos).GetHashCode();
        }

        #endregion

    }
}
