/*
 * Represents one line of a sale: a fuel with its nozzle and fueling records, or a product, or a
 * service, plus quantity, prices, discount or surcharge, state and many tax figures. Read-only
 * properties derive what screens and fiscal output need by checking fuel first, then product, then
 * service, each only when its Id is above zero. The stored total passes through CacheDados both
 * when set and when read, and reading prefers the total of a linked pending or automated fueling.
 * Equality and hashing use the same reflection rule as the other entities.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ItemVenda
    {
        /// <summary>
        /// Backing value for ValorTotal. Only the ValorTotal setter writes it, always through
        /// CacheDados.ValidarValorCalculado, so it may differ from the value that was assigned.
        /// </summary>
        private double valorTotal;
        public virtual int Id { get; set; }
        public virtual Venda Venda { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Servico Servico { get; set; }
        public virtual Funcionario Atendente { get; set; }
        public virtual ISet<ItemNfCombSujTribMono> ItensNfCombSujTribMono { get; set; }
        public virtual Int16 NumeroItem { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual double PrecoUnitario { get; set; }
        public virtual double PrecoEspecial { get; set; }
        public virtual double ValorDescontoAcrescimo { get; set; }
        public virtual double ValorRateadoDescontoAcrescimoSubtotal { get; set; }
        public virtual double PrecoFaturamento { get; set; }
        public virtual TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }
        public virtual double ValorTotal
        {
            get
            {
                // A pending fueling takes precedence over an automated one. When neither is
                // linked, valorPendente is null and the stored total is returned unchanged.
                double? valorPendente = this.AbastecimentoPendente?.ValorTotal ?? this.AbastecimentoAutomacao?.ValorTotal;

                // When a fueling is linked, its total goes in the first argument, the stored total
                // in the second and 0.01 in the third. The setter uses the opposite order: old
                // stored total first, new value second.
                return valorPendente != null
                    ? CacheDados.ValidarValorCalculado(valorPendente.Value, valorTotal, 0.01)
                    : valorTotal;
            }
               
            // The current stored total is read before it is replaced, so the result of an
            // assignment depends on the previous value as well as the new one.
            set { valorTotal = CacheDados.ValidarValorCalculado(valorTotal, value, 0.01); }
        }
        public virtual SituacoesItemVenda Situacao { get; set; }
        public virtual TiposTributacaoItemVenda TipoTributacao { get; set; }
        public virtual string CST { get; set; }
        public virtual string CSOSN { get; set; }
        public virtual Int16 CSTPis { get; set; }
        public virtual Int16 CSTCofins { get; set; }
        public virtual double? ValorBaseCalculoPis { get; set; }
        public virtual double? ValorBaseCalculoCofins { get; set; }
        public virtual double PercentualImposto { get; set; }
        public virtual double? PercentualReducaoICMS { get; set; }
        public virtual double? ValorBaseCalculoICMS { get; set; }
        public virtual double? ValorICMS { get; set; }
        public virtual double? ValorBaseCalculoICMSST { get; set; }
        public virtual double? ValorICMSST { get; set; }
        public virtual double? ValorBaseCalculoICMSSTRetido { get; set; }
        public virtual double? ValorICMSSTRetido { get; set; }
        public virtual double? ValorICMSSubstituto { get; set; }
        public virtual double? ValorBaseCalculoICMSEfetivo { get; set; }
        public virtual double? ValorICMSEfetivo { get; set; }
        public virtual double? PercentualFCP { get; set; }
        public virtual double? ValorBaseCalculoFCP { get; set; }
        public virtual double? ValorFCP { get; set; }
        public virtual double? PercentualFCPSTRetido { get; set; }
        public virtual double? ValorBaseCalculoFCPSTRetido { get; set; }
        public virtual double? ValorFCPSTRetido { get; set; }
        public virtual double? PercentualFCPST { get; set; }
        public virtual double? ValorBaseCalculoFCPST { get; set; }
        public virtual double? ValorFCPST { get; set; }
        public virtual double? PercentualICMSEfetivo { get; set; }
        public virtual double? PercentualReducaoICMSEfetivo { get; set; }
        public virtual double? PercentualICMSDesonerado { get; set; }
        public virtual double? PercentualFCPDesonerado { get; set; }
        public virtual double? PercentualReducaoBaseICMSDesoneradoProprio { get; set; }
        public virtual double? ValorICMSDesonerado { get; set; }
        public virtual MotivoDesoneracaoICMS MotivoDesoneracaoICMS { get; set; }
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        public virtual AbastecimentoPendente AbastecimentoPendente { get; set; }
        public virtual Int16 SequenciaCancelamento { get; set; }
        public virtual Int16 ItemReferenciaCancelamento { get; set; }
        public virtual bool BloquearPagamentoCreditoPrazo { get; set; }
        public virtual bool BloquearPagamentoCreditoCheque { get; set; }
        public virtual Int16 IndiceAliquotaECF { get; set; }
        public virtual Int16 NumeroTerminal { get; set; }
        public virtual bool ItemRecemInclusoOuAlterado { get; set; }
        public virtual string Observacao { get; set; }
        public virtual Int16 NumeroAtendimento { get; set; }
        public virtual string CodigoBeneficioFiscal { get; set; }
        public virtual string CFOP { get; set; } 
        /// <summary>
        /// Like the other Int16 twins in this class, this reads and writes the enum property
        /// itself, so the numeric and enum views of Situacao never diverge.
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            get { return (Int16)Situacao; }
            set { Situacao = (SituacoesItemVenda)value; }
        }
        public virtual Int16 TipoDescontoAcrescimoNumerico
        {
            get { return (Int16)TipoDescontoAcrescimo; }
            set { TipoDescontoAcrescimo = (TiposDescontoAcrescimo)value; }
        }
        public virtual Int16 TipoTributacaoNumerico
        {
            get { return (Int16)TipoTributacao; }
            set { TipoTributacao = (TiposTributacaoItemVenda)value; }
        }
        public virtual ModosIdentificacaoPessoa ModoIdentificacaoAtendente { get; set; }
        public virtual Int16 ModoIdentificacaoAtendenteNumerico
        {
            get { return (Int16)ModoIdentificacaoAtendente; }
            set { ModoIdentificacaoAtendente = (ModosIdentificacaoPessoa)value; }
        }

        public virtual ModosIdentificacaoEntidadeItemVenda ModoIdentificacaoEntidadeItemVenda { get; set; }
        public virtual Int16 ModoIdentificacaoEntidadeItemVendaNumerico
        {
            get { return (Int16)ModoIdentificacaoEntidadeItemVenda; }
            set { ModoIdentificacaoEntidadeItemVenda = (ModosIdentificacaoEntidadeItemVenda)value; }
        }
        public virtual string NumeroCartaoClientePAA { get; set; }
        public virtual int IdItemPreContaOrigem { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Both pass through to the sale and fall back to DateTime.MinValue or null when no sale is
        /// linked. Because DataMovimentoECF is a DateTime, it also takes part in Equals and
        /// GetHashCode.
        /// </summary>
        public virtual DateTime DataMovimentoECF { get { return Venda != null ? Venda.DataMovimentoECF : DateTime.MinValue; } }
        public virtual ECF ECF { get { return Venda != null ? Venda.ECF : null; } }

        public virtual int IdLocalEstoque { get; set; }

        public virtual bool ItemCanceladoNaPreConta { get; set; }
        public virtual OrdemProducao OrdemProducao { get; set; }
        public virtual string OrigemPreContaExterna { get; set; }

        public virtual IntegradoresPreConta IntegradorPreConta { get; set; }
        public virtual Int16 IntegradorPreContaNumerico
        {
            get { return (Int16)IntegradorPreConta; }
            set { IntegradorPreConta = (IntegradoresPreConta)value; }
        }

        public virtual int IdFichaOrigemTransferencia { get; set; }

        public virtual int NumeroItemDocumentoFiscal { get; set; }

        public virtual bool ItemVendaReferenteKitProdutos { get; set; }
        public virtual double ValorISSRetido { get; set; }


        public virtual EncerranteAbastecimentoSemAutomacao EncerranteAbastecimentoSemAutomacao { get; set; }
        public virtual int? IdContaContabil { get; set; }
        public virtual string CodigoMix { get; set; }
        public virtual TiposVendaRetaguarda TipoVenda { get; set; }
        public virtual Int16 TipoVendaNumerico
        {
            get { return (Int16)TipoVenda; }
            set { TipoVenda = (TiposVendaRetaguarda)value; }
        }

        public virtual double qBCMonoRet { get; set; }
        public virtual double adRemICMSRet { get; set; }
        public virtual double vICMSMonoRet { get; set; }
        public virtual double pBio { get; set; }

        public virtual bool? App99 { get; set; }
        public virtual ItemDescontoApp99 ItemDescontoApp99 { get; set; }

        /// <summary>
        /// These CBS/IBS figures are plain doubles, so unset values read as 0. TemCBSIBS reads
        /// three of the rates together with CSTCBSIBS.
        /// </summary>
        public virtual string CSTCBSIBS { get; set; }
        public virtual string ClassTrib { get; set; }
        public virtual double ValBaseCBSIBS { get; set; }
        public virtual double ValorIBS{ get; set; }
        public virtual double PercentualIBSUF { get; set; }
        public virtual double ValorIBSUF { get; set; }
        public virtual double PercentualIBSUFDif { get; set; }
        public virtual double ValorIBSUFDif { get; set; }
        public virtual double ValorIBSUFDev { get; set; }
        public virtual double PercentualIBSUFRed { get; set; }
        public virtual double AliquotaEfetivaIBSUFRed { get; set; }
        public virtual double PercentualIBSMun { get; set; }
        public virtual double PercentualIBSMunDif { get; set; }
        public virtual double ValorIBSMunDif { get; set; }
        public virtual double ValorIBSMunDev { get; set; }
        public virtual double PercentualIBSMunRed { get; set; }
        public virtual double AliquotaEfetivaIBSMunRed { get; set; }
        public virtual double ValorIBSMun { get; set; }
        public virtual double PercentualCBS { get; set; }
        public virtual double PercentualCBSDif { get; set; }
        public virtual double ValorCBSDif { get; set; }
        public virtual double ValorCBSDev { get; set; }
        public virtual double PercentualCBSRed { get; set; }
        public virtual double AliquotaEfetivaCBSRed { get; set; }
        public virtual double ValorCBS { get; set; }

        public virtual double QBCMonoPadrao { get; set; }
        public virtual double AdRemIBSMonoPadrao { get; set; }
        public virtual double AdRemCBSMonoPadrao { get; set; }
        public virtual double ValIBSMonoPadrao { get; set; }
        public virtual double ValCBSMonoPadrao { get; set; }

        public virtual double QBCMonoReten { get; set; }
        public virtual double AdRemIBSMonoReten { get; set; }
        public virtual double AdRemCBSMonoReten { get; set; }
        public virtual double ValIBSMonoReten { get; set; }
        public virtual double ValCBSMonoReten { get; set; }

        public virtual double QBCMonoRetCBSIBS { get; set; }
        public virtual double AdRemIBSMonoRet { get; set; }
        public virtual double AdRemCBSMonoRet { get; set; }
        public virtual double ValIBSMonoRet { get; set; }
        public virtual double ValCBSMonoRet { get; set; }

        public virtual double PerIBSMonoDif { get; set; }
        public virtual double ValIBSMonoDif { get; set; }
        public virtual double PerCBSMonoDif { get; set; }
        public virtual double ValCBSMonoDif { get; set; }

        public virtual double TotalIBSMono { get; set; }
        public virtual double TotalCBSMono { get; set; }

        public virtual double TotalItem { get; set; }

        public virtual bool TemCBSIBS
        {
            get
            {
                // True when any of the three rates is above zero, or when the code is one of the
                // three listed, even with all rates at zero. For example, rates 0, 0, 0 with
                // CSTCBSIBS "410" give true; the same rates with CSTCBSIBS null give false.
                return PercentualIBSUF > 0 ||
                        PercentualIBSMun > 0 ||
                        PercentualCBS > 0  ||
                        CSTCBSIBS == "400" ||
                        CSTCBSIBS == "410" ||
                        CSTCBSIBS == "620";
                       
            }
        }
        /// <summary>
        /// Only the tax-item set is created here. References such as Venda or Produto start null,
        /// and every derived property below checks them before use.
        /// </summary>
        public ItemVenda()
        {
            ItensNfCombSujTribMono = new OrderedSet<ItemNfCombSujTribMono>();
        }

        public virtual string DescricaoItem
        {
            get
            {
                // A reference whose Id is 0 is skipped, so an item whose only fuel is unsaved
                // falls through to the product and service checks and may return an empty string.
                if (Combustivel != null && Combustivel.Id > 0)
                    return Combustivel.Descricao;
                else if (Produto != null && Produto.Id > 0)
                    return Produto.Descricao;
                else if (Servico != null && Servico.Id > 0)
                    return Servico.Descricao;
                else
                    return string.Empty;
            }
        }

        public virtual string SiglaUnidadeMedida
        {
            get
            {
                // A fuel with no Tipo falls back to "LT", while a product or service returns its
                // own unit as stored, which may be null.
                if (Combustivel != null && Combustivel.Id > 0)
                    return Combustivel.Tipo != null ? Combustivel.Tipo.SiglaUnidadeMedida : "LT";
                else if (Produto != null && Produto.Id > 0)
                    return Produto.SiglaUnidadeMedida;
                else if (Servico != null && Servico.Id > 0)
                    return Servico.SiglaUnidadeMedida;
                else
                    return string.Empty;
            }
        }

        public virtual System.Windows.Media.Brush CorDescontoAcrescimo
        {
            get
            {
                // The colour needs both the type and a nonzero value, so a discount of 0 shows in
                // black, like an item with no adjustment.
                if (TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo && ValorDescontoAcrescimo != 0)
                    return System.Windows.Media.Brushes.Red;
                else if (TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto && ValorDescontoAcrescimo != 0)
                    return System.Windows.Media.Brushes.Blue;
                else
                    return System.Windows.Media.Brushes.Black;
            }
        }

        public virtual string ValorDescontoAcrescimoComSinal
        {
            get
            {
                string sinal = string.Empty;

                if (TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo && ValorDescontoAcrescimo != 0)
                    sinal = "+";
                else if (TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto && ValorDescontoAcrescimo != 0)
                    sinal = "-";

                // The value is printed as stored with two decimals in the current culture. For
                // example, Acrescimo with 2.5 gives "+2.50" ("+2,50" under a Brazilian culture),
                // and any type with 0 gives "0.00" with no sign.
                return string.Format("{0}{1:0.00}", sinal, ValorDescontoAcrescimo);
            }
        }

        public virtual TiposEntidadeItemVenda TipoEntidade
        {
            get
            {
                // A fuel item counts as automated only when its AbastecimentoAutomacao has an Id
                // above zero. Otherwise it is manual, even if an unsaved automation record is
                // attached.
                if (Combustivel != null && Combustivel.Id > 0)
                {
                    if (AbastecimentoAutomacao != null && AbastecimentoAutomacao.Id > 0)
                        return TiposEntidadeItemVenda.AbastecimentoAutomacao;
                    else
                        return TiposEntidadeItemVenda.AbastecimentoManual;
                }
                else if (Produto != null && Produto.Id > 0)
                    return TiposEntidadeItemVenda.Produto;
                else
                    return TiposEntidadeItemVenda.Servico;
            }
        }

        public virtual object EntidadeItemVenda
        {
            get
            {
                // Uses the same order as TipoEntidade, so the two always agree. The last branch
                // may return a null Servico.
                if (Combustivel != null && Combustivel.Id > 0)
                    return Combustivel;
                else if (Produto != null && Produto.Id > 0)
                    return Produto;
                else
                    return Servico;
            }
        }

        public virtual string CodigoFiscal
        {
            // The type and the entity come from the same checks, and the lookup itself is done by
            // CacheDados. As a string property, this is also evaluated during Equals and
            // GetHashCode.
            get { return CacheDados.ObterCodigoFiscalItem(TipoEntidade, EntidadeItemVenda); }
        }

        public virtual bool Cancelado
        {
            get { return Situacao == SituacoesItemVenda.Cancelado; }
        }

        public virtual string CodigoBarraGTINItem
        {
            get
            {
                // Returns the trimmed code of the first barcode marked PadraoGTIN, or null when
                // there is no saved product or no barcode is marked. The empty setter discards any
                // assignment.
                if (Produto != null && Produto.Id > 0 && Produto.CodigosBarras != null)
                {
                    if (Produto.CodigosBarras.Any(c => c.PadraoGTIN))
                        return Produto.CodigosBarras.First(c => c.PadraoGTIN).CodigoBarra.Trim();
                }
                return null;
            }
            set { }
        }

        public virtual string CodigoNCM
        {
            get
            {
                // The product's code wins over the fuel's. A blank code counts as absent, and the
                // chosen code goes through Util.SubstringEx with 8 before it is returned.
                if (Produto != null && Produto.Id > 0 && Produto.CodigoNCM != null)
                {
                    if (!Util.IsNullOrTrimEmpty(Produto.CodigoNCM))
                        return Util.SubstringEx(Produto.CodigoNCM, 8);
                }
                if (Combustivel != null && Combustivel.Id > 0 && Combustivel.CodigoNCM != null)
                {
                    if (!Util.IsNullOrTrimEmpty(Combustivel.CodigoNCM))
                        return Util.SubstringEx(Combustivel.CodigoNCM, 8);
                }
                return null;
            }
            set { }
        }

        public virtual string CodigoANP
        {
            get
            {
                // Uses the same product-then-fuel order as CodigoNCM, but returns the code as
                // stored, without the Util.SubstringEx step. The setter ignores values.
                if (Produto != null && Produto.Id > 0 && Produto.CodigoANP != null)
                {
                    if (!Util.IsNullOrTrimEmpty(Produto.CodigoANP))
                        return Produto.CodigoANP;
                }
                if (Combustivel != null && Combustivel.Id > 0 && Combustivel.CodigoANP != null)
                {
                    if (!Util.IsNullOrTrimEmpty(Combustivel.CodigoANP))
                        return Combustivel.CodigoANP;
                }
                return null;
            }
            set { }
        }

        public virtual string CodigoCEST
        {
            get
            {
                // Follows CodigoANP exactly: product first, then fuel, a blank code treated as
                // absent, and assignments ignored.
                if (Produto != null && Produto.Id > 0 && Produto.CodigoCEST != null)
                {
                    if (!Util.IsNullOrTrimEmpty(Produto.CodigoCEST))
                        return Produto.CodigoCEST;
                }
                if (Combustivel != null && Combustivel.Id > 0 && Combustivel.CodigoCEST != null)
                {
                    if (!Util.IsNullOrTrimEmpty(Combustivel.CodigoCEST))
                        return Combustivel.CodigoCEST;
                }
                return null;
            }
            set { }
        }

        public virtual bool AditivoReagente
        {
            // Returns false, not an exception, when there is no product or no ProdutoNivel1.
            get { return Produto != null && Produto.ProdutoNivel1 != null && Produto.ProdutoNivel1.AditivoReagente; }
        }

        /// <summary>
        /// The compared set is every public property of primitive type, string, DateTime or
        /// TimeSpan. Here that includes Id, ValorTotal, the Int16 enum twins and computed strings
        /// such as CodigoFiscal. It excludes every double?, int? and bool? tax field, the enums and
        /// the related entities. Reading the computed properties runs their getters, so comparing
        /// two items also calls CacheDados and walks Produto, Combustivel and Venda.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Comparando propriedades publicas que não são referência

            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in propriedades)
            {
                var meuValor = prop.GetValue(this, null);
                var outroValor = prop.GetValue(obj, null);

                // Two null values, such as two null strings, count as a match; only a null on one
                // side fails.
                if (meuValor != null && outroValor != null)
                {
                    if (!meuValor.Equals(outroValor))
                        return false;
                }
                else if (meuValor == null && outroValor != null || meuValor != null && outroValor == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Formats the same property set, sorted by name so the order is fixed, into one
        /// "{0}|{1}|…" string and hashes it. Doubles and dates format in the current culture. The
        /// hash changes whenever any included value changes, including the computed ones.
        /// </summary>
        public override int GetHashCode()
        {
            // Incluindo propriedades públicas na composição do HashCode

            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).
                OrderBy(p=>p.Name);

            var strFormat = string.Empty;
            var args = new object[propriedades.Count()];

            var idx = 0;
            foreach (var prop in propriedades)
            {
                strFormat += "{" + idx + "}|";
                args[idx] = prop.GetValue(this, null);
                idx++;
            }
            
            return string.Format(strFormat, args).GetHashCode();
        }
    }    
}
