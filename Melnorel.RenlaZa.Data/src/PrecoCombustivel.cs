/*
 * Holds a fuel price for one movement date and shift, with cost, sale, promotional, ICMS and
 * commission values, replication flags and a list of per-nozzle prices. Equals and GetHashCode
 * compare by reflection over the non-nullable primitive, String and DateTime properties only.
 * Every double? price is therefore skipped, and the cost enters the comparison only as its value
 * rounded to three decimals.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class PrecoCombustivel
    {
        #region Propriedades Mapeadas

        public virtual Int32 Id
        {
            get;
            set;
        }

        /// <summary>
        /// DateTime is in the compared type list, so the full date and time, not just the day, must
        /// match for two prices to be equal.
        /// </summary>
        public virtual DateTime DataMovimento
        {
            get;
            set;
        }

        public virtual Int16 Turno
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so Equals and GetHashCode skip it; a null cost reads as 0 in
        /// PrecoCusto3CasasDecimais.
        /// </summary>
        public virtual double? PrecoCusto
        {
            get;
            set;
        }

        public virtual double? PrecoVendaVista
        {
            get;
            set;
        }

        public virtual double? PrecoVendaPrazo
        {
            get;
            set;
        }

        public virtual double? PrecoVendaPromocao
        {
            get;
            set;
        }

        public virtual double? PercentualICMS
        {
            get;
            set;
        }

        public virtual double? ValorComissao
        {
            get;
            set;
        }

        public virtual double? PercentualComissao
        {
            get;
            set;
        }

        public virtual Combustivel Combustivel
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Definimos um tipo especifico de Preco de Custo com 3 casas decimais apenas
        /// para ser utilizado no monitor de personalização do preço de venda.
        /// </summary>
        public virtual double PrecoCusto3CasasDecimais
        {
            get
            {
                // Math.Round with no mode rounds half to even on the double value. A cost of
                // 4.56789 gives 4.568 and a null cost gives 0. As a public double, this computed
                // value takes part in Equals and GetHashCode.
                return Math.Round(this.PrecoCusto.GetValueOrDefault(), 3);
            }
        }

        #region Relacionamentos

        public virtual Int32 PFWinId
        {
            get;
            set;
        }

        public virtual Boolean ImpedirReplicacao
        {
            get;
            set;
        }

        public virtual Boolean CadastradoPDV
        {
            get;
            set;
        }

        public virtual Int16 ContadorControleReplicacao
        {
            get;
            set;
        }

        /// <summary>
        /// Not compared by Equals, so two prices with different nozzle lists but equal simple
        /// values are equal.
        /// </summary>
        public virtual IList<PrecoCombustivelBico> PrecoCombustivelBicos
        {
            get;
            set;
        }

        public virtual string   Mascara { get; set; }

        /// <summary>
        /// #FISCOOFF
        /// </summary>
        public virtual Int32 HashCodePAFECF { get; set; }
        #endregion

        #region Sobreescritas de Métodos Genéricos

        public override bool Equals(object obj)
        {
            if (this == obj) { return true; }

            if (obj == null || obj.GetType() != this.GetType()) { return false; }

            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Int16 fields such as Turno and ContadorControleReplicacao are primitive and are
            // compared; the double? sale prices are not.
            foreach (var prop in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueA = prop.GetValue(this, null);
                var valueB = prop.GetValue(obj, null);

                if (valueA != null && valueB != null)
                {
                    if (!valueA.Equals(valueB)) { return false; }
                }
                else if ((valueA == null && valueB != null) || (valueA != null && valueB == null)) { return false; }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var join = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                .Cast<PropertyInfo>()
                                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                .OrderBy(p => p.Name);

            // Each compared value, sorted by property name, is formatted with the current culture
            // into a "|"-separated string, and that string's hash is returned. The DateTime and
            // double parts of the string follow the culture's format.
            var format = String.Empty;
            var args = new object[join.Count()];
            var argIndex = 0;
            foreach (var prop in join)
            {
                format += "{" + argIndex + "}|";
                args[argIndex] = prop.GetValue(this, null);
                argIndex++;
            }

            return String.Format(format, args).GetHashCode();
        }

        #endregion

    }
}
