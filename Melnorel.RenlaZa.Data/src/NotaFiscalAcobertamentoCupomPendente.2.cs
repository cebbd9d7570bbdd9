/*
 * Holds a pending covering note for a receipt with its item set, and compares instances by value
 * through reflection. Equals and GetHashCode read only the public primitive, string, DateTime and
 * TimeSpan properties. The Itens set is outside that filter, so two notes with different items but
 * the same header values compare equal.
 */
namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
using System;
    using System.Linq;

    public class NotaFiscalAcobertamentoCupomPendente
    {
        /// <summary>
        /// Starts every new instance with an empty OrderedSet, so Itens is non-null until something
        /// assigns it.
        /// </summary>
        public NotaFiscalAcobertamentoCupomPendente()
        {
            Itens = new OrderedSet<ItemNotaFiscalAcobertamentoCupomPendente>();
        }

        #region Propriedades

        public virtual int Id { get; set; }
        public virtual int Numero { get; set; }
        public virtual string Serie { get; set; }
        public virtual DateTime DataHoraCPU { get; set; }
        public virtual DateTime DataEmissao { get; set; }
        public virtual int Turno { get; set; }
        public virtual short NumeroPDV { get; set; }
        public virtual string CPF_CNPJ { get; set; }
        /// <summary>
        /// Adding or removing items changes neither Equals nor GetHashCode.
        /// </summary>
        public virtual ISet<ItemNotaFiscalAcobertamentoCupomPendente> Itens { get; set; }
        public virtual double ValorTotal { get; set; }

        public virtual bool CupomImpresso { get; set; }

        #endregion

        #region Métodos

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type before any property is compared.
            if (obj == null || obj.GetType() != GetType()) return false;

            foreach (System.Reflection.PropertyInfo info in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valOriginal = info.GetValue(this, null);
                var valComp = info.GetValue(obj, null);

                // Only strings such as Serie or CPF_CNPJ can be null here. Two nulls count as
                // equal.
                if (valOriginal != null && valComp != null)
                {
                    // ValorTotal is a double and is compared exactly.
                    if (!valOriginal.Equals(valComp))
                        return false;
                }
                else if ((valOriginal == null && valComp != null) ||
                         (valOriginal != null && valComp == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Same filter as Equals, sorted by name so each value keeps a fixed position in the
            // format.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Cast<System.Reflection.PropertyInfo>()
            .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
            .OrderBy(p => p.Name);


            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                // With three properties the format becomes "{0}|{1}|{2}|". A null value formats as
                // empty text.
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // DataHoraCPU, DataEmissao and ValorTotal format by the current culture. Changing any
            // of them changes the hash.
            return string.Format(propsFormat, propsValues).GetHashCode();

        }

        #endregion
    }
}
