/*
 * Describes one integration setting with a description, a detailed description and a default
 * value, and compares instances by value over all four properties, because every one of them is an
 * int or a string.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ParametroIntegracaoSistema
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string DescricaoDetalhada { get; set; }
        public virtual string ValorPadrao { get; set; } 
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Because every property here is an int or a string, the filter keeps all of them, so
            // any difference in text, including null against an empty string, makes Equals return
            // false.
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in dados)
            {
                var propertyObject = prop.GetValue(this, null);
                var propertyObjectComp = prop.GetValue(obj, null);

                if (propertyObject != null && propertyObjectComp != null)
                {
                    if (!propertyObject.Equals(propertyObjectComp))
                        return false;
                }
                else if ((propertyObject == null && propertyObjectComp != null) || (propertyObject != null && propertyObjectComp == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Names sort as Descricao, DescricaoDetalhada, Id, ValorPadrao, so Descricao "A", Id 1
            // and the other two null give the key "A||1||". A null and an empty string format the
            // same way, so such pairs share a hash even though Equals tells them apart.
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                          .Cast<PropertyInfo>()
                          .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                          .OrderBy(p => p.Name);

            string format = String.Empty;
            object[] colecaoObjetos = new Object[dados.Count()];

            int i = 0;

            foreach (var prop in dados)
            {
                format = format + "{" + i + "}|";
                colecaoObjetos[i] = prop.GetValue(this, null);
                i++;
            }
            int hashCode = String.Format(format, colecaoObjetos).GetHashCode();
            return hashCode;
        }
        #endregion
    }
}
