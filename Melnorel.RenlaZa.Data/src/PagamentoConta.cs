/*
 * Records a bill payment taken at a banking correspondent, with its amounts, dates, barcode,
 * transaction NSUs and reversal data, and also carries a payment reported by an integrated system.
 * PagamentoConta compares by value over its primitive, string and DateTime properties, which
 * include the Int16 mirrors of its three enums but not Receita. PagamentoEfetuadoSistemaIntegrado
 * keeps default reference equality.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class PagamentoConta
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual Receita Receita { get; set; }
        public virtual TipoOperacaoCorrespondenteBancario TipoOperacao { get; set; }
        /// <summary>
        /// Int16 mirror of TipoOperacao; the getter and setter cast between the two so they never
        /// diverge, and no range check is made.
        /// </summary>
        public virtual Int16 TipoOperacaoNumerico
        {
            get
            {
                return (Int16)TipoOperacao;
            }
            set
            {
                TipoOperacao = (TipoOperacaoCorrespondenteBancario)value;
            }
        }
        public virtual TipoDocumentoPagamentoConta TipoDocumento { get; set; }
        public virtual Int16 TipoDocumentoNumerico
        {
            get
            {
                return (Int16)TipoDocumento;
            }
            set
            {
                TipoDocumento = (TipoDocumentoPagamentoConta)value;
            }
        }
        public virtual string CodigoBarra { get; set; }
        public virtual DateTime DataVencimento { get; set; }
        public virtual DateTime DataContabilPagamento { get; set; }
        /// <summary>
        /// As a non-nullable DateTime this holds DateTime.MinValue until it is set, and that
        /// default takes part in Equals and the hash like any other date.
        /// </summary>
        public virtual DateTime DataEstorno { get; set; }
        /// <summary>
        /// Amounts are double and Equals compares them with Double.Equals, so values that differ
        /// only in their last bits, such as 0.1 + 0.2 against 0.3, count as different.
        /// </summary>
        public virtual double ValorOriginal { get; set; }
        public virtual double ValorDesconto { get; set; }
        public virtual double ValorAcrescimo { get; set; }
        public virtual double ValorPago { get; set; }
        public virtual SituacaoPagamentoConta Situacao { get; set; }
        public virtual Int16 SituacaoNumerica
        {
            get
            {
                return (Int16)Situacao;
            }
            set
            {
                Situacao = (SituacaoPagamentoConta)value;
            }
        }
        public virtual string NSUTransacao { get; set; }
        public virtual string NSUTransacaoOriginal { get; set; }
        public virtual string NSUCorrespondenteBancario { get; set; }
        public virtual string NSUCorrespondenteBancarioOriginal { get; set; }
        public virtual string NumeroDocumentoParaEstorno { get; set; }
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // A null on one side and a value on the other fails the comparison, but two nulls
            // count as equal, so NSU strings left unset on both sides never block equality.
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

        /// <summary>
        /// Takes the same properties as Equals, ordered by name and joined as "{0}|{1}|...|".
        /// Doubles and dates are formatted with the current culture, so the same instance can give
        /// a different hash under another culture.
        /// </summary>
        public override int GetHashCode()
        {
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

    /// <summary>
    /// Carries a payment confirmed by an integrated system: the system code, the related
    /// AbastecimentoAutomacao, the amount, the payer CPF/CNPJ and the NSU. It has no Equals
    /// override, so instances compare by reference.
    /// </summary>
    public class PagamentoEfetuadoSistemaIntegrado
    {
        #region Propriedades
        public Int32 CodigoSistemaIntegrado { get; set; }
        public AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        public Double Valor { get; set; }
        public String CPFCNPJ { get; set; }
        public String NSU { get; set; }
        #endregion
    }
}
