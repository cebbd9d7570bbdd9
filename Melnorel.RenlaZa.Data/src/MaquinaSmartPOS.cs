/*
 * Holds one SmartPOS machine's settings and its set of parameter values, and answers lookups
 * through LerParametro. LerParametro reads a value from Parametros and falls back to
 * CacheDados.ObterValorPadraoParametro when the machine has none for that parameter. Equality and
 * hashing go by reflection over the public instance properties of primitive, String, DateTime or
 * TimeSpan type. So Id, NumeroSerie, CodigoAtivacao and Ativo decide them, while Adquirente and
 * Parametros never do.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Iesi.Collections.Generic;


namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Entidade que representa os parametros para de uma maquina SmartPOS para processamento atraves da classe PAASMART
    /// </summary>
    public class MaquinaSmartPOS
    {
        #region Propriedades

        /// <summary>
        /// Id (NsuPDV) do Maquina
        /// </summary>
        public virtual short Id { get; set; }

        /// <summary>
        /// Numero de serie da Maquina
        /// </summary>
        public virtual string NumeroSerie { get; set; }

        /// <summary>
        /// Adquirente da Maquina
        /// </summary>
        public virtual RedeAdministradoraCartao Adquirente { get; set; }
       

        /// <summary>
        /// Codigo de ativacao da Maquina
        /// </summary>
        public virtual string CodigoAtivacao { get; set; }

        /// <summary>
        /// Ativo
        /// </summary>
        public virtual bool Ativo { get; set; }

        /// <summary>
        /// Parâmetros da máquina SmartPOS
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ValorParametroMaquinaSmartPOS> Parametros { get; set; }

        #endregion

        #region E.F.Parametros

        /// <summary>
        /// Método para ler um parametro da máquina SmartPOS
        /// </summary>
        /// <param name="idParametro">Id do parametro</param>
        /// <returns>Valor do parametro</returns>
        public virtual string LerParametro(int idParametro)
        {
            string sValorParametro = String.Empty;

            bool bParametroOk = false;

            // A null or empty set goes straight to the cached default; a set with items is
            // scanned, and the default is used only if no item matches.
            if (this.Parametros != null && this.Parametros.IsEmpty == false)
            {
                foreach (ValorParametroMaquinaSmartPOS oValorParametro in this.Parametros)
                {
                    // Each item must have ParametroAtributoLogico set or this line throws; the
                    // first match in the set's order wins, so with two items for one parameter the
                    // result depends on that order.
                    if (oValorParametro.ParametroAtributoLogico.Id == idParametro)
                    {
                        // A matching item whose Valor is null yields an empty string rather than
                        // the cached default, because bParametroOk is already true and the
                        // fallback is skipped.
                        sValorParametro = oValorParametro.Valor;
                        bParametroOk = true;
                        break;
                    }
                }

                if (!bParametroOk)              
                    sValorParametro = CacheDados.ObterValorPadraoParametro((int)idParametro);
               
            }
            else
                sValorParametro = CacheDados.ObterValorPadraoParametro((int)idParametro);

            // A null from the item or from the cache becomes empty here, so Trim and ToLower below
            // never see null.
            if (sValorParametro == null)
                sValorParametro = String.Empty;

            // Callers always get a trimmed, lower-cased value in the current culture: a stored "
            // SIM " comes back as "sim", so comparisons against it need lower-case text.
            return sValorParametro.Trim().ToLower();
        }

        #endregion

        #region Equals e GetHashCode

        /// <summary>
        /// Two machines are equal when they are the same reference, or have exactly the same
        /// runtime type and each compared property is null on both or Equals on both; a subclass
        /// instance never equals a base instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;

            PropertyInfo[] lstPropriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // The filter keeps the short, bool and string properties; reference-typed Adquirente
            // and Parametros are skipped, so machines with different parameters can still be
            // equal.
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

        /// <summary>
        /// Uses the same property filter as Equals, so equal objects format the same values and get
        /// the same hash.
        /// </summary>
        public override int GetHashCode()
        {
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
                // Properties are sorted by name, so the order does not depend on reflection order;
                // four properties give the format "{0}|{1}|{2}|{3}|".
                sFormatacao += "{" + iContador + "}|";
                lstValores[iContador] = Propriedade.GetValue(this, null);
                iContador++;
            }

            // string.Format uses the current culture and writes null as empty: Ativo true,
            // CodigoAtivacao null, Id 5, NumeroSerie "X9" give "True||5|X9|". Changing any of
            // these after the object is in a hashed set changes its hash.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion

    }
}
