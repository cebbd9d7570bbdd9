/*
 * Returns the tax regime in force for the current year, or null when no entry qualifies.
 */
namespace Melnorel.RenlaZa.DAO {
    using Melnorel.RenlaZa.Data;
    using System;
    
    public class GeralDAO : DAO {
        public static RegimeTributario RecuperarRegimeTributarioAtual() {
            return DBManager.Sessao
                .QueryOver<RegimeTributario>()
                .Where(x => x.Ano <= DateTime.Today.Year)
                .OrderBy(x => x.Ano).Desc
                .Take(1).SingleOrDefault();
        }
    }
}
