/*
 * Plain data carriers for the payment flow, with no behaviour of their own. The first holds an
 * informed amount with its payment method, condition and TEF managers, plus references to a Venda,
 * Receita and Quitacao, a flag for whether payment went through, and self-service payment data.
 * The second holds the selected method and condition with the list of active integrated payment
 * services.
 */
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public class EventArgsValorPagamentoInformado
    {
        public double Valor { get; set; }
        public FormaPagamento FormaPagamento { get; set; }
        public CondicaoPagamento CondicaoPagamento { get; set; }
        public GerenciadorTEF GerenciadorTEFVinculadoServicoPagamentoIntegrado { get; set; }

        public Venda Venda { get; set; }
        public Receita Receita { get; set; }
        public Quitacao Quitacao { get; set; }

        public bool PagamentoEfetivado { get; set; }

        public GerenciadorTEF GerenciadorTEFPreSelecionado { get; set; }

        public PagamentoAutoatendimentoEventArgs PagamentoAutoatendimento { get; set; }
    }

    public class DadosPagamentoSelecionado
    {
        public FormaPagamento FormaPagamento { get; set; }
        public CondicaoPagamento CondicaoPagamento { get; set; }

        public System.Collections.Generic.List<GerenciadorTEF> ServicosPagamentoIntegradoAtivos { get; set; }

        public GerenciadorTEF GerenciadorTEFPreSelecionado { get; set; }
    }
}
