/*
 * JSON shapes for a websocket exchange. DadosWebSocket takes an action, a QR code and a Venda, and
 * builds a transacao that copies the sale's net total, its operation start time and its active
 * items as Cesta entries. RetornoWebSocket holds the fields of a reply: id, platform, status,
 * event, details and error code.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.UI
{
    #region JSON's API
    public class DadosWebSocket
    {
        public DadosWebSocket(string Acao, string QrCode, Venda venda)
        {
            this.acao = Acao;
            // The object initializer runs after the transacao constructor, so qrCode is set once
            // the total, time and basket are already filled.
            this.transacao = new transacao(venda) { qrCode = QrCode};
        }

        private Venda vendaRecuperada { get; set; }

        public string acao { get; set; }
        /// <summary>
        /// The constructor does not fill id or plataforma, so they stay null until the caller
        /// assigns them.
        /// </summary>
        public string id { get; set; }
        public string plataforma { get; set; }
        public transacao transacao { get; set; }
    }

    public class transacao
    {
        /// <summary>
        /// The only constructor overwrites this one-element default, so for a built transacao the
        /// basket holds exactly the sale's active items and may be empty.
        /// </summary>
        public Cesta[] cesta { get; set; } = { new Cesta() };
        public transacao(Venda venda)
        {
            this.valorTotal = venda.ValorTotalLiquido;
            this.dataHoraRequisicao = venda.DataHoraInicioOperacaoECF;
            // Each active item (cancelled ones left out) becomes a basket entry that takes its name
            // and SKU from the product, and the quantity sold and unit price from the sale line.
            this.cesta = venda.Itens.Where(x => x.Situacao == SituacoesItemVenda.Ativo).Select(x => new Cesta { nome = x.Produto.Descricao, produtoSku = x.Produto.CodigoANP, quantidade = x.Quantidade, valor = x.PrecoUnitario }).ToArray();
        }
        /// <summary>
        /// The constructor does not set codigoTerminal, codigoPedido or canal.
        /// </summary>
        public string codigoTerminal { get; set; }
        public string codigoPedido { get; set; }
        public double valorTotal { get; set; }
        public DateTime dataHoraRequisicao { get; set; }
        public string canal { get; set; }
        public string qrCode { get; set; }
    }

    public class Cesta
    {
        public string produtoSku { get; set; }
        public string nome { get; set; }
        /// <summary>
        /// Both are nullable, so a Cesta that is left unfilled carries no quantity or value rather
        /// than zero.
        /// </summary>
        public double? quantidade { get; set; }
        public double? valor { get; set; }
    }

    public class RetornoWebSocket
    {
        public Guid id { get; set; }
        public string plataforma { get; set; }
        public string status { get; set; }
        public string evento { get; set; }
        public string detalhes { get; set; }
        public string codigoErro { get; set; }
    }
    #endregion
}
