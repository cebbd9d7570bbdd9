/*
 * Stores a tax-weight table entry, identified by key, version, source and UF, together with its
 * validity dates. Equals and GetHashCode both pick, through reflection, every public property of
 * primitive, string, DateTime or TimeSpan type, which here is all seven, and treat two entries
 * with the same values as equal.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa o peso dos impostos
    /// </summary>
    public class PlanilhaImpostoTotal
    {
        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Chave EX.: Escola
        /// </summary>
        public virtual string Chave { get; set; }

        /// <summary>
        /// Versão
        /// </summary>
        public virtual string Versao { get; set; }

        /// <summary>
        /// Fonte
        /// </summary>
        public virtual string Fonte { get; set; }

        /// <summary>
        /// Data inicio da vigencia
        /// </summary>
        public virtual DateTime DataVigenciaInicio { get; set; }

        /// <summary>
        /// Data fim da vigencia
        /// </summary>
        public virtual DateTime DataVigenciaFim { get; set; }

        /// <summary>
        /// UF
        /// </summary>
        public virtual string UF { get; set; }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // The two DateTime properties pass this filter and are compared with DateTime.Equals,
            // which looks at ticks only.
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType));

            foreach (var p in props)
            {
                var v1 = p.GetValue(this, null);
                var v2 = p.GetValue(obj, null);
                // Chave, Versao, Fonte and UF may be null. A pair of nulls matches, but a null
                // against a value ends with false.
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
            // The name order here is Chave, DataVigenciaFim, DataVigenciaInicio, Fonte, Id, UF,
            // Versao, which gives a seven-slot format from "{0}|" through "{6}|".
            var props = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || 
                                                             new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var str = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var p in props)
            {
                str += "{" + i + "}|";
                // Each DateTime is later written in the current culture's default format. Values
                // that differ by less than a second can therefore share a hash, while Equals still
                // tells them apart.
                values[i++] = p.GetValue(this, null);
            }

            return string.Format(str, values).GetHashCode();
        }
    }
}
