/*
 * Third and most detailed level of the expense category tree, carrying text flags, booleans and a
 * link to its DespesaNivel2 parent. Eight simple-valued properties drive equality and hashing, and
 * the parent reference does not. Equals and GetHashCode each rebuild the property list by
 * reflection on every call, with nothing cached.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class DespesaNivel3
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        /// <summary>
        /// These text flags are compared as strings, so null and an empty string differ in Equals,
        /// although they format the same in GetHashCode.
        /// </summary>
        public virtual string EmissaoPag { get; set; }
        public virtual string FluxoCaixa { get; set; }
        public virtual string DespesaUnica { get; set; }
        public virtual string CompraCombustivel { get; set; }
        /// <summary>
        /// Booleans are primitive, so IntegracaoContabil and PermitirLancamentoNoCaixa take part;
        /// in the hash text they appear as True or False.
        /// </summary>
        public virtual bool IntegracaoContabil { get; set; }
        public virtual DespesaNivel2 DespesaNivel2 { get; set; }
        public virtual bool PermitirLancamentoNoCaixa { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var selProperties =
                from p in properties.Cast<System.Reflection.PropertyInfo>()
                where p.PropertyType.IsPrimitive || new[]
                {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
                }.Contains(p.PropertyType)
                select p;

            foreach (var propertyInfo in selProperties)
            {
                var value = propertyInfo.GetValue(this, null);
                var objValue = propertyInfo.GetValue(obj, null);
                if (value != null &&
                    objValue != null)
                {
                    if (!value.Equals(objValue))
                        return false;
                }
                else if (((value == null) && (objValue != null)) ||
                         ((value != null) && (objValue == null))
                )
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // Sorted by name, the eight slots run CompraCombustivel, Descricao, DespesaUnica,
            // EmissaoPag, FluxoCaixa, Id, IntegracaoContabil, PermitirLancamentoNoCaixa.
            var selProperties =
               from p in properties.Cast<System.Reflection.PropertyInfo>()
               where p.PropertyType.IsPrimitive || new[]
               {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
               }.Contains(p.PropertyType)
               orderby p.Name
               select p;
            string s = string.Empty;
            var values = new object[selProperties.Count()];
            int i = 0;
            foreach (var property in selProperties)
            {
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            // Equal objects produce the same formatted text and so the same hash; unequal ones may
            // still collide.
            return string.Format(s, values).GetHashCode();
        }
    }
}
