/*
 * Holds a bank account record whose equality and hash come only from its simple-valued properties,
 * which are found by reflection on every call. Equals walks the primitive, string, DateTime and
 * TimeSpan properties and stops at the first mismatch. GetHashCode formats the same set, sorted by
 * name, into one string and hashes it, so objects that Equals calls equal also hash alike.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class ContaCorrente
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int Tipo { get; set; }
        public virtual string NumeroAgencia { get; set; }
        public virtual string NomeAgencia { get; set; }
        public virtual string NumeroContaCorrente { get; set; }
        /// <summary>
        /// A nullable double is not a primitive type, so neither fee takes part in Equals or
        /// GetHashCode; the same holds for the Cobertura and Banco references.
        /// </summary>
        public virtual double? ValorTarifaBoleto { get; set; }
        public virtual double? ValorTarifaCliente { get; set; }
        public virtual Cobertura Cobertura { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual Banco Banco { get; set; }
        public virtual int IdLayoutImpressaoCheques { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            // The runtime types must match exactly, so an instance of a derived type never equals
            // a ContaCorrente, even when every value is the same.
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
                // Two nulls count as a match and the loop moves on; only a null on one side ends
                // the comparison with false.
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
            // With eight slots the format is "{0}|{1}|...|{7}|"; a null string formats as empty,
            // so null and "" give the same hash text.
            return string.Format(s, values).GetHashCode();
        }
    }
}
