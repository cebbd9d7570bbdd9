using System.Collections.Generic;
using System;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Melnorel.RenlaZa.Data {
    [DataContract]
    public class Produto {
        /// <summary>
        /// ID : Codigo do produto
        /// </summary>
        [DataMember]
        public virtual int Id { get; set; }

        /// <summary>
        /// DESCR : Nome do Produto
        /// </summary>
        [DataMember]
        public virtual string Descricao { get; set; }

        /// <summary>
        /// DESCRP : Descrição Abreviada do Produto para impressão do cupoin
        /// </summary>
        [DataMember]
        public virtual string DescricaoAbreviada { get; set; }

        /// <summary>
        /// U_VEND : Unidade com que o produto é vendido
        /// </summary>
        [DataMember]
        public virtual int? UnidadeVenda { get; set; }

        /// <summary>
        /// U_MED : Unidade de medida do produto
        /// </summary>
        [DataMember]
        public virtual int? UnidadeMedida { get; set; }

        /// <summary>
        /// Q_LINHA : Quantidade desta unidade, por linha
        /// </summary>
        [DataMember]
        public virtual double? QuantidadeEmbalagem { get; set; }

        /// <summary>
        /// Q_CARRE : Quantidade desta unidade, por caixa
        /// </summary>
        [DataMember]
        public virtual double? QuantidadeCaixa { get; set; }
        
        /// <summary>
        /// CT : Códido Tributário
        /// 0 – não tributável (operações de substituição tributária)
        /// 1 – tributação normal
        /// 2 – operações com alíquota zero de ICMS e sem base de cálculo de ICMS
        /// 4 – operações de prestação de serviços não tributadas pelo IMCS, inclusive imunidade e operações sujeitas ao ISSQN
        /// </summary>
        [DataMember]
        public virtual int CT { get; set; }

        /// <summary>
        /// ALI : Percentual de Imposto
        /// </summary>
        [DataMember]
        public virtual double? PercentualICMS { get; set; }

        /// <summary>
        /// REDU : Percentual de Redução de ICMS
        /// </summary>
        [DataMember]
        public virtual double? PercentualReducaoICMS { get; set; }

        /// <summary>
        /// CENT_ORI : Código Tributário Original - E este código, ele que será sempre impresso, que o software utiliza para totalizar e fim os seus relatórios internos, o primeiro código é só para a impressora.
        /// </summary>
        [DataMember]
        public virtual int CTO { get; set; }

        /// <summary>
        /// FOTO : Foto do Produto
        /// </summary>
        [DataMember]
        public virtual byte[] Foto { get; set; }

        /// <summary>
        /// Descricao do Produto
        /// </summary>
        [DataMember]
        public virtual string Observacao { get; set; }

        /// <summary>
        /// VALOR Comissão do produto
        /// </summary>
        [DataMember]
        public virtual double? ValorComissao { get; set; }

        /// <summary>
        /// PERCENTUAL de Comissão do produto
        /// </summary>
        [DataMember]
        public virtual double? PercentualComissao { get; set; }

        /// <summary>
        /// PRECO_CUS : Preço de Custo do Produto
        /// </summary>
        [DataMember]
        public virtual double? PrecoCusto { get; set; }

        /// <summary>
        /// PRECO_CUS_INI : Preço de Custo Inicial do Produto
        /// </summary>
        [DataMember]
        public virtual double? PrecoCustoInicial { get; set; }

        /// <summary>
        /// PRECO_VISTA : Preço de Venda à Vista do Produto
        /// </summary>
        [DataMember]
        public virtual double? PrecoVendaVista { get; set; }

        /// <summary>
        /// PRECO_PRA : Preço de Venda à Prazo do Produto
        /// </summary>
        [DataMember]
        public virtual double? PrecoVendaPrazo { get; set; }

        /// <summary>
        /// PRECO_PRO : Preço de Venda Promocional do Produto
        /// </summary>
        [DataMember]
        public virtual double? PrecoVendaPromocional { get; set; }

        /// <summary>
        /// MINIMO : Quantidade Minima em Estoque
        /// </summary>
        [DataMember]
        public virtual double? QuantidadeMinima { get; set; }

        /// <summary>
        /// MARKUP : Markup do Produto
        /// </summary>
        [DataMember]
        public virtual double? Markup { get; set; }

        /// <summary>
        /// VALOR_PON : Valor de Pontuação Promocional
        /// </summary>
        [DataMember]
        public virtual double? PontuacaoPromocional { get; set; }

        /// <summary>
        /// ATIVO_CF : Produto Ativo ou Inativo
        /// </summary>
        [DataMember]
        public virtual bool Ativo { get; set; }

        /// <summary>
        /// COMPO_SN : Produto Componente (N)
        /// </summary>
        [DataMember]
        public virtual bool Componente { get; set; }

        /// <summary>
        /// FRACIONADO : Produto que vende fracionadamente por unidade de medida (S|N)
        /// </summary>
        [DataMember]
        public virtual bool QuantidadeFracionada { get; set; }

        /// <summary>
        /// ALTERAMAX_SN : Alterar Preço de Venda do Produto no Momento da Venda
        /// </summary>
        [DataMember]
        public virtual bool ConcederDescontoVenda { get; set; }

        /// <summary>
        /// ALTSLD : Verificar Estoque Insuficiente na Venda (S ou N)
        /// 	Quando selecionada a opção S no aplicativo Caixa Fácil, caso o produto não tenha estoque este não será incluso na venda
        /// 	Quando a opção N é selecionada, o produto será inserido no momento da venda, caso não haja saldo, o estoque será negativado
        /// </summary>
        [DataMember]
        public virtual bool VerificarEstoqueInsuficiente { get; set; }

        /// <summary>
        /// INATIVA : Permitir Efetuar a Venda de Produto (S ou N)
        /// 	Quando selecionada a opção S no aplicativo Caixa Fácil o produto será listado no momento da venda
        /// 	Quando selecionado a opção N o produto não será listado no momento da venda
        /// </summary>
        [DataMember]
        public virtual bool PermitirVenda { get; set; }
        
        /// <summary>
        /// CLAS : Material de consumo ou estudantil
        /// </summary>
        [DataMember]
        public virtual bool MaterialConsumo { get; set; }

        /// <summary>
        /// RELATSN : Mostrar produto no Relatório de Estoque
        /// </summary>
        [DataMember]
        public virtual bool MostrarRelatorioEstoque { get; set; }

        /// <summary>
        /// PLANDIARIOSN : Mostrar produto na Planilha Diária e Fechamento de Combustíveis
        /// </summary>
        [DataMember]
        public virtual bool MostrarRelatorioPlanilhaDiaria { get; set; }

        /// <summary>
        /// SUB1 : Sub Nivel Produtos
        /// </summary>
        [DataMember]
        public virtual ProdutoNivel2 ProdutoNivel2 { get; set; }

        /// <summary>
        /// CAT : Categoria deste produto
        /// </summary>
        [DataMember]
        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }

        /// <summary>
        /// Lista de Códigos de Barra do Produto
        /// </summary>
        [DataMember]
        public virtual Iesi.Collections.Generic.ISet<CodigoBarraProduto> CodigosBarras { get; set; }

        /// <summary>
        /// NCOMP: Quantidade de Componentes
        /// </summary>
        [DataMember]
        public virtual int QuantidadeComponentes { get; set; }

        /// <summary>
        /// NCM : Codigo NCM do Produto
        /// </summary>
        [DataMember]
        public virtual string CodigoNCM { get; set; }

        /// <summary>
        /// IND_PROD : Tipo Produto de Acordo com o Guia Prático
        /// </summary>
        [DataMember]
        public virtual TiposKitProdutos TipoKitProdutos { get; set; }

        /// <summary>
        /// IND_PROD : Tipo Produto de Acordo com o Guia Prático
        /// </summary>      
        public virtual short TipoKitProdutosNumerico {
            get {
                // This numeric view is a direct cast, so a stored number with no matching
                // TiposKitProdutos member still round-trips unchanged.
                return (short)this.TipoKitProdutos;
            }
            set {
                this.TipoKitProdutos = (TiposKitProdutos)value;
            }
        }

        /// <summary>
        /// Codigo de Situação Tributária relativo ao Pis e Cofins
        /// </summary>
        [DataMember]
        public virtual CSTPisCofins CSTPisCofins { get; set; }

        /// <summary>
        /// Codigo de Situação Tributária relativo ao Pis e Cofins
        /// </summary>
        public virtual int CSTPisCofinsNumerica {
            get {
                // As with the other numeric views, an undefined number converts to the enum and
                // back with no error.
                return (int)CSTPisCofins;
            }
            set {
                CSTPisCofins = (CSTPisCofins)value;
            }
        }

        /// <summary>
        /// Código de Produto da ANP
        /// </summary>
        [DataMember]
        public virtual string CodigoANP { get; set; }

        /// <summary>
        /// Código de Produto da CEST
        /// </summary>
        [DataMember]
        public virtual string CodigoCEST { get; set; }

        /// <summary>
        /// Classificação do Produto
        /// </summary>
        [DataMember]
        public virtual ClassificacoesProdutosPFWin Classificacao { get; set; }

        /// <summary>
        /// Classificação do Produto
        /// </summary>
        [DataMember]
        public virtual short ClassificacaoNumerica {
            get {
                // Unlike the other numeric views this one is a DataMember, so it is serialized
                // alongside Classificacao.
                return (short)this.Classificacao;
            }
            set {
                this.Classificacao = (ClassificacoesProdutosPFWin)value;
            }
        }

        /// <summary>
        /// Nova carga dos produtos
        /// </summary>
        [DataMember]
        public virtual bool ReplicarParaCaixa { get; set; }

        /// <summary>
        /// Codigo HashCode PafEcf do produto
        /// </summary>
        [DataMember]
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Indica se a lista de componentes do produto ja foi consultada
        /// </summary>
        [DataMember]
        public virtual bool ListaComponentesConsultada { get; set; }

        /// <summary>
        /// Lista de componentes do produto
        /// </summary>
        [DataMember]
        public virtual List<Componente> ListaComponentes { get; set; }

        /// <summary>
        /// Fila de impressão para o produto (Fila de Preparo e Caixa)
        /// </summary>
        [DataMember]
        public virtual FilaImpressao FilaImpressao { get; set; }
        /// <summary>
        /// DESCRICAO DO NIVEL 1 DO Produto
        /// </summary>
        [DataMember]
        public virtual string DescricaoTipoProdutoNivel1 {
            get {
                // A product with no category gives an empty description instead of throwing.
                if (this.ProdutoNivel1 == null) {
                    return string.Empty;
                }
                return this.ProdutoNivel1.Descricao;
            }
            // The value comes from ProdutoNivel1, so a deserialized value is not stored.
            private set { }
        }
        /// <summary>
        /// Retorna o IPPT simplificado, diferenciando produtos e componentes
        /// </summary>
        public virtual string IPPT {
            get 
            {
                // A product with any components is reported as "P", otherwise as "T".
                if (this.QuantidadeComponentes > 0)
                    return "P";
                return "T";
            }
        }

        /// <summary>
        /// Retorna a IAT. A configuração é gerenciada na Area de Configurações / Parâmetros dos Sistemas no campo "IAT do ECF"
        /// </summary>
        public virtual string IAT {
            get
            {
                // "T" is the default until the profiles have been loaded. After that, only a
                // stored value of "0" switches the result to "A".
                string retorno = "T";
                if (LeituraPerfis.PerfisCarregados)
                    retorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IndicadorArredondamentoTruncamentoValoresIAT) == "0" ? "A" : "T";
                return retorno;
            }
        }

        /// <summary>
        /// Sigla da unidade de venda do produto
        /// </summary>
        public virtual string SiglaUnidadeMedida {
            get {
                // A missing UnidadeVenda is passed to the converter as -1.
                return ConversorSiglaUnidadeMedida.ObterSigla(this.UnidadeVenda.GetValueOrDefault(-1));
            }
        }

        /// <summary>
        /// Código Situação Tributária do Produto. Para a impressão do Cupom
        /// </summary>
        public virtual string CodigoSituacaoTributaria {
            get
            {
                // "II" is returned for any CT that is not handled below, including 4.
                string strRetorno = "II";
                // Any ICMS reduction above zero gives "NN", whatever CT holds.
                if (this.PercentualReducaoICMS.GetValueOrDefault() > 0) {
                    strRetorno = "NN";
                } else {
                    switch (this.CT) {
                        case ((int)CodigosTributariosPAF.Tributado):
                            // The rate is formatted as two integer digits and two decimals, so 18
                            // gives "T18.00" and 7.5 gives "T07.50". Under a culture with a comma
                            // decimal separator it gives "T18,00".
                            strRetorno = "T" + this.PercentualICMS.GetValueOrDefault().ToString("00.00");
                            break;
                        case ((int)CodigosTributariosPAF.SubstituicaoTributaria):
                            strRetorno = "FF";
                            break;
                        case ((int)CodigosTributariosPAF.NaoTributado):
                            strRetorno = "NN";
                            break;
                    }
                }
                return strRetorno;
            }
        }

        /// <summary>
        /// Código para a impressora fiscal ECF com apenas 3 casas decimais do valor de custo
        /// Este método pipega o valor PrecoCusto e arredonda com 3 casas decimais e devolve o valor
        /// com 3 casas, pois assim ele será mandado para a impressora ECF as 3 casas decimais e não 
        /// será necessário enviar as 4 casas decimais no cancelamento do item
        /// </summary>
        public virtual double PrecoCusto3CasasDecimais {
            get {
                // Math.Round here uses banker's rounding and treats a null cost as 0. Example:
                // 2.34567 gives 2.346.
                return Math.Round(this.PrecoCusto.GetValueOrDefault(), 3);
            }
        }

        /// <summary>
        /// Equality reads every public primitive, string, DateTime or TimeSpan property, including
        /// computed ones such as IPPT, IAT, SiglaUnidadeMedida and CodigoSituacaoTributaria. IAT
        /// depends on the loaded profiles, so the result can change with them.
        /// </summary>
        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType()) {
                return false;
            }
            // Nullable, enum, byte array, collection and entity properties are left out of the
            // comparison. Prices, Foto, CodigosBarras and the categories therefore do not affect
            // equality.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2)) {
                        return false;
                    }
                } else if ((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            // The hash reads the same computed properties, and those reach into profile and
            // conversion helpers on every call.
            var props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            int j = 0;
            object[] obj = new object[props.Count()];
            string str = string.Empty;
            foreach (var prop in props) {
                str = str + "{" + j.ToString() + "}|";
                obj[j] = prop.GetValue(this, null);
                j++;
            }
            return string.Format(str, obj).GetHashCode();
        }
    }
}
