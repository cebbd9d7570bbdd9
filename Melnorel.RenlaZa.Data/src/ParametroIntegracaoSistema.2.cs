/*
 * Holds a system integration parameter with its descriptions and default value, and compares
 * instances by value through reflection. Id, Descricao, DescricaoDetalhada and ValorPadrao all
 * pass the primitive or string filter, so every property takes part in Equals and GetHashCode.
 */
namespace Melnorel.RenlaZa.Data
{
    using System;
    using System.Linq;

    public class ParametroIntegracaoSistema
    {
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual string DescricaoDetalhada { get; set; }

        public virtual string ValorPadrao { get; set; }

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

                // Two null strings count as equal. A null on only one side returns false.
                if (valOriginal != null && valComp != null)
                {
                    // String comparison here is ordinal and case-sensitive, so "abc" and "ABC"
                    // differ.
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
            // Sorted by name, this gives Descricao, DescricaoDetalhada, Id, ValorPadrao.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Cast<System.Reflection.PropertyInfo>()
            .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
            .OrderBy(p => p.Name);


            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                // For Descricao "X", DescricaoDetalhada null, Id 5 and ValorPadrao "1", the format
                // "{0}|{1}|{2}|{3}|" yields "X||5|1|".
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // Any change to one of the four properties changes the hash.
            return string.Format(propsFormat, propsValues).GetHashCode();

        }

        #endregion
    }
}
