/*
 * Groups the TransacaoAuttar results of one operation under its number and time, and links them to
 * the sale, receipt, settlement or payment-method change they pay for.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ConjuntoTransacoesAuttar
    {
        public ConjuntoTransacoesAuttar()
        {
            Transacoes = new List<TransacaoAuttar>();
        }
        public List<TransacaoAuttar> Transacoes { get; set; }
        public int IdentificacaoOperacao { get; set; }
        public DateTime DataHoraOperacao { get; set; }
        public Venda Venda { get; set; }
        public Receita Receita { get; set; }
        public Quitacao Quitacao { get; set; }
        public TrocaFormasPagamento TrocaFormasPgto { get; set; }
        /// <summary>
        /// The first owner that is set wins, checked in the order Venda, Receita, Quitacao,
        /// TrocaFormasPgto. With none set, each call returns a new empty set, and additions to it
        /// are not kept.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<Pagamento> PagamentosOperacaoVinculada
        {
            get
            {
                if (Venda != null)
                    return Venda.Pagamentos;
                else if(Receita != null)
                    return Receita.Pagamentos;
                else if(Quitacao != null)
                    return Quitacao.Pagamentos;
                else if (this.TrocaFormasPgto != null)
                    return this.TrocaFormasPgto.Pagamentos;
                else
                    return new Iesi.Collections.Generic.OrderedSet<Pagamento>();
            }
        }
    }
}
