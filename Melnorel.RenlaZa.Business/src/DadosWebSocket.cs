/*
 * Builds the JSON-shaped message sent over a payment websocket, and the shape of its reply.
 * DadosWebSocket holds the action and a transacao built from the sale, with the QR code set after
 * construction. The transacao constructor copies the sale's net total and ECF start time. It maps
 * every active item (cancelled ones left out) into a Cesta entry: the product's description and
 * ANP code as SKU, and the item's quantity sold and unit price. The lowercase
 * property names are kept as they stand, since they set the message keys.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class DadosWebSocket
    {
        public DadosWebSocket(string Acao, string QrCode, Data.Venda venda)
        {
            acao = Acao;
            this.transacao = new transacao(venda);
            // Set after the transacao constructor, which does not take the QR code.
            this.transacao.qrCode = QrCode;
        }

        private Data.Venda vendaRecuperada { get; set; }

        public string acao { get; set; }
        public string id { get; set; }
        public string plataforma { get; set; }
        public transacao transacao { get; set; }
    }

    public class transacao
    {
        public transacao(Data.Venda venda)
        {
            this.valorTotal = venda.ValorTotalLiquido;
            this.dataHoraRequisicao = venda.DataHoraInicioOperacaoECF;
            this.cesta = venda.Itens.Where(x => x.Situacao == SituacoesItemVenda.Ativo).Select(x => new Cesta
            {
                nome = x.Produto.Descricao,
                produtoSku = x.Produto.CodigoANP,
                quantidade = x.Quantidade,
                valor = x.PrecoUnitario
            }).ToArray();
        }

        public string codigoTerminal { get; set; }

        public string codigoPedido { get; set; }

        public double valorTotal { get; set; }

        public DateTime dataHoraRequisicao { get; set; }

        public string canal { get; set; }

        public string qrCode { get; set; }

        /// <summary>
        /// The only constructor always replaces this default basket with the sale's items.
        /// </summary>
        public Cesta[] cesta { get; set; } = new Cesta[] { new Cesta() };
    }

    public class Cesta
    {
        public string produtoSku { get; set; }
        public string nome { get; set; }
        public double? quantidade{ get; set; }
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
}
