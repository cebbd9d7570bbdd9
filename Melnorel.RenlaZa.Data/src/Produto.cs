/*
 * Holds a sellable product with descriptions, units, tax percentages, prices, flags, barcodes,
 * fiscal codes and group links, plus fiscal indicators computed on read. Enum-typed properties
 * also have short or int mirrors that cast in both directions. The derived getters combine stored
 * fields with profile settings and a unit-code converter. Equals and GetHashCode compare by
 * reflection over every public primitive, String and DateTime property. That set includes the
 * numeric mirrors and the derived strings, but none of the nullable prices and percentages, the
 * photo or the references.
 */
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Produto
    {

        #region Propriedades Mapeadas

        public virtual Int32 Id
        {
            get;
            set;
        }

        public virtual String Descricao
        {
            get;
            set;
        }

        public virtual String DescricaoAbreviada
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable; when it is null, SiglaUnidadeMedida passes -1 to the converter.
        /// </summary>
        public virtual Int32? UnidadeVenda
        {
            get;
            set;
        }

        public virtual Int32? UnidadeMedida
        {
            get;
            set;
        }

        public virtual Double? QuantidadeEmbalagem
        {
            get;
            set;
        }

        public virtual Double? QuantidadeCaixa
        {
            get;
            set;
        }

        /// <summary>
        /// Drives CodigoSituacaoTributaria. Values 1, 2 and 4 have their own codes and every other
        /// value falls back to "II", unless PercentualReducaoICMS is positive.
        /// </summary>
        public virtual Int32 CT
        {
            get;
            set;
        }

        /// <summary>
        /// Read by CodigoSituacaoTributaria only when CT is 1. Nullable, so Equals does not compare
        /// it.
        /// </summary>
        public virtual Double? PercentualICMS
        {
            get;
            set;
        }

        public virtual Double? PercentualReducaoICMS
        {
            get;
            set;
        }

        public virtual Double? PercentualICMSFCP
        {
            get;
            set;
        }

        public virtual Double? PercentualICMSEfetivo
        {
            get;
            set;
        }

        public virtual Double? PercentualReducaoICMSEfetivo
        {
            get;
            set;
        }

        public virtual Double? PercentualICMSDesonerado
        {
            get;
            set;
        }

        public virtual Double? PercentualFCPDesonerado
        {
            get;
            set;
        }

        public virtual Double? PercentualReducaoBaseICMSDesoneradoProprio
        {
            get;
            set;
        }

        public virtual MotivoDesoneracaoICMS MotivoDesoneracaoICMS
        {
            get;
            set;
        }

        public virtual Int32 CTO
        {
            get;
            set;
        }

        /// <summary>
        /// Byte arrays are not primitive, so the photo never affects Equals or GetHashCode.
        /// </summary>
        public virtual Byte[] Foto
        {
            get;
            set;
        }

        public virtual String Observacao
        {
            get;
            set;
        }

        public virtual Double? ValorComissao
        {
            get;
            set;
        }

        public virtual Double? PercentualComissao
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable like every price here, so equality sees the cost only through
        /// PrecoCusto3CasasDecimais.
        /// </summary>
        public virtual Double? PrecoCusto
        {
            get;
            set;
        }

        public virtual Double? PrecoCustoInicial
        {
            get;
            set;
        }

        public virtual Double? PrecoVendaVista
        {
            get;
            set;
        }

        public virtual Double? PrecoVendaPrazo
        {
            get;
            set;
        }

        public virtual Double? PrecoVendaPromocional
        {
            get;
            set;
        }

        public virtual Double? QuantidadeMinima
        {
            get;
            set;
        }

        public virtual Double? Markup
        {
            get;
            set;
        }

        public virtual Double? PontuacaoPromocional
        {
            get;
            set;
        }

        /// <summary>
        /// Boolean flags like this one are primitive, and each takes part in Equals and
        /// GetHashCode.
        /// </summary>
        public virtual Boolean Ativo
        {
            get;
            set;
        }

        public virtual Boolean Componente
        {
            get;
            set;
        }

        public virtual Boolean QuantidadeFracionada
        {
            get;
            set;
        }

        public virtual Boolean ConcederDescontoVenda
        {
            get;
            set;
        }

        public virtual Boolean VerificarEstoqueInsuficiente
        {
            get;
            set;
        }

        public virtual Boolean PermitirVenda
        {
            get;
            set;
        }

        public virtual Boolean MaterialConsumo
        {
            get;
            set;
        }

        public virtual Boolean MostrarRelatorioEstoque
        {
            get;
            set;
        }

        public virtual Boolean MostrarRelatorioPlanilhaDiaria
        {
            get;
            set;
        }

        #endregion

        #region Relacionamentos

        public virtual ProdutoNivel2 ProdutoNivel2
        {
            get;
            set;
        }

        public virtual ProdutoNivel1 ProdutoNivel1
        {
            get;
            set;
        }

        /// <summary>
        /// Iesi set of barcodes; as a reference it is not part of equality.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<CodigoBarraProduto> CodigosBarras
        {
            get;
            set;
        }

        #endregion

        #region Fiscal

        /// <summary>
        /// An int, so Equals compares it; any value above 0 makes IPPT return "P".
        /// </summary>
        public virtual int QuantidadeComponentes
        {
            get;
            set;
        }

        /// <summary>
        /// Neste campo será armazenado o Código da Nomenclatura Comum do Mercosul.
        /// </summary>
        public virtual String CodigoNCM
        {
            get;
            set;
        }

        /// <summary>
        /// Este campo indica se o produto é um Kit de Produto ( Atualmente só esta em uso /
        /// sendo utilizado até o momento para realizar o split de vendas, se houver algum
        /// Kit de Produto junto com uma venda para não fiscal o de abastecimento será
        /// dividido em duas partes.
        /// </summary>
        public virtual TiposKitProdutos TipoKitProdutos
        {
            get;
            set;
        }

        public virtual short TipoKitProdutosNumerico
        {
            // The cast does no validation, so setting 9 stores an enum value with no named member.
            // Equals compares this mirror but not the enum itself, because enums are not
            // primitive.
            get { return (short)TipoKitProdutos; }
            set { TipoKitProdutos = (TiposKitProdutos)value; }
        }

        /// <summary>
        /// Este campo aceita os seguintes valores:
        /// 1 - Tributada normalmente
        /// 2 – TributadaEmbuteSubstituição  => O Imposto é embutido no preço final do produto
        /// 3 – Isenta
        /// 4 - Não Incidência
        /// 5 - Sem Incidência
        /// </summary>
        public virtual CSTPisCofins CSTPisCofins
        {
            get;
            set;
        }

        /// <summary>
        /// Same two-way cast as TipoKitProdutosNumerico, but as int. The documented range is 1 to
        /// 5, yet any int is accepted.
        /// </summary>
        public virtual int CSTPisCofinsNumerica
        {
            get { return (int)CSTPisCofins; }
            set { CSTPisCofins = (CSTPisCofins)value; }
        }

        /// <summary>
        /// Código de Produto/Nmenclatura do produto na Agencia Nacional de Petroleo.
        /// </summary>
        public virtual string CodigoANP
        {
            get;
            set;
        }

        /// <summary>
        /// Codigo utilizado para substituicao tributaria.
        /// </summary>
        public virtual string CodigoCEST
        {
            get;
            set;
        }

        /// <summary>
        /// Este campo está relacionado a PrincipaisCartoesFidelidade, e poderá receber os 
        /// seguintes valores:
        /// 1 -> FarmaciasEDrogarias
        /// 2 -> ProdutosGeraisEDrogarias
        /// 3 -> PisoSalarialAlimentos   // Padrão
        /// 4 -> ProdutosGeraisParaCasa
        /// 5 -> EstacoesServico
        /// 6 -> ProdutosEserviços
        /// </summary>
        public virtual ClassificacoesProdutosPFWin Classificacao
        {
            get;
            set;
        }

        /// <summary>
        /// Two-way short cast. Nothing here sets the documented default of 3, so a new instance
        /// holds the enum value 0 until it is assigned.
        /// </summary>
        public virtual short ClassificacaoNumerica
        {
            get { return (short)Classificacao; }
            set { Classificacao = (ClassificacoesProdutosPFWin)value; }
        }

        #endregion 

        public virtual bool ReplicarParaCaixa { get; set; }

        /// <summary>
        /// #FISCOOFF
        /// </summary>
        public virtual Int32 HashCodePAFECF { get; set; }


        public virtual bool ListaComponentesConsultada
        {
            get;
            set;
        }

        // Não mapeado
        public virtual List<Componente> ListaComponentes { get; set; }

        public virtual string DescricaoTipoProdutoNivel1
        {
            get
            {
                // A missing group yields an empty string rather than null, so Equals and
                // GetHashCode see "" for products without a ProdutoNivel1.
                if(this.ProdutoNivel1 == null)
                    return string.Empty;

                return this.ProdutoNivel1.Descricao;
            }
        }

        /// <summary>
        /// #FilaImpressaoMesa
        /// </summary>
        public virtual FilaImpressao FilaImpressao{ get; set; }

        /// <summary>
        /// Indicador de Arredondamento ou Truncamento utilizados para calcular o valor do item, do ICMS, do ICMS-ST e do Percentual 
        /// de Redução da BC do ICMS-ST. Valores possíveis: T = Truncamento ou A = Arredondamento. Utilizado para identificar a forma de 
        /// calcular os valores dos Elementos de Logística, Informações Específicas de Produtos e Serviços / Itens ou ICMS ou ICMSST.
        /// </summary>
        public virtual string IAT
        {
            get
            {
                // "T" is kept while the profiles are not loaded. Once they are loaded, only a
                // profile value of "0" switches to "A", and any other value, null included, keeps
                // "T".
                string ret = "T"; //DEFAULT;

                if (LeituraPerfis.PerfisCarregados)
                    ret = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IndicadorArredondamentoTruncamentoValoresIAT) == "0" ? "A" : "T";

                return ret;
            }
        }

        /// <summary>
        /// Indicador de Produção (P) ou Terceirizado (T). Utilizado para identificar a forma de calcular os valores dos Elementos de Logística.
        /// </summary>
        public virtual string IPPT
        {
            get
            {
                // A count of zero or below gives "T"; 2 components give "P".
                return QuantidadeComponentes > 0 ? "P" : "T";
            }
        }

        /// <summary>
        /// Unidade da Medida utilizado pela quantidade de venda.
        /// </summary>
        public virtual string SiglaUnidadeMedida
        {
            get
            {
                // A null UnidadeVenda becomes -1 before the lookup, so the converter always
                // receives an int.
                return ConversorSiglaUnidadeMedida.ObterSigla(UnidadeVenda.GetValueOrDefault(-1));
            }
        }

        /// <summary>
        /// Nullable, so these GLP percentages are left out of Equals and GetHashCode.
        /// </summary>
        public virtual double? PercentualGLP_pGLP { get; set; }

        public virtual double? PercentualGLP_pGNn { get; set; }

        public virtual double? PercentualGLP_pGNi { get; set; }

        /// <summary>
        /// Nullable int, so equality skips it and compares only the derived sigla.
        /// </summary>
        public virtual int? UnidadeMedidaTributariaVenda { get; set; }

        /// <summary>
        /// Unidade da Medida utilizado pela quantidade tributária.
        /// </summary>
        public virtual string SiglaUnidadeMedidaTributariaVenda
        {
            get
            {
                // Same -1 fallback as SiglaUnidadeMedida, applied to UnidadeMedidaTributariaVenda.
                return ConversorSiglaUnidadeMedida.ObterSigla(UnidadeMedidaTributariaVenda.GetValueOrDefault(-1));
            }
        }

        public virtual double? QuantidadeTributariaVenda { get; set; }

        public virtual string CodigoSituacaoTributaria
        {
            get
            {
                // "II" is the result for any CT other than 1, 2 or 4 when there is no ICMS
                // reduction.
                string ret = "II";

                // A positive reduction takes priority over CT. CT 1 with an 18 percent rate and a
                // 10 percent reduction returns "NN", not "T18.00".
                if (PercentualReducaoICMS.GetValueOrDefault() > 0.0)
                    ret = "NN";
                else
                {
                    switch (CT)
                    {
                        case 1:
                            // The rate is padded to two integer and two decimal digits: 18 gives
                            // "T18.00", 7 gives "T07.00" and a null rate gives "T00.00". The
                            // decimal separator follows the current culture.
                            ret = "T" + this.PercentualICMS.GetValueOrDefault().ToString("00.00");
                            break;

                        case 2:
                            ret = "FF";
                            break;

                        case 4:
                            ret = "NN";
                            break;
                    }
                }

                return ret;
            }
        }


        /// <summary>
        /// Escala Não Relevante—Indica se o produto está em escala não relevante. Caso esteja marcada como Sim, será gerada a tag <indEscala> dentro do leiaute de NFC-e.
        /// </summary>
        public virtual Boolean EscalaNaoRelevante { get; set; }

        /// <summary>
        /// Fabricante do produto.
        /// </summary>
        public virtual Pessoa Fabricante { get; set; }

        /// <summary>
        /// Deve ser preenchido com o código de benefício fiscal utilizado pela UF em questão, quando houver, armazenado cada código em uma linha diferente."
        /// </summary>
        public virtual string CodigoBeneficioFiscal { get; set; }

        /// <summary>
        /// Definimos um tipo especifico de Preco de Custo com 3 casas decimais apenas
        /// para ser utilizado no monitor de personalização do preço de venda.
        /// </summary>
        public virtual double PrecoCusto3CasasDecimais
        {
            get
            {
                // Rounds half to even to three places, so 3.14159 gives 3.142 and a null cost
                // gives 0. As a public double, this is the only form in which the cost enters
                // equality.
                return Math.Round(this.PrecoCusto.GetValueOrDefault(), 3);
            }
        }
        #region Sobreescritas de Métodos Genéricos

        public override bool Equals(object obj)
        {
            // Same reference returns true before any getter runs.
            if (this == obj) { return true; }

            if (obj == null || obj.GetType() != this.GetType()) { return false; }

            // The property list includes computed getters, so each call to Equals runs IAT,
            // SiglaUnidadeMedida, CodigoSituacaoTributaria and the other derived strings for both
            // objects.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueA = prop.GetValue(this, null);
                var valueB = prop.GetValue(obj, null);

                if (valueA != null && valueB != null)
                {
                    // Derived strings are compared as they read at the moment of the call; IAT,
                    // for example, reflects whether the profiles are loaded at that time.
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

            // With dozens of properties, the format grows to "{0}|{1}|...|{n}|" in name order. The
            // hash changes whenever any compared value changes. A product edited while stored in a
            // hash set, or while used as a dictionary key, is then no longer found under its new
            // hash.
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
