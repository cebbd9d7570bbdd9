/*
 * Records a cheque issued against a ContaCorrente, with its movement date, shift, PDV number,
 * state flags, value and an ItemTrocoOperacao link. Equality and hashing are built by reflection
 * over the string, DateTime, TimeSpan and primitive public properties. Here that covers every bool
 * flag, PFWinId, CodigoContaCorrente and DescricaoContaCorrente, but not the ContaCorrente or
 * ItemTrocoOperacao objects.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class ChequeEmitido
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual short NumeroPDV { get; set; }
        public virtual ContaCorrente ContaCorrente { get; set; }
        public virtual string NumeroCheque { get; set; }
        public virtual DateTime DataDeposito { get; set; }
        public virtual DateTime DataCompensado { get; set; }
        public virtual string Tipo { get; set; }
        public virtual bool Pendente { get; set; }
        public virtual bool Cancelado { get; set; }
        public virtual bool Impresso { get; set; }
        public virtual string Nominal { get; set; }
        public virtual string Observacao { get; set; }
        public virtual double ValorTotal { get; set; }
        public virtual DateTime DataInclusao { get; set; }

        public virtual bool PreenchidoCFWIN { get; set; }
        public virtual int PFWinId { get; set; }

        public virtual ItemTrocoOperacao ItemTrocoOperacao { get; set; }

        public virtual string CMC7 { get; set; }

        public virtual int CodigoContaCorrente { get; set; }
        public virtual string DescricaoContaCorrente { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // The run-time types must match exactly, so a subclass instance never equals a plain
            // ChequeEmitido.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (var p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive))
            {
                var val1 = p.GetValue(this, null);
                var val2 = p.GetValue(obj, null);

                // An Observacao that is null on both sides counts as equal, while null against ""
                // does not.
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
            // Ordering by name makes the slot order independent of the order reflection returns
            // the properties in.
            var propriedades = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) || p.PropertyType.IsPrimitive).OrderBy(p => p.Name);

            var texto = String.Empty;
            var parametros = new object[propriedades.Count()];

            var i = 0;
            foreach (var propriedade in propriedades)
            {
                // Each pass appends one "{i}|" slot and stores the matching value at the same
                // index.
                texto = $"{texto}" + "{" + i.ToString() + "}|";
                parametros[i] = propriedade.GetValue(this, null);
                i++;
            }

            // String.Format renders null as empty text, so a null Nominal and an empty Nominal
            // hash the same even though Equals tells them apart.
            return String.Format(texto, parametros).GetHashCode();
        }
    }
}
