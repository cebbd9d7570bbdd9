/*
 * Holds one line of a PreConta: the fuel, product or service sold, quantities, prices, discount or
 * surcharge, tax and cancellation data, plus read-only values derived for display and fiscal
 * lookup. Fuel beats product and product beats service, each counting only when set with an Id
 * above 0, and DescricaoItem, SiglaUnidadeMedida, TipoEntidade, EntidadeItemVenda and CodigoFiscal
 * all follow that order. Enum properties have short mirrors that cast in both directions. Equality
 * and hashing reflect over primitive, string, DateTime and TimeSpan properties, so derived strings
 * and dates count, while enums, brushes and references do not.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// Representa um item de uma pré conta.
	/// </summary>
	public class ItemPreConta
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual PreConta PreConta { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Servico Servico { get; set; }
        public virtual Funcionario Atendente { get; set; }
        public virtual short NumeroItem { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual double PrecoUnitario { get; set; }
        public virtual double PrecoEspecial { get; set; }
        public virtual double ValorDescontoAcrescimo { get; set; }
        public virtual double ValorRateadoDescontoAcrescimoSubtotal { get; set; }
        public virtual double PrecoFaturamento { get; set; }
        public virtual Data.Enum.TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }
        public virtual double ValorTotal { get; set; }
        public virtual Data.Enum.SituacoesItemVenda Situacao { get; set; }
        public virtual Data.Enum.TiposTributacaoItemVenda TipoTributacao { get; set; }
        public virtual double PercentualImposto { get; set; }
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        public virtual short SequenciaCancelamento { get; set; }
        public virtual short ItemReferenciaCancelamento { get; set; }
        public virtual bool BloquearPagamentoCreditoPrazo { get; set; }
        public virtual bool BloquearPagamentoCreditoCheque { get; set; }
        public virtual short IndiceAliquotaECF { get; set; }
        public virtual short NumeroTerminal { get; set; }
        public virtual bool ItemRecemInclusoOuAlterado { get; set; }
        public virtual string Observacao { get; set; }
        public virtual short NumeroAtendimento { get; set; }
        /// <summary>
        /// Casts without a range check, so any short value is stored into Situacao even if no named
        /// member matches. Enum types are not primitive, so this short mirror is what Equals sees.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)Situacao; }
            set { Situacao = (Data.Enum.SituacoesItemVenda)value; }
        }
        public virtual short TipoDescontoAcrescimoNumerico
        {
            get { return (short)TipoDescontoAcrescimo; }
            set { TipoDescontoAcrescimo = (Data.Enum.TiposDescontoAcrescimo)value; }
        }
        public virtual short TipoTributacaoNumerico
        {
            get { return (short)TipoTributacao; }
            set { TipoTributacao = (Data.Enum.TiposTributacaoItemVenda)value; }
        }
        public virtual Data.Enum.ModosIdentificacaoPessoa ModoIdentificacaoAtendente { get; set; }
        public virtual short ModoIdentificacaoAtendenteNumerico
        {
            get { return (short)ModoIdentificacaoAtendente; }
            set { ModoIdentificacaoAtendente = (Data.Enum.ModosIdentificacaoPessoa)value; }
        }
        public virtual Data.Enum.ModosIdentificacaoEntidadeItemVenda ModoIdentificacaoEntidadeItemVenda { get; set; }
        public virtual short ModoIdentificacaoEntidadeItemVendaNumerico
        {
            get { return (short)ModoIdentificacaoEntidadeItemVenda; }
            set { ModoIdentificacaoEntidadeItemVenda = (Data.Enum.ModosIdentificacaoEntidadeItemVenda)value; }
        }
        /// <summary>
        /// Reads the parent's DataHoraInicioOperacaoCPU, or DateTime.MinValue when no PreConta is
        /// attached. Being a DateTime, it also enters Equals and the hash.
        /// </summary>
        public virtual DateTime DataHoraAberturaPreConta
        {
            get
            {
                if (PreConta == null)
                {
                    return DateTime.MinValue;
                }

                return PreConta.DataHoraInicioOperacaoCPU;
            }
        }

        public virtual int IdFichaOrigemTransferencia { get; set; }
        public virtual int HashCodePAFECF { get; set; }
        public virtual int IdLocalEstoque { get; set; }
        public virtual OrdemProducao OrdemProducao { get; set; }
        public virtual string OrigemPreContaExterna { get; set; }
        public virtual Data.Enum.IntegradoresPreConta IntegradorPreConta { get; set; }
        public virtual short IntegradorPreContaNumerico
        {
            get { return (short)IntegradorPreConta; }
            set { IntegradorPreConta = (Data.Enum.IntegradoresPreConta)value; }
        }
        public virtual double ValorISSRetido { get; set; }

        /// <summary>
        /// Fuel wins over product and product over service, each only when non-null with an Id
        /// above 0. With none set, the result is empty.
        /// </summary>
        public virtual string DescricaoItem
        {
            get
            {
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                {
                    return this.Combustivel.Descricao;
                }
                else if (this.Produto != null && this.Produto.Id > 0)
                {
                    return this.Produto.Descricao;
                }
                else if (this.Servico != null && this.Servico.Id > 0)
                {
                    return this.Servico.Descricao;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// A fuel item whose Combustivel has no Tipo falls back to "LT". Otherwise the unit comes
        /// from the chosen entity, or is empty when none is set.
        /// </summary>
        public virtual string SiglaUnidadeMedida
        {
            get
            {
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                {
                    if (null == this.Combustivel.Tipo)
                    {
                        return "LT";
                    }

                    return this.Combustivel.Tipo.SiglaUnidadeMedida;
                }
                else if (this.Produto != null && this.Produto.Id > 0)
                {
                    return this.Produto.SiglaUnidadeMedida;
                }
                else if (this.Servico != null && this.Servico.Id > 0)
                {
                    return this.Servico.SiglaUnidadeMedida;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Red for Acrescimo, blue for Desconto and black for any other value.
        /// </summary>
        public virtual Brush CorDescontoAcrescimo
        {
            get
            {
                if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Acrescimo)
                {
                    return Brushes.Red;
                }
                else if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Desconto)
                {
                    return Brushes.Blue;
                }

                return Brushes.Black;
            }
        }

        /// <summary>
        /// The sign comes from the type, not from the value. A Desconto of 2.5 renders "-2.50", an
        /// Acrescimo "+2.50" and any other type "2.50", using the current culture's decimal
        /// separator.
        /// </summary>
        public virtual string ValorDescontoAcrescimoComSinal
        {
            get
            {
                string sinal = string.Empty;

                if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Acrescimo)
                {
                    sinal = "+";
                }
                else if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Desconto)
                {
                    sinal = "-";
                }

                return string.Format("{0}{1:0.00}", sinal, this.ValorDescontoAcrescimo);
            }
        }

        /// <summary>
        /// A fuel item is AbastecimentoAutomacao when its AbastecimentoAutomacao has an Id above 0,
        /// and AbastecimentoManual otherwise. A product item is Produto. Anything else, including
        /// an item with nothing set, is reported as Servico.
        /// </summary>
        public virtual Data.Enum.TiposEntidadeItemVenda TipoEntidade
        {
            get
            {
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                {
                    if (AbastecimentoAutomacao != null && AbastecimentoAutomacao.Id > 0)
                    {
                        return Data.Enum.TiposEntidadeItemVenda.AbastecimentoAutomacao;
                    }

                    return Data.Enum.TiposEntidadeItemVenda.AbastecimentoManual;
                }
                else if (this.Produto != null && this.Produto.Id > 0)
                {
                    return Data.Enum.TiposEntidadeItemVenda.Produto;
                }

                return Data.Enum.TiposEntidadeItemVenda.Servico;
            }
        }

        /// <summary>
        /// Follows the same branches as TipoEntidade, so the kind and the object agree. The last
        /// branch returns Servico even when it is null.
        /// </summary>
        public virtual object EntidadeItemVenda
        {
            get
            {
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                {
                    return this.Combustivel;
                }
                else if (Produto != null && Produto.Id > 0)
                {
                    return this.Produto;
                }

                return this.Servico;
            }
        }

        /// <summary>
        /// Pairs TipoEntidade with EntidadeItemVenda for the CacheDados lookup, so fuel from an
        /// automated fueling and manual fuel are looked up under different kinds.
        /// </summary>
        public virtual string CodigoFiscal
        {
            get
            {
                return CacheDados.ObterCodigoFiscalItem(TipoEntidade, EntidadeItemVenda);
            }
        }

        /// <summary>
        /// Informa se o item está cancelado.
        /// </summary>
        public virtual bool Cancelado
        {
            get
            {
                return (Situacao == Data.Enum.SituacoesItemVenda.Cancelado);
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// The same reference is equal, and null or another runtime type is not. Otherwise each
        /// primitive, string, DateTime or TimeSpan property must match. Derived values such as
        /// CodigoFiscal, DescricaoItem and DataHoraAberturaPreConta are recomputed on both sides,
        /// so each comparison also does the cache lookups and reads through PreConta and the entity
        /// references.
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

            // Properties come from the runtime type, so a subclass that adds such properties has
            // them compared too.
            foreach (PropertyInfo propInfo in from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance) where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType) select p)
            {
                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2))
                    {
                        return false;
                    }
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                {
                    // Only string properties can be null here. A null on one side only makes the
                    // items unequal, and both null counts as equal.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one {n}| slot per selected property in name order, fills it from this item and
        /// hashes the formatted string. Nulls format as empty, and doubles and dates follow the
        /// current culture, so equal items hash alike under the same culture.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            string format = string.Empty;
            object[] args = new object[properties.Count()];
            int counter = 0;

            foreach (PropertyInfo propInfo in properties)
            {
                format += "{" + counter + "}|";
                args[counter] = propInfo.GetValue(this, null);
                counter++;
            }

            return String.Format(format, args).GetHashCode(); ;
        }
        #endregion
    }
}
