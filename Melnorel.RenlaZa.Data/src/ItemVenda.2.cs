/*
 * Holds one line of a sale. It links the line to its sale, to the fuel, product or service sold,
 * to the nozzle and to the attendant, and stores price, discount or surcharge, tax, cancellation
 * and pre-account data. Derived read-only properties pick among Combustivel, Produto and Servico
 * in that fixed order. A reference counts only when it is non-null and its Id is above zero, so
 * description, unit, entity type and fiscal code agree on which entity the item is. Each enum
 * state has a short twin that casts both ways. Equality and hashing use reflection over the public
 * scalar properties, derived ones included, instead of the Id alone.
 */
using Iesi.Collections.Generic;

using Melnorel.RenlaZa.Data.Enum;

using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Media;

namespace Melnorel.RenlaZa.Data
{   
    public class ItemVenda
    {
        /// <summary>
        /// Browsable(false) keeps a property out of property grids. DisplayName gives the label
        /// shown there, and ReadOnly(true) shows a value without letting it be edited.
        /// </summary>
        [Browsable(false)]
        public virtual int Id { get; set; }
        [Browsable(false)]
        public virtual Venda Venda { get; set; }
        [Browsable(false)]
        public virtual Combustivel Combustivel { get; set; }
        [Browsable(false)]
        public virtual Bico Bico { get; set; }
        [Browsable(false)]
        public virtual Produto Produto { get; set; }
        [Browsable(false)]
        public virtual Servico Servico { get; set; }
        [Browsable(false)]
        public virtual Funcionario Atendente { get; set; }

        [DisplayName("N° Item")]
        [ItemGuideColumn("Nº", 50)]
        [Filtravel(false)]
        public virtual short NumeroItem { get; set; }

        [Filtravel(false)]
        public virtual double Quantidade { get; set; }

        [DisplayName("Valor Unitário")]
        [ItemGuideColumn("Preço", 70)]
        [Filtravel(false)]
        public virtual double PrecoUnitario { get; set; }

        [DisplayName("Preço Espeical")]
        [Filtravel(false)]
        public virtual double PrecoEspecial { get; set; }

        [DisplayName("Valor do Des./Acresc.")]
        [Filtravel(false)]
        public virtual double ValorDescontoAcrescimo { get; set; }

        [DisplayName("Valor Des./Acres. Item")]
        [Browsable(false)]
        [Filtravel(false)]
        public virtual double ValorRateadoDescontoAcrescimoSubtotal { get; set; }

        [DisplayName("Preço Utilizado no Faturamento")]
        [Filtravel(false)]
        public virtual double PrecoFaturamento { get; set; }

        [ReadOnly(true)]
        [DisplayName("Tipo D/A")]
        [Filtravel(false)]
        public virtual TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }

        [Filtravel(false)]
        public virtual double ValorTotal { get; set; }

        [Filtravel(false)]
        public virtual SituacoesItemVenda Situacao { get; set; }

        [DisplayName("Tipo de Trinutação")]
        [Filtravel(false)]
        public virtual TiposTributacaoItemVenda TipoTributacao { get; set; }

        [DisplayName("Percentual do Imposto")]
        [Filtravel(false)]
        public virtual double PercentualImposto { get; set; }

        /// <summary>
        /// Being nullable, this property is skipped by Equals and GetHashCode, whose filter keeps
        /// only primitive, string, DateTime and TimeSpan properties. Enum-typed, reference and int?
        /// properties are skipped the same way.
        /// </summary>
        [DisplayName("Percentual de Redução BC ICMS")]
        [Filtravel(false)]
        public virtual double? PercentualReducaoICMS { get; set; }

