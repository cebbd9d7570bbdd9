/*
 * Holds the complementary and tax-authority notes for one Venda, taking its Id from that Venda
 * instead of storing its own. Equality and hashing compare Id, InformacaoComplementar and
 * InformacaoAdicionalFisco by reflection, so both need Venda to be set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Entidade que representa os dados do Fisco e Complementar da Venda 
    /// </summary>
    public class VendaObsFisc
    {
        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id {get{return Venda.Id;}}
        
        /// <summary>
        /// Venda para o qual foram inseridas nescessarias ao FISCO
        /// </summary>
        public virtual Venda Venda { get; set; }

        /// <summary>
        /// Campo que irá conter a informação Complementar
        /// </summary>
        public virtual string InformacaoComplementar { get; set; }

        /// <summary>
        /// Campo que irá conter a informação Para o Fisco
        /// </summary>
        public virtual string InformacaoAdicionalFisco { get; set; }

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with matching Id and both strings;
        /// the Venda object itself is not compared, only its Id.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;

            PropertyInfo[] lstPropriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // The filter keeps the int Id and the two string properties; reflection reads Id
            // through its getter, so this calls Venda.Id on both objects.
            foreach (PropertyInfo oPropriedade in lstPropriedades.Cast<PropertyInfo>().Where(p =>
                        p.PropertyType.IsPrimitive ||
                        (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
            {
                object sValorOrigem = oPropriedade.GetValue(this, null);
                object sValorDestino = oPropriedade.GetValue(obj, null);

                if (sValorOrigem != null && sValorDestino != null)
                {
                    if (!sValorOrigem.Equals(sValorDestino))
                        return false;
                }
                else if ((sValorOrigem != null && sValorDestino == null) ||
                         (sValorOrigem == null && sValorDestino != null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name the order is Id, InformacaoAdicionalFisco, InformacaoComplementar; Id
            // 42 with notes "A" and null formats as "42|A||".
            IEnumerable<PropertyInfo> lstPropriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).
                Cast<PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive ||
                    (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))).
                OrderBy((PropertyInfo p) => p.Name);

            string sFormatacao = string.Empty;
            object[] lstValores = new object[lstPropriedades.Count()];

            int iContador = 0;
            foreach (PropertyInfo Propriedade in lstPropriedades)
            {
                sFormatacao += "{" + iContador + "}|";
                lstValores[iContador] = Propriedade.GetValue(this, null);
                iContador++;
            }

            // Editing either note after the instance is added to a hashed set changes its hash,
            // and the set may no longer find it.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
