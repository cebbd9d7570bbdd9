/*
 * Gives a Z-reduction non-fiscal totalizer value-based equality over Id, IndiceECF, Descricao,
 * ContadorOperacoes and TotalOperacoes. The ReducaoZ association is ignored by both methods.
 * Equals and GetHashCode pick the same properties by reflection, so equal instances hash alike.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TotalizadorNFReducaoZ
    {
        #region Propriedades Gerenciadas ORM

        public virtual int Id { get; set; }
        public virtual int IndiceECF { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int ContadorOperacoes { get; set; }
        public virtual double TotalOperacoes { get; set; }

        #region Associações

        public virtual ReducaoZ ReducaoZ { get; set; }

        #endregion

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Only instances of the exact same runtime type can be equal.
            if (obj == null || (obj.GetType() != this.GetType())) return false;

            var retorno = true;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var info in properties)
            {
                // Descricao is the only property here that can be null. Two nulls count as a
                // match, and a single null counts as a difference.
                var valueThis = info.GetValue(this, null);
                var valueTo = info.GetValue(obj, null);

                if (valueThis != null && valueTo != null)
                {
                    if (!valueThis.Equals(valueTo))
                    { return false; }

                    continue;
                }

                if ((valueThis == null && valueTo != null) || (valueThis != null && valueTo == null))
                    return false;
            }

            return retorno;
        }

        public override int GetHashCode()
        {
            // The sorted order is ContadorOperacoes, Descricao, Id, IndiceECF, TotalOperacoes.
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var stringFormat = string.Empty;
            var objetos = new object[properties.Count()];

            var i = 0;
            foreach (var propertie in properties)
            {
                // Example: counter 3, Descricao "X", Id 1, index 2 and total 4.5 give
                // "3|X|1|2|4.5|" under a culture that uses a dot for decimals. A null Descricao
                // would leave its slot empty.
                stringFormat += "{" + i + "}|";

                objetos[i] = propertie.GetValue(this, null);

                i++;
            }

            return string.Format(stringFormat, objetos).GetHashCode();
        }

        #endregion

    }
}
