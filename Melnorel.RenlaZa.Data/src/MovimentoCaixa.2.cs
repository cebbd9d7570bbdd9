/*
 * MovimentoCaixa records a cash movement with dates, an amount, a note and document numbers, plus
 * references to Caixa, Funcionario, ContaCorrente, ModalidadeCaixa and ECF. Equals and GetHashCode
 * compare and hash the public properties whose type is primitive, string, DateTime or TimeSpan,
 * read by reflection on each call. None of the five referenced types is one of those, so they
 * never take part.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class MovimentoCaixa
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimentoECF { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual DateTime DataHoraCPU { get; set; }
        public virtual double Valor { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        public virtual ContaCorrente ContaCorrente { get; set; }
        public virtual string Observacao { get; set; }
        public virtual Int16 NumeroPDVOrigem { get; set; }
        public virtual ModalidadeCaixa ModalidadeCaixa { get; set; }
        public virtual ECF ECF { get; set; }
        public virtual int NumeroCOO { get; set; }
        public virtual int NumeroCONF { get; set; }

        #region Sobre sobreposição de hashcode/equals
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // The properties left are Id, DataMovimentoECF, DataHoraCPU, Valor, Observacao,
            // NumeroPDVOrigem, NumeroCOO and NumeroCONF.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    // Valor is a double, so a rounding difference, such as 0.1+0.2 against 0.3,
                    // makes two movements unequal.
                    if (val1.Equals(val2))
                        continue;
                    else
                        return false;
                }

                if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string format = string.Empty;

            object[] values = new object[props.Count()];
            int idx = 0;
            foreach (var prop in props)
            {
                // Valor and both dates are formatted with the current culture, so the hash text,
                // and with it the hash, follows the culture in effect.
                format += "{" + idx + "}|";
                values[idx] = prop.GetValue(this, null);
                ++idx;
            }

            return (string.Format(format, values).GetHashCode());
        }
        #endregion
    }
}
