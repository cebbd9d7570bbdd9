/*
 * Plain data holders for sales summaries and discount or surcharge details; they contain no logic.
 * ResumoVendas totals quantity and value per sold-item entity, with two level ids. The fuel
 * summaries total sales by nozzle, fuel and price, or by attendant. The attendant summary keeps an
 * int-keyed dictionary of per-fuel items. DadosDescontoAcrescimo ties an amount and its kind to a
 * fiscal document.
 */
using Melnorel.RenlaZa.Data.Enum;
using log4net;
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Totals for one sold-item entity, which may be a product, fuel or other kind as given by
    /// TipoEntidadeItemVenda, together with its two level ids.
    /// </summary>
    public class ResumoVendas
    {
        #region TipoProduto

        /// <summary>
        /// Tipo do Produto que está vinculado em um ItemVenda.
        /// </summary>
        public TiposEntidadeItemVenda TipoEntidadeItemVenda { get; set; }
        #endregion TipoProduto

        #region IdEntidadeItemVenda

        /// <summary>
        /// ID da Entidade do Item da Venda. Podendo este ser um produto, combustível, diversos, ....
        /// </summary>
        public int IdEntidadeItemVenda { get; set; }

        #endregion IdEntidadeItemVenda

        #region DescricaoEntidadeItemVenda

        /// <summary>
        /// Descrição da Entidade do Item de Venda. Podendo este ser um produto, combustível, diversos ....
        /// </summary>
        public string DescricaoEntidadeItemVenda { get; set; }

        #endregion DescricaoEntidadeItemVenda

        #region TotalQuantidadeVendida

        /// <summary>
        /// Total da quantidade vendida, referente ao tipo da Entidade do Item da Venda.
        /// </summary>
        public double TotalQuantidadeVendida { get; set; }

        #endregion TotalQuantidadeVendida

        #region TotalValorVendido

        /// <summary>
        /// Total do valor vendido, referente ao tipo da Entidade do Item da Venda.
        /// </summary>
        public double TotalValorVendido { get; set; }

        #endregion TotalValorVendido

        #region Nivel

        /// <summary>
        /// Nivel 1 do TipoEntidadeItemVenda.
        /// </summary>
        public int IdNivel1 { get; set; }

        /// <summary>
        /// Nivel 2 do TipoEntidadeItemVenda.
        /// </summary>
        public int IdNivel2 { get; set; }
        #endregion Nivel
    }

    /// <summary>
    /// Quantity and value totals for one combination of nozzle, fuel and unit price.
    /// </summary>
    public class ResumoVendaCombustiveisPorCombustivelBicoPreco
    {
        /// <summary>
        /// Descrição do combustível, Bico e preço
        /// </summary>
        public int IdBico { get; set; }
        public int IdCombustivel { get; set; }
        public string DescricaoCombustivel { get; set; }
        public double PrecoUnitario { get; set; }

        public double TotalQuantidadeVendida{ get; set; }
        public double TotalValorVendido { get; set; }
    }

    /// <summary>
    /// Per-attendant totals: the count of fuel items, the total quantity and the total value, plus
    /// a per-fuel breakdown.
    /// </summary>
    public class ResumoVendaCombustiveisPorAtendente
    {
        public int CodigoAtendente { get; set; }
        public string NomeAtendente { get; set; }
        public int QtdeItensAbastecimentoVendidos { get; set; }
        public double QtdeTotalAbastecimentosVendidos { get; set; }
        public double ValorTotalAbastecimentosVendidos { get; set; }
        /// <summary>
        /// Not initialized here, so it stays null until a caller assigns a dictionary.
        /// </summary>
        public Dictionary<int, ItemResumoVendaCombustiveisPorAtendente> ItensResumoVendasPorCombustivel { get; set; }

    }

    /// <summary>
    /// One fuel's totals within an attendant's summary: item count, quantity and value.
    /// </summary>
    public class ItemResumoVendaCombustiveisPorAtendente
    {
        public int IdCombustivel { get; set; }
        public string DescricaoCombustivel { get; set; }
        public int QtdeItensAbastecimento { get; set; }
        public double QtdeTotalAbastecimentos { get; set; }
        public double ValorTotalAbastecimentos { get; set; }        
    }

    /// <summary>
    /// Describes one discount or surcharge and the fiscal document it belongs to, identified either
    /// by COO or by document type, name and number.
    /// </summary>
    public class DadosDescontoAcrescimo
    {
        /// <summary>
        /// Número único que identifica o registro fiscal (Cupom)
        /// Nao efetua tratamento para documentos aberto
        /// </summary>
        public int COOCupomFiscal { get; set; }

        /// <summary>
        /// Amount of the discount or surcharge, read together with TipoDescontoAcrescimo.
        /// </summary>
        public double Valor { get; set; }

        public TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }

        /// <summary>
        /// Document type, used together with the name and the 64-bit number below to identify the
        /// document when no COO is used.
        /// </summary>
        public TiposDocumentoFiscal TipoDocumentoFiscal { get; set; }

        /// <summary>
        /// Descrição que identifica o registro fiscal (Nota)
        /// </summary>
        public string NomeTipoDocumentoFiscal { get; set; }

        /// <summary>
        /// Número seqüencial que identifica o registro fiscal
        /// </summary>
        public Int64 NumeroDocumentoFiscal { get; set; }
    }
}
