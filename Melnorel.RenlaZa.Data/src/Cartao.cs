/*
 * Models a card payment setting: fees, days to receive, BIN text, and links to a TEF manager, a
 * current account and ids of the rede administradora and bandeira. TipoOperacao and
 * TipoCalculoDataDeposito each have a short-typed twin that only casts in both directions, which
 * gives the mapping a plain number to store. Equals and GetHashCode reflect over primitive,
 * string, DateTime and TimeSpan properties. Those types reach the two enum values only through
 * their short twins.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Cartao
    {
        #region Campos Mapeados
        /// <summary>
        /// Indica a identificação da entidade.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Indica a descrição da entidade.
        /// </summary>
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Indica o número de dias para receber.
        /// </summary>
        public virtual int? NumeroDiasReceber { get; set; }

        /// <summary>
        /// Indica o percentual da taxa administradora.
        /// </summary>
        public virtual double? PercentualTaxaAdministradora { get; set; }

        /// <summary>
        /// Indica o valor de custo da operação.
        /// </summary>
        public virtual double? ValorCustoOperacao { get; set; }

        /// <summary>
        /// Indica se libera a data do depósito.
        /// </summary>
        public virtual bool? LiberaDataDeposito { get; set; }

        /// <summary>
        /// Indica se é um contra vale.
        /// </summary>
        public virtual bool? ContraVale { get; set; }

        /// <summary>
        /// Indica se está ativo.
        /// </summary>
        public virtual bool? Ativo { get; set; }

        /// <summary>
        /// Indica os BINs do cartão.
        /// </summary>
        public virtual string Bins { get; set; }

        /// <summary>
        /// Indica o código do fornecedor na rede administradora.
        /// </summary>
        public virtual int IdFornecedorRedeAdministradora { get; set; }

        /// <summary>
        /// Indica o gerenciador de TEF.
        /// </summary>
        public virtual GerenciadorTEF GerenciadorTEF { get; set; }

        /// <summary>
        /// Indica a conta corrente associada ao cartão.
        /// </summary>
        public virtual ContaCorrente ContaCorrente { get; set; }

        /// <summary>
        /// Indica o tipo de operação.
        /// </summary>
        public virtual TiposCartao TipoOperacao { get; set; }

        /// <summary>
        /// Indica a rede administradora.
        /// </summary>
        public virtual int? RedeAdministradoraId { get; set; }

        /// <summary>
        /// Indica a bandeira do cartão.
        /// </summary>
        public virtual int? BandeiraCartaoId { get; set; }

        /// <summary>
        /// Indica se é permitido troco cartão de frete.
        /// </summary>
        public virtual bool? PermitirTrocoCartaoFrete { get; set; }

        #endregion

        #region Campos Mapeados Onde não Faz Sentido Ter Como Entidade

        /// <summary>
        /// Indica o tipo de operação como número short.
        /// </summary>
        public virtual short TipoOperacaoNumerico { get { return (short)TipoOperacao; } set { TipoOperacao = (TiposCartao)value; } }

        #endregion

        #region Campos Mapeados para Associação
        /// <summary>
        /// Indica o Id do prazo.
        /// </summary>
        public virtual int? IdPrazo { get; set; }

        /// <summary>
        /// Indica o número de dias para carência da equalização do fornecedor com vencimento no lote.
        /// </summary>
        public virtual int? NumeroDiasCarenciaVencimentoLote { get; set; }

        /// <summary>
        /// Indica o tipo de cálculo para a definição da data de depósito
        /// </summary>
        public virtual TiposCalculoDataDepositoCartao TipoCalculoDataDeposito { get; set; }

        /// <summary>
        /// Indica o tipo de cálculo para a definição da data de depósito como número short.
        /// </summary>
        public virtual short TipoCalculoDataDepositoNumerico { get { return (short)TipoCalculoDataDeposito; } set { TipoCalculoDataDeposito = (TiposCalculoDataDepositoCartao)value; } }
        #endregion

        #region Campos de Apoio

        /// <summary>
        /// Instances are equal when they are the same reference, or when they have the same exact
        /// runtime type and equal values in Id, Descricao, Bins, IdFornecedorRedeAdministradora and
        /// the two short twins. Nullable&lt;T&gt; is neither primitive nor listed, so properties
        /// such as PercentualTaxaAdministradora, Ativo and IdPrazo are skipped. The GerenciadorTEF
        /// and ContaCorrente references are skipped too. Cards that differ only there compare
        /// equal.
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

                // Null on both sides passes. Null on one side only fails, so Bins null and Bins ""
                // are unequal.
                if (valor1 != null && valor2 != null)
                {
                    // Boxed values use their own Equals. Both sides share a runtime type, so each
                    // pair holds values of the same property type.
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The hash is taken from a "{0}|{1}|..." string built from the same properties sorted by
        /// name: Bins, Descricao, Id, IdFornecedorRedeAdministradora,
        /// TipoCalculoDataDepositoNumerico, TipoOperacaoNumerico. With Bins null, Descricao
        /// "Debito", Id 4, supplier 9 and both twins at 1, the text is "|Debito|4|9|1|1|".
        /// </summary>
        public override int GetHashCode()
        {
            var campos = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var camposFormatados = "";
            // The array is sized from the same sequence the loop walks, so each placeholder index
            // matches one value.
            var valoresCampos = new object[campos.Count()];

            int i = 0;
            foreach (var campo in campos)
            {
                camposFormatados += "{" + i.ToString() + "}|";
                valoresCampos[i] = campo.GetValue(this, null);
                i++;
            }

            // Setting any compared property changes the hash. That includes setting TipoOperacao
            // or TipoCalculoDataDeposito, since each changes its short twin.
            return string.Format(camposFormatados, valoresCampos).GetHashCode();
        }

        #endregion
    }
}
