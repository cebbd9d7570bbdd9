/*
 * Stores one profile value for a company, linking a PerfilId to a string Valor, and compares
 * instances by Id, PerfilId and Valor, which are its only properties.
 */
using System;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class PerfilEmpresa
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual int PerfilId { get; set; }
        public virtual String Valor { get; set; }
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // GetProperties returns properties in no guaranteed order, which does not matter here
            // because each property is checked on its own and any mismatch returns false at once.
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
            // Names sort as Id, PerfilId, Valor, giving "{0}|{1}|{2}|"; Id 3, PerfilId 7 and Valor
            // "X" yield "3|7|X|", and a null Valor yields "3|7||". The hash follows current
            // values, so an instance must not change while it is a key in a hash-based collection.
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
