/*
 * Keeps, per terminal and per selection type, a record of which entity ids were picked, how many
 * times and when last, and reads those records back to load the matching entities.
 * RegistrarSelecao finds or creates the single record for a type, terminal and id, increments its
 * counter, stamps the time and saves it. The two retrieval methods filter records by the same type
 * and terminal, collect their ids as dictionary keys, load the entities of T whose Id is in that
 * set, and match each loaded entity back to its key by reflection. All queries use the shared
 * Sistema.Sessao and take the terminal from Sistema.NumeroTerminal.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe responsável por registrar as entidades que o usuário selecionou
    /// </summary>
    public class RegistroSelecoes
    {
        /// <summary>
        /// Registrar seleção, em caso de já existir o registro, apenas atualiza as informações, caso contrário cria um novo.
        /// </summary>
        /// <param name="tipoRegistro">Tipo do registro selecionado.</param>
        /// <param name="idEntidade">Id da entidade.</param>
        public static void RegistrarSelecao(TiposRegistroSelecao tipoRegistro, int idEntidade)
        {
            // NaoInformado means no type was given, so nothing is recorded.
            if (tipoRegistro == TiposRegistroSelecao.NaoInformado)
            {
                return;
            }

            int tipoRegistroInt = (int)tipoRegistro;

            // A record is identified by the triple of type, terminal number and entity id, so the
            // same entity selected on another terminal gets its own record.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<RegistroSelecao>();
            criteria.Add(Restrictions.Eq("TipoEntidade", tipoRegistroInt));
            criteria.Add(Restrictions.Eq("NumeroPDV", (int)Sistema.NumeroTerminal));
            criteria.Add(Restrictions.Eq("IdEntidade", idEntidade));
            // Limiting the query to one row keeps UniqueResult from throwing if more than one
            // record matches the triple.
            criteria.SetMaxResults(1);

            RegistroSelecao registroSelecaoBase = criteria.UniqueResult<RegistroSelecao>();
            if (registroSelecaoBase != null)
            {
                // Evitar erros com proxies do NHibernate
                registroSelecaoBase = DAO.UnproxyTree<RegistroSelecao>(registroSelecaoBase);
            }
            else
            {
                // Only the key fields are set here; the counter and timestamp are filled by the
                // steps below, which run for both new and existing records.
                registroSelecaoBase = new RegistroSelecao();

                registroSelecaoBase.IdEntidade = idEntidade;
                registroSelecaoBase.TipoEntidade = tipoRegistroInt;
                registroSelecaoBase.NumeroPDV = (int)Sistema.NumeroTerminal;
            }

            // The guard stops the counter at Int64.MaxValue instead of letting it wrap to a
            // negative value; once there, further selections only refresh the timestamp.
            if (registroSelecaoBase.QuantidadeSelecoes < Int64.MaxValue)
            {
                registroSelecaoBase.QuantidadeSelecoes++;
            }
            // DateTime.Now is local time, and RecuperarUltimasSelecoes sorts on this value.
            registroSelecaoBase.DataHoraUltimaSelecao = DateTime.Now;

            DAO.Salvar(registroSelecaoBase);
        }

        /// <summary>
        /// Registrar a frequencia de utilização, ordenando pela mesma.
        /// </summary>
        /// <param name="registrosSelecao">Entidades selecionadas em ordem utilizadas pelo usuário.</param>
        /// <param name="tipoRegistroSelecao">Tipo do registro de seleção.</param>
        public static void RegistrarFrequenciaUtilizacao(List<object> registrosSelecao, TiposRegistroSelecao tipoRegistroSelecao)
        {
        }

        /// <summary>
        /// Recupera última seleções, exemplo última seleções da terminal.
        /// </summary>
        /// <typeparam name="T">Tipo da entidade que será recuperada.</typeparam>
        /// <param name="tipoRegistro">Tipo do registro.</param>
        /// <param name="qtdSelecoes">Quantidade de seleções a retornar.</param>
        /// <returns>Entidades selecionadas respeitando a quantidade de seleções e o limite da terminal.</returns>
        public static List<T> RecuperarUltimasSelecoes<T>(TiposRegistroSelecao tipoRegistro, int qtdSelecoes)
            where T : class
        {
            // An unspecified type yields null, not an empty list, so callers must check for null,
            // as with the other empty cases below.
            if (tipoRegistro == TiposRegistroSelecao.NaoInformado)
            {
                return null;
            }

            int tipoRegistroInt = (int)tipoRegistro;

            ICriteria criteria = Sistema.Sessao.CreateCriteria<RegistroSelecao>();
            criteria.Add(Restrictions.Eq("TipoEntidade", tipoRegistroInt));
            criteria.Add(Restrictions.Eq("NumeroPDV", (int)Sistema.NumeroTerminal));
            // Sorting descending on the last-selection time and then capping at qtdSelecoes keeps
            // only the newest records; with 5 records and qtdSelecoes 3, the three most recently
            // selected are read.
            criteria.AddOrder(new Order("DataHoraUltimaSelecao", false));
            criteria.SetMaxResults(qtdSelecoes);
            IList<RegistroSelecao> registrosSelecao = criteria.List<RegistroSelecao>();

            if (Util.IsNullOrEmpty(registrosSelecao))
            {
                return null;
            }

            // Usar TKey no dictionary para facilitar a conversão do retorno da consulta posterior
            Dictionary<int, T> consultaEntidades = new Dictionary<int, T>();

            foreach (RegistroSelecao registroSelecao in registrosSelecao)
            {
                // Each id becomes a key with a null placeholder; Dictionary.Add throws if two
                // records carry the same IdEntidade.
                consultaEntidades.Add(registroSelecao.IdEntidade, null);
            }

            if (tipoRegistro == TiposRegistroSelecao.Funcionario)
            {
                // For employees only Id, Codigo and Nome are projected into Funcionario objects
                // and inactive ones are excluded, so a recorded id of an inactive employee drops
                // out of the result.
                criteria = Sistema.Sessao.CreateCriteria<T>();
                criteria.SetProjection(
                   Extensions.SetAlias("this.Id"),
                   Extensions.SetAlias("this.Codigo"),
                   Extensions.SetAlias("this.Nome"));
                criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Funcionario)));
                criteria.Add(Restrictions.Eq("Ativo", true));
            }
            else
            {
                criteria = Sistema.Sessao.CreateCriteria<T>();
            }

            // Restrictions.In over the collected keys loads every selected entity in a single
            // query.
            criteria.Add(Restrictions.In("Id", consultaEntidades.Keys));
            IList<T> entidades = criteria.List<T>();

            // Null is returned when none of the recorded ids still match a loadable entity.
            if (Util.IsNullOrEmpty(entidades))
            {
                return null;
            }

            foreach (T entidade in entidades)
            {
                // T must expose a public Id property convertible to int; it is read by reflection
                // because T is generic.
                int idEntidade = Convert.ToInt32(entidade.GetType().GetProperty("Id").GetValue(entidade, null));
                if (consultaEntidades.ContainsKey(idEntidade))
                {
                    consultaEntidades[idEntidade] = entidade;
                }
            }

            // Keys whose entity was not loaded still hold their null placeholder and are filtered
            // out here.
            return consultaEntidades.Values.Where(o => o != null).ToList();
        }

        /// <summary>
        /// Reads the terminal's records of a type sorted ascending by OrdemFrequenciaUtilizacao,
        /// with no row limit, and loads the matching entities the same way as
        /// RecuperarUltimasSelecoes.
        /// </summary>
        public static List<T> RecuperarSelecoesOrdemFrequenciaUtilizacao<T>(TiposRegistroSelecao tipoRegistro)
            where T : class
        {
            if (tipoRegistro == TiposRegistroSelecao.NaoInformado)
            {
                return null;
            }

            int tipoRegistroInt = (int)tipoRegistro;

            ICriteria criteria = Sistema.Sessao.CreateCriteria<RegistroSelecao>();
            criteria.Add(Restrictions.Eq("TipoEntidade", tipoRegistroInt));
            criteria.Add(Restrictions.Eq("NumeroPDV", (int)Sistema.NumeroTerminal));
            criteria.AddOrder(new Order("OrdemFrequenciaUtilizacao", true));

            IList<RegistroSelecao> registrosSelecao = criteria.List<RegistroSelecao>();
            if (Util.IsNullOrEmpty(registrosSelecao))
            {
                return null;
            }

            // Se for ChequeImpresso, está apenas utilizando o id do cheque e não o mesmo.
            if (tipoRegistro == TiposRegistroSelecao.ChequeImpresso)
            {
                List<int> idCheques = new List<int>();
                foreach (RegistroSelecao registroSelecao in registrosSelecao)
                {
                    idCheques.Add(registroSelecao.IdEntidade);
                }

                // The ids are returned as T through Cast, which boxes each int and casts it to T,
                // so this succeeds only when T is object.
                return idCheques.Cast<T>().ToList();
            }

            // Usar TKey no dictionary para facilitar a conversão do retorno da consulta posterior
            Dictionary<int, T> consultaEntidades = new Dictionary<int, T>();

            foreach (RegistroSelecao registroSelecao in registrosSelecao)
            {
                consultaEntidades.Add(registroSelecao.IdEntidade, null);
            }

            if (tipoRegistro == TiposRegistroSelecao.Funcionario)
            {
                criteria = Sistema.Sessao.CreateCriteria<T>();
                // Unlike RecuperarUltimasSelecoes, this projection omits Codigo and applies no
                // Ativo filter, so inactive employees are included.
                criteria.SetProjection(
                   Extensions.SetAlias("this.Id"),
                   Extensions.SetAlias("this.Nome"));
                criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Funcionario)));
            }
            else
            {
                criteria = Sistema.Sessao.CreateCriteria<T>();
            }

            criteria.Add(Restrictions.In("Id", consultaEntidades.Keys));
            IList<T> entidades = criteria.List<T>();

            if (Util.IsNullOrEmpty(entidades))
            {
                return null;
            }

            foreach (T entidade in entidades)
            {
                int idEntidade = Convert.ToInt32(entidade.GetType().GetProperty("Id").GetValue(entidade, null));
                if (consultaEntidades.ContainsKey(idEntidade))
                {
                    consultaEntidades[idEntidade] = entidade;
                }
            }

            // As in RecuperarUltimasSelecoes, only ids whose entity was loaded appear in the
            // returned list.
            return consultaEntidades.Values.Where(o => o != null).ToList();
        }
    }
}
