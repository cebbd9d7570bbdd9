/*
 * Fetches active staff in batches ordered by Id, so paging works by starting each call just after
 * the last Id returned.
 */
namespace Melnorel.RenlaZa.DAO {
    using Melnorel.RenlaZa.Data;
    using System.Collections.Generic;
    using System.Linq;
    
    public class FuncionarioDAO : DAO {
        public static List<Funcionario> RecuperarFuncionariosAtivos(int menorIDDesejado, int qtdMaxima) {
            return DBManager.Sessao
                .QueryOver<Funcionario>()
                .Where(x => x.Id >= menorIDDesejado && x.Ativo)
                .OrderBy(x => x.Id).Asc
                .Take(qtdMaxima)
                .List().ToList();
        }
    }
}
