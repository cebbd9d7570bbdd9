/*
 * Builds the list behind the entries grid by wrapping each domain object from the given source
 * lists in its own LancamentoGenerico. Each Adicionar method appends to the end, so the row order
 * follows the order in which the methods are called and the order of each source list. A null
 * source list throws when the foreach starts.
 */
#region

using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

#endregion

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Adds nothing to List besides the Adicionar methods, so sorting and removal work as on any
    /// list.
    /// </summary>
    public class ListaLancamentosGenericos : List<LancamentoGenerico>
    {        
        /// <summary>
        /// Each slip becomes an entry whose only reference is FichaPreConta.
        /// </summary>
        public void AdicionarListaFichasPreConta(List<FichaPreConta> fichas)
        {
            foreach (FichaPreConta ficha in fichas)
            {
                Add(new LancamentoGenerico { FichaPreConta = ficha });
            }
        }

        public void AdicionarListaVendas(List<Venda> vendas)
        {
            foreach (Venda venda in vendas)
            {
                Add(new LancamentoGenerico {Venda = venda});
            }
        }

        /// <summary>
        /// Type checks route each movement to its matching property; continue stops at the first
        /// match, and a movement of none of the four types adds no entry.
        /// </summary>
        public void AdicionarListaMovimentosCaixa(List<MovimentoCaixa> movimentosCaixa)
        {
            foreach (MovimentoCaixa movimentoCaixa in movimentosCaixa)
            {
                if (movimentoCaixa is Suprimento)
                {
                    Add(new LancamentoGenerico { Suprimento = movimentoCaixa as Suprimento });
                    continue;
                }

                if (movimentoCaixa is Sangria)
                {
                    Add(new LancamentoGenerico { Sangria = movimentoCaixa as Sangria });
                    continue;
                }

                if (movimentoCaixa is Despesa)
                {
                    Add(new LancamentoGenerico { Despesa = movimentoCaixa as Despesa });
                    continue;
                }

                if (movimentoCaixa is Receita)
                {
                    Add(new LancamentoGenerico { Receita = movimentoCaixa as Receita });
                    continue;
                }
            }
        }

        public void AdicionarListaAfericoes(List<Afericao> afericoes)
        {
            foreach (Afericao afericao in afericoes)
            {
                Add(new LancamentoGenerico { Afericao = afericao });
            }
        }

        public void AdicionarListaHaveres(List<HaverAdiantamento> haveres)
        {
            foreach (HaverAdiantamento haver in haveres)
            {
                Add(new LancamentoGenerico { Haver = haver });
            }
        }

        public void AdicionarListaQuitacoes(List<Quitacao> quitacoes)
        {
            foreach (Quitacao quitacao in quitacoes)
            {
                Add(new LancamentoGenerico { Quitacao = quitacao });
            }
        }

        public void AdicionarListaTrocasFormasPgto(List<TrocaFormasPagamento> trocas)
        {
            foreach (TrocaFormasPagamento troca in trocas)
            {
                Add(new LancamentoGenerico { TrocaFormasPgto = troca });
            }
        }
    }
}
