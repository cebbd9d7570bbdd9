using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{

    /// <summary>
    /// ViewModel Resumo de vendas--utilizado na criação do relatorio
    /// </summary>
    public class ResumoVendas
    {
        /// <summary>
        /// Tipo de entidade do item de venda (Produto, Serviço, Combustível, etc)
        /// </summary>
        public TiposEntidadeItemVenda TipoEntidadeItemVenda { get; set; }

        /// <summary>
        /// ID da entidade do item de venda
        /// </summary>
        public int IdEntidadeItemVenda { get; set; }

        /// <summary>
        /// Nome da entidade do item de venda
        /// </summary>
        public string DescricaoEntidadeItemVenda { get; set; }

        /// <summary>
        /// Quantidade vendida
        /// </summary>
        public double TotalQuantidadeVendida { get; set; }

        /// <summary>
        /// Valor Total Vendido
        /// </summary>
        public double TotalValorVendido { get; set; }

        /// <summary>
        /// Setor Produto de Nivel 1
        /// </summary>
        public int IdNivel1 { get; set; }

        /// <summary>
        /// Setor Produto de Nivel 2
        /// </summary>
        public int IdNivel2 { get; set; }
    }

    /// <summary>
    /// Resumo de Venda de Combustíveis por Combustível, Bico e Preço
    /// </summary>
    public class ResumoVendaCombustiveisPorCombustivelBicoPreco
    {
        /// <summary>
        /// Id of the pump nozzle this summary row refers to.
        /// </summary>
        public int IdBico { get; set; }

        /// <summary>
        /// Id of the fuel sold at this nozzle and price; the same fuel appears in separate rows for
        /// each nozzle and price.
        /// </summary>
        public int IdCombustivel { get; set; }

        public string DescricaoCombustivel { get; set; }

        /// <summary>
        /// Unit price of the group; sales of one fuel at different prices are summed separately.
        /// </summary>
        public double PrecoUnitario { get; set; }

        /// <summary>
        /// Total de Quantidade Vendida
        /// </summary>
        public double TotalQuantidadeVendida { get; set; }

        /// <summary>
        /// Total de Valor Vendido
        /// </summary>
        public double TotalValorVendido { get; set; }

    }

    /// <summary>
    /// Resumo de venda de Combustíveis por Atendente
    /// </summary>
    public class ResumoVendaCombustiveisPorAtendente
    {
        /// <summary>
        /// Código do Atendente
        /// </summary>
        public int CodigoAtendente { get; set; }

        /// <summary>
        /// Nome do Atendente
        /// </summary>
        public string NomeAtendente { get; set; }

        /// <summary>
        /// Quantidade Abastecimentos
        /// </summary>
        public int QtdeItensAbastecimentoVendidos { get; set; }

        /// <summary>
        /// Total volume of fuel dispensed by this attendant across all fuels, unlike
        /// QtdeItensAbastecimentoVendidos, which counts refuelings.
        /// </summary>
        public double QtdeTotalAbastecimentosVendidos { get; set; }

        /// <summary>
        /// Total value of this attendant's refuelings across all fuels.
        /// </summary>
        public double ValorTotalAbastecimentosVendidos { get; set; }

        /// <summary>
        /// Per-fuel breakdown for the attendant; the key is meant to be the fuel id, the same value
        /// as IdCombustivel of the entry.
        /// </summary>
        public Dictionary<int, ItemResumoVendaCombustiveisPorAtendente> ItensResumoVendasPorCombustivel { get; set; }

    }

    /// <summary>
    /// Item Resumo de venda de Combustíveis por Atendente
    /// </summary>
    public class ItemResumoVendaCombustiveisPorAtendente
    {
        /// <summary>
        /// Id of the fuel this breakdown entry totals.
        /// </summary>
        public int IdCombustivel { get; set; }

        public string DescricaoCombustivel { get; set; }

        /// <summary>
        /// Number of refuelings of this fuel by the attendant.
        /// </summary>
        public int QtdeItensAbastecimento { get; set; }

        /// <summary>
        /// Volume of this fuel dispensed by the attendant.
        /// </summary>
        public double QtdeTotalAbastecimentos { get; set; }

        /// <summary>
        /// Value of this fuel sold by the attendant.
        /// </summary>
        public double ValorTotalAbastecimentos { get; set; }

    }

    /// <summary>
    /// Detalhes do descontos e acréscimos dados nos cupons fiscais
    /// </summary>
    public class DadosDescontoAcrescimo
    {
        /// <summary>
        /// COO do cupom fiscal no qual o desconto/acréscimo foi dado
        /// </summary>
        public int COOCupomFiscal { get; set; }

        /// <summary>
        /// Tipo do documento fiscal no qual o desconto/acréscimo foi dado
        /// </summary>
        public TiposDocumentoFiscal TipoDocumentoFiscal { get; set; }

        /// <summary>
        /// Nome do tipo do documento fiscal no qual o desconto/acréscimo foi dado
        /// </summary>
        public string NomeTipoDocumentoFiscal { get; set; }

        /// <summary>
        /// Número do documento fiscal no qual o desconto/acréscimo foi dado
        /// </summary>
        public long NumeroDocumentoFiscal { get; set; }

        /// <summary>
        /// Valor do desconto/acréscimo
        /// </summary>
        public double Valor { get; set; }

        /// <summary>
        /// Tipo do desconto/acréscimo
        /// </summary>
        public TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }
    }
}
