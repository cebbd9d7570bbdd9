/*
 * Holds a customer payment slip as a persisted entity, with virtual members as NHibernate proxies
 * require. Its status lives in the enum Situacao, and SituacaoNumerica exposes the same value as a
 * short for storage. Equality and hashing both use reflection over the public primitive, string,
 * DateTime and TimeSpan properties, so Cliente is never compared.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class Boleto
    {
        public virtual int Id { get; set; }

        public virtual Pessoa Cliente { get; set; }

        public virtual DateTime DataVencimento { get; set; }

        public virtual double Valor { get; set; }

        public virtual int EmpresaId { get; set; }

        public virtual int PFWinId { get; set; }

        public virtual SituacoesNotaPrazo Situacao { get; set; }

        /// <summary>
        /// Reads and writes through Situacao, so the two never disagree; the setter casts without
        /// checking, so a stored number with no named enum member still loads.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get => (short)Situacao;
            set => Situacao = (SituacoesNotaPrazo)value;
        }

        public virtual bool Avulso { get; set; }

        /// <summary>
        /// Compares Id, DataVencimento, Valor, EmpresaId, PFWinId, SituacaoNumerica and Avulso;
        /// enums are not primitive, so Situacao takes part only through its numeric twin.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            // Requires the exact same runtime type, so an instance of a subclass is unequal.
            if (obj == null || obj.GetType() != this.GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // Two nulls count as equal and the loop moves on, while a null against a value
                // fails.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                }
                else if (v1 == null && v2 != null || v1 != null && v2 == null)
                {
                        return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name keeps the value order stable between calls, since GetProperties does
            // not promise any order.
            var stringFormat = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            var values = new object[stringFormat.Count()];
            int i = 0;
            foreach (var property in stringFormat)
            {
                // With three properties the format grows to "{0}|{1}|{2}|", so the values 1, null
                // and true give "1||True|" before hashing.
                formatString += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }

            var hash = string.Format(formatString, values).GetHashCode();
            return hash;
        }
    }
}
