/*
 * Holds one pump dispensing that is waiting to be sold, built from an AbastecimentoAutomacao
 * record. The constructor copies readings, amounts, card and payment data from that record and
 * sets a fixed starting state: Livre, no sale, no PDV. Read-only properties derive display text
 * and discount-adjusted totals from the stored values and from the linked Combustivel, Produto,
 * Bico or Funcionario. Each enum-typed state has a short property that reads and writes the same
 * enum. Equality and hash code are computed by reflection over every public property of simple
 * type, including the derived ones.
 */
using System;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class AbastecimentoPendente
    {
        #region Members

        public virtual int Id
        { get; set; }

        /// <summary>
        /// Esta é a data que será considerada para as mais diversas consultas e inclusive nos relatórios. Ela vem da data e hora gerada no DLG, que por sua vez é sincronizada conforme parâmetro configurado na Melnorel.RenlaZa.exe.
        /// </summary>
        public virtual DateTime DataHora
        { get; set; }

        /// <summary>
        /// Data e hora informada pela Automação
        /// Armazenada apenas para controle - Nunca utilizada pelo AutoCaixa.
        /// </summary>
        public virtual DateTime DataHoraAutomacao
        { get; set; }

        /// <summary>
        /// A apresentação das leituras desse objeto, sempre será em hectolitros.
        /// </summary>
        public virtual double EncerranteInicial
        { get; set; }

        public virtual double EncerranteFinal
        { get; set; }

        /// <summary>
        /// Poderá ser em Litros ou em kWh, conforme o Cadastro de Tipo de Combustível.
        /// </summary>
        public virtual double Quantidade
        { get; set; }

        public virtual double PrecoUnitario
        { get; set; }

        public virtual double ValorTotal
        { get; set; }

        public virtual short NumeroPDV
        { get; set; }

        public virtual Bico Bico
        { get; set; }

        public virtual Combustivel Combustivel
        { get; set; }

        public virtual int IdVenda
        { get; set; }

        public virtual Pessoa ClienteConveniado
        { get; set; }

        public virtual string NumeroCartaoClienteConveniado
        { get; set; }

        public virtual Funcionario Funcionario
        { get; set; }

        public virtual string NumeroCartaoAtendente
        { get; set; }

        public virtual double PercentualDescontoAcrescimo
        { get; set; }

        public virtual double ValorDescontoAcrescimo
        { get; set; }

        public virtual string NumeroCartaoDescontoAcrescimo
        { get; set; }

        /// <summary>
        /// Informação exportada pela Automação. Não é salva aqui no RenlaZa.
        /// </summary>
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao
        { get; set; }

        public virtual TiposManutencaoBicoDetectada ManutencaoBicoDetectada
        { get; set; }

        /// <summary>
        /// do tipo short porque o GRID do NHBL não reconhece enumeradores.
        /// </summary>
        public virtual short ManutencaoBicoDetectadaNumerico
        {
            get
            {
                return (short)this.ManutencaoBicoDetectada;
            }
            set
            {
                // Any short is cast without a range check, so a number with no named
                // TiposManutencaoBicoDetectada member is still stored.
                this.ManutencaoBicoDetectada = (TiposManutencaoBicoDetectada)value;
            }
        }

        public virtual FinalidadesAbastecimento Finalidade
        { get; set; }

        /// <summary>
        /// do tipo short porque o GRID do NHBL não reconhece enumeradores.
        /// </summary>
        public virtual short FinalidadeNumerica
        {
            get
            {
                return (short)this.Finalidade;
            }
            set
            {
                // Same unchecked cast as the other numeric mirrors: a short with no named
                // FinalidadesAbastecimento member is stored as is.
                this.Finalidade = (FinalidadesAbastecimento)value;
            }
        }

        public virtual int CodigoSistemaPagamentoIntegrado
        { get; set; }

        public virtual string NSUTransacaoSistemaIntegrado
        { get; set; }

        public virtual string CPF_CNPJ_ClienteTransacaoSistemaIntegrado
        { get; set; }

        /// <summary>
        /// usado para salvar o Id do abastecimento que veio da Automação.
        /// Trata-se de uma informação redundante, pois o mesmo já será salvo dentro do objeto AbastecimentoAutomacao.
        /// Ela está como campo aqui apenas para facilitar as queries e não ter de usar joins para poder ter essa informação no grid
        /// </summary>
        public virtual int IdAbastecimentoNaAutomacao
        { get; set; }

        /// <summary>
        /// usa-se para marcar o abastecimento recebido p/ para informar que o mesmo possui uma divergencia de encerrante.
        /// isto eh necessario para que o renlaZa avise o encerrante correto do bico na hora em que o caixa for realizar o fechamento.
        /// este status serve para o sistema comparar o encerrante na hora do fechametno In-Line, e assim, avisar uma divergencia ao operador.
        /// primeiro selecionamos da tabela de bicos quais estao diferentes do abastecimento, depois buscamos os AbastecimentosPendente com o mesmo flag = true.
        /// Obs: este campo estah na tabela AbastecimentoPendente pois o OptionGrid nao aceita o campo do Abastecimento Automacao ... 
        /// </summary>
        public virtual bool DivergenciaEncerranteDetectada
        { get; set; }


        /// <summary>
        /// Usa-se para gerenciar o seguinte:
        /// Caso o Abastecimento Automacao possua o flag UltimoEncerranteBico = true, esse campo abaixo tambem terá o valor = true 
        /// Aí então, o RenlaZa verificará as leituras do Bico, e se estas estiverem desatualizadas em relação à data / hora deste abastecimento, então órfão, o RenlaZa corrige o seguinte:
        /// 
        /// 1) Seta o flg do ultimo abastecimento do Bico como falso, atualizando o no banco
        /// 2) Verifica, a partir da data / hora deste abastecimento, o tanque que o mesmo pertence, assim como suas aferições
        /// 3) Se as leituras estiverem diferentes das que vieram na Automação, apaga essas e cria novas;
        /// 4) Se as leituras forem iguais, atualiza as aferições com as informações que vieram do Pump Master Card.
        /// 
        /// OBS: A ação do passo 2 - que é descobrir o tanque dos bicos, e a partir dele, suas aferições, só aconteceram o campo abaixo estiver sido marcado como true!
        /// </summary>
        public virtual bool NaoAtualizarUltimoEncerrante
        { get; set; }

        public virtual Produto Produto
        { get; set; }

        /// <summary>
        /// usado para o PAA Banese, em último caso, é para onde será transferido o Id do Financeiro do cartão do PAA quando for usar a matricula postencia deste cartão para pagar o abastecimento.
        /// </summary>
        public virtual string NumeroCartaoClientePAA
        {
            get;
            set;
        }

        #endregion

        #region GET► No Schema Evolution

        /// <summary>
        /// Builds "B" plus the nozzle Id, so Bico Id 4 gives "B4", and gives an empty string when
        /// no Bico is set. As a public string it also takes part in Equals and GetHashCode.
        /// </summary>
        public virtual string NomeBico
        { get
            {
                if (this.Bico == null) return string.Empty;
                return "B" + this.Bico.Id;
            } 
        }

        public virtual string Descricao
        {
            get
            {
                // The fuel wins over the product, and each counts only with an Id above zero. An
                // unsaved Combustivel with Id 0 falls through to Produto and then to an empty
                // string.
                if (Combustivel != null && Combustivel.Id > default(int))
                    return Combustivel.Descricao;
                else if (Produto != null && Produto.Id > default(int))
                    return Produto.Descricao;
                else
                    return "";
            }
           
        }

        public virtual string DescricaoCombustivel
        {
            get
            {
                if (Combustivel == null)
                {
                    return "";
                }
                return Combustivel.Descricao;
            }
        }

        public virtual string NomeAtendente
        {
            get
            {
                // The attendant name is empty rather than null when no Funcionario is linked.
                if (this.Funcionario == null) return "";
                else return this.Funcionario.Nome;
            }
        }

        public virtual string QuantidadeComUnidadeMedida
        {
            get
            {
                // The quantity always has three decimals in the current culture's format. For 25.5
                // this gives "25.500", followed by a space and the unit symbol when
                // SiglaUnidadeMedida is not empty.
                string quantidade = this.Quantidade.ToString("0.000");
                string sigla = this.SiglaUnidadeMedida;
                if (string.IsNullOrEmpty(sigla))
                    return quantidade;
                else
                    return quantidade + " " + sigla;
            }
        }

        public virtual string SiglaUnidadeMedida
        {
            get
            {
                // The unit comes from the fuel's Tipo when that Tipo has an Id above zero,
                // otherwise from a Produto with an Id above zero, otherwise it is empty.
                if (this.Combustivel != null && this.Combustivel.Tipo != null && this.Combustivel.Tipo.Id > default(int))
                    return this.Combustivel.Tipo.SiglaUnidadeMedida;
                else if (this.Produto != null && this.Produto.Id > default(int))
                    return this.Produto.SiglaUnidadeMedida;
                else
                    return string.Empty;
            }
        }

        public virtual SituacoesAbastecimentoPendente Situacao
        { get; set; }

        /// <summary>
        /// do tipo short porque o GRID do NHBL não reconhece enumeradores.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get
            {
                return (short)this.Situacao;
            }
            set
            {
                // The unchecked cast also applies here: any short becomes a
                // SituacoesAbastecimentoPendente value.
                this.Situacao = (SituacoesAbastecimentoPendente)value;
            }
        }

        public virtual double ValorDescontoAcrescimoCalculado
        {
            get
            {
                // An explicit ValorDescontoAcrescimo other than zero is used as is. Otherwise the
                // percentage is applied to ValorTotal, rounded to 2 places and negated, so a
                // positive percentage lowers the total. For example, 80.00 at 2.5 gives 2.00,
                // which is returned as -2.00.
                if (this.ValorDescontoAcrescimo != default(int))
                    return this.ValorDescontoAcrescimo;
                else
                    return (Math.Round(this.ValorTotal * (this.PercentualDescontoAcrescimo / 100), 2) * -1);
            }
        }

        public virtual double ValorTotalRecalculado
        {
            get
            {
                // The result is always ValorTotal plus the calculated adjustment, because a zero
                // adjustment gives the same value through either branch. With 80.00 and -2.00 the
                // result is 78.00.
                if (this.ValorDescontoAcrescimoCalculado == default(int))
                    return this.ValorTotal;
                else
                    return (this.ValorDescontoAcrescimoCalculado) + this.ValorTotal;
            }

        }

        #endregion

        #region Constructors

        public AbastecimentoPendente()
        {
        }

        public AbastecimentoPendente(AbastecimentoAutomacao aa)
        {
            // A null aa throws here, before any field is set. Id takes the pending-record Id kept
            // on the automation record, not the automation's own Id.
            this.Id = aa.IdAbastecimentoPendente;
            this.DataHora = aa.DataHora;
            this.DataHoraAutomacao = aa.DataHoraAutomacao;
            this.EncerranteInicial = aa.EncerranteInicial;
            this.EncerranteFinal = aa.EncerranteFinal;
            this.Quantidade = aa.Quantidade;
            this.PrecoUnitario = aa.PrecoUnitario;
            this.ValorTotal = aa.ValorTotal;
            // These values are fixed for a new pending record: no PDV, no sale, state Livre, no
            // nozzle maintenance and no totalizer divergence.
            this.NumeroPDV = 0;
            this.Bico = aa.Bico;
            this.Combustivel = aa.Combustivel;
            this.Produto = aa.Produto;
            this.Situacao = SituacoesAbastecimentoPendente.Livre;
            this.IdVenda = 0;
            this.AbastecimentoAutomacao = aa;
            this.IdAbastecimentoNaAutomacao = aa.IdAbastecimentoNaAutomacao;
            this.NumeroCartaoAtendente = aa.NumeroCartaoAtendente;
            this.NumeroCartaoClienteConveniado = aa.NumeroCartaoClienteConveniado;
            this.NumeroCartaoDescontoAcrescimo = aa.NumeroCartaoDescontoAcrescimo;
            this.PercentualDescontoAcrescimo = aa.PercentualDescontoAcrescimo;
            this.ValorDescontoAcrescimo = aa.ValorDescontoAcrescimo;
            this.ManutencaoBicoDetectada = TiposManutencaoBicoDetectada.Nenhum;
            this.DivergenciaEncerranteDetectada = false;
            // Every record built from the automation starts with this flag set to true.
            this.NaoAtualizarUltimoEncerrante = true;
            this.NSUTransacaoSistemaIntegrado = aa.NSUTransacaoSistemaIntegrado;
            this.CPF_CNPJ_ClienteTransacaoSistemaIntegrado = aa.CPF_CNPJ_ClienteTransacaoSistemaIntegrado;
            this.CodigoSistemaPagamentoIntegrado = aa.CodigoSistemaPagamentoIntegrado;
            this.Finalidade = aa.Finalidade;
            this.NumeroCartaoClientePAA = aa.NumeroCartaoClientePAA;

            // The attendant is copied only when it has an Id above zero; otherwise Funcionario
            // stays null and NomeAtendente is empty.
            if (aa.Funcionario != null && aa.Funcionario.Id > 0)
                this.Funcionario = aa.Funcionario;

            // The client is represented by a new Pessoa carrying only the Id. Its other properties
            // stay at their defaults, and with an Id of zero or less no client is set.
            if(aa.ClienteConveniadoId > 0)
                this.ClienteConveniado = new Pessoa { Id = aa.ClienteConveniadoId };

        }

        #endregion

        #region Equals / GetHashCode

        public override bool Equals(object obj)
        {
            #region Igualdade baseando em todas as propriedades usando Reflectioon
            // This is a reference comparison, because the operator is not overloaded for this
            // class.
            if (this == obj)
                return true;

            // Types must match exactly, so an instance of a derived type is never equal to a base
            // instance.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Only primitive, string, DateTime and TimeSpan properties are compared. Enums and
            // entity references such as Bico are skipped, but their short mirrors and derived
            // strings such as NomeBico and Descricao are compared. Doubles must match exactly.
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = prop.GetValue(this, null);
                object thatValue = prop.GetValue(obj, null);

                // Two nulls count as equal. If only one side is null, the else branch returns
                // false.
                if (thisValue != null && thatValue != null)
                {
                    if (!thisValue.Equals(thatValue))
                        return false;
                }
                else if (!(thisValue == null && thatValue == null) && (thisValue != null || thatValue != null))
                    return false;
            }
            #endregion

            return true;
        }

        public override int GetHashCode()
        {
            #region HashCode baseando em todas as propriedades usando Reflectioon
            // The hash covers the same set of properties as Equals, so it changes whenever one of
            // them changes. An instance must not be modified while it is a key in a hashed
            // collection.
            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // GetProperties returns properties in no set order. Sorting by name gives the same
            // value layout on every call.
            var filtered = from p in props.Cast<PropertyInfo>()
                           where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(DateTime), typeof(TimeSpan)}.Contains(p.PropertyType)
                           orderby p.Name
                           select p;

            string results = string.Empty;
            Object[] objs = new object[filtered.Count()];

            int i = 0;

            foreach (PropertyInfo prop in filtered)
            {
                // For three properties the pattern becomes "{0}|{1}|{2}|", with one slot for each
                // value.
                results += "{" + i + "}|";
                objs[i] = prop.GetValue(this, null);
                i++;
            }

            // Values are formatted in the current culture, and nulls become empty text, before the
            // resulting string is hashed.
            var hc = string.Format(results, objs).GetHashCode();

            return hc;
            #endregion
        }
        #endregion


        /// <summary>
        /// Builds a one-line label from the nozzle Id, the fuel or product description, the
        /// automation date and time, and ValorTotal in the current culture's currency format.
        /// </summary>
        public virtual string ObterDescricao()
        {
            string descricaoCombustivel = string.Empty;
            // Unlike Descricao, this chooses by a description that is not blank rather than by Id.
            // When both are blank the parentheses stay empty.
            if (this.Combustivel != null && !this.Combustivel.Descricao.IsNullOrTrimEmpty())
            {
                descricaoCombustivel = this.Combustivel.Descricao;
            }
            else if (this.Produto != null && !this.Produto.Descricao.IsNullOrTrimEmpty())
            {
                descricaoCombustivel = this.Produto.Descricao;
            }
            return string.Format("Bico {0} ({1}) - {2} - {3}", this.Bico != null ? (object)this.Bico.Id : string.Empty, descricaoCombustivel, this.DataHoraAutomacao, this.ValorTotal.ToString("c"));
        }
    }
}
