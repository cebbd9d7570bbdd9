/*
 * Records a multi-payment operation made of TransacaoCliSiTef results. ConjuntoTransacoesCliSiTef
 * groups them under one operation number and time, and links them to the sale, receipt, settlement
 * or payment-method change they pay for. Each transaction keeps card and network data, amounts,
 * both receipt copies, the data for confirmation and, when used, a list of paid bills and a list
 * of TicketCar products.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ConjuntoTransacoesCliSiTef
    {
        /// <summary>
        /// Starts with an empty list so callers can add transactions without checking for null.
        /// </summary>
        public ConjuntoTransacoesCliSiTef()
        {
            Transacoes = new List<TransacaoCliSiTef>();
        }
        public List<TransacaoCliSiTef> Transacoes { get; set; }
        public int IdentificacaoOperacao { get; set; }
        public DateTime DataHoraOperacao { get; set; }
        public PendenciaTEF Pendencia { get; set; }
        public Venda Venda { get; set; }
        public Receita Receita { get; set; }
        public Quitacao Quitacao { get; set; }
        public TrocaFormasPagamento TrocaFormasPgto { get; set; }
        /// <summary>
        /// Returns the payments of the first owner that is set, checked in the order Venda,
        /// Receita, Quitacao, TrocaFormasPgto; any later owner that is also set is ignored. When
        /// none is set, every call returns a new empty OrderedSet, so anything added to it is not
        /// kept.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<Pagamento> PagamentosOperacaoVinculada
        {
            get
            {
                if (this.Venda != null)
                    return this.Venda.Pagamentos;
                else if (this.Receita != null)
                    return this.Receita.Pagamentos;
                else if (this.Quitacao != null)
                    return this.Quitacao.Pagamentos;
                else if (this.TrocaFormasPgto != null)
                    return this.TrocaFormasPgto.Pagamentos;
                else
                    return new Iesi.Collections.Generic.OrderedSet<Pagamento>();
            }
        }
    }

    public class TransacaoCliSiTef
	{
		public DateTime DataHora { get; set; }
		public int BinCartao { get; set; }
		public string CodigoAutorizacao { get; set; }
		public string NSUSitef { get; set; }
		public string NSUHost { get; set; }
		public int CodigoRede { get; set; }
		public int CodigoBandeira { get; set; }
		public string NomeInstituicao { get; set; }
		public string CodigoEstabelecimento { get; set; }
		public bool CartaoCombustivel { get; set; }
		public int NumeroParcelas { get; set; }
		public TiposPagamentoTEF TipoPagamentoTEF { get; set; }
		public CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }
		public TiposTransacaoCliSiTef TipoTransacao { get; set; }
		public string ComprovanteVia1 { get; set; }
		public string ComprovanteVia2 { get; set; }
		public double Valor { get; set; }
		public double ValorSaque { get; set; }
		public int QuantidadeItens { get; set; }
		public double ValorDesconto { get; set; }
		public string CodigoAutenticacaoCheque { get; set; }
		public TipoOperacaoCorrespondenteBancario TipoOperacaoCorrespondenteBancario { get; set; }
        /// <summary>
        /// Null after construction until a caller assigns a list; one entry per bill, each with its
        /// own Indice.
        /// </summary>
        public IList<TransacaoClisitefCorrespondenteBancario> TransacoesCorrespondenteBancario { get; set; }
        public DateTime DataContabilPagamentoCorrespondenteBancario { get; set; }
        public double ValorTotalTitulosPagosCorrespondenteBancario { get; set; }
        public double ValorTrocoCorrespondenteBancario { get; set; }
        public bool AbriuRelatorioGerencial { get; set; }
        /// <summary>
        /// Also null after construction; filled alongside TransacaoTicketCar.
        /// </summary>
        public IList<ProdutoTicketCarSitef> ListaProdutosTicketCar { get; set; }
        public bool TransacaoTicketCar { get; set; }
        public string DadosParaConfirmacao { get; set; }

    }
}
