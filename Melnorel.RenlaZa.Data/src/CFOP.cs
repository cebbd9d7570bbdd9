/*
 * Holds an operation code entity with a code string, a description, a nickname, OutroEstado text,
 * an active flag and a NaturezaOperacao reference. Equality and hashing use only Id, Cfop,
 * Descricao, Apelido, OutroEstado and Ativo, so two rows that differ only in NaturezaOperacao are
 * equal.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CFOP
    {
        public virtual int Id { get; set; }
        public virtual string Cfop { get; set; }
        public virtual NaturezaOperacao NaturezaOperacao { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string Apelido { get; set; }
        public virtual string OutroEstado { get; set; }
        /// <summary>
        /// Ativo is a plain bool, so it takes part in equality: the same row marked inactive is
        /// unequal to its active copy.
        /// </summary>
        public virtual bool Ativo { get; set; }

        public override bool Equals(System.Object obj) {
            if (System.Object.ReferenceEquals(this, obj)) return true;

            if ((obj == null) || (obj.GetType() != this.GetType())) return false;

            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (System.Reflection.PropertyInfo propriedade in infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                if (valor1 != null && valor2 != null) {
                    // String values compare ordinally and case-sensitively, so a Cfop of "a"
                    // differs from one of "A".
                    if (!valor1.Equals(valor2)) return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null)) return false;
            }

            return true;
        }

        public override int GetHashCode() {
            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // The sorted order is Apelido, Ativo, Cfop, Descricao, Id, OutroEstado, giving the
            // pattern "{0}|{1}|{2}|{3}|{4}|{5}|".
            System.Collections.Generic.IEnumerable<System.Reflection.PropertyInfo> propriedadesFiltradas = infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string estruturaRepeticao = string.Empty;
            object[] parametros = new object[propriedadesFiltradas.Count()];

            int indice = 0;

            foreach (System.Reflection.PropertyInfo propriedade in propriedadesFiltradas) {
                estruturaRepeticao = string.Concat(estruturaRepeticao, "{", indice.ToString(), "}|");
                parametros[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // For Apelido null, Ativo true, Cfop "A", Descricao "B", Id 3 and OutroEstado "C", the
            // hashed text is "|True|A|B|3|C|".
            int hashCode = string.Format(estruturaRepeticao, parametros).GetHashCode();

            return hashCode;
        }
    }
}
