/*
 * Describes a revenue type with a stored letter flag, GerarResultadoOperacional, which a computed
 * property turns into display text, and an enum Subtipo that is also exposed as a short. Equals
 * and GetHashCode use reflection over the public instance properties of primitive, string,
 * DateTime or TimeSpan type. The enum itself is not primitive and is skipped, but SubtipoNumerico
 * is a short, so the subtype is still compared. The formatted text is compared as well.
 */
using System;
using System.Reflection;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data {
    /// <summary>
    /// Classe de TipoReceita
    /// </summary>
    public class TipoReceita {
        //Propriedades ------------------------------
	    public virtual int Id { get; set; }
	    public virtual string Descricao { get; set; }
	    public virtual string GerarResultadoOperacional { get; set; }
	    public virtual bool IntegracaoContabil { get; set; }
	    public virtual bool PermitirLancamentoNoCaixa { get; set; }
        public virtual SubtipoReceita Subtipo { get; set; }
        /// <summary>
        /// The cast does not check the value, so a short with no matching SubtipoReceita member is
        /// still stored and reads back unchanged.
        /// </summary>
        public virtual short SubtipoNumerico {
            get {
                return (short)this.Subtipo;
            }
            set {
                this.Subtipo = (SubtipoReceita)value;
            }
        }

        //Propriedades nao mapeadas -----------------
        /// <summary>
        /// Gera Resultado Operacional formatado S, N, E
        /// </summary>
        public virtual string GerarResultadoOperacionalFormatado {
            get {
                string gerarResultadoOperacional = string.Empty;
                // When GerarResultadoOperacional is null this property gives an empty string.
                // The match is case-sensitive, and any value other than "S", "N" or "E"
                // gives an empty string.
                if ("S".Equals(this.GerarResultadoOperacional)) {
                    gerarResultadoOperacional = "GERA RESULTADO OPERACIONAL";

                } else if ("N".Equals(this.GerarResultadoOperacional)) {
                    gerarResultadoOperacional = "NÃO GERA RESULTADO OPERACIONAL";

                } else if ("E".Equals(this.GerarResultadoOperacional)) {
                    gerarResultadoOperacional = "GERA RESULTADO NÃO OPERACIONAL";
                } 
                // When no letter matched, this returns the empty string assigned at the start.
                return gerarResultadoOperacional;
            }
        }

        public override bool Equals(object obj) {
            // The same reference counts as equal without running the reflection loop.
            if (this == obj)
                return true;
            // An exact type match is required, so an instance of a derived type never equals a
            // TipoReceita.
            if (obj == null || obj.GetType() != this.GetType()) {
                return false;
            }
            // Reading GerarResultadoOperacionalFormatado through reflection gives an empty
            // string when GerarResultadoOperacional is null, so Equals and GetHashCode work for
            // such an instance.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                // Two nulls, such as an unset Descricao on both sides, count as equal.
                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2)) {
                        return false;
                    }
                } else if ((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            // Sorted by name, the slots are Descricao, GerarResultadoOperacional,
            // GerarResultadoOperacionalFormatado, Id, IntegracaoContabil,
            // PermitirLancamentoNoCaixa, SubtipoNumerico; e.g. "X", "S", Id 2, both flags false
            // and subtype 0 give "X|S|GERA RESULTADO OPERACIONAL|2|False|False|0|".
            var props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            int j = 0;
            object[] obj = new object[props.Count()];
            string str = string.Empty;
            foreach (var prop in props) {
                str = str + "{" + j.ToString() + "}|";
                obj[j] = prop.GetValue(this, null);
                j++;
            }
            return string.Format(str, obj).GetHashCode();
        }
    }
}
