/*
 * Links one Caixa to one Funcionario under an Id with a DateTime stamp, as an entity whose virtual
 * members NHibernate can proxy. Equals and GetHashCode use the same reflection filter: public
 * instance properties of primitive, string, DateTime or TimeSpan type. Here that keeps only Id and
 * DataHoraEntradaCPU and ignores both references.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CaixaResponsavel
    {
        private int? cachedHashCode;

        public virtual int Id { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        public virtual System.DateTime DataHoraEntradaCPU { get; set; }

        public override bool Equals(System.Object obj) {
            if (object.ReferenceEquals(this, obj)) return true;

            // Runtime types must match exactly, so an instance of a derived type never equals this
            // one, even with the same values.
            if ((obj == null) || (obj.GetType() != GetType())) return false;

            // Unsaved instances (Id 0) are only equal to themselves.
            if (Id == 0 || ((CaixaResponsavel)obj).Id == 0) return false;

            System.Reflection.PropertyInfo[] properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (System.Reflection.PropertyInfo propriedade in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                // Both values null counts as a match; exactly one null is a mismatch.
                if (valor1 != null && valor2 != null) {
                    if (!valor1.Equals(valor2)) return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null)) return false;
            }

            return true;
        }

        public override int GetHashCode() {
            if (cachedHashCode.HasValue) return cachedHashCode.Value;
            if (Id == 0) {
                cachedHashCode = base.GetHashCode();
                return cachedHashCode.Value;
            }

            System.Reflection.PropertyInfo[] properties = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // Sorting by name fixes which slot each value fills, so equal objects build the same
            // string whatever order reflection returns the properties in.
            System.Collections.Generic.IEnumerable<System.Reflection.PropertyInfo> filteredProperties = properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string repeatingStructure = string.Empty;
            object[] parameters = new object[filteredProperties.Count()];

            int index = 0;

            foreach (System.Reflection.PropertyInfo propriedade in filteredProperties) {
                repeatingStructure = string.Concat(repeatingStructure, "{", index.ToString(), "}|");
                parameters[index] = propriedade.GetValue(this, null);
                index++;
            }

            // With Id 7 the pattern "{0}|{1}|" yields the formatted date followed by "|7|", since
            // DataHoraEntradaCPU sorts before Id; the date text follows the current culture.
            int hashCode = string.Format(repeatingStructure, parameters).GetHashCode();
            cachedHashCode = hashCode;

            return hashCode;
        }
    }
}
