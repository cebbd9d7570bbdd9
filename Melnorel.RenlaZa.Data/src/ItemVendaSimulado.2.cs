using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa um item que será simulado e impresso no DAV-OS.
    /// </summary>
    public class ItemVendaSimulado
    {
        #region Propriedades

        /// <summary>
        /// Obtém ou define o item de venda que foi simulado.
        /// </summary>
        public ItemVenda ItemVenda { get; set; }

        /// <summary>
        /// Obtém ou define o valor rateado do desconto ou acréscimo do item de venda.
        /// </summary>
        public double ValorRateadoDescontoAcrescimoSubtotal { get; set; }

        /// <summary>
        /// Obtém ou define o valor do desconto ou acréscimo do item de venda.
        /// </summary>
        public double ValorDescontoAcrescimo { get; set; }

        /// <summary>
        /// Obtém ou define o tipo do desconto ou acréscimo do item de venda.
        /// </summary>
        public TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }

        /// <summary>
        /// Obtém ou define o valor total do item abatendo o desconto (em caso de acréscimo, o valor é somado), descontado ou acrescido pela operação do caixa.
        /// </summary>
        public double ValorTotal { get; set; }
        #endregion Propriedades

        #region Construtores

        /// <summary>
        /// Construtor do objeto de simulação.
        /// </summary>
        /// <param name="itemVenda">O item da venda que será considerado na simulação.</param>
        public ItemVendaSimulado(ItemVenda itemVenda)
        {
            // The discount and total values are copied, so the simulation can change them without
            // writing to the original item. ItemVenda itself stays the same reference. A null item
            // throws at the first copy below.
            ItemVenda = itemVenda;
            ValorRateadoDescontoAcrescimoSubtotal = itemVenda.ValorRateadoDescontoAcrescimoSubtotal;
            ValorDescontoAcrescimo = itemVenda.ValorDescontoAcrescimo;
            TipoDescontoAcrescimo = itemVenda.TipoDescontoAcrescimo;
            ValorTotal = itemVenda.ValorTotal;
        }

        #endregion Construtores
    }
}
