using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os Pontos de Atendimentos
    /// </summary>
    public class PDA
    {
        /// <summary>
        /// Id do PDA
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Descrição do PDA
        /// </summary>
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Cobertura que esse PDA pertence
        /// </summary>
        public virtual Cobertura Cobertura { get; set; }

        /// <summary>
        /// Número do PDV que é utilizado no processo de transferência de vendas
        /// </summary>
        public virtual int NumeroPDVTransferenciaVendas { get; set; }

        /// <summary>
        /// Se o PDA está ativo
        /// </summary>
        public virtual bool Ativo { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Reference properties such as Cobertura are not primitive and are left out, so two
            // PDAs differing only in Cobertura compare equal.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive ||
                                                             new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // Both null counts as a match; a null against a value means not equal.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                        return false;
                }
                else if (v1 == null && v2 != null || v1 != null && v2 == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// GetHashCode
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Ordering by name fixes the slot order, so the hash stays the same for equal objects
            // however GetProperties orders them.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive ||
                                                             new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var str = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var p in props)
            {
                // With five matching properties the format becomes "{0}|{1}|{2}|{3}|{4}|", one
                // placeholder for each entry in values.
                str += "{" + i + "}|";
                values[i++] = p.GetValue(this, null);
            }

            return string.Format(str, values).GetHashCode();
        }
    }
}
