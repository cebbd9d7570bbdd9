/*
 * Keeps one counter row per entity, selection kind and terminal, and reads those rows back to rank
 * entities for selection lists. RegistrarSelecao creates or updates a row, stamping the time and
 * raising the count. The two readers fetch this terminal's rows for a kind in ranking order. They
 * seed a dictionary with the entity ids, load the entities with an Id IN query, and fill the
 * dictionary by reflection. Entities the second query does not return are dropped, and empty
 * results come back as null rather than as an empty list.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Business
{
    public class RegistroSelecoes
    {

        public static void RegistrarSelecao(TiposRegistroSelecao tipoRegistro, int idEntidade)
        {
            // Kind 0 is never recorded, so calls for it return without touching the database.
            if (tipoRegistro == 0)
                return;

            int numeroTipoRegistroSelecaoEntidade = (int)tipoRegistro;

            NHibernate.ICriteria iCriteria = Sistema.Sessao.CreateCriteria<RegistroSelecao>();
            iCriteria.Add(Restrictions.Eq("TipoEntidade", numeroTipoRegistroSelecaoEntidade));
            iCriteria.Add(NHibernate.Criterion.Restrictions.Eq("NumeroPDV", (int)Sistema.NumeroTerminal));
            iCriteria.Add(Restrictions.Eq("IdEntidade", idEntidade));
            iCriteria.SetMaxResults(1);
            // The filter on kind, terminal and entity matches at most one row per entity, because
            // this method only creates a row when none exists.
            RegistroSelecao registroSelecao = iCriteria.UniqueResult<RegistroSelecao>();

            if (registroSelecao != null)
            {
                registroSelecao = DAO.UnproxyTree<RegistroSelecao>(registroSelecao);
            }
            else
            {
                registroSelecao = new RegistroSelecao();
                registroSelecao.IdEntidade = idEntidade;
                registroSelecao.TipoEntidade = numeroTipoRegistroSelecaoEntidade;
                registroSelecao.NumeroPDV = Sistema.NumeroTerminal;
            }

            // The count stops at Int64.MaxValue instead of overflowing; the timestamp below is
            // still refreshed.
            if (registroSelecao.QuantidadeSelecoes < Int64.MaxValue)
                registroSelecao.QuantidadeSelecoes++;
            registroSelecao.DataHoraUltimaSelecao = DateTime.Now;

            DAO.Salvar(registroSelecao);

        }
    
        public static void RegistrarFrequenciaUtilizacao(List<object> registrosSelecao, TiposRegistroSelecao tipoRegistroSelecao)
        {
        }

        public static List<T> RecuperarUltimasSelecoes<T>(TiposRegistroSelecao tipoRegistro, int qtdSelecoes) where T : class
        {
            if (tipoRegistro == TiposRegistroSelecao.Indefinido)
                return null;
            
            int numeroTipoRegistroSelecaoEntidade = (int)tipoRegistro;
            NHibernate.ICriteria iCriteria;

            iCriteria = Sistema.Sessao.CreateCriteria<RegistroSelecao>();
            iCriteria.Add(Restrictions.Eq("TipoEntidade", numeroTipoRegistroSelecaoEntidade));
            iCriteria.Add(Restrictions.Eq("NumeroPDV", (int)Sistema.NumeroTerminal));
            // Sorts newest selection first and keeps at most qtdSelecoes rows, for example the 5
            // most recent.
            iCriteria.AddOrder(new Order("DataHoraUltimaSelecao", false));
            iCriteria.SetMaxResults(qtdSelecoes);
            IList<RegistroSelecao> registrosSelecaoRecuperados = iCriteria.List<RegistroSelecao>();

            if (Util.IsNullOrEmpty(registrosSelecaoRecuperados))
                return null;

            Dictionary<int, T> retorno = new Dictionary<int, T>();
            foreach (RegistroSelecao registroSelecao in registrosSelecaoRecuperados)
            {
                // Seeding the keys in recency order lets the final list follow that order. Add
                // throws on a duplicate IdEntidade, so it relies on the one-row-per-entity rule
                // that RegistrarSelecao keeps.
                retorno.Add(registroSelecao.IdEntidade, null);
            }

            if (tipoRegistro == TiposRegistroSelecao.Funcionario)
            {
                // For employees the query is replaced with one over T that loads only Id, Codigo
                // and Nome into Funcionario objects and skips inactive employees.
                iCriteria = Sistema.Sessao.CreateCriteria<T>()
                    .SetProjection(Extensions.SetAlias("this.Id"),
                        Extensions.SetAlias("this.Codigo"),
                        Extensions.SetAlias("this.Nome"))
                       .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)))
                   .Add(Restrictions.Eq("Ativo", true));
            }
            else
                iCriteria = Sistema.Sessao.CreateCriteria<T>();

            iCriteria.Add(Restrictions.In("Id", retorno.Keys));
            IList<T> entidadesRecuperadas = iCriteria.List<T>();

            if (Util.IsNullOrEmpty(entidadesRecuperadas))
                return null;

            foreach (T entidade in entidadesRecuperadas)
            {
                // T carries no constraint exposing Id, so the key is read by reflection and
                // converted to int to match the dictionary keys.
                PropertyInfo pi = entidade.GetType().GetProperty("Id");
                int id = Convert.ToInt32(pi.GetValue(entidade, null));
                if (retorno.ContainsKey(id))
                    retorno[id] = entidade;
            }
            
            // Ids with no loaded entity stay null and are removed here. For example, with ranking
            // 7, 3, 9 and employee 9 inactive, the dictionary enumerates 7, 3, 9 and the result is
            // the entities for 7 then 3.
            return retorno.Values.Where(o => o != null).ToList();
        }

        public static List<T> RecuperarSelecoesOrdemFrequenciaUtilizacao<T>(TiposRegistroSelecao tipoRegistro) where T : class
        {
            if (tipoRegistro == TiposRegistroSelecao.Indefinido)
                return null;

            int numeroTipoRegistroSelecaoEntidade = (int)tipoRegistro;
            NHibernate.ICriteria iCriteria;

            iCriteria = Sistema.Sessao.CreateCriteria<RegistroSelecao>();
            iCriteria.Add(Restrictions.Eq("TipoEntidade", numeroTipoRegistroSelecaoEntidade));
            iCriteria.Add(Restrictions.Eq("NumeroPDV", (int)Sistema.NumeroTerminal));
            // Ascending OrdemFrequenciaUtilizacao with no row limit, so every recorded entity of
            // this kind on this terminal is returned.
            iCriteria.AddOrder(new Order("OrdemFrequenciaUtilizacao", true));
            
            IList<RegistroSelecao> registrosSelecaoRecuperados = iCriteria.List<RegistroSelecao>();

            if (Util.IsNullOrEmpty(registrosSelecaoRecuperados))
                return null;

            if(tipoRegistro == TiposRegistroSelecao.DetalheCheque)
            {
                List <int> retorno_tipos = new List<int>();
                foreach(RegistroSelecao registroSelecao in registrosSelecaoRecuperados)
                {
                    retorno_tipos.Add(registroSelecao.IdEntidade);
                }
                // For cheque details the entity ids themselves are the result. Because T must be a
                // reference type, Cast<T> of these boxed ints succeeds only when T is object.
                return retorno_tipos.Cast<T>().ToList();
            }

            Dictionary<int, T> retorno = new Dictionary<int, T>();
            foreach (RegistroSelecao registroSelecao in registrosSelecaoRecuperados)
            {
                retorno.Add(registroSelecao.IdEntidade, null);
            }

            if (tipoRegistro == TiposRegistroSelecao.Funcionario)
            {
                // Unlike the recency query, this employee query loads only Id and Nome and does
                // not filter on Ativo.
                iCriteria = Sistema.Sessao.CreateCriteria<T>()
                    .SetProjection(Extensions.SetAlias("this.Id"),
                        Extensions.SetAlias("this.Nome"))
                       .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Funcionario)));
            }
            else
                iCriteria = Sistema.Sessao.CreateCriteria<T>();

            iCriteria.Add(Restrictions.In("Id", retorno.Keys));
            IList<T> entidadesRecuperadas = iCriteria.List<T>();

            if (Util.IsNullOrEmpty(entidadesRecuperadas))
                return null;

            foreach (T entidade in entidadesRecuperadas)
            {
                PropertyInfo pi = entidade.GetType().GetProperty("Id");
                int id = Convert.ToInt32(pi.GetValue(entidade, null));
                if (retorno.ContainsKey(id))
                    retorno[id] = entidade;
            }

            return retorno.Values.Where(o => o != null).ToList();
        }
    }
}
