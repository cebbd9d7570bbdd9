/*
 * Looks up a logical profile by id, fetching its values in the same query, and returns the first
 * value, the default when it has no values, or null when the profile is missing or lookup throws;
 * the finally block always clears the captured session.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Perfil
    {
        public static object ObterValorPerfil(PerfisLogicos id)
        {
            var sessao = Sistema.Sessao;

            try
            {
                var perfil = Sistema.Sessao.CreateCriteria<Data.PerfilGenerico>()
                    .SetFetchMode("Valores", NHibernate.FetchMode.Join)
                    .Add(Restrictions.IdEq(id))
                    .UniqueResult<Data.PerfilGenerico>();
                perfil = perfil.UnproxyTree<Data.PerfilGenerico>();

                if (perfil == null)
                    return null;

                if (perfil.Valores.IsNullOrEmpty())
                    return perfil.ValorPadrao;

                return perfil.Valores.First<Data.ValorPerfil>().Valor;
            }
            catch (Exception ex)
            {
                // Errors are only written to the console, so callers get the same null as for a
                // missing profile.
                Console.WriteLine(ex.GetExceptionDetails());
                return null;
            }
            finally
            {
                DAO.LimparSessaoAcessoBancoDados(sessao);
            }
        }
    }
}
