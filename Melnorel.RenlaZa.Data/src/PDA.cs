/*
 * Stores a handheld terminal's description, coverage, the PDV number its sales are transferred to
 * and an active flag, and compares terminals by value. Only Id, Descricao,
 * NumeroPDVTransferenciaVendas and Ativo pass the type filter, so Cobertura never affects Equals
 * or the hash.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class PDA
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual Cobertura Cobertura { get; set; }
        public virtual int NumeroPDVTransferenciaVendas { get; set; }
        /// <summary>
        /// Being a bool, this counts in equality: the same terminal seen once as active and once as
        /// inactive gives two unequal instances with different hashes.
        /// </summary>
        public virtual bool Ativo { get; set; }
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Reference-typed Cobertura is filtered out, so two terminals that differ only in
            // coverage compare equal here.
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in dados)
            {
                var propertyObject     = prop.GetValue(this, null);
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
            // Sorted order is Ativo, Descricao, Id, NumeroPDVTransferenciaVendas, so Ativo true,
            // Descricao "P1", Id 2 and PDV 3 give "True|P1|2|3|".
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
