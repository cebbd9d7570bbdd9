/*
 * Links a Pagamento to the set of CartaFrete documents used to pay it. It starts that set as an
 * empty ordered set. Equality and hashing rely on reflection over public properties of primitive,
 * string, DateTime or TimeSpan type. Only Id qualifies, so two details with the same Id are equal
 * whatever their payment or letters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class DetalhePagamentoCartaFrete
    {
        #region Atributos
        public virtual int Id {
            get;
            set;
        }

        public virtual Pagamento Pagamento {
            get;
            set;
        }

        public virtual Iesi.Collections.Generic.ISet<CartaFrete> CartasFrete {
            get;
            set;
        }
        #endregion

        #region Construtores
        public DetalhePagamentoCartaFrete()
        {
            // The set exists from construction, so callers can add letters without a null check,
            // and OrderedSet keeps them in insertion order.
            CartasFrete = new OrderedSet<CartaFrete>();
        }
        #endregion
        #region Métodos
        public override bool Equals(System.Object obj) {
            if (object.ReferenceEquals(this, obj))
                return true;
            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;
            // Of the three properties, only the int Id passes this filter, so Equals compares
            // nothing else.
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
                // With Id as the only property, the mask is "{0}|" and, for example, Id 7 yields
                // the hash of "7|".
                mascara += "{" + i + "}" + "|";
                argumentos[i] = propriedade.GetValue(this, null);
                i++;
            }

            return string.Format(mascara, argumentos).GetHashCode();
        }
        
        #endregion

    }
}
