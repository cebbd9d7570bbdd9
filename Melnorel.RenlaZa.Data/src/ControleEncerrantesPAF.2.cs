/*
 * Records, per Bico, the Encerrante value and the ids of the last sale, last manual sale entry and
 * last pending fuel delivery, with value-based equality. Both overrides select properties by
 * reflection, keeping only primitive, string, DateTime and TimeSpan types. That leaves Id, the
 * three ids and Encerrante, while Bico is left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ControleEncerrantesPAF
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

        public virtual int IdUltimaVenda {
            get;
            set;
        }

        public virtual int IdUltimaVendaLancamentoManual {
            get;
            set;
        }

        public virtual int IdUltimoAbastecimentoPendente {
            get;
            set;
        }

        public virtual double Encerrante {
            get;
            set;
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Same instance gives true, and null or a different runtime type gives false. Otherwise
        /// all selected properties must be equal, with null matching only null.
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

                // A value present on one side and null on the other is caught by the second test
                // below.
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
                // Worked example: the sorted order is Encerrante, Id, IdUltimaVenda,
                // IdUltimaVendaLancamentoManual, IdUltimoAbastecimentoPendente. So Encerrante
                // 100.5, Id 3, IdUltimaVenda 10 and zeros give "100.5|3|10|0|0|", with the decimal
                // separator set by the current culture, and that string's hash is returned.
                mascara += "{" + i + "}" + "|";
                argumentos[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(mascara, argumentos).GetHashCode();
        }

        #endregion
    }
}
