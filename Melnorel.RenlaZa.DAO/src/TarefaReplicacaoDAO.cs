/*
 * Looks up the replication task that recorded a given register's insertion, or null if none was
 * recorded.
 */
namespace Melnorel.RenlaZa.DAO {
    using Melnorel.RenlaZa.Data;
    using System.Linq;
    
    public class TarefaReplicacaoDAO : DAO {
        public static TarefaReplicacao RecuperarTarefaReplicacaoPorCaixa(Caixa caixa) {
            TarefaReplicacao tarefaReplicacao = DBManager.Sessao
                .QueryOver<TarefaReplicacao>()
                .Where(t => t.Tabela == "CAIXA" && t.Operacao == "I" && t.ChavePrimaria == caixa.Id.ToString())
                .OrderBy(t => t.Id).Asc
                .Take(1).SingleOrDefault();
            
            return tarefaReplicacao;
        }
    }
}
