/*
 * Models a fuel with its ordering, fiscal and ticket codes. It also has a CodigoFiscal looked up
 * through CacheDados and three nullable ICMS percentages. The CST PIS/COFINS enum has an int twin
 * that only casts, giving the mapping a number to store. Equals reflects over public primitive,
 * string, DateTime and TimeSpan properties, so the int twin and the looked-up CodigoFiscal take
 * part. Tipo, the nullable ids and the percentages do not. GetHashCode uses the runtime type only.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Combustivel
    {
        public Combustivel()
        {
        }

        #region Campos Mapeados
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string Abreviacao { get; set; }
        public virtual string Codinome { get; set; }
        public virtual int Ordem { get; set; }
        public virtual bool LMC { get; set; }
        public virtual int SecretariaFazenda { get; set; }
        public virtual int CodigoTicketTefDiscado { get; set; }
        public virtual string FolhamaticEFiscalCI { get; set; }
        public virtual int CT { get; set; }
        public virtual int CTO { get; set; }
        public virtual TipoCombustivel Tipo { get; set; }
        public virtual int? CodigoTicketTefDedicado { get; set; }
        public virtual string CodigoANP { get; set; }
        public virtual string DescricaoANP { get; set; }
        public virtual string CodigoNCM { get; set; }

        /// <summary>
        /// Indica o CST do PIS e COFINS associado ao produto
        /// </summary>
        public virtual Melnorel.RenlaZa.Data.Enum.CSTPisCofins CSTPisCofins { get; set; }
        /// <summary>
        /// Both directions are plain casts with no range check. Any int is accepted and read back
        /// unchanged.
        /// </summary>
        public virtual int CSTPisCofinsNumerica { get { return (int)CSTPisCofins; } set { CSTPisCofins = (Melnorel.RenlaZa.Data.Enum.CSTPisCofins)value; } }

        public virtual string CodigoCEST { get; set; }
        public virtual string CodigoBeneficioFiscal { get; set; }
        public virtual int? IdContaContabilCreditoRevenda { get; set; }
        public virtual int? IdContaContabilCreditoConsumo { get; set; }
        public virtual int HashCodePAFECF { get; set; }
        #endregion

        #region Campos de Apoio
        public virtual string CodigoFiscal
        {
            get
            {
                // Every read calls CacheDados with AbastecimentoManual as the item kind and this
                // fuel as the item. As a public string property, it is also read on each Equals
                // and GetHashCode call.
                return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.AbastecimentoManual, this);
            }
        }

        /// <summary>
        /// Percentual FCP da alíquota do ICMS
        /// </summary>
        public virtual double? PercentualICMSFCP { get; set; }

        /// <summary>
        /// Alíquota efetiva do ICMS após aplicar a redução, se houver
        /// </summary>
        public virtual double? PercentualICMSEfetivo { get; set; }

        /// <summary>
        /// Redução do ICMS para compor o cálculo da alíquota efetiva do ICMS, se houver
        /// </summary>
        public virtual double? PercentualReducaoICMSEfetivo { get; set; }

        /// <summary>
        /// Instances are equal when they are the same reference, or when they have the same exact
        /// runtime type and equal values in every reflected property. CodigoTicketTefDedicado,
        /// IdContaContabilCreditoRevenda, IdContaContabilCreditoConsumo, the ICMS percentages and
        /// Tipo are not among those properties, so fuels that differ only there compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            PropertyInfo[] propriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propriedade in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = propriedade.GetValue(this, null);
                var valor2 = propriedade.GetValue(obj, null);

                // Both null passes. One null fails, so a null CodigoNCM does not match "".
                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The hash depends only on the runtime type, so it stays the same when a compared
            // property changes or CacheDados returns a different code.
            return this.GetType().GetHashCode();
        }
        #endregion
    }
}
