/*
 * Groups the TransacaoDTEF results of one operation under its number and time, and links them to
 * the sale, receipt, settlement or payment-method change they pay for. PagamentosOperacaoVinculada
 * returns the payments of the first owner set, in the order Venda, Receita, Quitacao,
 * TrocaFormasPgto. When no owner is set it returns a new empty set, and additions to that set are
 * not kept.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{

    public class ConjuntoTransacoesDTEF
    {
        public ConjuntoTransacoesDTEF()
        {
            Transacoes = new List<TransacaoDTEF>();
        }
        public List<TransacaoDTEF> Transacoes { get; set; }
        public int IdentificacaoOperacao { get; set; }
        public DateTime DataHoraOperacao { get; set; }
        public Venda Venda { get; set; }
        public Receita Receita { get; set; }
        public Quitacao Quitacao { get; set; }
        public TrocaFormasPagamento TrocaFormasPgto { get; set; }
        public virtual Iesi.Collections.Generic.ISet<Pagamento> PagamentosOperacaoVinculada 
        {
            get
            {
                if (this.Venda != null)
                    return this.Venda.Pagamentos;
                else if(this.Receita != null)
                    return this.Receita.Pagamentos;
                else if(this.Quitacao != null)
                    return this.Quitacao.Pagamentos;
                else if (this.TrocaFormasPgto != null)
                    return this.TrocaFormasPgto.Pagamentos;
                else
                    return new Iesi.Collections.Generic.OrderedSet<Pagamento>();
            }
        }
    }
}
