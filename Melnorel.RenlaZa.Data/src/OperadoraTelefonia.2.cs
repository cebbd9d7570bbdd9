/*
 * Holds a telephone operator with its recharge products and compares instances by value through
 * reflection. Only Id, Codigo and Nome pass the primitive, string, DateTime or TimeSpan filter, so
 * the Produtos list never affects Equals or GetHashCode.
 */
namespace Melnorel.RenlaZa.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class OperadoraTelefonia
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual string Codigo { get; set; }

        public virtual string Nome { get; set; }

        /// <summary>
        /// Not initialized here, so it is null on a new instance until assigned.
        /// </summary>
        public virtual List<ProdutoRecargaTelefone> Produtos { get; set; }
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

                // Two null Codigo or Nome values count as equal. A null on only one side returns
                // false.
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
            // Sorted by name, this gives Codigo, Id, Nome.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Cast<System.Reflection.PropertyInfo>()
            .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
            .OrderBy(p => p.Name);


            var propsFormat = String.Empty;

            var propsValues = new object[props.Count()];

            int count = 0;

            foreach (var prop in props)
            {
                // For Codigo "A", Id 3 and Nome null, the format "{0}|{1}|{2}|" yields "A|3||".
                propsFormat += "{" + count.ToString() + "}|";
                propsValues[count] = prop.GetValue(this, null);

                count++;
            }

            // The hash changes whenever Id, Codigo or Nome is set to a new value.
            return string.Format(propsFormat, propsValues).GetHashCode();

        }
        #endregion
    }
}
