/*
 * Fetches sellable products, meaning active with sale allowed, in Id-ordered batches of at most
 * qtdMaxima, starting at menorIDDesejado.
 */
namespace Melnorel.RenlaZa.DAO {
    using Melnorel.RenlaZa.Data;
    using System.Collections.Generic;
    using System.Linq;
    
    public class ProdutoDAO : DAO {
        public static List<Produto> RecuperarProdutosVendaveis(int menorIDDesejado, int qtdMaxima) {
            return DBManager.Sessao
                .QueryOver<Produto>()
                .Where(x => x.Id >= menorIDDesejado && x.Ativo && x.PermitirVenda)
                .OrderBy(x => x.Id).Asc
                .Take(qtdMaxima)
                .List().ToList();
        }
    }
}
