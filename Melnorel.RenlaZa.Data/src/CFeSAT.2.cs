/*
 * Extends DocumentoFiscal with sale and cancellation keys, return codes, timestamps and a QR-code
 * signature, plus a linked SAT object. Equality and hashing work by reflection over public
 * instance properties of type string, DateTime, TimeSpan or primitive. GetProperties also returns
 * public properties inherited from DocumentoFiscal, so any of those that pass the type filter take
 * part too. DadosSAT is a class type and is left out.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CFeSAT : DocumentoFiscal
    {
        public virtual string ChaveAcessoVenda { get; set; }
        public virtual string ChaveAcessoCancelamento { get; set; }

        public virtual int CodigoRetornoVenda { get; set; }
        public virtual int CodigoRetornoCancelamento { get; set; }
        public virtual int CodigoErroAlertaVenda { get; set; }
        public virtual int CodigoErroAlertaCancelamento { get; set; }

        public virtual long NumeroCFeCancelamento { get; set; }

        public virtual DateTime DataHoraVenda { get; set; }
        public virtual DateTime DataHoraCancelamento { get; set; }

        public virtual string AssinaturaQRCodeVenda { get; set; }

        public virtual SAT DadosSAT { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // A matching run-time type is required, so a DocumentoFiscal or another subclass
            // holding the same values compares unequal.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);

                // Value types arrive boxed, so Equals compares their values. For example, two
                // CodigoRetornoVenda boxes holding 100 match.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the slot order, whatever order reflection returns the
            // properties in. Equals does not need this because it only checks pairs.
            var propriedades = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive).OrderBy(p => p.Name);

            var texto = String.Empty;
            var parametros = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                texto = $"{texto}" + "{" + i.ToString() + "}|";
                parametros[i] = propriedade.GetValue(this, null);
                i++;
            }

            // A null property value formats as empty text between the bar separators.
            return String.Format(texto, parametros).GetHashCode();
        }
    }
}
