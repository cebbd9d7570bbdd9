/*
 * Base class whose static methods load, save, delete and batch entities through the session that
 * DBManager keeps for the current thread. Most methods come in a pair, where the parameterless
 * form passes DBManager.Sessao on to a form that takes an explicit ISession. Saves and deletes
 * flush at once, because the sessions are opened with FlushMode.Commit.
 * ExecutarComandosTransacionados instead wraps a whole list of commands in one transaction that
 * commits or rolls back as a unit.
 */
using System;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.DAO
{
    public class DAO
    {
        public static int ObterMaiorIdExistenteTabela<T>() where T : class
        {
            return ObterMaiorIdExistenteTabela<T>(DBManager.Sessao);
        }

        public static int ObterMaiorIdExistenteTabela<T>(ISession sessao) where T : class
        {
            // Runs SELECT max(Id) over the mapped entity, so T must map a property named Id.
            ICriteria criteria = sessao.CreateCriteria<T>().SetProjection(Projections.Max("Id"));
            return criteria.UniqueResult<int>();
        }

        /// <summary>
        /// Obtêm a sessão criada corretamente.
        /// </summary>
        /// <returns></returns>
        public static ISession Sessao()
        {
            // Null when AbrirConexao was never called on this thread.
            return DBManager.Sessao;
        }

        public static List<T> RecuperarLista<T>() where T : class
        {
            // No order, no projection, no id minimum and no row limit.
            return RecuperarLista<T>(null, null);
        }

        public static List<T> RecuperarLista<T>(string order, List<string> aliases) where T : class
        {
            return RecuperarLista<T>(order, aliases, 0, 0);
        }

        public static List<T> RecuperarLista<T>(string order, List<string> aliases, int idMinimo, int qtdMaximaLinhasRetornadas) where T : class
        {
            ICriteria criteria = DBManager.Sessao.CreateCriteria<T>();
            // A value of zero or below disables the id filter.
            if (idMinimo > 0)
                criteria.Add(Restrictions.Ge("Id", idMinimo));

            IList<T> listObject;

            // When property names are given, only those columns are selected. Each name is
            // prefixed with "this." so it refers to the root entity, and new T instances are
            // filled with just those properties while the rest keep their defaults.
            if (!Util.IsNullOrEmpty(aliases))
            {
                List<IProjection> columns = new List<IProjection>();
                foreach (string alias in aliases)
                    columns.Add(Data.Extensions.SetAlias("this." + alias));

                criteria.SetProjection(columns.ToArray());
                criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(T)));
            }

            // Ordering is always ascending on the single property named.
            if (!Util.IsNullOrTrimEmpty(order))
                criteria.AddOrder(new Order(order, true));

            // Zero, negative values and Int32.MaxValue all mean no limit.
            if (qtdMaximaLinhasRetornadas > 0 && qtdMaximaLinhasRetornadas < Int32.MaxValue)
                criteria.SetMaxResults(qtdMaximaLinhasRetornadas);

            listObject = criteria.List<T>();

            // An empty result returns null, not an empty list, so callers must test for null.
            if (Util.IsNullOrEmpty(listObject))
                return null;

            return new List<T>(listObject);
        }

        /// <summary>
        /// Método que recupera uma instância a partir da sessao pré-iniciada pelo aplicativo Posto PDV, 
        /// assim esse método deixa de abrir uma outra sessão com o banco de dados.
        /// ATENÇÃO: você deve utilizar esse método dentro dos controles de exceções utilizando no aplicativo PDV, pois o nHibernate retorna NULL.
        /// É recomendado sempre testar recuperação por ID, e verificar se o valor do retorno é nulo.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        public static T RecuperarUnico<T>(int id) where T : class
        {
            // Returns null when no row has the id. Multiple rows cannot occur, because the
            // restriction is on the identifier.
            return RecuperarUnico<T>(DBManager.Sessao, id);
        }

        public static T RecuperarUnico<T>(ISession sessao, int id) where T : class
        {
            ICriteria criteria = sessao.CreateCriteria<T>();
            criteria.Add(Restrictions.IdEq(id));
            T obj = criteria.UniqueResult<T>();

            return obj;
        }

        public static void Expulsar(object obj)
        {
            // Null is ignored. Evicting detaches the object, so later changes to it are not
            // written by this session.
            if (obj != null)
                DBManager.Sessao.Evict(obj);
        }

        /// <summary>
        /// Salva o objeto na sessao default, criada para cada Thread do Aplicativo.
        /// </summary>
        /// <param name="obj"></param>
        public static void Salvar(object obj)
        {
            Salvar(DBManager.Sessao, obj);
        }

        /// <summary>
        /// Salva o objeto na sessão informada.
        /// </summary>
        /// <param name="obj"></param>
        public static void Salvar(ISession sessao, object obj)
        {
            // SaveOrUpdate picks an insert or an update from the entity's identifier. The flush
            // that follows is needed because sessions here use FlushMode.Commit, and without a
            // transaction commit the change would otherwise stay pending.
            sessao.SaveOrUpdate(obj);
            sessao.Flush();
        }

        /// <summary>
        /// Apaga o objeto na sessao default, criada para cada Thread do Aplicativo.
        /// </summary>
        /// <param name="obj"></param>
        public static void Excluir(object obj)
        {
            // The delete is flushed at once for the same reason as Salvar.
            DBManager.Sessao.Delete(obj);
            DBManager.Sessao.Flush();
        }

        public static void ExecutarComandosTransacionados(List<ComandoBD> comandos)
        {
            // Null or empty lists return before any transaction is opened.
            if (Util.IsNullOrEmpty(comandos))
                return;

            ISession sessao = DBManager.Sessao;
            ITransaction transacao = sessao.BeginTransaction();

            try
            {
                foreach (ComandoBD comando in comandos)
                {
                    // ExecutarSQL expects Objeto to be a SQL string. Any command type not matched
                    // below falls through to SaveOrUpdate.
                    if (comando.TipoComando == TipoComandoBD.ExecutarSQL)
                        sessao.CreateSQLQuery(comando.Objeto as string).ExecuteUpdate();
                    else if (comando.TipoComando == TipoComandoBD.Excluir)
                        sessao.Delete(comando.Objeto);
                    else if (comando.TipoComando == TipoComandoBD.Inserir)
                        sessao.Save(comando.Objeto);
                    else if (comando.TipoComando == TipoComandoBD.Atualizar)
                        sessao.Update(comando.Objeto);
                    else
                        sessao.SaveOrUpdate(comando.Objeto);
                }

                // With FlushMode.Commit, the queued saves, updates and deletes reach the database
                // here. Native SQL has already run inside the same transaction.
                transacao.Commit();
            }
            catch (Exception ex)
            {
                string erro = Util.GetExceptionDetails(ex);
                // A failure in any command rolls back the whole batch. The bare throw then
                // rethrows the original exception with its stack trace.
                transacao.Rollback();
                throw;
            }
        }
    }
}
