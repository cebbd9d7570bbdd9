/*
 * Stores one line of an open tab, which can be a fuel dispense, a product or a service, with its
 * prices, discount or surcharge, tax data and status. Enum fields are also exposed as short
 * mirrors for persistence. Read-only properties choose which linked entity the line stands for,
 * and from that choice give its description, unit, fiscal code and display brush. Equality and
 * hashing run through every simple-typed public property, so those derived getters are evaluated
 * on each comparison.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.Data {
    public class ItemPreConta {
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
        public virtual TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }
        public virtual double ValorTotal { get; set; }
        public virtual SituacoesItemVenda Situacao { get; set; }
        public virtual TiposTributacaoItemVenda TipoTributacao { get; set; }
        public virtual double PercentualImposto { get; set; }
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        public virtual AbastecimentoPendente AbastecimentoPendente { get; set; }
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
        /// Each short mirror casts straight to and from its enum without range checks, so an
        /// unknown stored number is kept as an undefined enum value. Enum types are not primitive,
        /// so the enums themselves take part in Equals and GetHashCode only through these short
        /// mirrors.
        /// </summary>
        public virtual short SituacaoNumerica {
            get { return (short)Situacao; }
            set { Situacao = (SituacoesItemVenda)value; }
        }
        public virtual short TipoDescontoAcrescimoNumerico {
            get { return (short)TipoDescontoAcrescimo; }
            set { TipoDescontoAcrescimo = (TiposDescontoAcrescimo)value; }
        }
        public virtual short TipoTributacaoNumerico {
            get { return (short)TipoTributacao; }
            set { TipoTributacao = (TiposTributacaoItemVenda)value; }
        }
        public virtual ModosIdentificacaoPessoa ModoIdentificacaoAtendente { get; set; }
        public virtual short ModoIdentificacaoAtendenteNumerico {
            get { return (short)ModoIdentificacaoAtendente; }
            set { ModoIdentificacaoAtendente = (ModosIdentificacaoPessoa)value; }
        }
        public virtual ModosIdentificacaoEntidadeItemVenda ModoIdentificacaoEntidadeItemVenda { get; set; }
        public virtual short ModoIdentificacaoEntidadeItemVendaNumerico {
            get { return (short)ModoIdentificacaoEntidadeItemVenda; }
            set { ModoIdentificacaoEntidadeItemVenda = (ModosIdentificacaoEntidadeItemVenda)value; }
        }
        public virtual string NumeroCartaoClientePAA { get; set; }
        /// <summary>
        /// Reads the opening time from the owning tab, and gives DateTime.MinValue when no tab is
        /// linked. Being a DateTime, it also takes part in equality.
        /// </summary>
        public virtual DateTime DataHoraAberturaPreConta {
            get { return PreConta != null ? PreConta.DataHoraInicioOperacaoCPU : DateTime.MinValue; }
        }
        public virtual int IdFichaOrigemTransferencia { get; set; }
        public virtual int HashCodePAFECF { get; set; }
        public virtual int IdLocalEstoque { get; set; }
        public virtual OrdemProducao OrdemProducao { get; set; }

        public virtual string OrigemPreContaExterna { get; set; }
        public virtual IntegradoresPreConta IntegradorPreConta { get; set; }
        public virtual short IntegradorPreContaNumerico {
            get { return (short)IntegradorPreConta; }
            set { IntegradorPreConta = (IntegradoresPreConta)value; }
        }

        public virtual double ValorISSRetido { get; set; }

        /// <summary>
        /// Fuel wins over product, and product over service. An entity counts only when it is
        /// non-null and its Id is above zero, so an unsaved entity with Id 0 is skipped. When none
        /// qualifies, an empty string is returned.
        /// </summary>
        public virtual string DescricaoItem {
            get {
                if (Combustivel != null && Combustivel.Id > 0) return Combustivel.Descricao;
                if (Produto != null && Produto.Id > 0) return Produto.Descricao;
                if (Servico != null && Servico.Id > 0) return Servico.Descricao;

                return String.Empty;
            }
        }

        public virtual string SiglaUnidadeMedida {
            get {
                // A fuel line uses the unit of its fuel type, and falls back to "LT" when the fuel
                // has no type.
                if (Combustivel != null && Combustivel.Id > 0) return (Combustivel.Tipo != null ? Combustivel.Tipo.SiglaUnidadeMedida : "LT");
                if (Produto != null && Produto.Id > 0) return Produto.SiglaUnidadeMedida;
                if (Servico != null && Servico.Id > 0) return Servico.SiglaUnidadeMedida;

                return String.Empty;
            }
        }

        /// <summary>
        /// Red marks a surcharge, blue marks a discount, and any other type is shown in black.
        /// </summary>
        public virtual Brush CorDescontoAcrescimo {
            get {
                if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Acrescimo)
                    return Brushes.Red;
                else if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Desconto)
                    return Brushes.Blue;
                else
                    return Brushes.Black;
            }
        }
        /// <summary>
        /// For example, a discount of 1.5 gives "-1.50" and a surcharge of 2 gives "+2.00". With
        /// any other type no sign is added. Two decimals are formatted with the current culture's
        /// separator.
        /// </summary>
        public virtual string ValorDescontoAcrescimoComSinal {
            get {
                var sinal = String.Empty;
                if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Acrescimo)
                    sinal = "+";
                else if (this.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Desconto)
                    sinal = "-";

                return String.Format("{0}{1:0.00}", sinal, this.ValorDescontoAcrescimo);
            }
        }
        /// <summary>
        /// Fuel linked to an automation dispense with an Id above zero is automatic, and other fuel
        /// is manual. When neither fuel nor product qualifies, the result is Servico, even if
        /// Servico is null.
        /// </summary>
        public virtual TiposEntidadeItemVenda TipoEntidade {
            get {
                if (Combustivel != null && Combustivel.Id > 0) {
                    if (AbastecimentoAutomacao != null && AbastecimentoAutomacao.Id > 0) return TiposEntidadeItemVenda.AbastecimentoAutomacao;
                    return TiposEntidadeItemVenda.AbastecimentoManual;
                }
                else if (Produto != null && Produto.Id > 0) return TiposEntidadeItemVenda.Produto;
                return TiposEntidadeItemVenda.Servico;
            }
        }
        /// <summary>
        /// This follows the same priority as TipoEntidade, so the pair stays consistent. It can
        /// return a null Servico when no entity is set.
        /// </summary>
        public virtual object EntidadeItemVenda {
            get {
                if (Combustivel != null && Combustivel.Id > 0) return Combustivel;
                if (Produto != null && Produto.Id > 0) return Produto;
                return Servico;
            }
        }

        /// <summary>
        /// The lookup is handed the entity kind together with the matching entity object. It runs
        /// every time this property is read, and that includes every Equals and GetHashCode call.
        /// </summary>
        public virtual string CodigoFiscal {
            get {
                return CacheDados.ObterCodigoFiscalItem(TipoEntidade, EntidadeItemVenda);
            }
        }

        public virtual bool Cancelado {
            get {
                return this.Situacao == SituacoesItemVenda.Cancelado;
            }
        }

        /// <summary>
        /// This is true only when the product and its ProdutoNivel1 are both present and that level
        /// has the flag set.
        /// </summary>
        public virtual bool AditivoReagente {
            get {
                return (this.Produto != null) && (this.Produto.ProdutoNivel1 != null) && (this.Produto.ProdutoNivel1.AditivoReagente);
            }
        }

        #region Overrides
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;
            // This selection includes read-only derived values such as DescricaoItem,
            // CodigoFiscal, DataHoraAberturaPreConta and Cancelado. Comparing two lines therefore
            // navigates their linked entities. Entity references and the Brush are excluded, so
            // lines with the same numbers and texts but different linked objects can still be
            // equal.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                    new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));
            foreach (PropertyInfo info in properties) {
                object value1 = info.GetValue(this, null);
                object value2 = info.GetValue(obj, null);
                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2))
                        return false;
                } else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode() {
            // The hash covers the same property set as Equals, sorted by name and joined with "|".
            // Any change to a price, quantity, status or linked entity's description changes the
            // hash. A line kept in a hashed collection must therefore not be changed while it is
            // stored there.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string format = String.Empty;
            object[] values = new object[properties.Count()];
            var index = 0;
            foreach (PropertyInfo info in properties) {
                format += "{" + index + "}|";
                values[index] = info.GetValue(this, null);
                index++;
            }

            int hashCode = String.Format(format, values).GetHashCode();
            return hashCode;
        }
        #endregion
    }
}
