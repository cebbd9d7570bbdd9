/*
 * Keeps a table of replication failures through an NHibernate session. Failures are inserted with
 * a direction, task ID, table name and key, queried back while unresolved, and later marked
 * resolved, with the resolved ID written into a ReplicacaoStatus record. Every method is static
 * and works in the ISession the caller passes. Deadlock failures follow their own path:
 * RegistrarFalhasDeadlockPFWin flags existing failures or inserts placeholders named "DEADLOCK".
 * PreencherDadosTarefasFalhas later copies real table data into them, and
 * DescartarFalhasDeadlockPFWin resolves those still named "DEADLOCK". The batch methods flush
 * their commands through DAO.ExecutarComandosTransacionados in groups of 50.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business {
    public class ReplicacaoFalha {
        /// <summary>
        /// Recuperar lista de falhas de replicação de uma venda específica
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="idVenda"></param>
        /// <returns></returns>
        public static List<Data.ReplicacaoFalha> RecuperarFalhasReplicacaoVenda(ISession sessao, int idVenda) {
            // Matches on the numeric key column, which RegistrarFalha fills only for keys without
            // a '|' separator. Failures are returned whether resolved or not, and in either
            // direction.
            return sessao.CreateCriteria<Data.ReplicacaoFalha>()
                        .Add(Restrictions.Eq("NomeTabela", "VENDA"))
                        .Add(Restrictions.Eq("ChavePrimariaNumerica", idVenda))
                        .List<Data.ReplicacaoFalha>()
                        .ToList();
        }

        /// <summary>
        /// Registrar que uma falha foi resolvida
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="sentidoReplicacao"></param>
        /// <param name="idTarefaReplicacao"></param>
        /// <param name="replicacaoStatus"></param>
        public static void RegistrarFalhaResolvida(ISession sessao, SentidosReplicacao sentidoReplicacao, int idTarefaReplicacao, ReplicacaoStatus replicacaoStatus) {
            // Only one open failure per call is resolved; any others with the same direction and
            // task ID stay open.
            Data.ReplicacaoFalha falha = RecuperarFalhaNaoResolvida(sessao, sentidoReplicacao, idTarefaReplicacao);
            if (falha == null) {
                // With no open failure, replicacaoStatus is left untouched and nothing is saved.
                return;
            }
            falha.Resolvida = true;
            falha.DataHoraResolucao = DateTime.Now;

            // The status keeps the ID of the failure just resolved, so both objects are handed to
            // the same save call below.
            replicacaoStatus.IdUltimaFalhaResolvida = falha.Id;

            List<object> listaObjetos = new List<object>();
            listaObjetos.Add(falha);
            listaObjetos.Add(replicacaoStatus);
            DAO.SalvarListaObjetos(sessao, listaObjetos);
        }

        /// <summary>
        /// Recuperar uma falha de replicação não resolvida
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="sentidoReplicacao"></param>
        /// <param name="idTarefaReplicacao"></param>
        /// <returns></returns>
        public static Data.ReplicacaoFalha RecuperarFalhaNaoResolvida(ISession sessao, SentidosReplicacao sentidoReplicacao, int idTarefaReplicacao) {
            // SetMaxResults(1) lets UniqueResult succeed even when several open failures share the
            // direction and task ID. No order is set, so which of them comes back is not fixed.
            // The result is null when none match.
            Data.ReplicacaoFalha falha = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                                        .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao))
                                        .Add(Restrictions.Eq("this.IdTarefaReplicacao", idTarefaReplicacao))
                                        .Add(Restrictions.Eq("this.Resolvida", false))
                                        .SetMaxResults(1)
                                        .UniqueResult<Data.ReplicacaoFalha>();

            return falha;
        }

        /// <summary>
        /// Recuperar itens de falha de replicação não resolvidos, que sejam os de ID de Tarefa de Replicação informados na lista informada
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="sentidoReplicacao"></param>
        /// <param name="idsTarefasReplicacao"></param>
        /// <returns></returns>
        public static List<Data.ReplicacaoFalha> RecuperarFalhasNaoResolvidas(ISession sessao, SentidosReplicacao sentidoReplicacao, List<int> idsTarefasReplicacao) {
            // The direction is cast to short to match its numeric mapped column. No order is
            // applied, so rows come back in whatever order the database returns.
            return sessao.CreateCriteria<Data.ReplicacaoFalha>()
                        .Add(Restrictions.Eq("this.Resolvida", false))
                        .Add(Restrictions.In("this.IdTarefaReplicacao", idsTarefasReplicacao))
                        .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao))
                        .List<Data.ReplicacaoFalha>()
                        .ToList();
        }

        /// <summary>
        /// Recuperar falhas não resolvidas de um item específico
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="sentidoReplicacao"></param>
        /// <param name="nomeTabela"></param>
        /// <param name="chavePrimaria"></param>
        /// <returns></returns>
        public static List<Data.ReplicacaoFalha> RecuperarFalhasNaoResolvidasItemEspecifico(ISession sessao, SentidosReplicacao sentidoReplicacao, string nomeTabela, string chavePrimaria) {
            // The key is compared as the exact text stored by RegistrarFalha, so a multi-part key
            // must be passed in the same form.
            return sessao.CreateCriteria<Data.ReplicacaoFalha>()
                        .Add(Restrictions.Eq("this.Resolvida", false))
                        .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao))
                        .Add(Restrictions.Eq("this.NomeTabela", nomeTabela))
                        .Add(Restrictions.Eq("this.ChavePrimaria", chavePrimaria))
                        .List<Data.ReplicacaoFalha>()
                        .ToList();
        }

        /// <summary>
        /// Recuperar todas falhas de replicação não resolvidas
        /// </summary>
        /// <param name="sessao"></param>     
        public static List<Data.ReplicacaoFalha> RecuperarTodasFalhasNaoResolvidas(ISession sessao) {
            // Zero means no limit in the overload below, so every unresolved failure is returned.
            return RecuperarTodasFalhasNaoResolvidas(sessao, 0);
        }


        /// <summary>
        /// Recuperar N falhas de replicação não resolvidas
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="quantidade"></param>
        /// <returns></returns>
        public static List<Data.ReplicacaoFalha> RecuperarTodasFalhasNaoResolvidas(ISession sessao, int quantidade) {
            ICriteria crit = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                                        .Add(Restrictions.Eq("this.Resolvida", false));

            // Zero or a negative count leaves the query unlimited; 20, for example, returns at
            // most the 20 oldest open failures.
            if (quantidade > 0) {
                crit.SetMaxResults(quantidade);
            }
            // The order is ascending by inclusion time, so a limit keeps the oldest failures. Both
            // directions are included.
            crit.AddOrder(new Order("DataHoraInclusao", true));

            return crit.List<Data.ReplicacaoFalha>().ToList();
        }

        /// <summary>
        /// Recuperar IDs de tarefas de replicação com falhas
        /// Separados em: falhas de deadlock com tarefa desconhecida (não conhece a
        ///               linha da tabela), falhas de deadlock com tarefa conhecida, falhas comuns
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="sentidoReplicacao"></param>
        /// <param name="qtdMaximaFalhasARecuperar"></param>
        /// <param name="idsTarefasFalhasComuns"></param>
        /// <param name="idsTarefasFalhasDeadlockTarefaDesconhecida"></param>
        /// <param name="idsTarefasFalhasDeadlockTarefaConhecida"></param>
        public static void RecuperarIdsTarefasReplicacaoComFalhas(ISession sessao, SentidosReplicacao sentidoReplicacao, int qtdMaximaFalhasARecuperar, out List<int> idsTarefasFalhasComuns, out List<int> idsTarefasFalhasDeadlockTarefaDesconhecida, out List<int> idsTarefasFalhasDeadlockTarefaConhecida) {
            // Only the columns needed to sort the failures into groups are projected. Each row
            // becomes a partly filled ReplicacaoFalha, and unprojected fields such as MensagemErro
            // or ChavePrimaria keep their defaults.
            ICriteria crit = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                                .SetProjection(Extensions.SetAlias("this.Id"),
                                               Extensions.SetAlias("this.IdTarefaReplicacao"),
                                               Extensions.SetAlias("this.NomeTabela"),
                                               Extensions.SetAlias("this.SentidoReplicacaoNumerico"),
                                               Extensions.SetAlias("this.Resolvida"),
                                               Extensions.SetAlias("this.ErroDeadlock"))
                                .SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(Data.ReplicacaoFalha)));

            crit.Add(Restrictions.Eq("this.Resolvida", false))
                .Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)sentidoReplicacao));
            // The order is applied before the limit, so a cap keeps the earliest-registered
            // failures. For example, a cap of 100 over 300 open rows returns the 100 lowest IDs.
            crit.AddOrder(new Order("this.Id", true));

            if (qtdMaximaFalhasARecuperar > 0) {
                crit.SetMaxResults(qtdMaximaFalhasARecuperar);
            }

            IList<Data.ReplicacaoFalha> lista = crit.List<Data.ReplicacaoFalha>();

            // All three outputs stay null, not empty, when no open failure matches, so callers
            // must check for null.
            idsTarefasFalhasComuns = null;
            idsTarefasFalhasDeadlockTarefaDesconhecida = null;
            idsTarefasFalhasDeadlockTarefaConhecida = null;

            if (Util.IsNullOrEmpty(lista)) {
                return;
            }

            // Every row lands in exactly one list, and each list keeps ascending ID order. A
            // deadlock row still named "DEADLOCK" counts as an unknown task; once
            // PreencherDadosTarefasFalhas replaces the name, it counts as known. A task ID can
            // appear twice if it has two open rows.
            idsTarefasFalhasComuns = lista.Where(t => !t.ErroDeadlock).OrderBy(t => t.Id).Select(f => f.IdTarefaReplicacao).ToList();
            idsTarefasFalhasDeadlockTarefaDesconhecida = lista.Where(t => t.ErroDeadlock && t.NomeTabela == "DEADLOCK").OrderBy(t => t.Id).Select(f => f.IdTarefaReplicacao).ToList();
            idsTarefasFalhasDeadlockTarefaConhecida = lista.Where(t => t.ErroDeadlock && t.NomeTabela != "DEADLOCK").OrderBy(t => t.Id).Select(f => f.IdTarefaReplicacao).ToList();
        }

        /// <summary>
        /// Atualizar item de falha de replicação previamente registrado como não resolvido
        /// A falha estava sendo reexecutada e gerou uma nova falha com nova descrição de erro
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="falha"></param>
        /// <param name="novaMensagemErro"></param>
        public static void AtualizarFalhaRegistrada(ISession sessao, Data.ReplicacaoFalha falha, string novaMensagemErro) {
            // The failure stays unresolved; only its message and last-update time change.
            falha.MensagemErro = novaMensagemErro;
            falha.DataHoraUltimaAtualizacao = DateTime.Now;
            DAO.Salvar(sessao, falha);

            // The log shows direction ParaPaf as "C->R" and any other direction as "R->C", the
            // same labels RegistrarFalha uses.
            Util.GerarLog(TiposLog.ReplicacaoFalha, string.Format("ERRO: Falha de replicação no sentido {0}, na tabela {1}, na tarefa de replicação com ID {2}. Descrição do erro (atualizada): {3}", falha.SentidoReplicacao == SentidosReplicacao.ParaPaf ? "C->R" : "R->C", falha.NomeTabela, falha.IdTarefaReplicacao, novaMensagemErro));
        }

        /// <summary>
        /// Registrar falha de replicação
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="sentidoReplicacao"></param>
        /// <param name="idTarefaReplicacao"></param>
        /// <param name="nomeTabela"></param>
        /// <param name="chavePrimaria"></param>
        /// <param name="operacao"></param>
        /// <param name="descricaoErro"></param>
        public static void RegistrarFalha(ISession sessao, SentidosReplicacao sentidoReplicacao, int idTarefaReplicacao, string nomeTabela, string chavePrimaria, string operacao, string descricaoErro) {
            // Always inserts a new row without looking for an open failure of the same task.
            // Callers that want one row per task check RecuperarFalhaNaoResolvida first and use
            // AtualizarFalhaRegistrada.
            Data.ReplicacaoFalha falha = new Data.ReplicacaoFalha();
            falha.DataHoraInclusao = DateTime.Now;
            // Inclusion and last-update times start equal, both taken from one clock read.
            falha.DataHoraUltimaAtualizacao = falha.DataHoraInclusao;
            falha.SentidoReplicacao = sentidoReplicacao;
            falha.Resolvida = false;
            falha.OperacaoReplicacao = operacao;
            falha.IdTarefaReplicacao = idTarefaReplicacao;
            falha.NomeTabela = nomeTabela;
            falha.ChavePrimaria = chavePrimaria;

            // A '|' marks a multi-part key, which has no numeric form. For example, "123" also
            // stores 123 in ChavePrimariaNumerica, while "12|3" leaves it unset. chavePrimaria
            // must not be null here.
            if (chavePrimaria.IndexOf('|') < 0) {
                falha.ChavePrimariaNumerica = Util.ToInt32(chavePrimaria);
            }

            // Only the stored message passes through Util.SubstringEx with a limit of 500. The log
            // and event below receive the full description.
            falha.MensagemErro = Util.SubstringEx(descricaoErro, 500);

            DAO.Salvar(sessao, falha);

            Util.GerarLog(TiposLog.ReplicacaoFalha, string.Format("ERRO: Falha de replicação no sentido {0}, na tabela {1}, na tarefa de replicação com ID {2}. Descrição do erro: {3}", sentidoReplicacao == SentidosReplicacao.ParaPaf ? "C->R" : "R->C", nomeTabela, idTarefaReplicacao, descricaoErro));

            // The event text puts the table and key first, then the same direction label as the
            // log.
            Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("{0} ({1}) -> FALHA DE REPLICAÇÃO (SENTIDO {2}) - ERRO: {3}", nomeTabela, chavePrimaria, sentidoReplicacao == SentidosReplicacao.ParaPaf ? "C->R" : "R->C", descricaoErro));
        }

        /// <summary>
        /// Recuperar quantidade total de falhas de replicação não resolvidas
        /// </summary>
        /// <param name="sessao"></param>
        /// <returns></returns>
        public static int ObterQuantidadeTotalFalhasNaoResolvidas(ISession sessao) {
            // Deadlock failures are counted too.
            return ObterQuantidadeTotalFalhasNaoResolvidas(sessao, false);
        }

        /// <summary>
        /// Recuperar quantidade total de falhas não resolvidas
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="ignorarFalhasDeadlock"></param>
        /// <returns></returns>
        public static int ObterQuantidadeTotalFalhasNaoResolvidas(ISession sessao, bool ignorarFalhasDeadlock) {
            ICriteria crit = sessao.CreateCriteria<Data.ReplicacaoFalha>()
                                    .SetProjection(Projections.Count("this.Id"))
                                    .Add(Restrictions.Eq("this.Resolvida", false));

            if (ignorarFalhasDeadlock) {
                // A null ErroDeadlock counts as not a deadlock, so rows whose flag was never set
                // are still counted.
                crit.Add(Restrictions.Or(Restrictions.IsNull("ErroDeadlock"), Restrictions.Eq("ErroDeadlock", false)));
            }

            // The count covers both directions.
            return crit.UniqueResult<int>();
        }

        /// <summary>
        /// Registrar falhas de replicação por deadlock
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="replicacaoStatus"></param>
        /// <param name="idsItensFalha"></param>
        public static void RegistrarFalhasDeadlockPFWin(ISession sessao, ReplicacaoStatus replicacaoStatus, List<int> idsItensFalha) {
            // Commands build up here and run in transactional batches of about 50, so a long ID
            // list is not written as one large transaction.
            List<ComandoBD> comandosSuporte = new List<ComandoBD>();
            // The sort is done in place, so the caller's list is reordered too. Ascending IDs let
            // each batch only move the status's high-water mark forward.
            idsItensFalha.Sort();
            foreach (int idItem in idsItensFalha) {
                // Only open failures in direction ParaCaixa are considered. Take(1) stops
                // SingleOrDefault from throwing when several rows match.
                Data.ReplicacaoFalha falha = sessao.QueryOver<Data.ReplicacaoFalha>()
                        .Where(r => r.IdTarefaReplicacao == idItem && r.Resolvida == false
                                    && r.SentidoReplicacaoNumerico == (short)SentidosReplicacao.ParaCaixa).Take(1).SingleOrDefault();

                // An existing open failure keeps its table and key. It is only flagged as a
                // deadlock and given the fixed message.
                if (falha != null) {
                    falha.DataHoraUltimaAtualizacao = DateTime.Now;
                    falha.MensagemErro = "Deadlock - conflito de concorrência de acesso ao item de replicação";
                    falha.ErroDeadlock = true;

                    comandosSuporte.Add(new ComandoBD(falha, TipoComandoBD.Atualizar));
                } else {
                    // With no open failure, a placeholder is inserted using the marker table name
                    // "DEADLOCK". Its key and operation stay unset until
                    // PreencherDadosTarefasFalhas fills them.
                    falha = new Data.ReplicacaoFalha();
                    falha.DataHoraInclusao = DateTime.Now;
                    falha.DataHoraUltimaAtualizacao = falha.DataHoraInclusao;
                    falha.SentidoReplicacao = SentidosReplicacao.ParaCaixa;
                    falha.Resolvida = false;
                    falha.IdTarefaReplicacao = idItem;
                    falha.NomeTabela = "DEADLOCK";
                    falha.MensagemErro = "Deadlock - conflito de concorrência de acesso ao item de replicação";
                    falha.ErroDeadlock = true;

                    comandosSuporte.Add(new ComandoBD(falha, TipoComandoBD.Inserir));
                }

                if (comandosSuporte.Count >= 50) {
                    // The list is sorted, so the current item is the highest ID so far, and the
                    // status update joins the same batch. With 120 IDs, for example, the first
                    // flush sets the mark to the 50th ID.
                    if (replicacaoStatus != null && replicacaoStatus.UltimoIdReplicadoOrigemPF < idItem) {
                        replicacaoStatus.UltimoIdReplicadoOrigemPF = idItem;
                        comandosSuporte.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Atualizar));
                    }

                    DAO.ExecutarComandosTransacionados(comandosSuporte, sessao);
                    comandosSuporte.Clear();
                }
            }
            if (comandosSuporte.Count > 0) {
                // The last partial batch moves the mark to the largest ID in the list. Max cannot
                // throw here, because a pending command means the list was not empty.
                if (replicacaoStatus != null && replicacaoStatus.UltimoIdReplicadoOrigemPF < idsItensFalha.Max()) {
                    replicacaoStatus.UltimoIdReplicadoOrigemPF = idsItensFalha.Max();
                    comandosSuporte.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Atualizar));
                }

                DAO.ExecutarComandosTransacionados(comandosSuporte, sessao);
            }
        }

        /// <summary>
        /// Descartar falhas de replicação por deadlock
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="replicacaoStatus"></param>
        /// <param name="idsItensFalhaDescartar"></param>
        public static void DescartarFalhasDeadlockPFWin(ISession sessao, ReplicacaoStatus replicacaoStatus, List<int> idsItensFalhaDescartar) {
            List<ComandoBD> comandosSuporte = new List<ComandoBD>();
            // Tracks the highest failure ID resolved, for the final status update. It stays 0 when
            // nothing matches, and the status then does not move.
            int idUltimaFalhaDescartada = 0;
            foreach (int idItem in idsItensFalhaDescartar) {
                // Only open ParaCaixa placeholders still named "DEADLOCK" are discarded; deadlock
                // failures that already hold real table data are left alone.
                Data.ReplicacaoFalha falha = sessao.QueryOver<Data.ReplicacaoFalha>()
                        .Where(r => r.IdTarefaReplicacao == idItem && r.Resolvida == false && r.SentidoReplicacaoNumerico == (short)SentidosReplicacao.ParaCaixa && r.NomeTabela == "DEADLOCK").Take(1).SingleOrDefault();

                if (falha != null) {
                    // Discarding marks the row resolved with a resolution time; the row is not
                    // deleted.
                    falha.Resolvida = true;
                    falha.DataHoraResolucao = DateTime.Now;
                    comandosSuporte.Add(new ComandoBD(falha, TipoComandoBD.Atualizar));
                    idUltimaFalhaDescartada = Math.Max(idUltimaFalhaDescartada, falha.Id);
                }

                if (comandosSuporte.Count >= 50) {
                    // This is reached only on an iteration that just added a command, because the
                    // count grows by at most one per item and is cleared at 50, so falha is set.
                    // IDs arrive in the caller's order, unsorted, and the status ID only moves up.
                    if (replicacaoStatus != null && replicacaoStatus.IdUltimaFalhaResolvida < falha.Id) {
                        replicacaoStatus.IdUltimaFalhaResolvida = falha.Id;
                        comandosSuporte.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Atualizar));
                    }

                    DAO.ExecutarComandosTransacionados(comandosSuporte, sessao);
                    comandosSuporte.Clear();
                }
            }
            if (comandosSuporte.Count > 0) {
                // idUltimaFalhaDescartada holds the maximum over every discarded failure. The
                // final update therefore catches a higher ID that an earlier batch's per-item
                // check did not record.
                if (replicacaoStatus != null && replicacaoStatus.IdUltimaFalhaResolvida < idUltimaFalhaDescartada) {
                    replicacaoStatus.IdUltimaFalhaResolvida = idUltimaFalhaDescartada;
                    comandosSuporte.Add(new ComandoBD(replicacaoStatus, TipoComandoBD.Atualizar));
                }

                DAO.ExecutarComandosTransacionados(comandosSuporte, sessao);
            }
        }

        /// <summary>
        /// Preencher dados de tarefas falhas
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="dadosTarefasDeadlockResolvido"></param>
        public static void PreencherDadosTarefasFalhas(ISession sessao, List<Data.ReplicacaoFalha> dadosTarefasDeadlockResolvido) {
            List<ComandoBD> comandosSuporte = new List<ComandoBD>();

            // Each entry gives the task ID to look up, plus the table, key and operation to copy
            // onto its failure.
            foreach (Data.ReplicacaoFalha dadosTarefa in dadosTarefasDeadlockResolvido) {
                // Matches open ParaCaixa failures flagged as deadlock, whether still a placeholder
                // or already holding table data. Tasks without such a failure are skipped.
                Data.ReplicacaoFalha falha = sessao.QueryOver<Data.ReplicacaoFalha>()
                        .Where(r => r.IdTarefaReplicacao == dadosTarefa.IdTarefaReplicacao && r.Resolvida == false && r.SentidoReplicacaoNumerico == (short)SentidosReplicacao.ParaCaixa && r.ErroDeadlock).Take(1).SingleOrDefault();

                if (falha != null) {
                    // Replacing the "DEADLOCK" name moves the task into the known-task list of
                    // RecuperarIdsTarefasReplicacaoComFalhas, while the failure stays unresolved.
                    falha.NomeTabela            = dadosTarefa.NomeTabela;
                    falha.ChavePrimaria         = dadosTarefa.ChavePrimaria;
                    falha.ChavePrimariaNumerica = dadosTarefa.ChavePrimariaNumerica;
                    falha.OperacaoReplicacao    = dadosTarefa.OperacaoReplicacao;
                    falha.DataHoraUltimaAtualizacao = DateTime.Now;
                    comandosSuporte.Add(new ComandoBD(falha, TipoComandoBD.Atualizar));
                }

                if (comandosSuporte.Count >= 50) {
                    DAO.ExecutarComandosTransacionados(comandosSuporte, sessao);
                    comandosSuporte.Clear();
                }
            }

            // Flushes whatever is left after the last full batch.
            DAO.ExecutarComandosTransacionados(comandosSuporte, sessao);
        }

    }
}
