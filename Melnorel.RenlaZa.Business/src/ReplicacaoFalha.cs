/*
 * Keeps the table of data-replication failures: queries that find failures by sale, task, table
 * key or direction, and operations that record, update, resolve and count them. A failure is
 * written once by RegistrarFalha, rewritten by AtualizarFalhaRegistrada when it recurs, and marked
 * resolved by RegistrarFalhaResolvida, which also advances IdUltimaFalhaResolvida on the shared
 * ReplicacaoStatus. Deadlock failures follow their own path: RegistrarFalhasDeadlockPFWin inserts
 * placeholder rows with table name DEADLOCK or flags existing ones, PreencherDadosTarefasFalhas
 * later copies in their real table, key and operation, and DescartarFalhasDeadlockPFWin resolves
 * placeholders no longer needed. RecuperarIdsTarefasReplicacaoComFalhas splits pending task Ids
 * into common, unknown-deadlock and known-deadlock groups along that same DEADLOCK marker. The
 * batch methods flush every 50 commands through DAO.ExecutarComandosTransacionados, so each batch
 * is executed on its own.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.DAO;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de regras de negócios da entidade <see cref="ReplicacaoFalha"/>.
    /// </summary>
    public class ReplicacaoFalha
    {
        /// <summary>
        /// Recupera as entidades de falhas de replicação de uma venda pelo <see cref="Venda.Id"/>.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="idVenda">O Id da venda.</param>
        /// <returns>As falhas de replicação.</returns>
        public static List<Data.ReplicacaoFalha> RecuperarFalhasReplicacaoVenda(ISession sessao, int idVenda)
        {
            // Matches only by table name VENDA and the numeric key, so resolved and unresolved
            // failures of both directions are returned alike.
            ICriteria criteria = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                .Add(Restrictions.Eq("NomeTabela", "VENDA"))
                .Add(Restrictions.Eq("ChavePrimariaNumerica", idVenda));

            IList<Data.ReplicacaoFalha> lista = criteria.List<Data.ReplicacaoFalha>();
            // A null result becomes an empty list so callers can enumerate without a check; ToList
            // builds a new List<T> from the NHibernate list.
            if (lista == null)
                return new List<Data.ReplicacaoFalha>();

            return lista.ToList();
        }

        /// <summary>
        /// Registra uma falha de replicação como resolvida no banco de dados.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="sentidoReplicacao">O sentido de replicação.</param>
        /// <param name="idTarefaReplicacao">O Id da tarefa de replicação.</param>
        /// <param name="replicacaoStatus">Os dados da situação da última replicação do sentido executada.</param>
        public static void RegistrarFalhaResolvida(ISession sessao, SentidosReplicacao sentidoReplicacao, int idTarefaReplicacao, Data.ReplicacaoStatus replicacaoStatus)
        {
            // Recupera a tarefa de replicação com falha, de acordo com os parâmetros
            Data.ReplicacaoFalha replicacaoFalha = RecuperarFalhaNaoResolvida(sessao, sentidoReplicacao, idTarefaReplicacao);
            // No unresolved failure for this direction and task means there is nothing to resolve,
            // and replicacaoStatus is then left untouched.
            if (replicacaoFalha == null)
                return;

            // Registra a tarefa como resolvida e salva no banco de dados
            replicacaoFalha.Resolvida = true;
            // Both objects are changed in memory first; nothing reaches the database until the
            // save below.
            replicacaoFalha.DataHoraResolucao = DateTime.Now;

            // Atualiza o último Id de falha de replicação resolvida
            replicacaoStatus.IdUltimaFalhaResolvida = replicacaoFalha.Id;

            // The failure and the status are saved in one DAO.SalvarListaObjetos call, so the
            // resolution and the new IdUltimaFalhaResolvida are written together; replicacaoStatus
            // must not be null once a failure is found, since it is dereferenced above.
            List<object> listaObjetos = new List<object>();
            listaObjetos.Add(replicacaoFalha);
            listaObjetos.Add(replicacaoStatus);

            DAO.SalvarListaObjetos(sessao, listaObjetos);
        }

        /// <summary>
        /// Recupera, de acordo com os parâmetros fornecidos, o item que registra uma falha de replicação no banco de dados.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="sentidoReplicacao">O sentido de replicação.</param>
        /// <param name="idTarefaReplicacao">O Id da tarefa de replicação.</param>
        /// <returns>Os dados da falha de replicação.</returns>
        public static Data.ReplicacaoFalha RecuperarFalhaNaoResolvida(ISession sessao, SentidosReplicacao sentidoReplicacao, int idTarefaReplicacao)
        {
            // All three conditions must match; SetMaxResults(1) keeps UniqueResult from throwing
            // when several unresolved rows share the task Id, and with no ordering, which of them
            // is returned is not fixed.
            ICriteria criteria = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao))
                .Add(Restrictions.Eq("this.IdTarefaReplicacao", idTarefaReplicacao))
                .Add(Restrictions.Eq("this.Resolvida", false))
                .SetMaxResults(1);

            // Returns null when no row matches, which RegistrarFalhaResolvida treats as nothing to
            // do.
            return criteria.UniqueResult<Data.ReplicacaoFalha>();
        }

        /// <summary>
        /// Recupera, de acordo com os parâmetros fornecidos, os itens que registram falhas de replicação não resolvidas no banco de dados.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="sentidoReplicacao">O sentido de replicação.</param>
        /// <param name="idsTarefasReplicacao">Os Ids das tarefas a serem consideradas.</param>
        /// <returns>Os dados das falhas de replicação.</returns>
        public static List<Data.ReplicacaoFalha> RecuperarFalhasNaoResolvidas(ISession sessao, SentidosReplicacao sentidoReplicacao, List<int> idsTarefasReplicacao)
        {
            // Same filter as RecuperarFalhaNaoResolvida but over a set of task Ids and with no row
            // limit, so every unresolved row of each listed task is returned.
            ICriteria criteria = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                .Add(Restrictions.Eq("this.Resolvida", false))
                .Add(Restrictions.In("this.IdTarefaReplicacao", idsTarefasReplicacao))
                .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao));

            // A null result is mapped to an empty list, as in the other list queries.
            IList<Data.ReplicacaoFalha> lista = criteria.List<Data.ReplicacaoFalha>();
            if (lista == null)
                return new List<Data.ReplicacaoFalha>();

            return lista.ToList();
        }

        /// <summary>
        /// Recupera, de acordo com os parâmetros fornecidos, os itens que registram falhas de replicação não resolvidas no banco de dados.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="sentidoReplicacao">O sentido de replicação.</param>
        /// <param name="nomeTabela">O nome da tabela.</param>
        /// <param name="chavePrimaria">A chave primária da tabela.</param>
        /// <returns>Os dados das falhas de replicação.</returns>
        public static List<Data.ReplicacaoFalha> RecuperarFalhasNaoResolvidasItemEspecifico(ISession sessao, SentidosReplicacao sentidoReplicacao, string nomeTabela, string chavePrimaria)
        {
            // Looks up by the textual ChavePrimaria, not ChavePrimariaNumerica, so composite keys
            // joined with '|' in RegistrarFalha can be matched too.
            ICriteria criteria = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                .Add(Restrictions.Eq("this.Resolvida", false))
                .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao))
                .Add(Restrictions.Eq("this.NomeTabela", nomeTabela))
                .Add(Restrictions.Eq("this.ChavePrimaria", chavePrimaria));

            IList<Data.ReplicacaoFalha> lista = criteria.List<Data.ReplicacaoFalha>();
            if (lista == null)
                return new List<Data.ReplicacaoFalha>();

            return lista.ToList();
        }

        /// <summary>
        /// Recupera todas as falhas de replicação não resolvidas
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate</param>
        /// <returns>Os dados das falha de replicação</returns>
        public static List<Data.ReplicacaoFalha> RecuperarTodasFalhasNaoResolvidas(ISession sessao)
        {
            // A quantity of 0 means no limit in the overload below.
            return RecuperarTodasFalhasNaoResolvidas(sessao, 0);
        }

        /// <summary>
        /// Recupera todas as falhas de replicação não resolvidas
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate</param>
        /// <param name="quantidade">A quantidade máxima de falhas a recuperar (0 para todas).</param>
        /// <returns>Os dados das falha de replicação</returns>
        public static List<Data.ReplicacaoFalha> RecuperarTodasFalhasNaoResolvidas(ISession sessao, int quantidade)
        {
            ICriteria criteria = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                .Add(Restrictions.Eq("this.Resolvida", false));

            // Zero or a negative value leaves the query unlimited.
            if (quantidade > 0)
            {
                criteria.SetMaxResults(quantidade);
            }

            // Order(..., true) is ascending, so the oldest inclusions come first and, when a limit
            // applies, the oldest ones are kept. Example: quantidade 10 with 25 pending returns
            // the 10 earliest by DataHoraInclusao.
            criteria.AddOrder(new Order("DataHoraInclusao", true));
            // Converte para uma lista que depois pode ser manipulada
            return criteria.List<Data.ReplicacaoFalha>().ToList();
        }

        /// <summary>
        /// Recupera todos os Ids das falhas de replicação não resolvidas e que já existem no banco de dados, agrupados por sentido de replicação.
        /// (Para acelerar o processo, são usados os projections do NHibernate, que permitem recuperar somente os campos necessários sem carregar o objeto completo,
        /// o que ajuda nos casos em que a tabela tem muitos registros).
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="sentidoReplicacao">O sentido de replicação.</param>
        /// <param name="qtdMaximaFalhasARecuperar">A quantidade máxima de falhas que se deseja recuperar na consulta (em situações que existe a preocupação de várias falhas de replicação antigas que não são resolvidas, e que não compensa ficar esperando porque dificulta a busca de novas falhas que ocorreram em momento posterior).
        /// A consulta por padrão é ordenada pelo ID, então os itens mais antigos são os primeiros a aparecer.</param>
        /// <param name="idsTarefasFalhasComuns">Se a falha de replicação não for do tipo deadlock, o collection retornado é do tipo <see cref="List{Int32}"/>.</param>
        /// <param name="idsTarefasFalhasDeadlockTarefaDesconhecida">Se a falha for de um erro de deadlock que ocorreu em tempo de execução, salva as falhas de replicação do tipo deadlock em que não se sabe o erro que deu origem ao problema (i.e., <see cref="ReplicacaoFalha.NomeTabela"/> == "DEADLOCK"). O collection retornado é do tipo <see cref="List{Int32}"/>.</param>
        /// <param name="idsTarefasFalhasDeadlockTarefaConhecida">Se a falha de replicação do tipo deadlock for resolvida no PF e o CF precisar conferir se falhas de deadlock anteriores foram resolvidas, salva as falhas de replicação do tipo deadlock em que se conhece o erro que deu origem ao deadlock (i.e., <see cref="ReplicacaoFalha.NomeTabela"/> != "DEADLOCK"). O collection retornado é do tipo <see cref="List{Int32}"/>.</param>
        public static void RecuperarIdsTarefasReplicacaoComFalhas(ISession sessao, SentidosReplicacao sentidoReplicacao, int qtdMaximaFalhasARecuperar, out List<int> idsTarefasFalhasComuns, out List<int> idsTarefasFalhasDeadlockTarefaDesconhecida, out List<int> idsTarefasFalhasDeadlockTarefaConhecida)
        {
            // Only six columns are projected, and AliasToBeanResultTransformer fills each
            // ReplicacaoFalha from them, so every other property of the returned objects stays at
            // its default.
            ICriteria criteria = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                .SetProjection(
                    Extensions.SetAlias("this.Id"),
                    Extensions.SetAlias("this.IdTarefaReplicacao"),
                    Extensions.SetAlias("this.NomeTabela"),
                    Extensions.SetAlias("this.SentidoReplicacaoNumerico"),
                    Extensions.SetAlias("this.Resolvida"),
                    Extensions.SetAlias("this.ErroDeadlock"))
                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.ReplicacaoFalha)));

            // Restricts to pending failures of the requested direction only; resolved rows never
            // reach the split below.
            criteria
                .Add(Restrictions.Eq("this.Resolvida", false))
                .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao));

            // Ascending Id order is applied before the limit, so qtdMaximaFalhasARecuperar keeps
            // the oldest failures and drops newer ones.
            criteria.AddOrder(new Order("this.Id", true));

            if (qtdMaximaFalhasARecuperar > 0)
                criteria.SetMaxResults(qtdMaximaFalhasARecuperar);

            IList<Data.ReplicacaoFalha> lista = criteria.List<Data.ReplicacaoFalha>();

            // All three outputs stay null, not empty, when nothing is pending; callers must check
            // for null before use.
            idsTarefasFalhasComuns = null;
            idsTarefasFalhasDeadlockTarefaDesconhecida = null;
            idsTarefasFalhasDeadlockTarefaConhecida = null;

            if (Util.IsNullOrEmpty(lista))
                return;

            // The three filters split the rows without overlap: not deadlock, deadlock with the
            // DEADLOCK placeholder table, and deadlock with a real table. Example: rows (Id 5,
            // task 40, no deadlock), (Id 7, task 41, DEADLOCK) and (Id 9, task 42, VENDA,
            // deadlock) give [40], [41] and [42].
            idsTarefasFalhasComuns = lista
                .Where(t => !t.ErroDeadlock)
                .OrderBy(t => t.Id)
                .Select(f => f.IdTarefaReplicacao)
                .ToList();

            // A task Id can appear more than once in a list when that task has several unresolved
            // rows, since no distinct is applied.
            idsTarefasFalhasDeadlockTarefaDesconhecida = lista
                .Where(t => t.ErroDeadlock && t.NomeTabela == "DEADLOCK")
                .OrderBy(t => t.Id)
                .Select(f => f.IdTarefaReplicacao)
                .ToList();

            idsTarefasFalhasDeadlockTarefaConhecida = lista
                .Where(t => t.ErroDeadlock && t.NomeTabela != "DEADLOCK")
                .OrderBy(t => t.Id)
                .Select(f => f.IdTarefaReplicacao)
                .ToList();
        }

        /// <summary>
        /// Atualiza a mensagem de erro de uma falha de replicação não resolvida quando a mesma atinge o sistema mais de uma vez.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="falha">O objeto que representa a falha de replicação que já está registrada no sistema.</param>
        /// <param name="novaMensagemErro">A nova mensagem de erro.</param>
        public static void AtualizarFalhaRegistrada(ISession sessao, Data.ReplicacaoFalha falha, string novaMensagemErro)
        {
            // The row is changed and saved in place; DataHoraInclusao is kept, so the time of the
            // first occurrence survives repeated failures.
            falha.MensagemErro = novaMensagemErro;
            falha.DataHoraUltimaAtualizacao = DateTime.Now;
            DAO.Salvar(sessao, falha);

            // PFparaCF is logged as C->R and every other direction as R->C, the same labels
            // RegistrarFalha uses.
            Util.GerarLog(TiposLog.Replicacao, String.Format
                ("ERRO: Falha de replicação no sentido {0}, na tabela {1}, na tarefa de replicação com ID {2}. Descrição do erro (atualizada): {3}",
                falha.SentidoReplicacao == SentidosReplicacao.PFparaCF ? "C->R" : "R->C",
                falha.NomeTabela,
                falha.IdTarefaReplicacao,
                novaMensagemErro));
        }

        /// <summary>
        /// Registra, no banco de dados e no armazenamento local de eventos, uma falha ocorrida durante a replicação.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="sentidoReplicacao">O sentido de replicação da falha.</param>
        /// <param name="idTarefaReplicacao">O Id da tarefa de replicação.</param>
        /// <param name="nomeTabela">O nome da tabela em que o erro ocorreu.</param>
        /// <param name="chavePrimaria">A chave primária da tabela que está sendo atualizada.</param>
        /// <param name="operacao">O tipo de operação em que o erro ocorreu.</param>
        /// <param name="descricaoErro">A descrição do erro.</param>
        public static void RegistrarFalha(ISession sessao, SentidosReplicacao sentidoReplicacao, int idTarefaReplicacao, string nomeTabela, string chavePrimaria, String operacao, string descricaoErro)
        {
            // Registra o erro no banco de dados
            Data.ReplicacaoFalha replicacaoFalha = new Data.ReplicacaoFalha();
            // Inclusion and last-update times start equal, so a row never touched by
            // AtualizarFalhaRegistrada shows the same two values.
            replicacaoFalha.DataHoraInclusao = DateTime.Now;
            replicacaoFalha.DataHoraUltimaAtualizacao = replicacaoFalha.DataHoraInclusao;
            replicacaoFalha.SentidoReplicacao = sentidoReplicacao;
            replicacaoFalha.Resolvida = false;
            replicacaoFalha.OperacaoReplicacao = operacao;
            replicacaoFalha.IdTarefaReplicacao = idTarefaReplicacao;
            replicacaoFalha.NomeTabela = nomeTabela;
            replicacaoFalha.ChavePrimaria = chavePrimaria;
            // A key without '|' is a single value and is also stored numerically, which lets
            // RecuperarFalhasReplicacaoVenda find it; a key with '|' keeps only the text form.
            // chavePrimaria must not be null, as IndexOf is called on it.
            if (chavePrimaria.IndexOf('|') < 0)
                replicacaoFalha.ChavePrimariaNumerica = Util.ToInt32(chavePrimaria);

            // The stored message goes through Util.SubstringEx with a limit of 500, while the log
            // and the event below receive descricaoErro unchanged.
            replicacaoFalha.MensagemErro = Util.SubstringEx(descricaoErro, 500);
            // The save comes before logging, so if it throws, neither the log entry nor the system
            // event is written.
            DAO.Salvar(sessao, replicacaoFalha);

            // Registra o erro no armazenamento de log
            Util.GerarLog(TiposLog.Replicacao, String.Format
                ("ERRO: Falha de replicação no sentido {0}, na tabela {1}, na tarefa de replicação com ID {2}. Descrição do erro: {3}",
                sentidoReplicacao == SentidosReplicacao.PFparaCF ? "C->R" : "R->C",
                nomeTabela,
                idTarefaReplicacao,
                descricaoErro));

            // Registra o erro como um evento do sistema
            Sistema.RegistrarEvento(TipoRegistroEvento.Erro, String.Format("{0} ({1}) -> FALHA DE REPLICAÇÃO (SENTIDO {2}) - ERRO: {3}",
                nomeTabela, chavePrimaria, sentidoReplicacao == SentidosReplicacao.PFparaCF ? "C->R" : "R->C", descricaoErro));
        }

        /// <summary>
        /// Obtém a quantidade total de falhas de replicação não resolvidas registradas no banco de dados.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <returns>A quantidade de falhas de replicação.</returns>
        public static int ObterQuantidadeTotalFalhasNaoResolvidas(ISession sessao)
        {
            // By default deadlock failures are counted too.
            return ObterQuantidadeTotalFalhasNaoResolvidas(sessao, false);
        }

        /// <summary>
        /// Obtém a quantidade total de falhas de replicação não resolvidas registradas no banco de dados.
        /// </summary>
        /// <param name="sessao">A sessão do NHibernate.</param>
        /// <param name="ignorarFalhasDeadlock">Indica se a consulta garante que erros de replicação de Deadlock serão ignorados.</param>
        /// <returns>A quantidade de falhas de replicação.</returns>
        public static int ObterQuantidadeTotalFalhasNaoResolvidas(ISession sessao, bool ignorarFalhasDeadlock)
        {
            // A Count projection on Id returns a single number instead of loading rows.
            ICriteria criteria = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                .SetProjection(Projections.Count("this.Id"))
                .Add(Restrictions.Eq("this.Resolvida", false));

            if (ignorarFalhasDeadlock)
            {
                // A null ErroDeadlock is treated as not deadlock, so rows written without the flag
                // still count when deadlocks are ignored.
                criteria.Add(
                    Restrictions.Or(
                        Restrictions.IsNull("ErroDeadlock"),
                        Restrictions.Eq("ErroDeadlock", false)
                        )
                    );
            }

            int total = criteria.UniqueResult<int>();
            return total;
        }

        /// <summary>
        /// Registra as tarefas que geraram falha de deadlock no PF.
        /// </summary>
        /// <param name="sessao">A sessão do banco de dados.</param>
        /// <param name="replicacaoStatus">Os dados da situação da última replicação do sentido executada.</param>
        /// <param name="idsItensFalha">Os Ids das tarefas que geraram falha de deadlock.</param>
        public static void RegistrarFalhasDeadlockPFWin(ISession sessao, Data.ReplicacaoStatus replicacaoStatus, List<int> idsItensFalha)
        {
            // Any exception, including one from a null idsItensFalha, is caught and only logged;
            // batches already executed before the error are not undone here.
            try
            {
                List<ComandoBD> comandosRegistro = new List<ComandoBD>();
                // Sorting reorders the caller's list in place and makes idItem ascending, so at
                // each flush the current idItem is the largest Id handled so far and
                // UltimoIdReplicadoOrigemPF only moves forward.
                idsItensFalha.Sort();

                foreach (int idItem in idsItensFalha)
                {
                    // Looks for one unresolved row with numeric direction 2 for this task; Take(1)
                    // keeps SingleOrDefault from failing on duplicates.
                    Data.ReplicacaoFalha replicacaoFalha = sessao
                        .QueryOver<Data.ReplicacaoFalha>().Where(r => r.IdTarefaReplicacao == idItem && !r.Resolvida && r.SentidoReplicacaoNumerico == 2).Take(1).SingleOrDefault();

                    // An existing row is only flagged as deadlock and its message replaced; its
                    // table name, key and operation are kept.
                    if (replicacaoFalha != null)
                    {
                        replicacaoFalha.DataHoraUltimaAtualizacao = DateTime.Now;
                        replicacaoFalha.MensagemErro = "Deadlock - conflito de concorrência de acesso ao item de replicação";
                        replicacaoFalha.ErroDeadlock = true;
                        comandosRegistro.Add(new ComandoBD(replicacaoFalha, TipoComandoBD.Update));
                    }
                    else
                    {
                        // With no row yet, a placeholder is inserted with table name DEADLOCK and
                        // no key or operation; PreencherDadosTarefasFalhas fills these later, and
                        // RecuperarIdsTarefasReplicacaoComFalhas reports such rows as unknown-task
                        // deadlocks.
                        replicacaoFalha = new Data.ReplicacaoFalha();
                        replicacaoFalha.DataHoraInclusao = DateTime.Now;
                        replicacaoFalha.DataHoraUltimaAtualizacao = replicacaoFalha.DataHoraInclusao;
                        replicacaoFalha.SentidoReplicacao = Data.Enum.SentidosReplicacao.CFparaPF;
                        replicacaoFalha.Resolvida = false;
                        replicacaoFalha.IdTarefaReplicacao = idItem;
                        replicacaoFalha.NomeTabela = "DEADLOCK";
                        replicacaoFalha.MensagemErro = "Deadlock - conflito de concorrência de acesso ao item de replicação";
                        replicacaoFalha.ErroDeadlock = true;
                        comandosRegistro.Add(new ComandoBD(replicacaoFalha, TipoComandoBD.Insert));
                    }

                    // Every 50 commands a batch is executed, with the status update appended when
                    // needed. Example: 120 Ids flush after the 50th and 100th items, and the
                    // remaining 20 go in the final block.
                    if (comandosRegistro.Count >= 50)
                    {
                        // The status is raised only when it is behind, so a call with lower Ids
                        // never moves it back.
                        if (replicacaoStatus != null && replicacaoStatus.UltimoIdReplicadoOrigemPF < idItem)
                        {
                            replicacaoStatus.UltimoIdReplicadoOrigemPF = idItem;
                            comandosRegistro.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Update));
                        }
                        DAO.ExecutarComandosTransacionados(comandosRegistro, sessao);
                        comandosRegistro.Clear();
                    }
                }

                if (comandosRegistro.Count > 0)
                {
                    // After the sort, idsItensFalha.Max() equals the last Id, so the final batch
                    // brings the status up to the highest Id of the whole call.
                    if (replicacaoStatus != null && replicacaoStatus.UltimoIdReplicadoOrigemPF < idsItensFalha.Max())
                    {
                        replicacaoStatus.UltimoIdReplicadoOrigemPF = idsItensFalha.Max();
                        comandosRegistro.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Update));
                    }
                    DAO.ExecutarComandosTransacionados(comandosRegistro, sessao);
                }
            }
            catch (Exception)
            {
                // The logged text holds the item count (0 for a null list) and each field of
                // replicacaoStatus when present; the exception's own message is not included.
                String mensagem = "[Melnorel.RenlaZa.Business.ReplicacaoFalha.RegistrarFalhasDeadlockPFWin] Erro ao registrar as falhas de deadlock. ";
                mensagem += String.Format("Qtde: {0}\n", idsItensFalha == null ? 0 : idsItensFalha.Count);
                if (replicacaoStatus != null)
                {
                    mensagem += String.Format("Aplicativo Executando Replicacao: {0}\n", replicacaoStatus.AplicativoExecutandoReplicacao);
                    mensagem += String.Format("Aplicativo Executando Replicacao Numerico: {0}\n", replicacaoStatus.AplicativoExecutandoReplicacaoNumerico);
                    mensagem += String.Format("Cancelamento Ultima Venda Replicado: {0}\n", replicacaoStatus.CancelamentoUltimaVendaReplicado);
                    mensagem += String.Format("Data Hora Inicio Ultima Replicacao: {0}\n", replicacaoStatus.DataHoraInicioUltimaReplicacao);
                    mensagem += String.Format("Data Hora Conclusao Ultima Replicacao: {0}\n", replicacaoStatus.DataHoraConclusaoUltimaReplicacao);
                    mensagem += String.Format("Id Ultima Falha Resolvida: {0}\n", replicacaoStatus.IdUltimaFalhaResolvida);
                    mensagem += "Nome Maquina Executando Replicacao: " + replicacaoStatus.NomeMaquinaExecutandoReplicacao + "\n";
                    mensagem += "Status: " + replicacaoStatus.Status + "\n";
                    mensagem += String.Format("Ultimo Id Replicado Origem PFWin: {0}\n", replicacaoStatus.UltimoIdReplicadoOrigemPF);
                    mensagem += String.Format("Ultimo Id Replicado Origem CFWin: {0}", replicacaoStatus.UltimoIdReplicadoOrigemCF);
                }
                Util.GerarLog(TiposLog.Replicacao, mensagem);
            }
        }

        /// <summary>
        /// Descarta as falhas de deadlock do PF.
        /// </summary>
        /// <param name="sessao">A sessão do banco de dados.</param>
        /// <param name="replicacaoStatus">Os dados da situação da última replicação do sentido executada.</param>
        /// <param name="idsItensFalhaDescartar">Ids das tarefas que geraram falha deadlock e que não estão mais relacionadas ao erro de deadlock.</param>
        public static void DescartarFalhasDeadlockPFWin(ISession sessao, Data.ReplicacaoStatus replicacaoStatus, List<int> idsItensFalhaDescartar)
        {
            // Unlike RegistrarFalhasDeadlockPFWin, there is no try/catch here, so exceptions reach
            // the caller, and the Ids are processed in the order given.
            List<ComandoBD> comandosRegistro = new List<ComandoBD>();
            int idMaiorFalhaResolvida = 0;

            foreach (int idItem in idsItensFalhaDescartar)
            {
                // Only placeholder rows with table name DEADLOCK are resolved; rows whose real
                // table was already filled in stay pending.
                Data.ReplicacaoFalha replicacaoFalha = sessao.QueryOver<Data.ReplicacaoFalha>()
                    .Where(r => r.IdTarefaReplicacao == idItem && !r.Resolvida && r.SentidoReplicacaoNumerico == 2 && r.NomeTabela == "DEADLOCK").Take(1).SingleOrDefault();

                // Ids with no matching row add no command and are skipped silently.
                if (replicacaoFalha != null)
                {
                    replicacaoFalha.Resolvida = true;
                    replicacaoFalha.DataHoraResolucao = DateTime.Now;
                    idMaiorFalhaResolvida = Math.Max(idMaiorFalhaResolvida, replicacaoFalha.Id);
                    comandosRegistro.Add(new ComandoBD(replicacaoFalha, TipoComandoBD.Update));
                }

                // The count only grows when a row was just added, so reaching 50 here always
                // follows a found replicacaoFalha and its Id is available.
                if (comandosRegistro.Count >= 50)
                {
                    // IdUltimaFalhaResolvida is compared with the failure row's own Id and is only
                    // ever raised.
                    if (replicacaoStatus != null && replicacaoStatus.IdUltimaFalhaResolvida < replicacaoFalha.Id)
                    {
                        replicacaoStatus.IdUltimaFalhaResolvida = replicacaoFalha.Id;
                        comandosRegistro.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Update));
                    }

                    DAO.ExecutarComandosTransacionados(comandosRegistro, sessao);
                    comandosRegistro.Clear();
                }
            }
            // Leftover commands run in one last batch, raising the status to the largest failure
            // row Id resolved in this call.
            if (comandosRegistro.Count > 0)
            {
                if (replicacaoStatus != null && replicacaoStatus.IdUltimaFalhaResolvida < idMaiorFalhaResolvida)
                {
                    replicacaoStatus.IdUltimaFalhaResolvida = idMaiorFalhaResolvida;
                    comandosRegistro.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Update));
                }
                DAO.ExecutarComandosTransacionados(comandosRegistro, sessao);
            }
        }

        /// <summary>
        /// Preenche o nome da tabela, a chave primária e a operação de replicação das falhas de deadlock do PF.
        /// </summary>
        /// <param name="sessao">A sessão do banco de dados.</param>
        /// <param name="dadosTarefasDeadlockResolvido">Os dados das tarefas que tiveram falha de deadlock no PF.</param>
        public static void PreencherDadosTarefasFalhas(ISession sessao, List<Data.ReplicacaoFalha> dadosTarefasDeadlockResolvido)
        {
            // Each entry of dadosTarefasDeadlockResolvido serves only as a source of task Id,
            // table name, keys and operation; the persistent row is looked up separately.
            List<ComandoBD> comandosRegistro = new List<ComandoBD>();

            foreach (Data.ReplicacaoFalha dadosTarefa in dadosTarefasDeadlockResolvido)
            {
                // Matches any unresolved deadlock row with numeric direction 2 for the task,
                // whether still a DEADLOCK placeholder or already filled.
                Data.ReplicacaoFalha replicacaoFalha = sessao.QueryOver<Data.ReplicacaoFalha>()
                    .Where(r => r.IdTarefaReplicacao == dadosTarefa.IdTarefaReplicacao && !r.Resolvida && r.SentidoReplicacaoNumerico == 2 && r.ErroDeadlock).Take(1).SingleOrDefault();

                if (replicacaoFalha != null)
                {
                    // Copying the real table name turns a placeholder into a known-task deadlock,
                    // moving it from the second to the third list of
                    // RecuperarIdsTarefasReplicacaoComFalhas and out of reach of
                    // DescartarFalhasDeadlockPFWin.
                    replicacaoFalha.NomeTabela = dadosTarefa.NomeTabela;
                    replicacaoFalha.ChavePrimaria = dadosTarefa.ChavePrimaria;
                    replicacaoFalha.ChavePrimariaNumerica = dadosTarefa.ChavePrimariaNumerica;
                    replicacaoFalha.OperacaoReplicacao = dadosTarefa.OperacaoReplicacao;
                    replicacaoFalha.DataHoraUltimaAtualizacao = DateTime.Now;
                    comandosRegistro.Add(new ComandoBD(replicacaoFalha, TipoComandoBD.Update));
                }

                // Flushed in batches of 50 like the other deadlock methods, but no
                // ReplicacaoStatus is touched here.
                if (comandosRegistro.Count >= 50)
                {
                    DAO.ExecutarComandosTransacionados(comandosRegistro, sessao);
                    comandosRegistro.Clear();
                }
            }

            // The remainder is executed unconditionally, so ExecutarComandosTransacionados may
            // receive an empty list.
            DAO.ExecutarComandosTransacionados(comandosRegistro, sessao);
        }
    }
}
