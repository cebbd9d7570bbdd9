/*
 * Holds a production order with its pre-bill items and task, and compares instances by value
 * through reflection. Equals and GetHashCode read only the public primitive, string, DateTime and
 * TimeSpan properties, which are Id, Numero, NumeroColunasImpressao and SituacaoNumerica. Itens,
 * Tarefa and the enum Situacao itself are left out.
 */
namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Linq;

    public class OrdemProducao
    {
        /// <summary>
        /// Gives each new order an empty OrderedSet, so Itens is non-null until reassigned.
        /// </summary>
        public OrdemProducao()
        {
            Itens = new OrderedSet<ItemPreConta>();
        }

        #region Propriedades
        public virtual int Id { get; set; }

        /// <summary>
        /// Item membership never affects Equals or GetHashCode.
        /// </summary>
        public virtual ISet<ItemPreConta> Itens { get; set; }

        public virtual int Numero { get; set; }

        public virtual Tarefa Tarefa { get; set; }

        public virtual SituacaoOrdemProducao Situacao { get; set; }
        public virtual int NumeroColunasImpressao { get; set; }
        /// <summary>
        /// Reads and writes Situacao as a short, without checking for a defined member. This mirror
        /// is how the situation takes part in equality.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)Situacao; }
            set { Situacao = (SituacaoOrdemProducao)value; }
        }
        #endregion

        #region Métodos

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type before any property is compared.
            if (obj == null || obj.GetType() != GetType()) return false;

            // Every included property is a value type, so the null branches below never apply for
            // this class.
            foreach (System.Reflection.PropertyInfo info in GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valOriginal = info.GetValue(this, null);
                var valComp = info.GetValue(obj, null);

                if (valOriginal != null && valComp != null)
                {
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
            // Sorted by name, this gives Id, Numero, NumeroColunasImpressao, SituacaoNumerica.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                    .OrderBy(p => p.Name);


            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                // With four properties the format becomes "{0}|{1}|{2}|{3}|".
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // For Id 1, Numero 7, 2 columns and situation 0, the hashed text is "1|7|2|0|".
            return string.Format(propsFormat, propsValues).GetHashCode();
        }

        #endregion
    }
}
