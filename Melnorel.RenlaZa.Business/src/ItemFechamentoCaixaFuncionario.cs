/*
 * Builds the cash-closing items for one employee and saves or clears them. For each employee there
 * is one new item per fixed payment form and one credit-card item per registered card. Each new
 * item is replaced by the employee's previously stored item when the payment form and the card
 * match. Saving writes only the items marked editable, in one batch through DAO. A separate step
 * queues delete commands for every stored item, for the caller to run.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.Linq;
namespace Melnorel.RenlaZa.Business
{
    public class ItemFechamentoCaixaFuncionario
    {
        #region Métodos Públicos

        /// <summary>
        /// Only items with ValorEditavel set are sent to DAO. Others are skipped silently. A null
        /// list throws at the foreach.
        /// </summary>
        public static void SalvarItensFechamentoCaixaFuncionario(List<Data.ItemFechamentoCaixaFuncionario> oListaItens)
        {
            var comandos = new List<object>();

            foreach (var item in oListaItens)
            {
                if (item.ValorEditavel)
                {
                    comandos.Add(item);
                }
            }
            // With an empty list or no editable items, DAO is never called.
            if (comandos.Count > 0)
            {
                DAO.SalvarListaObjetos(comandos);
            }
        }

        /// <summary>
        /// Loads the stored items of every employee, not just one, so the delete step clears them
        /// all.
        /// </summary>
        private static List<Data.ItemFechamentoCaixaFuncionario> recuperarTodosItensFechamentoCaixaFuncionario()
        {
            return (DAO.Query<Data.ItemFechamentoCaixaFuncionario>(Sistema.Sessao)).ToList();
        }

        /// <summary>
        /// The result has the same order and count as the new list. A stored item that matches no
        /// new item is dropped from the result, for example one for a card that is no longer
        /// listed.
        /// </summary>
        public static List<Data.ItemFechamentoCaixaFuncionario> RecuperarItensFechamentoCaixaFuncionario(Data.Funcionario funcionario, double valorNotaPrazoCalculado, double valorCartaFreteCalculado)
        {
            var listaItensNovos = obterListaItensFechamentoCaixaFuncionario(valorNotaPrazoCalculado, valorCartaFreteCalculado, funcionario);
            var listaItensAnteriores = recuperarItensFechamentoCaixaFuncionarioDigitadosAnteriormente(funcionario);

            var listaItensRetorno = new List<Data.ItemFechamentoCaixaFuncionario>();

            // With nothing stored, the new items go back as they are, carrying the calculated
            // NotaPrazo and CartaFrete values.
            if (Util.IsNullOrEmpty(listaItensAnteriores))
            {
                listaItensRetorno.AddRange(listaItensNovos);
                return listaItensRetorno;
            }

            foreach (var itemNovo in listaItensNovos)
            {
                // Items match on the same form plus one of two cases: both lack a card (null or Id
                // <= 0), or both have cards with the same Id. Example: a stored CartaoCredito item
                // for card 3 matches the new item for card 3. A stored Dinheiro item matches by
                // form alone. If several match, the first is taken.
                var itemAnterior = listaItensAnteriores.FirstOrDefault(i =>
                    i.FormaPagamentoFechamentoCaixa == itemNovo.FormaPagamentoFechamentoCaixa && ((i.Cartao == null || i.Cartao.Id <= 0) && (itemNovo.Cartao == null || itemNovo.Cartao.Id <= 0)
                                                                                                   ||
                                                                                                   (i.Cartao != null && itemNovo.Cartao != null &&
                                                                                                   i.Cartao.Id == itemNovo.Cartao.Id)));

                if (itemAnterior != null)
                {
                    // The whole stored item is used, so its saved Valor replaces the freshly
                    // calculated value.
                    listaItensRetorno.Add(itemAnterior);
                }
                else
                {
                    listaItensRetorno.Add(itemNovo);
                }
            }           

            return listaItensRetorno;
        }

        private static List<Data.ItemFechamentoCaixaFuncionario> recuperarItensFechamentoCaixaFuncionarioDigitadosAnteriormente(Data.Funcionario funcionario)
        {
            // The query keeps items whose Funcionario equals the given employee, and the loaded
            // list is passed through UnproxyTreeList.
            return DAO.UnproxyTreeList(DAO.Query<Data.ItemFechamentoCaixaFuncionario>(Sistema.Sessao).
                                       Where(T => T.Funcionario == funcionario).ToList());

        }

        /// <summary>
        /// Items come in this order: Dinheiro, Cheques, CartaoDebito, NotaPrazo, CartaFrete,
        /// Outros, then one CartaoCredito item per card by ascending Id. Only NotaPrazo (from
        /// valorNotaFiscalCalculado) and CartaFrete get a Valor; the rest keep the default.
        /// </summary>
        private static List<Data.ItemFechamentoCaixaFuncionario> obterListaItensFechamentoCaixaFuncionario(double valorNotaFiscalCalculado, double valorCartaFreteCalculado, Data.Funcionario funcionario)
        {
            var oListaItens = new List<Data.ItemFechamentoCaixaFuncionario>();

            var oItemFechamentoCaixaFuncionario = new Data.ItemFechamentoCaixaFuncionario
            {
                FormaPagamentoFechamentoCaixa = FormasPagamentoFechamentoCaixa.Dinheiro,
                Funcionario = funcionario
            };
            oListaItens.Add(oItemFechamentoCaixaFuncionario);

            oItemFechamentoCaixaFuncionario = new Data.ItemFechamentoCaixaFuncionario
            {
                FormaPagamentoFechamentoCaixa = FormasPagamentoFechamentoCaixa.Cheques,
                Funcionario = funcionario
            };
            oListaItens.Add(oItemFechamentoCaixaFuncionario);

            oItemFechamentoCaixaFuncionario = new Data.ItemFechamentoCaixaFuncionario
            {
                FormaPagamentoFechamentoCaixa = FormasPagamentoFechamentoCaixa.CartaoDebito,
                Funcionario = funcionario
            };
            oListaItens.Add(oItemFechamentoCaixaFuncionario);

            oItemFechamentoCaixaFuncionario = new Data.ItemFechamentoCaixaFuncionario
            {
                FormaPagamentoFechamentoCaixa = FormasPagamentoFechamentoCaixa.NotaPrazo,
                Valor = valorNotaFiscalCalculado,
                Funcionario = funcionario
            };
            oListaItens.Add(oItemFechamentoCaixaFuncionario);

            oItemFechamentoCaixaFuncionario = new Data.ItemFechamentoCaixaFuncionario
            {
                FormaPagamentoFechamentoCaixa = FormasPagamentoFechamentoCaixa.CartaFrete,
                Valor = valorCartaFreteCalculado,
                Funcionario = funcionario
            };
            oListaItens.Add(oItemFechamentoCaixaFuncionario);

            oItemFechamentoCaixaFuncionario = new Data.ItemFechamentoCaixaFuncionario
                {
                    FormaPagamentoFechamentoCaixa = FormasPagamentoFechamentoCaixa.Outros,
                    Funcionario = funcionario
                };
            oListaItens.Add(oItemFechamentoCaixaFuncionario);

            var cartoes = Cartao.RecuperarListaCartoes(false, false);

            // With no cards, or a null list, only the six fixed items are returned.
            if (!Util.IsNullOrEmpty(cartoes))
            {
                FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCredito);

                //Cartões
                foreach (var cartao in cartoes.OrderBy(c => c.Id))
                {
                    oListaItens.Add(
                        new Data.ItemFechamentoCaixaFuncionario
                            {
                                Cartao = cartao,
                                FormaPagamentoFechamentoCaixa = FormasPagamentoFechamentoCaixa.CartaoCredito,
                                Funcionario = funcionario
                            });
                }
            }

            return oListaItens;
        }

        #endregion

        #region Outros Métodos

        /// <summary>
        /// Appends one Excluir command for every stored item to the caller's list and executes
        /// nothing. The parameter is ref so that a list created here for a null argument reaches
        /// the caller.
        /// </summary>
        public static void PrepararExclusaoValoresSalvos(ref List<ComandoBD> comandos)
        {
            if (comandos == null)
            {
                comandos = new List<ComandoBD>();
            }

            foreach (var oItemFechamentoCaixaFuncionario in recuperarTodosItensFechamentoCaixaFuncionario())
            {
                comandos.Add(new ComandoBD{Objeto = oItemFechamentoCaixaFuncionario, TipoComando = TipoComandoBD.Excluir});
            }
        }

        #endregion
    }
}