        [DisplayName("Abastecimento Automação")]
        [Browsable(false)]
        [Filtravel(false)]
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }

        [DisplayName("Sequência de Cancelamento")]
        [Filtravel(false)]
        public virtual short SequenciaCancelamento { get; set; }

        [DisplayName("Item de Referência para Cancelamento")]
        [Filtravel(false)]
        public virtual short ItemReferenciaCancelamento { get; set; }

        [DisplayName("Pagamento por Crédito à Prazo Bloqueado")]
        [Filtravel(false)]
        public virtual bool BloquearPagamentoCreditoPrazo { get; set; }

        [DisplayName("Pagamento por Crédito à Cheque Bloqueado")]
        [Filtravel(false)]
        public virtual bool BloquearPagamentoCreditoCheque { get; set; }

        [DisplayName("Índice da Alíquota no ECF")]
        [Filtravel(false)]
        public virtual short IndiceAliquotaECF { get; set; }

        [DisplayName("Número Terminal")]
        [Filtravel(false)]
        public virtual short NumeroTerminal { get; set; }

        [Browsable(false)]
        [Filtravel(false)]
        public virtual bool ItemRecemInclusoOuAlterado { get; set; }

        [DisplayName("Observação do Item")]
        [Filtravel(false)]
        public virtual string Observacao { get; set; }

        [ReadOnly(true)]
        [DisplayName("Ficha do Item")]
        [ItemGuideColumn("Ficha", 50)]
        [Filtravel(false)]
        public virtual short NumeroAtendimento { get; set; }

        /// <summary>
        /// Short mirror of Situacao. The getter casts the enum down, and the setter casts any short
        /// back without checking that it names a member, so an unknown code is stored as it is.
        /// Because it is a short, this twin takes part in Equals and GetHashCode while the enum
        /// itself does not.
        /// </summary>
        [Filtravel(false)]
        public virtual short SituacaoNumerica
        {
            get { return (short)Situacao; }
            set { Situacao = (SituacoesItemVenda)value; }
        }

        /// <summary>
        /// Short mirror of TipoDescontoAcrescimo, with the same unchecked casts as
        /// SituacaoNumerica.
        /// </summary>
        [Filtravel(false)]
        public virtual short TipoDescontoAcrescimoNumerico
        {
            get { return (short)TipoDescontoAcrescimo; }
            set { TipoDescontoAcrescimo = (TiposDescontoAcrescimo)value; }
        }

        /// <summary>
        /// Short mirror of TipoTributacao, with the same unchecked casts.
        /// </summary>
        [Filtravel(false)]
        public virtual short TipoTributacaoNumerico
        {
            get { return (short)TipoTributacao; }
            set { TipoTributacao = (TiposTributacaoItemVenda)value; }
        }

        [DisplayName("Modo de Identificação do Atendente")]
        [Filtravel(false)]
        public virtual ModosIdentificacaoPessoa ModoIdentificacaoAtendente { get; set; }

        /// <summary>
        /// Short mirror of ModoIdentificacaoAtendente, with the same unchecked casts.
        /// </summary>
        [DisplayName("Modo de Identificação do Atendente Numérico")]
        [Filtravel(false)]
        public virtual short ModoIdentificacaoAtendenteNumerico
        {
            get { return (short)ModoIdentificacaoAtendente; }
            set { ModoIdentificacaoAtendente = (ModosIdentificacaoPessoa)value; }
        }

        [Browsable(false)]
        [Filtravel(false)]
        public virtual ModosIdentificacaoEntidadeItemVenda ModoIdentificacaoEntidadeItemVenda { get; set; }

        [Browsable(false)]
        [Filtravel(false)]
        public virtual short ModoIdentificacaoEntidadeItemVendaNumerico
        {
            get { return (short)ModoIdentificacaoEntidadeItemVenda; }
            set { ModoIdentificacaoEntidadeItemVenda = (ModosIdentificacaoEntidadeItemVenda)value; }
        }

        [DisplayName("Id do Item de Origem")]
        [Filtravel(false)]
        public virtual int IdItemPreContaOrigem { get; set; }

        [DisplayName("Hashcode DAVE/EMO")]
        [Filtravel(false)]
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Reads the movement date from the owning sale. An item not yet attached to a Venda
        /// reports DateTime.MinValue instead of throwing. Being a DateTime, it is compared in
        /// Equals, so two detached items match on it.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual DateTime DataMovimentoECF
        {
            get
            {
                if(Venda == null)
                    return DateTime.MinValue;
                return Venda.DataMovimentoECF;
            }
        }

        /// <summary>
        /// ECF of the owning sale, or null when the item has no Venda.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual ECF ECF
        {
            get
            {
                if(Venda == null)
                    return null;
                return Venda.ECF;
            }
        }

        [DisplayName("Local de Estoque")]
        [Filtravel(false)]
        public virtual int IdLocalEstoque { get; set; }

        [DisplayName("Item Cancelado na Pré-Conta")]
        [Filtravel(false)]
        public virtual bool ItemCanceladoNaPreConta { get; set; }

        [Browsable(false)]
        [Filtravel(false)]
        public virtual OrdemProducao OrdemProducao { get; set; }

        [Browsable(false)]
        [Filtravel(false)]
        public virtual string OrigemPreContaExterna { get; set; }

        [DisplayName("Integrador de Pré-Conta")]
        [Filtravel(false)]
        public virtual IntegradoresPreConta IntegradorPreConta { get; set; }

        [DisplayName("Integrador de Pré-Conta Numérico")]
        [Filtravel(false)]
        public virtual short IntegradorPreContaNumerico
        {
            get { return (short)IntegradorPreConta; }
            set { IntegradorPreConta = (IntegradoresPreConta)value; }
        }

        [DisplayName("Id da Ficha de Origem da Transferência")]
        [Filtravel(false)]
        public virtual int IdFichaOrigemTransferencia { get; set; }

        [DisplayName("Número do Item no Documento Fiscal")]
        [Filtravel(false)]
        public virtual int NumeroItemDocumentoFiscal { get; set; }

        [DisplayName("Item Vinculado a Kit de Produtos")]
        [Filtravel(false)]
        public virtual bool ItemVendaReferenteKitProdutos { get; set; }

        [DisplayName("Valor de ISS Retido")]
        [Filtravel(false)]
        public virtual double ValorISSRetido
        {
            get;
            set;
        }

        [DisplayName("Encerrante Associado ao Abastecimento (Sem Automação)")]
        [Browsable(false)]
        [Filtravel(false)]
        public virtual EncerranteAbastecimentoSemAutomacao EncerranteAbastecimentoSemAutomacao { get; set; }

        [DisplayName("ID Conta Contábil")]
        [Filtravel(false)]
        [ReadOnly(true)]
        public virtual int? IdContaContabil
        {
            get;
            set;
        }

        /// <summary>
        /// Description of the sold entity, tried in the order fuel, product, service. A reference
        /// counts only when it is non-null with an Id above zero, so an entity with Id 0 is passed
        /// over. When none qualifies, the result is an empty string.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual string DescricaoItem
        {
            get
            {
                if(Combustivel != null && Combustivel.Id > 0)
                    return Combustivel.Descricao;
                if(Produto != null && Produto.Id > 0)
                    return Produto.Descricao;
                if(Servico != null && Servico.Id > 0)
                    return Servico.Descricao;
                return string.Empty;
            }
        }

        /// <summary>
        /// Unit abbreviation, using the same fuel, product, service order and Id rule as
        /// DescricaoItem, with an empty string when none qualifies.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual string SiglaUnidadeMedida
        {
            get
            {
                if(Combustivel != null && Combustivel.Id > 0)
                {
                    // A fuel without a Tipo falls back to "LT" instead of dereferencing null.
                    if(Combustivel.Tipo == null)
                        return "LT";
                    return Combustivel.Tipo.SiglaUnidadeMedida;
                }
                if(Produto != null && Produto.Id > 0)
                    return Produto.SiglaUnidadeMedida;
                if(Servico != null && Servico.Id > 0)
                    return Servico.SiglaUnidadeMedida;
                return string.Empty;
            }
        }

        /// <summary>
        /// Display colour of the discount or surcharge: red for a surcharge, blue for a discount,
        /// and black when the amount is exactly zero or the type is neither. The zero test is an
        /// exact double comparison.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual Brush CorDescontoAcrescimo
        {
            get
            {
                if(TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo && ValorDescontoAcrescimo != 0)
                    return Brushes.Red;
                if(TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto && ValorDescontoAcrescimo != 0)
                    return Brushes.Blue;
                return Brushes.Black;
            }
        }

        /// <summary>
        /// Amount as text with two decimals, prefixed by "+" for a surcharge and "-" for a
        /// discount, and with no sign when the amount is zero. For example, a discount of 1.5 gives
        /// "-1.50", or "-1,50" under a culture with a decimal comma, since the format uses the
        /// current culture.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual string ValorDescontoAcrescimoComSinal
        {
            get
            {
                string sinal = string.Empty;

                if(TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo && ValorDescontoAcrescimo != 0)
                    sinal = "+";
                else if(TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto && ValorDescontoAcrescimo != 0)
                    sinal = "-";

                return string.Format("{0}{1:0.00}", sinal, ValorDescontoAcrescimo);
            }
        }

        /// <summary>
        /// Classifies the item. A qualifying fuel is AbastecimentoAutomacao when its automation
        /// fill has an Id above zero and AbastecimentoManual otherwise; after that, a qualifying
        /// product is Produto.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual TiposEntidadeItemVenda TipoEntidade
        {
            get
            {
                if(Combustivel != null && Combustivel.Id > 0)
                {
                    if(AbastecimentoAutomacao != null && AbastecimentoAutomacao.Id > 0)
                        return TiposEntidadeItemVenda.AbastecimentoAutomacao;
                    return TiposEntidadeItemVenda.AbastecimentoManual;
                }
                if(Produto != null && Produto.Id > 0)
                    return TiposEntidadeItemVenda.Produto;
                // Everything else is reported as Servico, even when Servico is null or has Id 0.
                return TiposEntidadeItemVenda.Servico;
            }
        }

        /// <summary>
        /// Returns the entity matching TipoEntidade. In the fallback case it returns Servico as it
        /// stands, which may be null.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual object EntidadeItemVenda
        {
            get
            {
                if(Combustivel != null && Combustivel.Id > 0)
                    return Combustivel;
                if(Produto != null && Produto.Id > 0)
                    return Produto;
                return Servico;
            }
        }

        /// <summary>
        /// Looked up on every read through CacheDados with the type and entity computed above.
        /// Since string properties are compared in Equals and hashed in GetHashCode, those calls
        /// run this lookup too.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual string CodigoFiscal
        {
            get { return CacheDados.ObterCodigoFiscalItem(TipoEntidade, EntidadeItemVenda); }
        }

        [Browsable(false)]
        [Filtravel(false)]
        public virtual bool Cancelado
        {
            // True only for the Cancelado situation. Every other value, including unknown codes
            // set through SituacaoNumerica, gives false.
            get { return Situacao == SituacoesItemVenda.Cancelado; }
        }

        #region Sobrescrita de Métodos

        /// <summary>
        /// Value equality. The same reference is equal, while null or an object of another runtime
        /// type is not. Otherwise every public instance property of primitive, string, DateTime or
        /// TimeSpan type must match. Associations such as Venda or Produto are not compared
        /// directly, only through derived strings like DescricaoItem.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(ReferenceEquals(this, obj))
                return true;
            if(obj == null || obj.GetType() != GetType())
                return false;

            // The getters run on both objects on every call, including derived ones that read
            // Venda or call CacheDados.
            foreach(var propertyInfo in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = propertyInfo.GetValue(this, null);
                object b = propertyInfo.GetValue(obj, null);

                // When both values are present they are compared with the boxed value's Equals, so
                // doubles must match exactly and strings ordinally.
                if(a != null && b != null)
                {
                    if(a.Equals(b))
                        continue;
                    return false;
                }

                // Exactly one null means the items differ; when both are null, the loop moves on
                // to the next property.
                if((a == null && b != null) || (a != null && b == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Hash built from the same property set as Equals: the values are joined into one string,
        /// and that string is hashed.
        /// </summary>
        public override int GetHashCode()
        {
            // Sorted by name, so each value always lands in the same slot regardless of reflection
            // order.
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string formatString = string.Empty;
            var values            = new object[properties.Count()];

            int i = 0;
            foreach(var pi in properties)
            {
                // Builds "{0}|{1}|..." with one placeholder per property; a null value formats as
                // empty text.
                formatString += "{" + i + "}|";
                values[i]     = pi.GetValue(this, null);
                i++;
            }
            // For example, the values True, "LT" and null produce "True|LT||", whose string hash
            // is returned. Doubles and dates are formatted with the current culture.
            return string.Format(formatString, values).GetHashCode();
        }

        #endregion
    }
}
