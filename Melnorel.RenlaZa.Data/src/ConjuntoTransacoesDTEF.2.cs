using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ConjuntoTransacoesDTEF
    {
        public ConjuntoTransacoesDTEF()
        {
            // Starts with an empty list so callers can add transactions without a null check.
            Transacoes = new List<TransacaoDTEF>();
        }

        public List<TransacaoDTEF> Transacoes { get; set; }

        /// <summary>
        /// Permite identificar a operação em que a pendência TEF foi gerada
        /// </summary>
        public int IdentificacaoOperacao { get; set; }

        /// <summary>
        /// Data e hora em que ocorreu a operação, permite ordenação de pendencias TEF pelo id para fusão
        /// </summary>
        public DateTime DataHoraOperacao { get; set; }

        public Venda Venda { get; set; }
        public Receita Receita { get; set; }
        public Quitacao Quitacao { get; set; }

        public TrocaFormasPagamento TrocaFormasPgto { get; set; }

        /// <summary>
        /// Recupera Pagamentos da operação vinculada para se verificar se algum estava pendente.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<Pagamento> PagamentosOperacaoVinculada
        {
            get
            {
                if (this.Venda != null)
                    return Venda.Pagamentos;
                else if (this.Receita != null)
                    return Receita.Pagamentos;
                else if (this.Quitacao != null)
                    return Quitacao.Pagamentos;
                else if (TrocaFormasPgto != null)
                    return TrocaFormasPgto.Pagamentos;
                else
                    return new OrderedSet<Pagamento>();
            }
        }
    }
}
