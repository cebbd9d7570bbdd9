/*
 * Returns only sale Ids in an inclusive Id range, in ascending order and capped at qtdMaximaIDs.
 */
namespace Melnorel.RenlaZa.DAO {
    using Melnorel.RenlaZa.Data;
    using System.Collections.Generic;
    using System.Linq;
    
    public class VendaDAO : DAO {
        public static List<int> RecuperarIDsVendas(int menorIDDesejado, int maiorIDDesejado, int qtdMaximaIDs) {
            return DBManager.Sessao
                .QueryOver<Venda>()
                .Where(v => v.Id >= menorIDDesejado && v.Id <= maiorIDDesejado)
                .Select(v => v.Id)
                .OrderBy(v => v.Id).Asc
                .Take(qtdMaximaIDs)
                .List<int>().ToList();
        }
    }
}
